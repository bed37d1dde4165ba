/*
 * Runs ModbusRTUComms and both polling services over pty serial pairs whose names come from
 * StandIns, where the devices answer with the register values listed there. Plain reads and writes
 * use RtuPort and AsciiPort. Faults the regular device cannot produce come from SpareDevice on
 * SparePort, which replays replies each test builds. The tests check values of every data type,
 * when CommErrorTypeEnum and CommError change, and that polling follows start and stop. The tests
 * share these ports, so the assembly runs them one at a time.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using TelvaDex.ModbusRTU;
using Xunit;
using Register = TelvaDex.ModbusRTU.ModbusRegisterInfo;

namespace TelvaDex.Tests
{
    /// <summary>The serial jobs on the pty pairs, against the device stand-in.</summary>
    public class SerialModbusTests
    {
        static readonly Register.ModbusRegisterType Holding = Register.ModbusRegisterType.HoldingRegister;

        [Fact]
        public void CommsWritesARegisterThatReadsBack()
        {
            ModbusRTUComms comms = new ModbusRTUComms();
            comms.connect(new SerialPort(StandIns.RtuPort, 9600, Parity.None, 8, StopBits.One));
            // Drops bytes an earlier test left on the shared pty, so the reply read below belongs
            // to this request.
            comms._serialPort.DiscardInBuffer();

            // Register 20 is set to 777, which is 0x0309.
            Assert.True(comms.writeHoldingRegister(1, 20, 777));
            comms.sendReadHoldingRegisterRequest(1, 20, 1, Holding);
            // A one-register read reply is 7 bytes: address, function, byte count 2, two data
            // bytes and two CRC bytes.
            StandIns.WaitFor(() => comms._serialPort.BytesToRead >= 7);
            // receiveReadRegisterBytes returns the whole frame, CRC included.
            Assert.Equal(StandIns.WithCrc(1, 3, 2, 0x03, 0x09), comms.receiveReadRegisterBytes());

            comms.disconnect();
            Assert.False(comms._serialPort.IsOpen);

            // SpareDevice echoes the write frame, sending its first byte 100 ms before the rest;
            // writeHoldingRegister must still return true.
            using (new SpareDevice(StandIns.WithCrc(1, 6, 0, 20, 0x03, 0x09), splitAt: 1))
            {
                ModbusRTUComms spare = new ModbusRTUComms();
                spare.connect(new SerialPort(StandIns.SparePort, 9600, Parity.None, 8, StopBits.One));
                spare._serialPort.DiscardInBuffer();
                Assert.True(spare.writeHoldingRegister(1, 20, 777));
                spare.disconnect();
            }
        }

        /// <summary>
        /// Runs once with RTU framing on RtuPort and once with ASCII on AsciiPort, expecting the
        /// same values.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ServicePollsRegistersOfEachType(bool isAscii)
        {
            ModbusRTUCommsService service = new ModbusRTUCommsService();
            // Arguments follow the order Program passes: name, device, register, register type,
            // value type, message delay, register count, byte offset, ASCII character count, wait
            // time.
            service.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
            service.addModbusRTUReadRegister("negative", 1, 1, Holding, Register.ModbusDataValueType.Int16, 0, 1, 0, 1, 0);
            // Int32 and SingleFloat each span two registers, and six ASCII characters below need
            // three.
            service.addModbusRTUReadRegister("int32", 1, 2, Holding, Register.ModbusDataValueType.Int32, 0, 2, 0, 1, 0);
            service.addModbusRTUReadRegister("float", 1, 4, Holding, Register.ModbusDataValueType.SingleFloat, 0, 2, 0, 1, 0);
            service.addModbusRTUReadRegister("text", 1, 6, Holding, Register.ModbusDataValueType.ASCII, 0, 3, 0, 6, 0);
            // Byte offset 0 picks the register's high byte, where the device keeps -10.
            service.addModbusRTUReadRegister("signed byte", 1, 9, Holding, Register.ModbusDataValueType.Sbyte, 0, 1, 0, 1, 0);
            // Input register 0 holds 4321 while holding register 0 holds 1234, so the register
            // type decides which one is read.
            service.addModbusRTUReadRegister("input", 1, 0, Register.ModbusRegisterType.InputRegister, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);

            service.start(isAscii ? StandIns.AsciiPort : StandIns.RtuPort, 9600, Parity.None, StopBits.One, 8, isAscii);
            // Waits until the first and the last register have each been updated twice.
            StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(0).UpdateCount >= 2 && service.getRegisterValuesUsingIndex(6).UpdateCount >= 2);

            Assert.False(service.checkForCommError());
            // Values are reached by index, in the order they were added, or by name.
            Assert.Equal(1234, service.getRegisterValuesUsingIndex(0).registerValue);
            Assert.Equal(-2, service.getRegisterValue("negative").registerValue);
            Assert.Equal(100000, service.getRegisterValue("int32").registerValue);
            Assert.Equal(1.5, service.getRegisterValue("float").registerValue);
            // Text is read from AsciiValue; registerValue carries the numeric types.
            Assert.Equal("TelvaD", service.getRegisterValuesUsingIndex(4).AsciiValue);
            Assert.Equal(-10, service.getRegisterValue("signed byte").registerValue);
            ModbusTransferValues input = service.getRegisterValuesUsingIndex(6);
            Assert.Equal(4321, input.registerValue);
            Assert.False(input.CommError);
            // A successful read leaves CommErrorTypeEnum at None.
            Assert.Equal(Register.CommErrorType.None, input.CommErrorTypeEnum);

            // After stop returns, the update count must stay the same for 300 ms.
            service.stop();
            int updates = service.getRegisterValuesUsingIndex(0).UpdateCount;
            Thread.Sleep(300);
            Assert.Equal(updates, service.getRegisterValuesUsingIndex(0).UpdateCount);
        }

        [Fact]
        public void Service2PollsThroughItsProperties()
        {
            // ModbusRTUCommsService2 takes its port settings as members, and its start takes no
            // arguments.
            ModbusRTUCommsService2 service = new ModbusRTUCommsService2
            {
                _serialPortName = StandIns.RtuPort,
                _baudRate = 9600,
                _parity = Parity.None,
                _stopBits = StopBits.One
            };
            service.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
            service.addModbusRTUReadRegister("signed byte", 1, 9, Holding, Register.ModbusDataValueType.Sbyte, 0, 1, 0, 1, 0);
            // The swapped types read two registers each; 3000000000 is past the Int32 range, so
            // only the unsigned type keeps it positive.
            service.addModbusRTUReadRegister("swapped", 1, 10, Holding, Register.ModbusDataValueType.Int32Swapped, 0, 2, 0, 1, 0);
            service.addModbusRTUReadRegister("unsigned swapped", 1, 12, Holding, Register.ModbusDataValueType.UInt32Swapped, 0, 2, 0, 1, 0);
            service.addModbusRTUReadRegister("text", 1, 6, Holding, Register.ModbusDataValueType.ASCII, 0, 3, 0, 6, 0);

            service.start();
            StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(0).UpdateCount >= 2);

            Assert.False(service.checkForCommError());
            Assert.Equal(1234, service.getRegisterValue("count").registerValue);
            Assert.Equal(-10, service.getRegisterValue("signed byte").registerValue);
            Assert.Equal(-100000, service.getRegisterValue("swapped").registerValue);
            Assert.Equal(3000000000, service.getRegisterValue("unsigned swapped").registerValue);
            Assert.Equal("TelvaD", service.getRegisterValuesUsingIndex(4).AsciiValue);
            service.stop();
        }

        [Fact]
        public void ServicesStartedBeforeAnyRegisterPollOnceOneIsAdded()
        {
            ModbusRTUCommsService service = new ModbusRTUCommsService();
            // Started with no registers, the service must keep running and poll the register added
            // 100 ms later.
            service.start(StandIns.RtuPort, 9600, Parity.None, StopBits.One, 8, false);
            Thread.Sleep(100);
            service.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
            StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(0).registerValue == 1234);
            service.stop();

            // Only the port name is set; the other port settings keep their defaults.
            ModbusRTUCommsService2 service2 = new ModbusRTUCommsService2 { _serialPortName = StandIns.RtuPort };
            service2.start();
            Thread.Sleep(100);
            service2.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
            StandIns.WaitFor(() => service2.getRegisterValuesUsingIndex(0).registerValue == 1234);
            service2.stop();
        }

        [Fact]
        public void MissingPortIsACommError()
        {
            ModbusRTUCommsService service = new ModbusRTUCommsService();
            service.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
            // The assertion follows start directly, so a port that cannot be opened is already
            // reported when start returns.
            service.start("/dev/no-such-port", 9600, Parity.None, StopBits.One, 8, false);
            Assert.True(service.checkForCommError());
            // stop is called even though the port never opened.
            service.stop();
        }

        [Fact]
        public void SilentDeviceTimesOutThenFlagsTheRegister()
        {
            ModbusRTUCommsService service = new ModbusRTUCommsService();
            service.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
            // No SpareDevice runs here, so nothing answers on SparePort.
            service.start(StandIns.SparePort, 9600, Parity.None, StopBits.One, 8, false);

            // A timeout first shows in CommErrorTypeEnum while CommError stays false; CommError is
            // set only later, and the value is then 0.
            StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(0).CommErrorTypeEnum == Register.CommErrorType.CommTimeoutExceeded);
            Assert.False(service.getRegisterValuesUsingIndex(0).CommError);
            StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(0).CommError);
            Assert.Equal(0, service.getRegisterValuesUsingIndex(0).registerValue);
            service.stop();
        }

        [Fact]
        public void BadCrcIsACheckByteError()
        {
            // The right frame for 1234, but with CRC bytes 00 00.
            byte[] reply = { 1, 3, 2, 4, 0xD2, 0x00, 0x00 };
            using (new SpareDevice(reply))
            {
                ModbusRTUCommsService service = new ModbusRTUCommsService();
                service.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
                service.start(StandIns.SparePort, 9600, Parity.None, StopBits.One, 8, false);
                // CheckByteError marks the bad CRC; the values are read after stop, once polling
                // no longer changes them.
                StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(0).CommErrorTypeEnum == Register.CommErrorType.CheckByteError);
                service.stop();
                ModbusTransferValues values = service.getRegisterValuesUsingIndex(0);
                Assert.True(values.CommError);
                // errorInfo holds the received frame as dashed hex.
                Assert.Equal("01-03-02-04-D2-00-00", values.errorInfo);

                // With a single reply, SpareDevice answers every request, this service's too, with
                // the same bad frame.
                ModbusRTUCommsService2 service2 = new ModbusRTUCommsService2 { _serialPortName = StandIns.SparePort };
                service2.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
                service2.start();
                StandIns.WaitFor(() => service2.getRegisterValuesUsingIndex(0).CommError);
                service2.stop();
                // ModbusRTUCommsService2 leaves double.MinValue as the value of a flagged
                // register.
                Assert.Equal(double.MinValue, service2.getRegisterValuesUsingIndex(0).registerValue);
            }
        }

        /// <summary>Waits for 1234 and fails if the register was flagged on the way.</summary>
        static void ReadsWithoutACommError(Func<ModbusTransferValues> values)
        {
            // Set once any value seen while waiting had CommError, and never cleared.
            bool commError = false;
            StandIns.WaitFor(() =>
            {
                ModbusTransferValues current = values();
                commError |= current.CommError;
                return current.registerValue == 1234;
            });
            Assert.False(commError);
        }

        [Fact]
        public void ReplyAfterAWrongFunctionCodeIsReadAfresh()
        {
            // 0x83 is function 3 with its top bit set, a Modbus exception reply with code 4; it
            // answers the first request only, and the valid 1234 reply answers every later one.
            byte[][] replies = { StandIns.WithCrc(1, 0x83, 4), StandIns.WithCrc(1, 3, 2, 4, 0xD2) };
            // Each service gets its own SpareDevice, so each one's first request meets the
            // exception reply.
            using (new SpareDevice(replies))
            {
                ModbusRTUCommsService service = new ModbusRTUCommsService();
                service.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
                service.start(StandIns.SparePort, 9600, Parity.None, StopBits.One, 8, false);
                // The register must reach 1234 without CommError ever having been set.
                ReadsWithoutACommError(() => service.getRegisterValuesUsingIndex(0));
                service.stop();
            }
            using (new SpareDevice(replies))
            {
                ModbusRTUCommsService2 service2 = new ModbusRTUCommsService2 { _serialPortName = StandIns.SparePort };
                service2.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
                service2.start();
                ReadsWithoutACommError(() => service2.getRegisterValuesUsingIndex(0));
                service2.stop();
            }
        }

        [Fact]
        public void AsciiReplyWhoseLineFeedComesLateIsRead()
        {
            // The first 14 bytes end with CR, so the line feed arrives 100 ms later; 17 is an
            // ASCII read request's length: colon, 14 hex characters with the LRC, then CR LF.
            using (new SpareDevice(Encoding.ASCII.GetBytes(":01030204D224\r\n"), splitAt: 14, requestLength: 17))
            {
                ModbusRTUCommsService service = new ModbusRTUCommsService();
                service.addModbusRTUReadRegister("count", 1, 0, Holding, Register.ModbusDataValueType.UInt16, 0, 1, 0, 1, 0);
                service.start(StandIns.SparePort, 9600, Parity.None, StopBits.One, 8, true);
                // The read must take in the late line feed and still yield 1234 with no error
                // type.
                StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(0).registerValue == 1234);
                Assert.Equal(Register.CommErrorType.None, service.getRegisterValuesUsingIndex(0).CommErrorTypeEnum);
                service.stop();
            }
        }

        [Fact]
        public void ReplyTooShortForItsTypeIsAConversionError()
        {
            using (new SpareDevice(StandIns.WithCrc(1, 3, 2, 4, 0xD2)))
            {
                ModbusRTUCommsService service = new ModbusRTUCommsService();
                // DoubleFloat with a register count of 1: the reply's two data bytes are fewer
                // than the eight a double takes.
                service.addModbusRTUReadRegister("double", 1, 0, Holding, Register.ModbusDataValueType.DoubleFloat, 0, 1, 0, 1, 0);
                service.start(StandIns.SparePort, 9600, Parity.None, StopBits.One, 8, false);
                StandIns.WaitFor(() => service.getRegisterValuesUsingIndex(0).UpdateCount >= 2);
                service.stop();
                ModbusTransferValues values = service.getRegisterValuesUsingIndex(0);
                // A failed conversion sets the error type but leaves CommError false.
                Assert.Equal(Register.CommErrorType.ValueConversionError, values.CommErrorTypeEnum);
                Assert.False(values.CommError);
            }
        }
    }
}
