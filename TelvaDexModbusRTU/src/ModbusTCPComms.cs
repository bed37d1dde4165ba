/*
 * Builds Modbus TCP request frames and exchanges them over the one TcpClient that Connect opens
 * and Close releases. Each exchange method formats a 12-byte request: a 7-byte header, then the
 * function code, an address and a 16-bit field. It writes the request to the client's network
 * stream and fills a buffer of the caller's size through readResponse. Connect must succeed before
 * any exchange or Close, since they all use the client it creates. Multi-byte fields pass through
 * IPAddress.HostToNetworkOrder so they are sent high byte first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace TelvaDex.ModbusRTU
{
    public class ModbusTCPComms
    {
        private TcpClient _client;

        public void Connect(string address, int Port)
        {
            //have to put this in the try statement so the
            //exception can be caught
            try
            {
                _client = new TcpClient(address, Port);
            }
            catch
            {
                // Any connect failure, including a null or unresolvable address, surfaces as a
                // bare System.Exception, which ModbusTCPCommsService.start catches before it
                // schedules a reconnect.
                throw new System.Exception();
            }
        }

        public void Close()
        {
            _client.Close();
        }

        public byte[] ReadRegisterFormat(Int16 TransactionID, Int16 ProtocalID,
            Byte UnitID, Int16 StartAddress, Int16 RegisterQty, 
            ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            //FunctionCode 4 = Read input registers
            //FunctionCode 3 = Read holding registers
            //FunctionCode 1 = Read coils

            Int16 Length = 6;
            Byte FunctionCode = getFunctionCode(RegisterType);

            //record the data in a stream
            MemoryStream strm = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(strm);

            // BinaryWriter writes shorts little-endian, so on a little-endian host
            // HostToNetworkOrder first swaps them to give the high-byte-first order Modbus
            // expects. Example: transaction 1, protocol 0, unit 1, input registers from address
            // 100, quantity 2 gives 00 01 00 00 00 06 01 04 00 64 00 02.
            writer.Write(IPAddress.HostToNetworkOrder(TransactionID));
            writer.Write(IPAddress.HostToNetworkOrder(ProtocalID));
            // Length counts the bytes after this field: unit id, function code, the two-byte start
            // address and the two-byte quantity, 6 in all.
            writer.Write(IPAddress.HostToNetworkOrder(Length));
            writer.Write(UnitID);
            writer.Write(FunctionCode);
            writer.Write(IPAddress.HostToNetworkOrder(StartAddress));
            writer.Write(IPAddress.HostToNetworkOrder(RegisterQty));

            writer.Flush();

            return strm.ToArray();
        }

        public byte[] ReadRegisters(Int16 TransactionID, Int16 protocalID, 
            Byte UnitID, Int16 StartAddress, Int16 RegisterQty, Int16 ResponseLength, 
            ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            NetworkStream strm = _client.GetStream();
            byte[] writeBuffer;

            writeBuffer = ReadRegisterFormat(TransactionID, protocalID, UnitID, StartAddress, RegisterQty, RegisterType);
            strm.Write(writeBuffer, 0, writeBuffer.Length);

            // ResponseLength is only an upper bound, because readResponse stops once the reply's
            // own length field is satisfied; any bytes past that point stay zero.
            byte[] readBuffer = new byte[ResponseLength];
            readResponse(strm, readBuffer);

            return readBuffer;
        }

        /// <summary>
        /// A reply may arrive in pieces, so this reads until the bytes given by the length field
        /// (bytes 4-5, counting the bytes after it) are in, or the buffer is full. A connection
        /// that closes first throws, rather than leave a zero-filled tail to be taken as data.
        /// </summary>
        private void readResponse(NetworkStream strm, byte[] readBuffer)
        {
            int received = 0;
            // The first six bytes must be in before bytes 4-5 can be read as a length. Example: a
            // two-register reply carries length 7 (unit id, function code, byte count and four
            // data bytes), so reading stops at 13 bytes even in a 19-byte buffer.
            while (received < readBuffer.Length && (received < 6 || received < 6 + (readBuffer[4] << 8 | readBuffer[5])))
            {
                int read = strm.Read(readBuffer, received, readBuffer.Length - received);
                if (read == 0)
                    throw new IOException("The connection closed before the whole reply arrived.");
                received += read;
            }
        }

        /// <summary>
        /// Lays out the same 12-byte frame as ReadRegisterFormat, but the caller supplies Length
        /// and FunctionCode, and the last field carries a value instead of a quantity, which
        /// matches single-register and single-coil writes.
        /// </summary>
        public byte[] WriteHoldingRegistersFormat(Int16 TransactionID, Int16 ProtocalID,
            Int16 Length, Byte UnitID, Byte FunctionCode, Int16 StartAddress, Int16 RegisterValues)
        {
            //FunctionCode 4 = Read input registers
            //FunctionCode 3 = Read holding registers

            //record the data in a stream
            MemoryStream strm = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(strm);

            writer.Write(IPAddress.HostToNetworkOrder(TransactionID));
            writer.Write(IPAddress.HostToNetworkOrder(ProtocalID));
            writer.Write(IPAddress.HostToNetworkOrder(Length));
            writer.Write(UnitID);
            writer.Write(FunctionCode);
            writer.Write(IPAddress.HostToNetworkOrder(StartAddress));
            writer.Write(IPAddress.HostToNetworkOrder(RegisterValues));

            writer.Flush();

            return strm.ToArray();
        }

        public byte[] WriteHoldingRegister(Int16 TransactionID, Int16 protocalID,
             Int16 Length, Byte UnitID, Byte FunctionCode, Int16 StartAddress, Int16 RegisterValue,
             Int16 ResponseLength)
        {
            NetworkStream strm = _client.GetStream();
            byte[] writeBuffer = WriteHoldingRegistersFormat(TransactionID, protocalID, Length, UnitID,
                FunctionCode, StartAddress, RegisterValue);

            strm.Write(writeBuffer, 0, writeBuffer.Length);

            byte[] readBuffer = new byte[ResponseLength];
            readResponse(strm, readBuffer);

            return readBuffer;

        }
        
        /// <summary>
        /// Uses the same frame as the register write. Under the Modbus standard a coil is switched
        /// on by the value 0xFF00, which as an Int16 must be passed as unchecked((short)0xFF00),
        /// that is -256. It is switched off by 0.
        /// </summary>
        public byte[] WriteSingleCoil(Int16 TransactionID, Int16 protocalID,
            Int16 Length, Byte UnitID, Byte FunctionCode, Int16 OutputAddress,
            Int16 OutputValue, Int16 ResponseLength)
        {
            NetworkStream strm = _client.GetStream();
            byte[] writeBuffer = WriteHoldingRegistersFormat(TransactionID, protocalID, Length, UnitID,
                FunctionCode, OutputAddress, OutputValue);

            strm.Write(writeBuffer, 0, writeBuffer.Length);

            byte[] readBuffer = new byte[ResponseLength];
            readResponse(strm, readBuffer);

            return readBuffer;
        }

        /// <summary>
        /// A value other than the three register types falls back to function code 3.
        /// </summary>
        public Byte getFunctionCode(ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            //defalut value
            byte FunctionCode = 3;
            //if holding register
            if (RegisterType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
            {
                FunctionCode = 3;
            }
            //if input register
            if (RegisterType == ModbusRegisterInfo.ModbusRegisterType.InputRegister)
            {
                FunctionCode = 4;
            }
            //if coil
            if (RegisterType == ModbusRegisterInfo.ModbusRegisterType.Coil)
            {
                // Function code 1 reads coils (2 would read discrete inputs).
                FunctionCode = 1;
            }
            return FunctionCode;
        }
    }
}
