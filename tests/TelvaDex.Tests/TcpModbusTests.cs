/*
 * Exercises the Modbus TCP client, the polling service and the reply-to-value converter against
 * devices on loopback. Two tests use the device at StandIns.TcpPort, the split-reply test runs its
 * own listener thread, and the reconnect test starts a device process on a freed port. Replies are
 * checked as raw frames, where the first register sits at bytes 9 and 10, after the 7-byte MBAP
 * header, the function code and the byte count. TcpReply builds such frames for the converter
 * tests.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ModbusRTU;
using TelvaDex.ModbusRTU;
using Xunit;
using Register = TelvaDex.ModbusRTU.ModbusRegisterInfo;

namespace TelvaDex.Tests
{
    /// <summary>The Modbus TCP jobs against the device stand-in on 127.0.0.1.</summary>
    public class TcpModbusTests
    {
        /// <summary>
        /// Alias that keeps the many holding-register calls short.
        /// </summary>
        static readonly Register.ModbusRegisterType Holding = Register.ModbusRegisterType.HoldingRegister;

        /// <summary>
        /// Takes the first register of a Modbus TCP reply, big-endian; &lt;&lt; binds tighter than
        /// |, so bytes 0x04, 0xD2 give 0x04D2 = 1234.
        /// </summary>
        static int RegisterIn(byte[] reply)
        {
            return reply[9] << 8 | reply[10];
        }

        /// <summary>
        /// Expects the device to hold 1234 in the holding register and 4321 in the input register
        /// read here, and to keep a value written through 21 so that a read through 21 returns it.
        /// </summary>
        [Fact]
        public void CommsReadsAndWrites()
        {
            ModbusTCPComms comms = new ModbusTCPComms();
            comms.Connect("127.0.0.1", StandIns.TcpPort);

            Assert.Equal(1234, RegisterIn(comms.ReadRegisters(1, 0, 1, 0, 1, 11, Holding)));
            Assert.Equal(4321, RegisterIn(comms.ReadRegisters(2, 0, 1, 0, 1, 11, Register.ModbusRegisterType.InputRegister)));

            comms.WriteHoldingRegister(3, 0, 6, 1, 6, 21, 555, 12);
            Assert.Equal(555, RegisterIn(comms.ReadRegisters(4, 0, 1, 21, 1, 11, Holding)));

            // 0xFF00 is the Modbus "coil on" value; as a constant it exceeds short.MaxValue, so
            // the cast needs unchecked and yields -256.
            short on = unchecked((short)0xFF00);
            // Checks that the bytes WriteSingleCoil returns equal the frame
            // WriteHoldingRegistersFormat builds from the same leading arguments.
            Assert.Equal(comms.WriteHoldingRegistersFormat(5, 0, 6, 1, 5, 3, on), comms.WriteSingleCoil(5, 0, 6, 1, 5, 3, on, 12));
            byte[] coil = comms.ReadRegisters(6, 0, 1, 3, 1, 10, Register.ModbusRegisterType.Coil);
            // Skipping the 7-byte MBAP header leaves function code 1 (read coils), a byte count of
            // 1 and a status byte of 1, the coil just set on.
            Assert.Equal(new byte[] { 1, 1, 1 }, coil.Skip(7).ToArray());
            comms.Close();
        }

        [Fact]
        public void CommsReadsAReplySplitAcrossSegments()
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for
            // Connect.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread device = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    // A read request is 12 bytes: the 7-byte header plus function, address and
                    // count.
                    stream.Read(new byte[12], 0, 12);
                    byte[] reply = TcpReply(0x04, 0xD2);
                    // Sends the 11-byte reply as 5 bytes, a pause, then the other 6, so the client
                    // must keep reading until the whole frame has arrived.
                    stream.Write(reply, 0, 5);
                    Thread.Sleep(100);
                    stream.Write(reply, 5, reply.Length - 5);
                    // Keeps the socket open briefly before disposal closes it under the client.
                    Thread.Sleep(100);
                }
            });
            device.Start();

            ModbusTCPComms comms = new ModbusTCPComms();
            comms.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.Equal(1234, RegisterIn(comms.ReadRegisters(1, 0, 1, 0, 1, 15, Holding)));
            comms.Close();
            // Join makes sure the device thread has finished before the listener stops.
            device.Join();
            listener.Stop();
        }

        [Fact]
        public void ServicePollsUntilStopped()
        {
            IOiModbusCommService service = new ModbusTCPCommsService { _ipAddress = "127.0.0.1", _port = StandIns.TcpPort };
            service.addModbusReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
            service.addModbusReadRegister("text", 1, 6, Holding, Register.ModbusDataValueType.ASCII, 0, 3, 0, 6, 0);
            service.addModbusReadRegister("changing", 1, 22, Holding, Register.ModbusDataValueType.Int16, 0, 1, 0, 1, 0);
            ModbusTCPComms device = new ModbusTCPComms();
            device.Connect("127.0.0.1", StandIns.TcpPort);
            // Seeds register 22 with 1 so that the later change to -7 is observable.
            device.WriteHoldingRegister(1, 0, 6, 1, 6, 22, 1, 12);

            service.start();
            StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(1).AsciiValue == "TelvaD");
            Assert.False(service.checkForCommError());
            Assert.Equal(1234, service.getRegisterValue("count").registerValue);
            Assert.False(service.getRegisterValuesUsingIndex(0).CommError);

            device.WriteHoldingRegister(2, 0, 6, 1, 6, 22, -7, 12);
            StandIns.WaitFor(() => service.getRegisterValue("changing").registerValue == -7);

            // After stop, a new write of 8 must not reach the service; the half-second pause gives
            // any polling time to show up before the value is checked to still be -7.
            service.stop();
            device.WriteHoldingRegister(3, 0, 6, 1, 6, 22, 8, 12);
            Thread.Sleep(500);
            Assert.Equal(-7, service.getRegisterValue("changing").registerValue);
            device.Close();
        }

        [Fact]
        public void ServiceConnectsOnceTheDeviceComesUp()
        {
            // Binding to port 0 and stopping at once yields a port on which nothing listens, so
            // the first connection attempt fails and a comm error is reported.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            ModbusTCPCommsService service = new ModbusTCPCommsService();
            service.addModbusReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
            service.start("127.0.0.1", port);
            Assert.True(service.checkForCommError());

            // The device appears only after start, so the service has to retry its connection to
            // reach 1234.
            Process device = StandIns.StartTcpDevice(port);
            try
            {
                StandIns.WaitFor(() => service.getRegisterValue("count").registerValue == 1234);
                Assert.False(service.checkForCommError());
                service.stop();
            }
            finally
            {
                // Killing in finally stops the device process even when an assertion fails.
                device.Kill();
            }
        }

        static byte[] TcpReply(params byte[] data)
        {
            // Header: transaction 0x0001, protocol 0, length low byte 3 + data length (unit,
            // function, byte count, data), unit 1, function 3, byte count; two data bytes give
            // length 5 and an 11-byte frame.
            return new byte[] { 0, 1, 0, 0, 0, (byte)(3 + data.Length), 1, 3, (byte)data.Length }.Concat(data).ToArray();
        }

        /// <summary>
        /// Each row is a big-endian payload and its expected value, e.g. 0xFFFE7960 is -100000;
        /// Swapped types swap the two 16-bit words. The last row gives DoubleFloat only two bytes
        /// and expects double.MinValue.
        /// </summary>
        [Theory]
        [InlineData(Register.ModbusDataValueType.Bool, new byte[] { 2 }, 1)]
        [InlineData(Register.ModbusDataValueType.Byte, new byte[] { 0xF6 }, 246)]
        [InlineData(Register.ModbusDataValueType.Sbyte, new byte[] { 0xF6 }, -10)]
        [InlineData(Register.ModbusDataValueType.Int16, new byte[] { 0xFF, 0xFE }, -2)]
        [InlineData(Register.ModbusDataValueType.UInt16, new byte[] { 0xFF, 0xFE }, 65534)]
        [InlineData(Register.ModbusDataValueType.Int32, new byte[] { 0xFF, 0xFE, 0x79, 0x60 }, -100000)]
        [InlineData(Register.ModbusDataValueType.Int32Swapped, new byte[] { 0x79, 0x60, 0xFF, 0xFE }, -100000)]
        [InlineData(Register.ModbusDataValueType.UInt32, new byte[] { 0xB2, 0xD0, 0x5E, 0x00 }, 3000000000)]
        [InlineData(Register.ModbusDataValueType.UInt32Swapped, new byte[] { 0x5E, 0x00, 0xB2, 0xD0 }, 3000000000)]
        [InlineData(Register.ModbusDataValueType.Int64, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE }, -2)]
        [InlineData(Register.ModbusDataValueType.UInt64, new byte[] { 0, 0, 0, 1, 0, 0, 0, 0 }, 4294967296)]
        [InlineData(Register.ModbusDataValueType.SingleFloat, new byte[] { 0x3F, 0xC0, 0, 0 }, 1.5)]
        [InlineData(Register.ModbusDataValueType.SingleFloatSwapped, new byte[] { 0, 0, 0x3F, 0xC0 }, 1.5)]
        [InlineData(Register.ModbusDataValueType.DoubleFloat, new byte[] { 0x3F, 0xF8, 0, 0, 0, 0, 0, 0 }, 1.5)]
        [InlineData(Register.ModbusDataValueType.DoubleFloat, new byte[] { 0x3F, 0xF8 }, double.MinValue)]
        public void ConverterReadsEachTypeFromATcpReply(Register.ModbusDataValueType type, byte[] data, double expected)
        {
            Assert.Equal(expected, new TcpByteValueConverter().convertValueFromReturnedBytes(TcpReply(data), type, 0, TcpByteValueConverter.ModbusProtocolType.ModbusTcpMessage));
        }

        [Fact]
        public void ConverterReadsRtuRepliesAndText()
        {
            TcpByteValueConverter converter = new TcpByteValueConverter();
            // An RTU reply: address 1, function 3, four data bytes (0x0007, then 0x54 0x65), with
            // WithCrc adding the CRC.
            byte[] rtu = StandIns.WithCrc(1, 3, 4, 0, 7, 0x54, 0x65);
            Assert.Equal(7, converter.convertValueFromReturnedBytes(rtu, Register.ModbusDataValueType.Int16, 0, TcpByteValueConverter.ModbusProtocolType.ModbusRtuMessage));
            Assert.Equal("Te", converter.convertValueFromReturnedBytes(rtu, Register.ModbusDataValueType.ASCII, 2, 2, TcpByteValueConverter.ModbusProtocolType.ModbusRtuMessage));
            // Asking for two characters from a reply holding one data byte is expected to give an
            // empty string.
            Assert.Equal("", converter.convertValueFromReturnedBytes(TcpReply(0x54), Register.ModbusDataValueType.ASCII, 0, 2, TcpByteValueConverter.ModbusProtocolType.ModbusTcpMessage));
        }
    }
}
