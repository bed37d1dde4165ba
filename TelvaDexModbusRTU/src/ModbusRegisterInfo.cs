using System;
using System.Linq;

namespace TelvaDex.ModbusRTU
{
    /// <summary>
    /// Holds the configuration and the latest result for one polled register.
    /// </summary>
    public class ModbusRegisterInfo
    {
        public enum ModbusRegisterType { InputRegister, HoldingRegister, Coil };
        public enum CommErrorType { CommTimeoutExceeded, InvalidReturnFunctionCode, 
            CheckByteError, ValueConversionError, None };

        //value storage.  Only one should be used
        public double registerValue = 0;
        public string AsciiValue;
        
        public string Name { get; set; }
        public byte DeviceAddress { get; set; }
        public short RegisterAddress { get; set; }
        public bool ReadError { get; set; }
        public int readErrorCount;
        
        /// <summary>
        /// The serial services flag a register in error once its readErrorCount goes above this.
        /// </summary>
        public readonly int MaxErrorCount = 3;
        public int UpdateCount { get; set; }
        
        /// <summary>
        /// The CommError bool is set true if a read or write fails.  It is
        /// set as false if the read or write succeeds.
        /// </summary>
        public bool CommError { get; set; }
        public ModbusRegisterType RegisterType { get; set; }

        /// <summary>
        /// This is the expected datatype returned for the specific modbus address.
        /// </summary>
            public ModbusDataValueType DataValueType { get; set; }
        /// <summary>
        /// Int32Swapped, UInt32Swapped and SingleFloatSwapped are sent with the low 16-bit word
        /// first.
        /// </summary>
        public enum ModbusDataValueType { Bool, Byte, Sbyte, Int16,UInt16, Int32, Int32Swapped, UInt32, 
            UInt32Swapped, Int64, UInt64, SingleFloat, SingleFloatSwapped, DoubleFloat, ASCII };
 
        /// <summary>
        /// the number of bytes prior to the desired value in the modbus return message.
        /// the default is 0
        /// </summary>
        public int ByteOffset { get; set; }
        /// <summary>
        /// this is the number of consequetive registers to read from with one read message.
        /// the max number of registers that can be read in one message is limited by the
        /// modbus specification.
        /// </summary>
        public short NumberOfRegisters { get; set; }

        public CommErrorType ModbusRegisterErrorType { get; set; }
        public string errorInfo { get; set; }

        public double ScaleOffset { get; set; }
        public double ScaleFactor { get; set; }

        /// <summary>
        /// the delay between sending the first message and the second message in milliseconds
        /// </summary>
        public int messageDelay;

        /// <summary>
        /// Defaults to 1, so an ASCII register reads one character unless this is set.
        /// </summary>
        public int numOfAsciiChars = 1;
        public int messageWaitTime;
        /// <summary>
        /// Sent as the protocol id field of each read request.
        /// </summary>
        public byte protocolID;
    }
}
