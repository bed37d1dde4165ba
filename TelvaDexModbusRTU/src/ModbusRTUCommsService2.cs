/*
 * Polls a list of Modbus RTU registers over one serial port, one request at a time, driven by
 * three System.Threading timers rather than a loop. start connects through ModbusRTUComms and arms
 * the wait timer. waitBeforeNextMessage sends the next register's request once the wait has
 * passed, then arms the poll timer. ReadValuesModbusRTU polls the port every 10 ms, collecting the
 * 3-byte header through readNumberOfMessageBytes and the rest through readData, and goes back to
 * the wait timer when a reply is complete, rejected or timed out. Each callback disarms its own
 * timer on entry and arms the next, so the steps form a chain. Values, error flags and counters
 * live in the shared ModbusRegisterInfo list, read through the getters under
 * _modbusRegistersLockObject, and repeated failures hand over to a one-second reconnect timer that
 * disconnects and calls start again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace TelvaDex.ModbusRTU
{
    public class ModbusRTUCommsService2
    {
        #region Properties
        /// <summary>
        /// These four settings are copied to the SerialPort in start, so a change takes effect on
        /// the next start or reconnect.
        /// </summary>
        public string _serialPortName { get; set; }
        public int _baudRate { get; set; }
        public Parity _parity { get; set; }
        public StopBits _stopBits { get; set; }

        private int _commErrorCount = 0;

        private object _commErrorObject = new object();
        /// <summary>
        /// Starts true, so checkForCommError reports an error until the first successful connect in
        /// start; always read and written under _commErrorObject.
        /// </summary>
        private bool _commError = true;

        /// <summary>
        /// Counts consecutive timeouts and rejected replies, and is set straight to 4 on a port,
        /// read or send failure. Once it is above 3, the next poll tick flags a comm error and arms
        /// the reconnect timer. A finished reply or a reconnect sets it back to 0.
        /// </summary>
        private int _failedReadAttempts = 0;
        private object _failedReadAttemptsObject = new object();
        /// <summary>
        /// Used for connect, disconnect, sending requests, receiving reply bytes and the CRC check;
        /// SendNextReadRegisterRequest also reaches its _serialPort directly to discard buffers.
        /// </summary>
        public ModbusRTUComms _modbusRTUComms = new ModbusRTUComms();
        /// <summary>
        /// List order is polling order and the index used by getRegisterValuesUsingIndex. The lock
        /// object also guards _responseBytes and the serial reads in this class, so the getters
        /// wait while readData sleeps and reads.
        /// </summary>
        public List<ModbusRegisterInfo> _modbusRegisters = new List<ModbusRegisterInfo>();
        public object _modbusRegistersLockObject = new object();
        /// <summary>
        /// Not used.
        /// </summary>
        private byte[] _firstThreeBytes = new byte[3];
        /// <summary>
        /// Set by stop and during TryReConnect. Callbacks check it before re-arming a timer, so a
        /// stopped service stops rescheduling itself.
        /// </summary>
        private bool _threadingTimerForceStop = false;

        /// <summary>
        /// Poll timer: runs ReadValuesModbusRTU while a reply is expected.
        /// </summary>
        private Timer _threadingTimer;
        /// <summary>
        /// Runs TryReConnect one second after a connect failure or after too many failed reads.
        /// </summary>
        private Timer _reconnectTimer;
        /// <summary>
        /// Pacing timer: checks whether the register's messageWaitTime has passed before the next
        /// request is sent.
        /// </summary>
        private Timer _waitTimer;
        /// <summary>
        /// Both values are in milliseconds and serve as due time and period. Each callback disarms
        /// its timer on entry, so the period only matters if a callback never runs to that point.
        /// </summary>
        private int _pullTimerInterval = 10;
        private int _waitTimerInterval = 20;

        int _currentRegisterCount = 0; // keeps track of which register to read next, could use a max count too, this just allows us to go through list in order and repeat when done.
        /// <summary>
        /// Data byte count taken from the third header byte. A complete reply is 3 header bytes,
        /// plus this many data bytes, plus 2 CRC bytes.
        /// </summary>
        int _currentNumberOfBytesToRead = 0;
        /// <summary>
        /// Function code taken from the second header byte; compared with 3 for holding registers
        /// and 4 otherwise.
        /// </summary>
        int _currentFunctionCode = 0;
        /// <summary>
        /// True once all 3 header bytes of the current reply are in _responseBytes; cleared when a
        /// reply finishes and before each request.
        /// </summary>
        bool _firstBytesRead = false;
        public object _responseBytesLockObject = new object();
        /// <summary>
        /// Collects the current reply across poll ticks, header first, and is cleared before each
        /// new request.
        /// </summary>
        public List<byte> _responseBytes = new List<byte>();
        /// <summary>
        /// Extra milliseconds added to each register's messageDelay in the sleep in readData.
        /// </summary>
        public int _messageReadDelay = 0;
        /// <summary>
        /// Time of the last successful send; ReadValuesModbusRTU gives up on a reply 500 ms after
        /// it.
        /// </summary>
        DateTime _lastSent;
        /// <summary>
        /// Start of the current gap between requests, compared with the register's messageWaitTime.
        /// </summary>
        DateTime _waitTimeStart;
        public SerialPort _serialPort;
        #endregion




        #region Constructors
        /// <summary>
        /// Sets default port settings and creates all three timers disarmed (due time and period
        /// -1), so nothing runs until start; the SerialPort itself is configured only in start.
        /// </summary>
        public ModbusRTUCommsService2()// for console progarmms
        {
            _serialPortName = "COM 1";
            _baudRate = 9600;
            _parity = Parity.None;
            _stopBits = StopBits.One;
            _threadingTimer = new Timer(threadingTimerCallbackobject, null, -1, -1);
            _reconnectTimer = new Timer(recconnectTimerCallbackobject, null, -1, -1);
            _waitTimer = new Timer(waitTimerCallbackobject, null, -1, -1);

            _serialPort = new SerialPort();

        }
        #endregion

        #region Start and stop
        public void start()
        {
            // Copied again on every start, including each reconnect, with 8 data bits fixed.
            _serialPort.PortName = _serialPortName;
            _serialPort.BaudRate = _baudRate;
            _serialPort.Parity = _parity;
            _serialPort.StopBits = _stopBits;
            _serialPort.DataBits = 8;


            // Cleared so callbacks may re-arm timers again, also after TryReConnect has set it.
            _threadingTimerForceStop = false;
            // The flag is raised before connecting, so a reader sees an error while connect is
            // still under way.
            lock (_commErrorObject)
            {
                _commError = true;
            }
            try
            {
                _modbusRTUComms.connect(_serialPort);
                lock (_commErrorObject)
                {
                    _commError = false;
                }
            }
            catch
            {
                lock (_commErrorObject)
                {
                    _commError = true;
                }
                // On failure polling is not started. The reconnect timer retries every second
                // through TryReConnect, which calls start again.
                _reconnectTimer.Change(1000, 1000);
            }

            bool commError;
            lock (_commErrorObject)
            {
                commError = _commError;
            }

            // On success the wait timer sends the first request once the wait has passed;
            // SendNextReadRegisterRequest chooses which register that is.
            if (!commError)
            {
                _waitTimeStart = DateTime.Now;
                _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
            }

        }

        /// <summary>
        /// Reports only the service-level flag; per-register errors come back in the values
        /// returned by the getters.
        /// </summary>
        public bool checkForCommError()
        {
            bool commError;
            lock (_commErrorObject)
            {
                commError = _commError;
            }

            return commError;
        }

        /// <summary>
        /// Timer callbacks run on thread-pool threads, and each one only forwards to its step
        /// method.
        /// </summary>
        private void threadingTimerCallbackobject(object state)
        {
            ReadValuesModbusRTU();
        }

        private void recconnectTimerCallbackobject(object state)
        {
            TryReConnect();
        }

        private void waitTimerCallbackobject(object state)
        {
            waitBeforeNextMessage();
        }

        /// <summary>
        /// Disarms the reconnect timer first so its one-second period does not fire again during
        /// this attempt. Unless stop has run, it halts polling and raises the force-stop flag so a
        /// callback still running does not re-arm a timer. It then drops any partial header,
        /// disconnects, clears the failure counters and calls start. start clears the flag again
        /// and, if it fails once more, re-arms this timer.
        /// </summary>
        private void TryReConnect()
        {
            _reconnectTimer.Change(-1, -1);
            if (!_threadingTimerForceStop)
            {
                _threadingTimer.Change(-1, -1);
                _reconnectTimer.Change(-1, -1);
                _threadingTimerForceStop = true;
                _firstBytesRead = false;
                _modbusRTUComms.disconnect();
                _commErrorCount = 0;
                _failedReadAttempts = 0;
                start();
            }
        }

        /// <summary>
        /// The one-second sleep gives a running callback time to finish before the timers are
        /// disposed.
        /// </summary>
        public void stop()
        {
            // Raised first so a callback already running does not re-arm a timer after it has been
            // stopped.
            _threadingTimerForceStop = true;
            _threadingTimer.Change(-1, -1);
            _waitTimer.Change(-1, -1);
            _reconnectTimer.Change(-1, -1);
            Thread.Sleep(1000);
            // Once disposed, the timers cannot be re-armed: Change on a disposed Timer throws
            // ObjectDisposedException, so start cannot run polling again on this instance.
            _threadingTimer.Dispose();
            _waitTimer.Dispose();
            _reconnectTimer.Dispose();
            _modbusRTUComms.disconnect();
        }

        #endregion

        #region Modbus Register Record

        /// <summary>
        /// Appends one register to the polling list under the lock, so it may be called while
        /// polling runs. Its position becomes its index, and names are not checked for duplicates.
        /// NumberOfRegisters is narrowed to short. messageDelay and messageWaitTime are
        /// milliseconds, used by readData and waitBeforeNextMessage.
        /// </summary>
        public void addModbusRTUReadRegister(string name, byte deviceAddress, short registerAddress, ModbusRegisterInfo.ModbusRegisterType registerType, ModbusRegisterInfo.ModbusDataValueType dataValueType, int MessageDelay, int NumberOfRegisters, int ByteOffset, int numOfAsciiChars, int messageWaitTime)
        {
            ModbusRegisterInfo modbusRegisterInfo = new ModbusRegisterInfo();
            modbusRegisterInfo.Name = name;
            modbusRegisterInfo.DeviceAddress = deviceAddress;
            modbusRegisterInfo.RegisterAddress = registerAddress;
            modbusRegisterInfo.registerValue = 0; // we will check commerror so this will be okay. (default was set to false, but that is a valid value that has meaning)
            modbusRegisterInfo.RegisterType = registerType;
            modbusRegisterInfo.DataValueType = dataValueType;
            modbusRegisterInfo.messageDelay = MessageDelay;
            modbusRegisterInfo.ByteOffset = ByteOffset;
            modbusRegisterInfo.NumberOfRegisters = (short)NumberOfRegisters;
            modbusRegisterInfo.numOfAsciiChars = numOfAsciiChars;
            modbusRegisterInfo.messageWaitTime = messageWaitTime;
            lock (_modbusRegistersLockObject)
            {
                _modbusRegisters.Add(modbusRegisterInfo);
            }
        }

        /// <summary>
        /// Copies one register's state into a new ModbusTransferValues under the lock, so the
        /// caller gets a consistent snapshot. An index outside the list throws
        /// ArgumentOutOfRangeException from the List indexer.
        /// </summary>
        public ModbusTransferValues getRegisterValuesUsingIndex(int indexNum)
        {
            ModbusTransferValues returnValue = new ModbusTransferValues();

            lock (_modbusRegistersLockObject)
            {
                returnValue.registerValue = _modbusRegisters[indexNum].registerValue;
                returnValue.CommError = _modbusRegisters[indexNum].CommError;
                returnValue.UpdateCount = _modbusRegisters[indexNum].UpdateCount;
                returnValue.CommErrorTypeEnum = _modbusRegisters[indexNum].ModbusRegisterErrorType;
                returnValue.AsciiValue = _modbusRegisters[indexNum].AsciiValue;
            }


            return returnValue;
        }

        /// <summary>
        /// Searches the list in order and stops at the first register with this name. Only the
        /// value, CommError and UpdateCount are copied here. An unknown name returns the new
        /// ModbusTransferValues with none of these set.
        /// </summary>
        public ModbusTransferValues getRegisterValue(string registerName)
        {
            ModbusTransferValues returnValue = new ModbusTransferValues();

            lock (_modbusRegistersLockObject)
            {
                foreach (ModbusRegisterInfo modbusRegisterInfo in _modbusRegisters)
                {
                    if (modbusRegisterInfo.Name == registerName)
                    {
                        returnValue.registerValue = modbusRegisterInfo.registerValue;
                        returnValue.CommError = modbusRegisterInfo.CommError;
                        returnValue.UpdateCount = modbusRegisterInfo.UpdateCount;
                        break;
                    }
                }
            }
            return returnValue;
        }
        #endregion



        /// <summary>
        /// One poll tick. It disarms its own timer, then ends in one of these ways: hand-over to
        /// reconnect after too many failures, header check, body read through readData, timeout, or
        /// another 10 ms wait. Exits that finish a request arm the wait timer; the others re-arm
        /// the poll timer unless force-stopped.
        /// </summary>
        private void ReadValuesModbusRTU()
        {
            _threadingTimer.Change(-1, -1);  // fancy way of stopping the thread
            bool messageBytesReadError = false;
            // More than 3 failures: mark the service in error and leave recovery to the reconnect
            // timer. The poll timer stays off.
            if (_failedReadAttempts > 3)
            {
                lock (_commErrorObject)
                {
                    _commError = true;
                }
                if (!_threadingTimerForceStop)
                    _reconnectTimer.Change(1000, 1000);

                return;
            }

            int bytesInSerialPort = 0;
            try
            {
                // Read under the register lock, the same lock readData holds while it reads from
                // the port.
                lock (_modbusRegistersLockObject)
                {
                    bytesInSerialPort = _serialPort.BytesToRead; // see how many bytes are waiting to be read, if the first read was done then this is the data from the response to the modbus read register request
                }
            }
            catch // if this fails the port has been closed or is not available.
            {
                // A failed BytesToRead leaves bytesInSerialPort at 0, so this tick falls through
                // to the timeout check; the next tick sees 4 and hands over to reconnect.
                _failedReadAttempts = 4;
                lock (_commErrorObject)
                {
                    _commError = true;
                }
            }

            if (bytesInSerialPort >= 3 && !_firstBytesRead) // read the first three bytes, this tells us where we are and how long the message should be.
            {
                // This may return fewer than 3 bytes. The header flag is set only once all 3 are
                // collected, which can take several ticks.
                readNumberOfMessageBytes();

                if (_responseBytes.Count >= 3)
                {
                    _firstBytesRead = true;
                    // check function code is correct
                    int checkRetFunctionCode = 4;
                    // The expected function code is 3 for holding registers and 4 for any other
                    // register type. A Modbus exception reply, whose function code has the high
                    // bit set, also fails this test.
                    if (_modbusRegisters[_currentRegisterCount].RegisterType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                        checkRetFunctionCode = 3;

                    if (_currentFunctionCode != checkRetFunctionCode)
                    {
                        messageBytesReadError = true;
                        _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.InvalidReturnFunctionCode;
                    }

                }

            }





            // Example: with a byte count of 4 and only the header buffered, 4 + 2 - 0 = 6 bytes
            // must be waiting; with 2 body bytes already in _responseBytes, 4 + 2 - 2 = 4.
            if (bytesInSerialPort >= (_currentNumberOfBytesToRead + 2 - (_responseBytes.Count - 3)) && _firstBytesRead && !messageBytesReadError) //   read the values, 2 for CRC
            {
                try
                {
                    readData();
                }
                catch
                {
                    // A read failure is treated like a lost port: the next tick sees more than 3
                    // failures and arms the reconnect timer.
                    _failedReadAttempts = 4;
                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                }
            }
            else if (!messageBytesReadError)
            {



                // Nothing complete has arrived yet, so measure the time since the request went
                // out.
                TimeSpan ts = DateTime.Now - _lastSent;
                double timeDiff = ts.TotalMilliseconds;

                if (timeDiff > 500) // 500 ms have passed and data has not arrived. Response did not arrive. " Comm Timeout exceeded"
                {
                    _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.CommTimeoutExceeded;
                    _failedReadAttempts++; // if this gets to 4 close the port, try to re connect
                    // The register keeps its last value until it has more than MaxErrorCount
                    // consecutive failures. Then it is zeroed and flagged, and its count starts
                    // again.
                    _modbusRegisters[_currentRegisterCount].readErrorCount++;
                    if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                    {
                        if (!_firstBytesRead)
                        {
                            _modbusRegisters[_currentRegisterCount].registerValue = 0;
                        }
                        else
                        {
                            _modbusRegisters[_currentRegisterCount].registerValue = 0;
                        }
                        _modbusRegisters[_currentRegisterCount].CommError = true;
                        _modbusRegisters[_currentRegisterCount].readErrorCount = 0;
                    }
                    // Move on: the wait timer later sends the next register's request, so a silent
                    // device does not hold up the others.
                    _waitTimeStart = DateTime.Now;
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                    return;

                }
                else // still waiting for bytes, keep trying again after delay.
                {
                    if (!_threadingTimerForceStop)
                        _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);

                    return;
                }





            }
            else if (messageBytesReadError)
            {
                // A wrong function code ends this request without reading the body. The leftover
                // bytes are discarded when the next request is sent.
                _failedReadAttempts++; // if this gets to 4 close the port, try to re connect
                _modbusRegisters[_currentRegisterCount].readErrorCount++;
                if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                {
                    _modbusRegisters[_currentRegisterCount].registerValue = 0;
                    _modbusRegisters[_currentRegisterCount].CommError = true;

                }

                _waitTimeStart = DateTime.Now;
                _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                return;
            }


        }

        /// <summary>
        /// Tops up _responseBytes to the 3-byte RTU header: device address, function code and byte
        /// count. It asks only for the missing bytes and copies just as many as the comms object
        /// reports in _bytesRead, so partial reads over several ticks add up in order. Example:
        /// with 2 bytes already buffered it asks for 1.
        /// </summary>
        public void readNumberOfMessageBytes()
        {
            lock (_modbusRegistersLockObject)
            {
                int bytesToCheck = 3 - _responseBytes.Count; // if we have a valid length already
                byte[] bytes = _modbusRTUComms.receiveFirstBytes(bytesToCheck);
                for (int i = 0; i < _modbusRTUComms._bytesRead; i++)
                {
                    _responseBytes.Add(bytes[i]);  // they are in the right order
                }


                if (_responseBytes.Count >= 3)
                {
                    // Updated only once the header is complete; until then the previous reply's
                    // values remain.
                    _currentNumberOfBytesToRead = _responseBytes[2];
                    _currentFunctionCode = _responseBytes[1];

                }




            }
        }

        
        /// <summary>
        /// Reads the body of the current reply. Once header, data and CRC bytes are all buffered,
        /// it checks the CRC, decodes into the current register and resets the per-reply state. All
        /// of this runs under the register lock, the sleep included.
        /// </summary>
        public void readData()
        {
            bool validMessage = false;

            lock (_modbusRegistersLockObject)
            {

                // The sleep holds the lock, so getter calls from other threads wait for it to end.
                Thread.Sleep(_modbusRegisters[_currentRegisterCount].messageDelay + _messageReadDelay);

                byte[] returnedBytes = new byte[0];

                try
                {
                    returnedBytes = _modbusRTUComms.receiveReadRegisterBytes();
                    // Counts every read that did not throw, before the CRC is known. It wraps to 0
                    // after 999: 999 + 1 = 1000 is above 999, so it becomes 0.
                    _modbusRegisters[_currentRegisterCount].UpdateCount = _modbusRegisters[_currentRegisterCount].UpdateCount + 1; // increment to indicate new value read.
                    if (_modbusRegisters[_currentRegisterCount].UpdateCount > 999)
                        _modbusRegisters[_currentRegisterCount].UpdateCount = 0;
                }
                catch
                {
                    // A throwing read leaves returnedBytes empty. The register is flagged only
                    // after more than MaxErrorCount such failures.
                    _modbusRegisters[_currentRegisterCount].readErrorCount++;
                    if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                    {
                        _modbusRegisters[_currentRegisterCount].CommError = true;
                    }

                }

                // add all bytes read to response bytes
                for (int i = 0; i < _modbusRTUComms._bytesRead; i++)
                {
                    _responseBytes.Add(returnedBytes[i]);
                }
                // enough bytes have been added

                if ((_responseBytes.Count - 3) >= (_currentNumberOfBytesToRead + 2))
                {
                    // Complete when the bytes after the 3-byte header cover the data plus 2 CRC
                    // bytes; for example, a byte count of 4 needs 3 + 4 + 2 = 9 bytes in all.
                    byte[] bytes = _responseBytes.ToArray();
                    // The whole buffered frame, header included, goes to the check.
                    bool CRCOk = _modbusRTUComms.checkResponceCrcLrc(bytes);



                    if (CRCOk)
                    {
                        // ASCII registers fill AsciiValue and leave registerValue as it was; every
                        // other type goes through the numeric overload.
                        if (_modbusRegisters[_currentRegisterCount].DataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                        {
                            _modbusRegisters[_currentRegisterCount].AsciiValue = convertValueFromReturnedBytes(bytes, _modbusRegisters[_currentRegisterCount].DataValueType
                                                                                                                , _modbusRegisters[_currentRegisterCount].ByteOffset
                                                                                                                , _modbusRegisters[_currentRegisterCount].numOfAsciiChars);
                        }
                        else
                        {
                            _modbusRegisters[_currentRegisterCount].registerValue = convertValueFromReturnedBytes(bytes, _modbusRegisters[_currentRegisterCount].DataValueType, _modbusRegisters[_currentRegisterCount].ByteOffset);
                        }
                        _modbusRegisters[_currentRegisterCount].CommError = false;
                        _modbusRegisters[_currentRegisterCount].readErrorCount = 0;
                        _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.None;

                    }
                    else
                    {
                        // A bad CRC flags the register at once and sets Double.MinValue. A
                        // timeout, by contrast, only flags after MaxErrorCount is exceeded.
                        _modbusRegisters[_currentRegisterCount].CommError = true;
                        _modbusRegisters[_currentRegisterCount].readErrorCount++;
                        _modbusRegisters[_currentRegisterCount].registerValue = Double.MinValue; // double.min indicates comm error.

                    }





                    // Reached for good and bad CRC alike. The request is finished, so the header
                    // flag and failure count reset and the wait timer moves on to the next
                    // register.
                    _firstBytesRead = false;
                    _failedReadAttempts = 0;
                    validMessage = true;

                }

            }

            if (!_threadingTimerForceStop) // we will get more bytes on network level so if it was stopped because of an issue dont read anymore.
            {

                if (!validMessage)
                {
                    // Body still incomplete: poll again in 10 ms, keeping the header and the bytes
                    // gathered so far.
                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                }
                else // have a valid response, need to do another read of the next register, need to move to next one and wait 20ms before starting the read.
                {
                    _waitTimeStart = DateTime.Now;
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                }
            }
        }

        private void waitBeforeNextMessage()
        {
            // Both timers are disarmed so no poll tick runs while the next request is being sent.
            _waitTimer.Change(-1, -1);
            _threadingTimer.Change(-1, -1);//stop the 20 ms timer (setup for another 20ms a short time later)
            TimeSpan ts = DateTime.Now - _waitTimeStart;
            // Uses the wait time of the register just read, before the index is advanced. So each
            // register's wait applies to the gap after it. Until a register is added, the wait
            // never ends.
            double waitTime_ms = _modbusRegisters.Count == 0 ? double.MaxValue : Convert.ToDouble(_modbusRegisters[_currentRegisterCount].messageWaitTime);
            double timeElapsed = ts.TotalMilliseconds;
            if (timeElapsed >= waitTime_ms) // wait time has passed, now send the next modbus read request.
            {
                // The poll timer then watches for the reply. A send failure leaves
                // _failedReadAttempts at 4, so the first tick arms the reconnect timer.
                SendNextReadRegisterRequest();

                if (!_threadingTimerForceStop)
                {
                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                }
            }
            else // still waiting for target time
            {
                if (!_threadingTimerForceStop)
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
            }
        }

        /// <summary>
        /// Advances the index with wraparound, clears the header flag, the reply buffer and both port
        /// buffers, then sends. Stale bytes or a stale header from an earlier reply would otherwise
        /// be taken for the new one.
        /// </summary>
        private void SendNextReadRegisterRequest()
        {
            // choose the ext register to read, either increment or start at the beginning now.
            if (_currentRegisterCount < _modbusRegisters.Count - 1)
            {
                // Example with three registers: 0 → 1 → 2 → 0. A fresh instance starts at 0, so
                // its first request goes to index 1; with a single register the index stays 0.
                _currentRegisterCount++; // just increment
            }
            else
            {
                _currentRegisterCount = 0; // start at the first register 
            }

            lock (_modbusRegistersLockObject)
            {
                // first write the required request message
                try
                {
                    _responseBytes.Clear(); // clear this byte array for the response from the read command next.
                    _firstBytesRead = false;
                    _modbusRTUComms._serialPort.DiscardInBuffer();
                    _modbusRTUComms._serialPort.DiscardOutBuffer();
                    _modbusRTUComms.sendReadHoldingRegisterRequest(_modbusRegisters[_currentRegisterCount].DeviceAddress,
                                                            _modbusRegisters[_currentRegisterCount].RegisterAddress,
                                                            _modbusRegisters[_currentRegisterCount].NumberOfRegisters,
                                                            _modbusRegisters[_currentRegisterCount].RegisterType);
                    // Set only after a successful send; the 500 ms timeout in ReadValuesModbusRTU
                    // counts from this moment.
                    _lastSent = DateTime.Now;
                }
                catch
                {
                    // Any failure here, such as a closed port, forces a reconnect on the next poll
                    // tick.
                    _failedReadAttempts = 4;
                }

            }
        }

        /// <summary>
        /// Decodes numberOfChars bytes as ASCII, starting 3 + byteOffset bytes into the frame. The
        /// slice runs to the end of the frame, CRC bytes included. If fewer than numberOfChars
        /// bytes remain, the result is an empty string.
        /// </summary>
        private string convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, int byteOffset, int numberOfChars)
        {
            string returnValue = "";
            // An offset that leaves no bytes falls back to 0. Example: a 9-byte frame with offset
            // 6 gives 9 - 3 - 6 = 0, so the slice starts right after the header instead.
            if (ReturnedBytes.Length - 3 - byteOffset <= 0) // if values are wrong, default to start point
            {
                byteOffset = 0;
            }
            byte[] bytesToConvert = new byte[ReturnedBytes.Length - 3 - byteOffset];

            for (int i = 0; i < (ReturnedBytes.Length - 3 - byteOffset); i++) // first three bytes are not part of register, ignore.
            {
                bytesToConvert[i] = ReturnedBytes[i + 3 + byteOffset];
            }
            try
            {
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII && (bytesToConvert.Length >= numberOfChars))
                {
                    byte[] suitableBytes = new byte[numberOfChars];
                    for (int i = 0; i < numberOfChars; i++)
                    {
                        suitableBytes[i] = bytesToConvert[i];
                    }
                    returnValue = Encoding.ASCII.GetString(suitableBytes);
                }


            }
            catch
            {
            }


            return returnValue;
        }

        /// <summary>
        /// Slices the frame like the ASCII overload, then decodes the leading bytes of the slice as
        /// the register's type. Multi-byte values arrive most significant byte first and are
        /// reversed for BitConverter on little-endian machines. Too few bytes, a type with no
        /// branch here, or a conversion exception all give Double.MinValue, the same value readData
        /// sets for a bad CRC.
        /// </summary>
        private double convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, int byteOffset)
        {

            if (ReturnedBytes.Length - 3 - byteOffset <= 0) // if values are wrong, default to start point
            {
                byteOffset = 0;
            }
            byte[] bytesToConvert = new byte[ReturnedBytes.Length - 3 - byteOffset];
            for (int i = 0; i < (ReturnedBytes.Length - 3 - byteOffset); i++) // first three bytes are not part of register, ignore.
            {
                bytesToConvert[i] = ReturnedBytes[i + 3 + byteOffset];
            }
            // Default result for any type with no branch below.
            double returnValue = Double.MinValue;
            try
            {
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Bool)
                {
                    if (bytesToConvert.Length >= 1)
                    {
                        // Any non-zero first byte gives 1.0 and zero gives 0.0.
                        bool value = BitConverter.ToBoolean(bytesToConvert, 0);
                        returnValue = Convert.ToDouble(value);
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Byte)
                {
                    if (bytesToConvert.Length >= 1)
                    {
                        // Unsigned: 0xFF gives 255.
                        byte value = bytesToConvert[0];
                        returnValue = Convert.ToDouble(value);
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.DoubleFloat)
                {
                    if (bytesToConvert.Length >= 8)
                    {
                        byte[] suitableBytes = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        // Eight bytes, four registers, are read as an IEEE 754 double in
                        // big-endian order.
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);

                        returnValue = BitConverter.ToDouble(suitableBytes, 0);
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int16)
                {
                    if (bytesToConvert.Length >= 2)
                    {
                        byte[] suitableBytes = new byte[2];
                        suitableBytes[0] = bytesToConvert[0];
                        suitableBytes[1] = bytesToConvert[1];
                        // Example: wire bytes 0x01 0x02 are reversed to 0x02 0x01 on a
                        // little-endian machine and read as 0x0102 = 258.
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        returnValue = Convert.ToDouble(BitConverter.ToInt16(suitableBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int32)
                {
                    if (bytesToConvert.Length >= 4)
                    {
                        byte[] suitableBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        returnValue = Convert.ToDouble(BitConverter.ToInt32(suitableBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int32Swapped)
                {
                    if (bytesToConvert.Length >= 4)
                    {
                        byte[] suitableBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        // The device sends the low 16-bit word first: wire bytes C D A B decode as
                        // the value A B C D.
                        byte[] swappedBytes = new byte[4];
                        swappedBytes[0] = suitableBytes[2];
                        swappedBytes[1] = suitableBytes[3];
                        swappedBytes[2] = suitableBytes[0];
                        swappedBytes[3] = suitableBytes[1];
                        returnValue = Convert.ToDouble(BitConverter.ToInt32(swappedBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int64)
                {
                    if (bytesToConvert.Length >= 8)
                    {
                        byte[] suitableBytes = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        returnValue = Convert.ToDouble(BitConverter.ToInt64(suitableBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Sbyte)
                {
                    if (bytesToConvert.Length >= 1)
                    {
                        // Signed: 0xFF gives -1.
                        sbyte value = unchecked((sbyte)bytesToConvert[0]);
                        returnValue = Convert.ToDouble(value);
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloat)
                {
                    if (bytesToConvert.Length >= 4)
                    {
                        byte[] suitableBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        returnValue = Convert.ToDouble(BitConverter.ToSingle(suitableBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloatSwapped)
                {
                    if (bytesToConvert.Length >= 4)
                    {
                        byte[] suitableBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        byte[] swappedBytes = new byte[4];
                        // Same word swap as Int32Swapped, with the result read as a
                        // single-precision float.
                        swappedBytes[0] = suitableBytes[2];
                        swappedBytes[1] = suitableBytes[3];
                        swappedBytes[2] = suitableBytes[0];
                        swappedBytes[3] = suitableBytes[1];
                        returnValue = Convert.ToDouble(BitConverter.ToSingle(swappedBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt16)
                {
                    if (bytesToConvert.Length >= 2)
                    {
                        byte[] suitableBytes = new byte[2];
                        suitableBytes[0] = bytesToConvert[0];
                        suitableBytes[1] = bytesToConvert[1];
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        // Example: 0xFF 0xFE gives 65534 here, where Int16 gives -2.
                        returnValue = Convert.ToDouble(BitConverter.ToUInt16(suitableBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt32)
                {
                    if (bytesToConvert.Length >= 4)
                    {
                        byte[] suitableBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        returnValue = Convert.ToDouble(BitConverter.ToUInt32(suitableBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt32Swapped)
                {
                    if (bytesToConvert.Length >= 4)
                    {
                        byte[] suitableBytes = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        // The device sends the low 16-bit word first: wire bytes C D A B decode as
                        // the value A B C D.
                        byte[] swappedBytes = new byte[4];
                        swappedBytes[0] = suitableBytes[2];
                        swappedBytes[1] = suitableBytes[3];
                        swappedBytes[2] = suitableBytes[0];
                        swappedBytes[3] = suitableBytes[1];
                        returnValue = Convert.ToDouble(BitConverter.ToUInt32(swappedBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt64)
                {
                    if (bytesToConvert.Length >= 8)
                    {
                        byte[] suitableBytes = new byte[8];
                        for (int i = 0; i < 8; i++)
                        {
                            suitableBytes[i] = bytesToConvert[i];
                        }
                        suitableBytes = changeBytesToNetworkOrder(suitableBytes);
                        returnValue = Convert.ToDouble(BitConverter.ToUInt64(suitableBytes, 0));
                    }
                    else
                    {
                        returnValue = Double.MinValue;
                    }

                }
            }
            catch
            {
                returnValue = Double.MinValue; // problem with conversion.
            }


            return returnValue;
        }

        /// <summary>
        /// Returns the bytes in reverse order on little-endian machines. On a big-endian machine it
        /// returns the input as it is.
        /// </summary>
        private byte[] changeBytesToNetworkOrder(byte[] byteArray)  // turns bytes around if we are working with a little endian architecture
        {
            byte[] returnByteArray = byteArray;
            if (BitConverter.IsLittleEndian) // if the PC is Little Endian then we need to turn them around. 
            {
                returnByteArray = byteArray.Reverse().ToArray();
            }
            return returnByteArray;
        }
    }
}
