/*
 * Carries one register's result to callers: its numeric or ASCII value, update count, error flag,
 * error type and error text.
 */
namespace TelvaDex.ModbusRTU
{
    public struct ModbusTransferValues
    {
        public double registerValue;
        public bool CommError;
        public int UpdateCount;
        public ModbusRegisterInfo.CommErrorType CommErrorTypeEnum;
        public string AsciiValue;
        public string errorInfo;
    }
}
