/*
 * Polls a list of Modbus registers over one TCP connection on thread-pool timers and keeps each
 * register's latest value and error state for callers to read. start connects and arms a 100 ms
 * polling timer; if the connect fails, it arms a one-second reconnect timer whose callback calls
 * start again. Each poll pass disarms its timer, reads every register in list order and converts
 * the reply with TcpByteValueConverter. The pass then re-arms the timer unless stop has set the
 * force-stop flag. The register list is shared between the timer thread and callers under
 * _modbusRegistersLockObject, while the connection flag _commError has its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TelvaDex.ModbusRTU
{
    public class ModbusTCPCommsService : global::ModbusRTU.IOiModbusCommService
    {
        public object _modbusRegistersLockObject = new object();
        /// <summary>
        /// Starts true, so checkForCommError reports an error until a first connect succeeds.
        /// </summary>
        private bool _commError = true;
        private object _commErrorObject = new object();

        private int _commErrorCount;
        
        private object _failedReadAttemptsObject = new object();
        private int _failedReadAttempts;
        public ModbusTCPComms _modbusTCPComms = new ModbusTCPComms();
        public List<ModbusRegisterInfo> _modbusRegisters = new List<ModbusRegisterInfo>();
        public List<Byte> _responseBytes = new List<byte>();
        public object _responseBytesLockObject = new object();
        /// <summary>
        /// Set by stop and cleared by start; the poll and reconnect callbacks check it before they
        /// re-arm or reconnect.
        /// </summary>
        private bool _threadingTimerForceStop = false;

        //timers used so we don't use the C# thread.sleep method
        private System.Threading.Timer _threadingTimer;
        private System.Threading.Timer _reconnectTimer;
        private int _currentRegisterCount;
        private System.Threading.Timer _waitTimer;
        private DateTime _lastSent;
        private DateTime _waitTimeStart;

        public string _ipAddress { get; set; }
        public int _port { get; set; }

        public ModbusTCPCommsService()
        {
            // Both timers are created disarmed, with Timeout.Infinite as due time and period, and
            // start arms one of them.
            _threadingTimer = new System.Threading.Timer(threadingTimerCallbackobject, null,
                Timeout.Infinite, Timeout.Infinite);
            _reconnectTimer = new System.Threading.Timer(recconnectTimerCallbackobject, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region IOiModbusCommService Members

        public void start(string IPAddress, int Port)
        {
            _ipAddress = IPAddress;
            _port = Port;
            // A new ModbusTCPComms is created on every start, so each reconnect attempt opens a
            // fresh client.
            _modbusTCPComms = new ModbusTCPComms();
            _threadingTimerForceStop = false;
            //just incase we are holding over incorrect data from a 
            //previous session, set commError to true
            lock(_commErrorObject)
            {
                _commError = true;
            }

            try
            {
                _modbusTCPComms.Connect(IPAddress, Port);

                lock (_commErrorObject)
                {
                    _commError = false;
                }
                //start timer.  Timer callback give amount of time in intervals
                //before timer is run again.
                _threadingTimer.Change(100, 100);
            }
            catch
            {
                lock (_commErrorObject)
                {
                    _commError = true;
                }
                // Retries once per second: TryReConnect disarms this timer and calls start, which
                // arms it again if the attempt fails. With no stored address, as when the
                // parameterless start runs first, every attempt fails and this loop goes on until
                // stop.
                _reconnectTimer.Change(1000, 1000);
            }
        }

        public bool checkForCommError()
        {
            bool returnValue;
            lock (_commErrorObject)
            {
                returnValue = _commError;
            }

            return returnValue;
        }

        public void stop()
        {
            // Set before the timers are stopped so a pass already running does not re-arm a timer.
            _threadingTimerForceStop = true;
            _threadingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
            //cant close the connection until the pass ends
            Thread.Sleep(1000);
            // The client is closed only when the last connect succeeded; after a failed first
            // connect, _client is still null.
            if (!checkForCommError())
            {
                _modbusTCPComms.Close();
            }
        }

        public void addModbusReadRegister(string name, byte deviceAddress, short registerAddress, ModbusRegisterInfo.ModbusRegisterType registerType,
            ModbusRegisterInfo.ModbusDataValueType dataValueType, int MessageDelay, int NumberOfRegisters, int ByteOffset, int numOfAsciiChars,
            int messageWaitTime)
        {
            ModbusRegisterInfo register = new ModbusRegisterInfo();

            register.Name = name;
            register.DeviceAddress = deviceAddress;
            register.RegisterAddress = registerAddress;
            register.registerValue = 0;
            register.RegisterType = registerType;
            register.DataValueType = dataValueType;
            register.messageDelay = MessageDelay;
            register.ByteOffset = ByteOffset;
            // NumberOfRegisters is narrowed to short, and it also sizes the response buffer in
            // ReadValuesModbusTCP.
            register.NumberOfRegisters = (short)NumberOfRegisters;
            register.numOfAsciiChars = numOfAsciiChars;
            register.messageWaitTime = messageWaitTime;

            //lest add lock statement around this to keep anything from
            //accessing the register while it's being added and causing
            //an exception to be thrown.
            lock (_modbusRegistersLockObject)
            {
                _modbusRegisters.Add(register);
            }
        }

        /// <summary>
        /// Indexes follow the order of the addModbusReadRegister calls, and an index outside the
        /// list throws ArgumentOutOfRangeException. All fields are copied under the lock, so they
        /// come from a single completed read.
        /// </summary>
        public ModbusTransferValues getRegisterValuesUsingIndex(int indexNum)
        {
            ModbusTransferValues returnValues = new ModbusTransferValues();
            lock (_modbusRegistersLockObject)
            {
                returnValues.registerValue = _modbusRegisters[indexNum].registerValue;
                returnValues.CommError = _modbusRegisters[indexNum].CommError;
                returnValues.UpdateCount = _modbusRegisters[indexNum].UpdateCount;
                returnValues.CommErrorTypeEnum = _modbusRegisters[indexNum].ModbusRegisterErrorType;

                returnValues.AsciiValue = _modbusRegisters[indexNum].AsciiValue;
            }

            return returnValues;
        }
        
        /// <summary>
        /// Returns the first register whose Name matches and copies only its value, CommError and
        /// UpdateCount. With no match, the new ModbusTransferValues comes back without register
        /// data.
        /// </summary>
        public ModbusTransferValues getRegisterValue(string registerName)
        {
            ModbusTransferValues returnValues = new ModbusTransferValues();
            //starts checking from the begining of the Modbus registers
            lock (_modbusRegistersLockObject)
            {
                foreach (ModbusRegisterInfo register in _modbusRegisters)
                {
                    if (register.Name == registerName)
                    {
                        returnValues.registerValue = register.registerValue;
                        returnValues.CommError = register.CommError;
                        returnValues.UpdateCount = register.UpdateCount;
                        break;
                    }
                }
            }
            return returnValues;
        }

        private void threadingTimerCallbackobject(object state)
        {
            ReadValuesModbusTCP();
        }

        private void recconnectTimerCallbackobject(object state)
        {
            TryReConnect();
        }

        private void TryReConnect()
        {
            //turn off autoreset
            _reconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);

            //only restart if the user did not request a stop
            if (!_threadingTimerForceStop)
            {
                start(_ipAddress, _port);
            }
        }

        /// <summary>
        /// Stops the timer on entry and re-arms it at the end of the pass unless stopped.
        /// </summary>
        private void ReadValuesModbusTCP()
        {
            //stop the timer
            _threadingTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Count is read outside the lock. The lock is taken for each register and held across
            // its network round trip, so the getters and addModbusReadRegister wait only for the
            // register being read, not for the whole pass.
            for (int i = 0; i < _modbusRegisters.Count; i++)
            {
                //send a mesage for each register.
                byte[] responseReadBuffer = new byte[0];
                lock (_modbusRegistersLockObject)
                {
                    try
                    {
                        Int16 TransactionID = 0;
                        // Transaction ids follow the list index, and from index 32767 on they are
                        // all 0.
                        if (i < 32767)
                        {
                            TransactionID = (Int16)i;
                        }
                        // Example: 2 registers give a 19-byte buffer, and a reply of 9 header
                        // bytes plus 4 data bytes fills the first 13 before readResponse stops.
                        Int16 responseLength = (Int16)(11 + 4 * (_modbusRegisters[i].NumberOfRegisters));

                        responseReadBuffer = _modbusTCPComms.ReadRegisters(TransactionID, _modbusRegisters[i].protocolID,
                            _modbusRegisters[i].DeviceAddress, _modbusRegisters[i].RegisterAddress,
                            _modbusRegisters[i].NumberOfRegisters, responseLength, 
                            _modbusRegisters[i].RegisterType);

                        // Reached only when ReadRegisters returned without throwing. The converter
                        // reports data that is too short as double.MinValue or an empty string
                        // rather than an exception, so such a result still leaves CommError false.
                        _modbusRegisters[i].CommError = false;
                        _modbusRegisters[i].readErrorCount = 0;

                        TcpByteValueConverter converter = new TcpByteValueConverter();
                        if (_modbusRegisters[i].DataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                        {
                            _modbusRegisters[i].AsciiValue = converter.convertValueFromReturnedBytes(responseReadBuffer,
                                _modbusRegisters[i].DataValueType, _modbusRegisters[i].ByteOffset,
                                _modbusRegisters[i].numOfAsciiChars, TcpByteValueConverter.ModbusProtocolType.ModbusTcpMessage);
                        }
                        else
                        {
                            _modbusRegisters[i].registerValue = converter.convertValueFromReturnedBytes(responseReadBuffer,
                                _modbusRegisters[i].DataValueType, _modbusRegisters[i].ByteOffset,
                                TcpByteValueConverter.ModbusProtocolType.ModbusTcpMessage);
                        }
                    }
                    catch
                    {
                        // A failed read marks only this register: _commError stays false and no
                        // reconnect is scheduled, so the next pass tries the same connection
                        // again.
                        _failedReadAttempts++;
                        _modbusRegisters[i].CommError = true;
                        _modbusRegisters[i].registerValue = 0;
                        _modbusRegisters[i].AsciiValue = "?";
                        // The cap keeps the count from overflowing to a negative value.
                        if (_modbusRegisters[i].readErrorCount != int.MaxValue)
                        {
                            //add 1 to the read error count
                            _modbusRegisters[i].readErrorCount += 1;
                        }
                    }
                }
            }

            // Re-arming only here, after the whole pass, means each pass starts 100 ms after the
            // previous one ends.
            if (!_threadingTimerForceStop)
            {
                _threadingTimer.Change(100, 100);
            }
        }

        #endregion

        #region IOiModbusCommService Members


        public void start()
        {
            // Reuses the address and port stored by the last start(address, port); before one has
            // run, both are unset and the connect fails.
            start(_ipAddress, _port);
        }

        #endregion
    }
}
