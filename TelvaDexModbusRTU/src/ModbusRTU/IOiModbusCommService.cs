/*
 * Declares the contract for a Modbus polling service. It is started and stopped, and registers are
 * added by name with their device, register, value type and timing. Each result comes back as a
 * ModbusTransferValues, looked up by index or by name.
 */
using System;

using TelvaDex.ModbusRTU;

namespace ModbusRTU
{
    public interface IOiModbusCommService
    {
        void start();
        bool checkForCommError();
        void stop();
        void addModbusReadRegister(string name, byte deviceAddress, Int16 registerAddress, TelvaDex.ModbusRTU.ModbusRegisterInfo.ModbusRegisterType registerType, TelvaDex.ModbusRTU.ModbusRegisterInfo.ModbusDataValueType dataValueType, int MessageDelay, int NumberOfRegisters, int ByteOffset,int numOfAsciiChars, int messageWaitTime);
        ModbusTransferValues getRegisterValuesUsingIndex(int indexNum);
        ModbusTransferValues getRegisterValue(string registerName);
    }
}
