/*
 * Checks the frame-level parts of ModbusRTUComms against worked frames. These include CRC and LRC
 * values, read requests in bare, RTU and ASCII form, the check of a reply's CRC or LRC, and
 * hex-pair decoding of ASCII bytes.
 */
using System.Text;
using TelvaDex.ModbusRTU;
using Xunit;

namespace TelvaDex.Tests
{
    public class ModbusFrameTests
    {
        static readonly ModbusRegisterInfo.ModbusRegisterType Holding = ModbusRegisterInfo.ModbusRegisterType.HoldingRegister;

        [Fact]
        public void ChecksumsOfKnownFrames()
        {
            // A read of one holding register at 0 from device 1; its LRC is the negated byte sum,
            // 1+3+1 = 5, and 0x100-5 = 0xFB.
            Assert.Equal(new byte[] { 0x84, 0x0A }, new CyclicalRedundancyCheck().CalculateCRC(new byte[] { 1, 3, 0, 0, 0, 1 }));
            Assert.Equal(0xFB, new LongitudinalRedundancyCheck().calculateLRC(new byte[] { 1, 3, 0, 0, 0, 1 }));
            // The sum wraps past 255: 0xC8 + 0x64 = 0x12C, so the LRC is -0x2C.
            Assert.Equal(0xD4, new LongitudinalRedundancyCheck().calculateLRC(new byte[] { 0xC8, 0x64 }));
        }

        [Fact]
        public void ReadRequestsInEachFraming()
        {
            ModbusRTUComms comms = new ModbusRTUComms();
            // Bare request: device 1, function 3, start 16 as 0x0010, count 2; Format2 appends the
            // CRC, and in Format3 an input register switches the function to 4, which changes the
            // CRC.
            Assert.Equal(new byte[] { 1, 3, 0, 0x10, 0, 2 }, comms.readHoldingRegisterFormat(1, 16, 2, Holding));
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 1, 0x84, 0x0A }, comms.readHoldingRegisterFormat2(1, 0, 1, Holding));
            Assert.Equal(new byte[] { 1, 4, 0, 0, 0, 1, 0x31, 0xCA },
                comms.readHoldingRegisterFormat3(1, 0, 1, ModbusRegisterInfo.ModbusRegisterType.InputRegister, false));
            // With ascii true the request becomes a colon, hex text, the LRC FB and CR LF.
            Assert.Equal(":010300000001FB\r\n", Encoding.ASCII.GetString(comms.readHoldingRegisterFormat3(1, 0, 1, Holding, true)));
        }

        [Fact]
        public void ReplyCheckValueInEachFraming()
        {
            ModbusRTUComms rtu = new ModbusRTUComms();
            // The reply carries 0x04D2 = 1234 with CRC 3A D9; changing one data byte makes the
            // check fail.
            Assert.True(rtu.checkResponceCrcLrc(new byte[] { 1, 3, 2, 4, 0xD2, 0x3A, 0xD9 }));
            Assert.False(rtu.checkResponceCrcLrc(new byte[] { 1, 3, 2, 4, 0xD3, 0x3A, 0xD9 }));
            ModbusRTUComms ascii = new ModbusRTUComms { IsASCII = true };
            // 01+03+02+04+D2 sums to 0xDC, which negates to 0x24; with D3 the sum 0xDD gives 0x23,
            // so 24 no longer matches.
            Assert.True(ascii.checkResponceCrcLrc(Encoding.ASCII.GetBytes(":01030204D224\r\n")));
            Assert.False(ascii.checkResponceCrcLrc(Encoding.ASCII.GetBytes(":01030204D324\r\n")));
        }

        [Fact]
        public void AsciiDecodingNeedsPairs()
        {
            ModbusRTUComms comms = new ModbusRTUComms();
            Assert.Equal(new byte[] { 0x0A, 0x1B }, comms.getBytesFromAscii(Encoding.ASCII.GetBytes("0A1B")));
            // An odd number of hex characters cannot form whole bytes.
            Assert.Throws<ArrayMustBeEven>(() => comms.getBytesFromAscii(Encoding.ASCII.GetBytes("0A1")));
        }
    }
}
