using System;
using System.Linq;
using System.Text;

namespace TelvaDex.ModbusRTU
{
    /// <summary>
    /// Extracts typed values from a raw response by skipping the protocol header and then
    /// ByteOffset further bytes.
    /// </summary>
    public class TcpByteValueConverter
    {
        public enum ModbusProtocolType { ModbusRtuMessage, ModbusTcpMessage }

        public string convertValueFromReturnedBytes(Byte[] ReturnedBytes,
            ModbusRegisterInfo.ModbusDataValueType dataValueType,
            int byteOffset, int numberOfChars, ModbusProtocolType ProtocolType)
        {
            string returnValue = "";

            //cut off the beginning bytes to get the data
            int numOfBeginningBytes = 3;
            if (ProtocolType == ModbusProtocolType.ModbusRtuMessage)
            {
                numOfBeginningBytes = 3;
            }
            if (ProtocolType == ModbusProtocolType.ModbusTcpMessage)
            {
                // A Modbus TCP response has a 7-byte MBAP header, 1 function code byte and 1 byte
                // count before the data, so 9 bytes are skipped. RTU has an address, function code
                // and byte count, so 3 are skipped.
                numOfBeginningBytes = 9;
            }
            // If the offset would leave no data, it is dropped and the data starts right after the
            // header. For example, a 10-byte TCP response with offset 4 is read from index 9.
            if (ReturnedBytes.Length - numOfBeginningBytes - byteOffset <= 0)
            {
                byteOffset = 0;
            }
            // If the response is shorter than the header, this size is negative and the allocation
            // throws. That happens before the try block, so the exception reaches the caller.
            byte[] newByteArray = new byte[ReturnedBytes.Length - numOfBeginningBytes - byteOffset];
            for (int i = 0; i < (ReturnedBytes.Length - numOfBeginningBytes - byteOffset); i++)
            {
                newByteArray[i] = ReturnedBytes[i + numOfBeginningBytes + byteOffset];
            }
            try
            {
                //if it is asking for an ascii value
                //and if there are enough bytes to convert
                //then convert it
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII &&
                    newByteArray.Length >= numberOfChars)
                {
                    Byte[] asciiBytes = new Byte[numberOfChars];
                    for (int i = 0; i < numberOfChars; i++)
                    {
                        asciiBytes[i] = newByteArray[i];
                    }
                    returnValue = Encoding.ASCII.GetString(asciiBytes);
                }
            }
            catch
            {
            }

            return returnValue;
        }

