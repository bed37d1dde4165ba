/*
 * Builds Modbus request frames, sends them over a serial port and checks the check values of
 * replies. Read requests carry function code 3 or 4, and writes carry function code 6. Each frame
 * is the device address, the function code and two big-endian 16-bit fields, followed by a CRC-16
 * for RTU or, on the Format3 path with IsASCII set, an LRC and hex-text encoding between ':' and
 * CR LF. connect must run before any send, receive or write, since each of them uses the
 * SerialPort it stores. A separate class holds per-channel read settings and results.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Security.Permissions;
using System.Net;

namespace TelvaDex.ModbusRTU
{
    public class ModbusRTUComms
    {
        /// <summary>
        /// Set by connect, so it is null until connect runs or the field is assigned directly; any
        /// send, receive or disconnect before that throws NullReferenceException.
        /// </summary>
        public SerialPort _serialPort;
        /// <summary>
        /// Count of bytes actually placed in the buffer by the last receiveFirstBytes or
        /// receiveReadRegisterBytes call; writeHoldingRegister does not update it.
        /// </summary>
        public int _bytesRead;
        /// <summary>
        /// ASCII-mode framing bytes: ':' starts a frame and CR LF ends it, and getAsciiBytes writes
        /// them around the hex text.
        /// </summary>
        private byte colon = System.Text.Encoding.ASCII.GetBytes(":")[0];
        private byte carrageReturn = System.Text.Encoding.ASCII.GetBytes("\r")[0];
        private byte lineFeed = System.Text.Encoding.ASCII.GetBytes("\n")[0];
        /// <summary>
        /// Read only by sendReadHoldingRegisterRequest3 and checkResponceCrcLrc, so a request and
        /// its reply check agree on framing only if the flag is unchanged between them; the other
        /// send and write methods always use RTU with CRC.
        /// </summary>
        public bool IsASCII = false;  //use RTU or ASCII modbus format

        //setup input/output com port
        public void connect(SerialPort serialPort)
        {
            //define serial port
            _serialPort = serialPort;
            // Opens the port with whatever baud rate, parity and timeouts the caller already set
            // on it, and throws if the port cannot be opened.
            _serialPort.Open();
        }

        public void disconnect()
        {
            _serialPort.Close();
        }

        /// <summary>
        /// Builds the six-byte RTU request body without a checksum; device 1, register 0x0010,
        /// quantity 2 as a holding register gives 01 03 00 10 00 02.
        /// </summary>
        public byte[] readHoldingRegisterFormat(byte deviceAddress, Int16 registerAddress, Int16 registerQuantity, ModbusRegisterInfo.ModbusRegisterType registerType)
        {
            byte[] bufferArray;

            // Function code 4 is chosen only for InputRegister; any other register type keeps
            // function code 3.
            byte functionCode = 3;
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                functionCode = 3;
            if(registerType == ModbusRegisterInfo.ModbusRegisterType.InputRegister)
                functionCode = 4;
 

            MemoryStream messageBufferMemory = new MemoryStream();
            System.IO.BinaryWriter messageBuffer = new System.IO.BinaryWriter(messageBufferMemory);
            messageBuffer.Write(deviceAddress);
            messageBuffer.Write(functionCode);
            // BinaryWriter writes little-endian, so on a little-endian host HostToNetworkOrder
            // swaps the bytes first to put the high byte first as Modbus requires; register 0x0010
            // goes out as 00 10.
            messageBuffer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            messageBuffer.Write(IPAddress.HostToNetworkOrder(registerQuantity));
            messageBuffer.Flush();
            // MemoryStream.ToArray still returns the written bytes after the stream is closed.
            messageBufferMemory.Close();
            bufferArray = messageBufferMemory.ToArray();

            return bufferArray;
        }

        //same as format function above but includes CRC bytes
        public byte[] readHoldingRegisterFormat2(byte deviceAddress, Int16 registerAddress, Int16 registerQuantity, ModbusRegisterInfo.ModbusRegisterType registerType)
        {
            // Produces the six bytes of readHoldingRegisterFormat followed by two CRC bytes, eight
            // in all; device 1, register 0, quantity 1 gives 01 03 00 00 00 01 84 0A.
            byte[] bufferArray;

            byte functionCode = 3;
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                functionCode = 3;
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.InputRegister)
                functionCode = 4;

            MemoryStream messageBufferMemory = new MemoryStream();
            System.IO.BinaryWriter messageBuffer = new System.IO.BinaryWriter(messageBufferMemory);
            messageBuffer.Write(deviceAddress);
            messageBuffer.Write(functionCode);
            messageBuffer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            messageBuffer.Write(IPAddress.HostToNetworkOrder(registerQuantity));
            messageBuffer.Flush();
            messageBufferMemory.Close();
            bufferArray = messageBufferMemory.ToArray();

            //2byte crc calculation
            CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
            byte[] checkValue = crc.CalculateCRC(bufferArray);

            // A fresh stream keeps the order body then CRC, and the CRC covers only the body
            // because it was computed from the earlier snapshot.
            messageBufferMemory = new MemoryStream();
            messageBuffer = new System.IO.BinaryWriter(messageBufferMemory);

            //write the message bytes
            foreach (byte messageByte in bufferArray)
                messageBuffer.Write(messageByte);
            //write the crc bytes
            foreach (byte crcByte in checkValue)
                messageBuffer.Write(crcByte);

            return messageBufferMemory.ToArray();
        }

        ///same as format function above but includes CRC or LRC bytes
        public byte[] readHoldingRegisterFormat3(byte deviceAddress, Int16 registerAddress, Int16 registerQuantity, ModbusRegisterInfo.ModbusRegisterType registerType, bool isAscii)
        {
            // The RTU result is the eight-byte CRC frame. The ASCII result hex-encodes the six
            // body bytes plus the LRC byte as 14 characters between ':' and CR LF, 17 bytes in
            // all.
            byte[] bufferArray;

            byte functionCode = 3;
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                functionCode = 3;
            if (registerType == ModbusRegisterInfo.ModbusRegisterType.InputRegister)
                functionCode = 4;


            MemoryStream messageBufferMemory = new MemoryStream();
            System.IO.BinaryWriter messageBuffer = new System.IO.BinaryWriter(messageBufferMemory);
            messageBuffer.Write(deviceAddress);
            messageBuffer.Write(functionCode);
            messageBuffer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            messageBuffer.Write(IPAddress.HostToNetworkOrder(registerQuantity));
            // Snapshot taken before any check value is written, so the LRC or CRC covers only the
            // address, function code and two fields; the writer stays at the end, so the check
            // bytes then append to the same stream.
            bufferArray = messageBufferMemory.ToArray();

            //check value calculation
            if (isAscii)
            {
                // The LRC is computed over the raw binary bytes and is then hex-encoded with them
                // as two more characters.
                LongitudinalRedundancyCheck lrc = new LongitudinalRedundancyCheck();
                byte checkValueL = lrc.calculateLRC(bufferArray);

                //write the lrc byte
                messageBuffer.Write(checkValueL);
                messageBuffer.Flush();
                messageBufferMemory.Close();

                bufferArray = messageBufferMemory.ToArray();
                byte[] messageBytes = getAsciiBytes(bufferArray);

                return messageBytes;
            }
            else
            {
                CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
                byte[] checkValue = crc.CalculateCRC(bufferArray);
                //write the crc bytes
                foreach (byte crcByte in checkValue)
                    messageBuffer.Write(crcByte);
                messageBuffer.Flush();
                messageBufferMemory.Close();

                return messageBufferMemory.ToArray();
            }
        }

        #region send and receive functions
        /// <summary>
        /// Always frames as RTU with a CRC, whatever IsASCII says, giving the same bytes as
        /// readHoldingRegisterFormat2; it does not wait for or read the reply.
        /// </summary>
        public void sendReadHoldingRegisterRequest(byte deviceAddress, Int16 RegisterAddress, Int16 RegisterQty, ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            //crc needs to be calculated and sent with the message

            byte[] bufferArray = readHoldingRegisterFormat(deviceAddress, RegisterAddress, RegisterQty, RegisterType);

            CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
            byte[] checkValue = crc.CalculateCRC(bufferArray);

            MemoryStream messageBufferMemory = new MemoryStream();
            System.IO.BinaryWriter messageBuffer = new System.IO.BinaryWriter(messageBufferMemory);

            //write the message bytes
            foreach (byte messageByte in bufferArray)
                messageBuffer.Write(messageByte);
            //write the crc bytes
            foreach (byte crcByte in checkValue)
                messageBuffer.Write(crcByte);

            //send bytes
            byte[] packet = messageBufferMemory.ToArray();
            messageBuffer.Flush();
            messageBufferMemory.Close();
            _serialPort.Write(packet,0,packet.Length);
        }

        /// <summary>
        /// IsASCII is read when this is called, and checkResponceCrcLrc reads it again when the
        /// reply is checked, so it must not change in between.
        /// </summary>
        public void sendReadHoldingRegisterRequest3(byte deviceAddress, Int16 RegisterAddress, Int16 RegisterQty, ModbusRegisterInfo.ModbusRegisterType RegisterType)
        {
            //crc or lrc is calculated and sent with the message

            byte[] packet = readHoldingRegisterFormat3(deviceAddress, RegisterAddress, RegisterQty, RegisterType,IsASCII); 
            _serialPort.Write(packet, 0, packet.Length);
        }

        /// <summary>
        /// SerialPort.Read returns once at least one byte is available, so fewer bytes than
        /// requested may arrive; the rest of the array stays zero and _bytesRead holds the real
        /// count. It blocks up to the port's ReadTimeout and throws TimeoutException if nothing
        /// arrives.
        /// </summary>
        public byte[] receiveFirstBytes(int numberOfBytesToReceive)
        {
            byte[] outputBuffer = new byte[numberOfBytesToReceive];


            _bytesRead = _serialPort.Read(outputBuffer, 0, numberOfBytesToReceive);


            return outputBuffer;
        }

        /// <summary>
        /// Takes only what the driver has buffered at this moment, so a reply still arriving is cut
        /// short and the caller must allow it time to arrive first.
        /// </summary>
        public byte[] receiveReadRegisterBytes()
        {
            //check how many bytes read
            int expectedNumberOfBytes = _serialPort.BytesToRead;
            byte[] outputBuffer = new byte[expectedNumberOfBytes];

            //listen for response from slave
            _bytesRead = _serialPort.Read(outputBuffer, 0, expectedNumberOfBytes);

            return outputBuffer;
        }
        #endregion

        /// <summary>
        /// write holding register methods
        /// </summary>
        private byte[] writeHoldingRegisterFormat(byte slaveAddress, Int16 registerAddress, Int16 Value)
        {
            // Function code 6 writes one register. Writing 100 to register 0x0001 on device 1
            // gives 01 06 00 01 00 64.
            byte functionCode = 6;

            MemoryStream messageBufferMemory = new MemoryStream();
            System.IO.BinaryWriter messageBuffer = new System.IO.BinaryWriter(messageBufferMemory);
            messageBuffer.Write(slaveAddress);
            messageBuffer.Write(functionCode);
            messageBuffer.Write(IPAddress.HostToNetworkOrder(registerAddress));
            messageBuffer.Write(IPAddress.HostToNetworkOrder(Value));
            messageBuffer.Flush();

            return messageBufferMemory.ToArray();
        }

        /// <summary>
        /// Sends the write as an RTU frame with CRC regardless of IsASCII, then blocks for the
        /// reply. Success means only that the reply's second byte is 6; a Modbus exception reply
        /// carries 0x86 there and gives false. The reply's CRC and its echoed register and value
        /// are not checked, and a missing reply ends in the port's TimeoutException.
        /// </summary>
        public bool writeHoldingRegister(byte slaveAddress, Int16 registerAddress, Int16 Value)
        {

            byte[] bufferArray = writeHoldingRegisterFormat(slaveAddress, registerAddress,Value);

            CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
            byte[] checkValue = crc.CalculateCRC(bufferArray);

            MemoryStream messageBufferMemory = new MemoryStream();
            System.IO.BinaryWriter messageBuffer = new System.IO.BinaryWriter(messageBufferMemory);

            //write the message bytes
            foreach (byte messageByte in bufferArray)
                messageBuffer.Write(messageByte);
            //write the crc bytes
            foreach (byte crcByte in checkValue)
                messageBuffer.Write(crcByte);

            //send bytes
            byte[] packet = messageBufferMemory.ToArray();
            messageBuffer.Flush();
            _serialPort.Write(packet, 0, packet.Length);

            //listen for response from slave
            byte[] receiveBufferArray = new byte[20];
            // Reads up to 20 bytes, reading again until at least 2 have arrived, so that index 1
            // holds the reply's function code.
            int received = _serialPort.Read(receiveBufferArray, 0, 20);
            while (received < 2)
                received += _serialPort.Read(receiveBufferArray, received, 20 - received);

            if (receiveBufferArray[1] == 6)//check function code matches
               return true;
            else
                return false;

        }

        /// <summary>
        /// Returns true when the check value carried in a received frame matches one recomputed
        /// from its contents, using the framing that IsASCII selects.
        /// </summary>
        public bool checkResponceCrcLrc(byte[] returnMessage)
        {
            bool bytesMatch = false;
            //remove CRC bytes and then check if bytes match
            if (IsASCII)
            {
                //2 bytes at end of message
                byte[] lrcBytes = new byte[2];
                // ASCII frame layout: ':' at index 0, the hex data, two LRC characters at Length-4
                // and Length-3, then CR LF. A 17-byte frame has its data at 1 to 12 and its LRC at
                // 13 and 14.
                lrcBytes[0] = returnMessage[returnMessage.Length - 4];
                lrcBytes[1] = returnMessage[returnMessage.Length - 3];

                //convert to bytes
               byte lrcReceived = getBytesFromAscii(lrcBytes)[0];

               //remove LRC bytes from response

               byte[] lrcdMessageBytes = new byte[returnMessage.Length -5];
               // Copies the Length-5 data characters after the colon, dropping the LRC and CR LF.
               // They are decoded back to binary before the LRC is recomputed, and an odd count
               // makes getBytesFromAscii throw.
               for (int i = 0; i < returnMessage.Length -5 ; i++)
               {
                   lrcdMessageBytes[i] = returnMessage[i + 1];
               }
               byte[] asciiDecoded = getBytesFromAscii(lrcdMessageBytes);
               //apply LRC calc to message bytes
               LongitudinalRedundancyCheck lrc = new LongitudinalRedundancyCheck();
               byte lrcCalculated = lrc.calculateLRC(asciiDecoded);

               if (lrcReceived == lrcCalculated)
                   bytesMatch = true;
            }
            else
            {
                //2 bytes at end of message
                byte[] crcBytes = new byte[2];
                // A two-byte frame leaves the received CRC as 00 00, while the CRC of its empty
                // body is FF FF, so the check fails.
                if (returnMessage.Length > 2)
                {
                    crcBytes[0] = returnMessage[returnMessage.Length - 2];
                    crcBytes[1] = returnMessage[returnMessage.Length - 1];
                }
                //remove CRC bytes from response

                byte[] crcdMessageBytes = new byte[returnMessage.Length - 2];
                for (int i = 0; i < returnMessage.Length - 2; i++)
                {
                    crcdMessageBytes[i] = returnMessage[i];
                }

                //apply CRC function to message bytes

                CyclicalRedundancyCheck crc = new CyclicalRedundancyCheck();
                byte[] crcCalculated = crc.CalculateCRC(crcdMessageBytes);

                // On a little-endian host both arrays hold the low byte first, the order Modbus
                // appends it, so body 01 03 00 00 00 01 followed by 84 0A passes.
                if (crcCalculated[0] == crcBytes[0] && crcCalculated[1] == crcBytes[1])
                    bytesMatch = true;
            }
            return bytesMatch;

        }

        /// <summary>
        /// ModbusAscii methods
        /// </summary>
        /// <param name="messageBytes"></param>
        /// <returns></returns>
        private byte[] getAsciiBytes(byte[] messageBytes)
        {
            // Turns binary bytes into an ASCII-mode frame of ':' then two uppercase hex characters
            // per byte then CR LF; bytes 01 03 become ':', '0', '1', '0', '3', CR, LF, seven bytes
            // in all.
            byte[] asciiArray;

            MemoryStream messageBufferMemory = new MemoryStream();
            System.IO.BinaryWriter messageBuffer = new System.IO.BinaryWriter(messageBufferMemory);

            messageBuffer.Write(colon);
            // BitConverter.ToString gives "01-03", and removing the dashes leaves exactly two
            // characters per byte.
            string hex = BitConverter.ToString(messageBytes).Replace("-", string.Empty);
            byte[] hexEncoded = Encoding.ASCII.GetBytes(hex);
            foreach(byte encodedByte in hexEncoded)
                messageBuffer.Write(encodedByte);
            messageBuffer.Write(carrageReturn);
            messageBuffer.Write(lineFeed);

            asciiArray = messageBufferMemory.ToArray();
            messageBuffer.Flush();
            messageBufferMemory.Close();

            return asciiArray;
        }
        /// <summary>
        /// Reverses the hex encoding, turning each pair of ASCII characters into one byte. An odd
        /// count is rejected with ArrayMustBeEven before parsing, since its last character would
        /// have no partner.
        /// </summary>
        public byte[] getBytesFromAscii(byte[] messageBytes)
        {
            if(messageBytes.Length % 2 != 0)
                throw new ArrayMustBeEven("Ascii character array must be even!");

            string encodedBytes = Encoding.ASCII.GetString(messageBytes);
            return StringToByteArray(encodedBytes);
        }

        /// <summary>
        /// Parses two characters at a time in base 16, upper or lower case, so "0A1F" gives 0A 1F.
        /// A non-hex character makes Convert.ToByte throw FormatException, and an odd-length string
        /// fails at the last Substring.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

    }

    public class CyclicalRedundancyCheck
    {
        /// <summary>
        /// Computes the Modbus CRC-16. It starts at 0xFFFF and folds in each byte, then shifts
        /// right eight times, XOR-ing 0xA001 whenever the bit shifted out was 1. The result comes
        /// back through BitConverter, low byte first on a little-endian host. An empty array gives
        /// FF FF, and 01 03 00 00 00 01 gives 84 0A.
        /// </summary>
        public byte[] CalculateCRC(byte[] ByteArray)
        {
            int index = 0;
            UInt16 CRC_Value = 0xFFFF;
            bool lsb = false;
            Byte[] bit = new byte[2];
            Byte xb;
            int J;
            UInt16 CRC_Check;

            while (index <= ByteArray.Length - 1)
            {
                xb = ByteArray[index];
                bit = BitConverter.GetBytes(CRC_Value);
                // Only the low byte of the running CRC takes the data byte; the two bytes are then
                // recombined as low plus high times 256.
                bit[0] = (byte)(bit[0] ^ xb);
                CRC_Value = (UInt16)(bit[0] + bit[1] * 256);
                J = 0;

                while (J <= 7)
                {
                    bit = BitConverter.GetBytes(CRC_Value);
                    // The low bit is tested before the shift because it is the bit about to fall
                    // out, and it decides whether the polynomial is applied.
                    lsb = this.GetBit(bit[0], 0);

                    CRC_Value = (UInt16)(CRC_Value >> 1);
                    if (lsb == true)
                    {
                        CRC_Check = 0xA001;
                        CRC_Value = (UInt16)(CRC_Value ^ CRC_Check);
                    }
                    J = J + 1;
                }
                //Shift to next byte

                index = index + 1;
            }
            Byte[] crcBytes = BitConverter.GetBytes(CRC_Value);

            return crcBytes;
        }

        /// <summary>
        /// True when bit bitNumber of b is set, counting 0 as least significant; GetBit(0x05, 2) is
        /// true and GetBit(0x05, 1) is false.
        /// </summary>
        public bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) == 0 ? false : true;
        }
    }



    /// <summary>
    /// Holds one channel's device and register settings, message timing, last numeric or ASCII
    /// value, error flags and update counters; in this file only its constructor sets any of them.
    /// </summary>
    public class ModbusRtuChannelConfig
    {
        public string Channel;
        public string ChannelName { get; set; }
        public double Value { get; set; }
        public string AsciiValue { get; set; }
        public bool Active;
        public bool LogToFile;

        public ModbusRegisterInfo.ModbusRegisterType ChannelRegisterType;
        public ModbusRegisterInfo.ModbusDataValueType ChannelDataValueType;

        public byte ChDeviceAddress;
        public Int16 RegisterAddress;
        public int NumberOfRegisters { get; set; }
        public int ByteOffset { get; set; }
        public int numberOfAsciiChars { get; set; }

        /// <summary>
        /// Kept for scaling the raw register value; nothing in this library applies it.
        /// </summary>
        public double ScaleOffset;
        public double ScaleFactor;

        public bool ReadError;
        public bool UpdateError;
        public int updateCount = 0;
        public int lastUpdateCount = 0;

        public int messageDelay;
        public int messageWaitTime;


        /// <summary>
        /// A new channel defaults to a single Int16 holding register with value 0 and an empty
        /// ASCII string. numberOfAsciiChars starts at 1, and the other numbers, including
        /// ScaleFactor and the address fields, start at 0.
        /// </summary>
        public ModbusRtuChannelConfig()
        {
          ChannelRegisterType = ModbusRegisterInfo.ModbusRegisterType.HoldingRegister;
          ChannelDataValueType = ModbusRegisterInfo.ModbusDataValueType.Int16;
          Value = 0;

          numberOfAsciiChars = 1;
          AsciiValue = "";
        }
    }



}
