using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using TelvaDex.ModbusRTU;
using Xunit;

// The serial tests share the pty pairs, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvaDex.Tests
{
    /// <summary>
    /// What stubs/with-stand-ins.sh sets up. Holding registers of both devices: 0 = 1234,
    /// 1 = -2, 2-3 = Int32 100000, 4-5 = float 1.5, 6-8 = "TelvaD", 9 = signed byte -10 in its high
    /// byte, 10-11 = Int32Swapped -100000, 12-13 = UInt32Swapped 3000000000; input register 0 = 4321.
    /// </summary>
    static class StandIns
    {
        public static string RtuPort => Setting("TELVADEX_RTU_PORT");
        public static string AsciiPort => Setting("TELVADEX_ASCII_PORT");
        public static string SparePort => Setting("TELVADEX_SPARE_PORT");
        public static string SpareDeviceEnd => Setting("TELVADEX_SPARE_DEVICE");
        public static int TcpPort => int.Parse(Setting("TELVADEX_TCP_PORT"));

        static string Setting(string name)
        {
            return Environment.GetEnvironmentVariable(name)
                ?? throw new InvalidOperationException(name + " is not set: run the tests through stubs/with-stand-ins.sh");
        }

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(50);
            Assert.True(condition(), "not reached in " + seconds + " s");
        }

        /// <summary>Starts another Modbus TCP device stand-in with the same registers.</summary>
        public static Process StartTcpDevice(int port)
        {
            return Process.Start(new ProcessStartInfo("/usr/bin/python3",
                Setting("TELVADEX_DEVICE") + " --tcp " + port + " --holding " + Setting("TELVADEX_HOLDING"))
            { UseShellExecute = false });
        }

        /// <summary>An RTU frame with its CRC appended.</summary>
        public static byte[] WithCrc(params byte[] message)
        {
            byte[] crc = new CyclicalRedundancyCheck().CalculateCRC(message);
            byte[] frame = new byte[message.Length + 2];
            message.CopyTo(frame, 0);
            crc.CopyTo(frame, message.Length);
            return frame;
        }
    }

    /// <summary>
    /// The device end of the spare pty pair, answering each request (8 bytes in RTU, 17 in ASCII)
    /// with replies that a test builds, for faults the pymodbus device cannot produce: the first
    /// request gets the first reply, and every later one the last. With splitAt above 0, the first
    /// splitAt bytes of a reply go out 100 ms before the rest.
    /// </summary>
    sealed class SpareDevice : IDisposable
    {
        readonly SerialPort _port = new SerialPort(StandIns.SpareDeviceEnd, 9600, Parity.None, 8, StopBits.One);
        readonly Thread _thread;
        volatile bool _stopped;

        public SpareDevice(byte[] reply, int splitAt = 0, int requestLength = 8)
            : this(new[] { reply }, splitAt, requestLength)
        {
        }

        public SpareDevice(byte[][] replies, int splitAt = 0, int requestLength = 8)
        {
            _port.Open();
            _port.DiscardInBuffer();
            _thread = new Thread(() =>
            {
                byte[] request = new byte[requestLength];
                int answered = 0;
                while (!_stopped)
                {
                    if (_port.BytesToRead >= request.Length)
                    {
                        _port.Read(request, 0, request.Length);
                        byte[] reply = replies[Math.Min(answered++, replies.Length - 1)];
                        _port.Write(reply, 0, splitAt > 0 ? splitAt : reply.Length);
                        if (splitAt > 0)
                        {
                            Thread.Sleep(100);
                            _port.Write(reply, splitAt, reply.Length - splitAt);
                        }
                    }
                    Thread.Sleep(5);
                }
            });
            _thread.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _thread.Join();
            _port.Close();
        }
    }
}