        /// <summary>
        /// Returns double.MinValue whenever the data is too short for the requested type or a
        /// conversion throws. Callers cannot tell this apart from a real reading.
        /// </summary>
        public double convertValueFromReturnedBytes(Byte[] ReturnedBytes,
            ModbusRegisterInfo.ModbusDataValueType dataValueType,
            int byteOffset, ModbusProtocolType ProtocolType)
        {
            //cut off the beginning bytes to get the data
            int numOfBeginningBytes = 3;
            if (ProtocolType == ModbusProtocolType.ModbusRtuMessage)
            {
                numOfBeginningBytes = 3;
            }
            if (ProtocolType == ModbusProtocolType.ModbusTcpMessage)
            {
                numOfBeginningBytes = 9;
            }
            if (ReturnedBytes.Length - numOfBeginningBytes - byteOffset <= 0)
            {
                byteOffset = 0;
            }
            byte[] newByteArray = new byte[ReturnedBytes.Length - numOfBeginningBytes - byteOffset];
            for (int i = 0; i < (ReturnedBytes.Length - numOfBeginningBytes - byteOffset); i++)
            {
                newByteArray[i] = ReturnedBytes[i + numOfBeginningBytes + byteOffset];
            }

            // double.MinValue is also the result for any data type with no case below.
            double returnValue=double.MinValue;
            try
            {
            switch (dataValueType)
            {
                //if data value is bool
                //and there is enough bytes to convert
                //then convert the byte to a bool, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.Bool:
                    if (newByteArray.Length >= 1)
                    {
                        // Converts to true when the first data byte is nonzero, so the result is 1
                        // or 0.
                        Boolean tempBoolean = BitConverter.ToBoolean(newByteArray, 0);
                        returnValue = Convert.ToDouble(tempBoolean);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is byte
                //and there is enough bytes to convert
                //then convert the byte to an unsigned byte, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.Byte:
                        if (newByteArray.Length >= 1)
                        {
                            Byte tempByte = newByteArray[0];
                            returnValue = Convert.ToDouble(tempByte);
                            break;
                        }
                        else
                        {
                            returnValue = double.MinValue;
                            break;
                        }
                //if data value is double float
                //and there is enough bytes to convert
                //then convert the byte to a double, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.DoubleFloat:
                        if (newByteArray.Length >= 8)
                        {
                            byte[] tempByteArr = new byte[8];
                            for (int i = 0; i < 8; i++)
                            {
                                tempByteArr[i] = newByteArray[i];
                            }
                            // Reversing the bytes on a little-endian host turns the big-endian
                            // wire order into the order BitConverter expects.
                            tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                            returnValue = BitConverter.ToDouble(tempByteArr, 0);
                            break;
                        }
                        else
                        {
                            returnValue = double.MinValue;
                            break;
                        }
                //if data value is int16
                //and there is enough bytes to convert
                //then convert the byte to an int16, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.Int16:
                        if (newByteArray.Length >= 2)
                        {
                            byte[] tempByteArr = new byte[2];
                            tempByteArr[0] = newByteArray[0];
                            tempByteArr[1] = newByteArray[1];
                            tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                            returnValue = BitConverter.ToInt16(tempByteArr, 0);
                            break;
                        }
                        else
                        {
                            returnValue = double.MinValue;
                            break;
                        }
                //if data value is int32
                //and there is enough bytes to convert
                //then convert the byte to an int32, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.Int32:
                    if (newByteArray.Length >= 4)
                    {
                        byte[] tempByteArr = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            tempByteArr[i] = newByteArray[i];
                        }
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        returnValue = BitConverter.ToInt32(tempByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is int32 swapped
                //and there is enough bytes to convert
                //then convert the byte to an int32, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.Int32Swapped:
                    if (newByteArray.Length >= 4)
                    {
                        byte[] tempByteArr = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            tempByteArr[i] = newByteArray[i];
                        }
                        // The device sends the low 16-bit word first: wire bytes A B C D are read
                        // as the value C D A B.
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        byte[] returnByteArr = new byte[4];
                        returnByteArr[0] = tempByteArr[2];
                        returnByteArr[1] = tempByteArr[3];
                        returnByteArr[2] = tempByteArr[0];
                        returnByteArr[3] = tempByteArr[1];

                        returnValue = BitConverter.ToInt32(returnByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is int64
                //and there is enough bytes to convert
                //then convert the byte to an int64, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.Int64:
                    if (newByteArray.Length >= 8)
                    {
                        byte[] tempByteArr = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            tempByteArr[i] = newByteArray[i];
                        }
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        returnValue = BitConverter.ToInt64(tempByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is sbyte
                //and there is enough bytes to convert
                //then convert the byte to an signed byte, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.Sbyte:
                    if (newByteArray.Length >= 1)
                    {
                        sbyte tempSByte = unchecked((sbyte)newByteArray[0]);
                        returnValue = tempSByte;
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is single float
                //and there is enough bytes to convert
                //then convert the byte to a float, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.SingleFloat:
                    if (newByteArray.Length >= 4)
                    {
                        byte[] tempByteArr = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            tempByteArr[i] = newByteArray[i];
                        }
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        returnValue = BitConverter.ToSingle(tempByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is single float swapped
                //and there is enough bytes to convert
                //then convert the byte to a float, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.SingleFloatSwapped:
                    if (newByteArray.Length >= 4)
                    {
                        byte[] tempByteArr = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            tempByteArr[i] = newByteArray[i];
                        }
                        // After reversal, the two 16-bit halves are swapped, for devices that send
                        // the low word first. Wire bytes A B C D become D C B A, then B A D C.
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        byte[] returnByteArr = new byte[4];
                        returnByteArr[0] = tempByteArr[2];
                        returnByteArr[1] = tempByteArr[3];
                        returnByteArr[2] = tempByteArr[0];
                        returnByteArr[3] = tempByteArr[1];

                        returnValue = BitConverter.ToSingle(returnByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is uint16
                //and there is enough bytes to convert
                //then convert the byte to an uint16, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.UInt16:
                    if (newByteArray.Length >= 2)
                    {
                        byte[] tempByteArr = new byte[2];
                        tempByteArr[0] = newByteArray[0];
                        tempByteArr[1] = newByteArray[1];
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        returnValue = BitConverter.ToUInt16(tempByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is uint32
                //and there is enough bytes to convert
                //then convert the byte to an uint32, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.UInt32:
                    if (newByteArray.Length >= 4)
                    {
                        byte[] tempByteArr = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            tempByteArr[i] = newByteArray[i];
                        }
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        returnValue = BitConverter.ToUInt32(tempByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is uint32 swapped
                //and there is enough bytes to convert
                //then convert the byte to an uint32, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.UInt32Swapped:
                    if (newByteArray.Length >= 4)
                    {
                        byte[] tempByteArr = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            tempByteArr[i] = newByteArray[i];
                        }
                        // The device sends the low 16-bit word first: wire bytes A B C D are read
                        // as the value C D A B.
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        byte[] returnByteArr = new byte[4];
                        returnByteArr[0] = tempByteArr[2];
                        returnByteArr[1] = tempByteArr[3];
                        returnByteArr[2] = tempByteArr[0];
                        returnByteArr[3] = tempByteArr[1];

                        returnValue = BitConverter.ToUInt32(returnByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
                //if data value is uint64
                //and there is enough bytes to convert
                //then convert the byte to an uint64, which then gets converted to a double
                case ModbusRegisterInfo.ModbusDataValueType.UInt64:
                    if (newByteArray.Length >= 8)
                    {
                        byte[] tempByteArr = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            tempByteArr[i] = newByteArray[i];
                        }
                        tempByteArr = changeBytesToNetworkOrder(tempByteArr);
                        returnValue = BitConverter.ToUInt64(tempByteArr, 0);
                        break;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                        break;
                    }
            }
            }
            catch
            {
                returnValue = double.MinValue;
            }
            return returnValue;
        }

        /// <summary>
        /// Returns a reversed copy on little-endian hosts. Otherwise it returns the input as it is.
        /// </summary>
        private byte[] changeBytesToNetworkOrder(byte[] byteArray)
        {
            byte[] returnByteArray = byteArray;
            if (BitConverter.IsLittleEndian)
            {
                returnByteArray = byteArray.Reverse().ToArray();
            }
            return returnByteArray;
        }
    }
}
