/*
 * Polls a list of Modbus registers over one serial port, one register per request, in binary (RTU)
 * or text (ASCII) framing, and keeps each register's latest value, update count and error state
 * for callers to read under a shared lock. Three timers drive the work: the wait timer paces
 * requests by each register's wait time and sends the next one, the polling timer checks the port
 * every 10 ms to collect the reply header and then the body, and the reconnect timer reopens the
 * port after more than 3 failures. Each callback disarms its own timer before working and arms the
 * next step when done, so the steps run as a chain. A complete reply is checked by its CRC or LRC,
 * stripped of text framing, and converted from big-endian bytes after the 3-byte header into the
 * register's data type. double.MinValue marks a value that could not be produced. start opens the
 * port and begins the chain, and stop disarms and disposes the timers.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Linq;

namespace TelvaDex.ModbusRTU
{
    /// <summary>
    /// Public fields such as _modbusRegisters and _responseBytes are also used by the timer
    /// callbacks, so outside code that touches them should hold the matching lock object.
    /// </summary>
    public class ModbusRTUCommsService
    {
        private int _commErrorCount = 0;
        /// <summary>
        /// Extra milliseconds added to every register's messageDelay before readData reads the
        /// reply body.
        /// </summary>
        public int _messageReadDelay = 0;
        public ModbusRTUComms _modbusRTUComms = new ModbusRTUComms();

        /// <summary>
        /// Registers in the order they were added; _currentRegisterCount indexes into this list,
        /// and a register added while running joins the round-robin because Count is read on each
        /// request.
        /// </summary>
        public List<ModbusRegisterInfo> _modbusRegisters = new List<ModbusRegisterInfo>();
        /// <summary>
        /// Guards the register list and also serializes reads of the port buffer and sends, so a
        /// caller reading values waits while readData sleeps inside this lock.
        /// </summary>
        public object _modbusRegistersLockObject = new object();
        /// <summary>
        /// Counts failures since the last complete reply across all registers; a value above 3
        /// sends the next poll to the reconnect path, and exceptions set it straight to 4 to force
        /// that path.
        /// </summary>
        private int _failedReadAttempts = 0;
        /// <summary>
        /// Set by stop and by TryReConnect during a restart; a callback that sees it true leaves
        /// its timer disarmed, and start clears it.
        /// </summary>
        private bool _threadingTimerForceStop = false;
        /// <summary>
        /// Polling timer: runs ReadValuesModbusRTU every _pullTimerInterval ms while a reply is
        /// awaited.
        /// </summary>
        private System.Threading.Timer _threadingTimer;
        /// <summary>
        /// Reconnect timer: fires every 1000 ms until TryReConnect disarms it.
        /// </summary>
        private System.Threading.Timer _reconnectTimer;
        /// <summary>
        /// Wait timer: every _waitTimerInterval ms checks whether the current register's
        /// messageWaitTime has passed before the next request is sent.
        /// </summary>
        private System.Threading.Timer _waitTimer;
        public SerialPort _serialPort;
        /// <summary>
        /// Index of the register whose request was last sent and whose reply is being read;
        /// SendNextReadRegisterRequest advances it.
        /// </summary>
        private int _currentRegisterCount = 0;
        /// <summary>
        /// Bytes or characters of the reply still expected after the header, not counting the check
        /// bytes, as parsed by readNumberOfMessageBytes.
        /// </summary>
        private int _currentNumberOfBytesToRead = 0;
        private int _currentFunctionCode = 0;
        /// <summary>
        /// True once the header of the current reply is in _responseBytes; cleared when a request
        /// is sent and after a full reply is handled.
        /// </summary>
        private bool _firstBytesRead = false;
        private byte[] _firstThreeBytes = new byte[3];
        /// <summary>
        /// Milliseconds between polls of the serial buffer while a reply is awaited.
        /// </summary>
        private int _pullTimerInterval = 10;
        /// <summary>
        /// Milliseconds between wait-timer checks before the next request.
        /// </summary>
        private int _waitTimerInterval = 20;
        public object _responseBytesLockObject = new object();
        /// <summary>
        /// The reply being assembled, header first; cleared before each request.
        /// </summary>
        public List<byte> _responseBytes = new List<byte>();
        /// <summary>
        /// Time the last request went out; ReadValuesModbusRTU measures the reply timeout from it.
        /// </summary>
        private DateTime _lastSent;
        private DateTime _waitTimeStart;
        /// <summary>
        /// Holds the length of the last complete reply as text, written under _debugStringLock.
        /// </summary>
        public string _debugString = "";
        public object _debugStringLock = new object();
        private object _commErrorObject = new object();
        /// <summary>
        /// Starts true and stays true until connect succeeds; set again when the buffer cannot be
        /// read or failures pass 3.
        /// </summary>
        private bool _commError = true;
        public bool _isAscii = false;
        private object _failedReadAttemptsObject = new object();
        /// <summary>
        /// Milliseconds allowed from sending a request to receiving the full reply before a timeout
        /// is counted: 500 for binary framing, 1500 for text.
        /// </summary>
        private int _interMessageDelay = 500;

        /// <summary>
        /// Binary framing ends with two CRC bytes and text framing with the LRC as two hex
        /// characters (before CR LF), so the IsAscii setter keeps it at two.
        /// </summary>
        private int _numOfCheckBytes = 2;    //for the check bytes LRC or CRC
        /// <summary>
        /// Header length that must arrive before the byte count is known; in text framing it is 7,
        /// for the start character and the address, function code and count as two characters each.
        /// </summary>
        private int _firstBytesLength = 3;  //just the bytes for the device, function, and number of bytes

        /// <summary>
        /// Switches the whole service between framings: header length, reply timeout and the
        /// framing used by _modbusRTUComms all follow this value, and start sets it before
        /// connecting.
        /// </summary>
        public bool IsAscii
        {
            set
            {
                _isAscii = value;
                if (_isAscii)
                {
                    _numOfCheckBytes = 2;
                    _firstBytesLength = 7;
                    _modbusRTUComms.IsASCII = true;
                    _interMessageDelay = 1500;
                }
                else
                {
                    _numOfCheckBytes = 2;
                    _firstBytesLength = 3;
                    _modbusRTUComms.IsASCII = false;
                    _interMessageDelay = 500;
                }
            }
            get
            {
                return _isAscii;
            }
        }

        /// <summary>
        /// All three timers are created disarmed, so nothing runs until start connects; the port
        /// itself is configured later by start.
        /// </summary>
        public ModbusRTUCommsService()
        {
            _threadingTimer = new System.Threading.Timer(threadingTimerCallbackobject, null, Timeout.Infinite, Timeout.Infinite);
            _reconnectTimer = new System.Threading.Timer(recconnectTimerCallbackobject, null, Timeout.Infinite, Timeout.Infinite);
            _waitTimer = new System.Threading.Timer(waitTimerCallbackobject, null, Timeout.Infinite, Timeout.Infinite);

            _serialPort = new SerialPort();
        }

        /// <summary>
        /// Configures the port and connects; _commError is held true during the attempt so
        /// checkForCommError reports an error until connect returns. On success the wait timer
        /// starts, and it sends the first request once the current register's wait time has passed.
        /// A failed connect arms the reconnect timer every 1000 ms and returns without raising the
        /// error.
        /// </summary>
        public void start(string serialPortName, int baudRate, Parity parity, StopBits stopBits, int dataBits, bool isAscii)
        {

            _serialPort.PortName = serialPortName;
            _serialPort.BaudRate = baudRate;
            _serialPort.Parity = parity;
            _serialPort.StopBits = stopBits;
            _serialPort.DataBits = dataBits;

            if (isAscii)
            {
                IsAscii = true;
            }
            else
            {
                IsAscii = false;
            }

            // Cleared so the timer chain can re-arm itself; TryReConnect sets it just before
            // calling this method.
            _threadingTimerForceStop = false;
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
                _reconnectTimer.Change(1000, 1000);
            }

            lock (_commErrorObject)
            {
                //if no error then start the threading timer to read the data
                if (!_commError)
                {
                    // The wait is measured from now, so the first request goes out after the
                    // current register's messageWaitTime.
                    _waitTimeStart = System.DateTime.Now;
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                }
            }
        }


        /// <summary>
        /// Returns the connection-level flag only; per-register errors are reported through the
        /// register values.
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
        /// Runs from the reconnect timer: disconnects and calls start again with the same port
        /// settings, resetting the failure counters and header flag so polling resumes with a fresh
        /// reply.
        /// </summary>
        private void TryReConnect()
        {
            //turn off autoreset
            _reconnectTimer.Change(-1, -1);

            //only restart if the user did not request a stop
            if (!_threadingTimerForceStop)
            {
                //turn off the threading timer that is started with the valid com port
                _threadingTimer.Change(-1, -1);
                _reconnectTimer.Change(-1, -1);

                // While true, a polling callback still running leaves its timer disarmed during
                // the restart; start clears it again.
                _threadingTimerForceStop = true;

                //save port info then start the connection again
                string serialPortName = _serialPort.PortName;
                // The settings are read back from _serialPort and passed to start, which writes
                // the same values again.
                int baudRate = _serialPort.BaudRate;
                _firstBytesRead = false;

                _modbusRTUComms.disconnect();

                _commErrorCount = 0;
                _failedReadAttempts = 0;
                // If connecting fails again, start re-arms the reconnect timer, so this repeats
                // every second until a connect succeeds or stop is called.
                start(serialPortName, baudRate, _serialPort.Parity, _serialPort.StopBits, _serialPort.DataBits, _isAscii);
            }
        }

        //called from main app to stop the service
        public void stop()
        {
            // Setting the flag first keeps a callback that is already running from re-arming a
            // timer after the timers are disarmed below.
            _threadingTimerForceStop = true;
            _threadingTimer.Change(-1, -1);
            _waitTimer.Change(-1, -1);
            _reconnectTimer.Change(-1, -1);
            //cant dispose of comm port until pull thread ends
            Thread.Sleep(1000);
            // The timers are disposed, so this instance is not started again after stop; the sleep
            // above gives a running callback time to finish first.
            _threadingTimer.Dispose();
            _waitTimer.Dispose();
            _reconnectTimer.Dispose();
            _modbusRTUComms.disconnect();
        }

        /// <summary>
        /// Appends a register definition under the list lock with its value starting at 0.0; it is
        /// polled once the round-robin reaches its index. MessageDelay is the sleep before reading
        /// this register's reply body, and messageWaitTime the pause after its reply before the
        /// next request.
        /// </summary>
        public void addModbusRTUReadRegister(string name, byte deviceAddress, short registerAddress, ModbusRegisterInfo.ModbusRegisterType registerType, ModbusRegisterInfo.ModbusDataValueType dataValueType, int MessageDelay, int NumberOfRegisters, int ByteOffset, int numOfAsciiChars, int messageWaitTime)
        {
            ModbusRegisterInfo tempReg = new ModbusRegisterInfo();
            tempReg.Name = name;
            tempReg.DeviceAddress = deviceAddress;
            tempReg.RegisterAddress = registerAddress;
            tempReg.registerValue = 0.0;
            tempReg.RegisterType = registerType;
            tempReg.DataValueType = dataValueType;
            tempReg.messageDelay = MessageDelay;
            tempReg.ByteOffset = ByteOffset;
            tempReg.NumberOfRegisters = (short)NumberOfRegisters;
            tempReg.numOfAsciiChars = numOfAsciiChars;
            tempReg.messageWaitTime = messageWaitTime;

            lock (_modbusRegistersLockObject)
            {
                _modbusRegisters.Add(tempReg);
            }

        }

        //get the value based on the index number
        public ModbusTransferValues getRegisterValuesUsingIndex(int indexNum)
        {
            // Copies the register's fields under the list lock so the caller gets a consistent
            // snapshot; an index outside the list throws from the List indexer.
            ModbusTransferValues transferValues = new ModbusTransferValues();

            lock (_modbusRegistersLockObject)
            {
                transferValues.registerValue = _modbusRegisters[indexNum].registerValue;
                transferValues.CommError = _modbusRegisters[indexNum].CommError;
                transferValues.UpdateCount = _modbusRegisters[indexNum].UpdateCount;
                transferValues.CommErrorTypeEnum = _modbusRegisters[indexNum].ModbusRegisterErrorType;
                transferValues.AsciiValue = _modbusRegisters[indexNum].AsciiValue;
                transferValues.errorInfo = _modbusRegisters[indexNum].errorInfo;
            }

            return transferValues;
        }

        //get the name
        public ModbusTransferValues getRegisterValue(string registerName)
        {
            // Finds the first register whose name matches exactly, case included, and copies only
            // value, CommError and UpdateCount; with no match the object is returned as
            // constructed.
            ModbusTransferValues transferValues = new ModbusTransferValues();

            lock (_modbusRegistersLockObject)
            {
                foreach (ModbusRegisterInfo reg in _modbusRegisters)
                {
                    if (reg.Name == registerName)
                    {
                        transferValues.registerValue = reg.registerValue;
                        transferValues.CommError = reg.CommError;
                        transferValues.UpdateCount = reg.UpdateCount;
                        break;
                    }
                }
            }

            return transferValues;
        }

        //this is driven by the pulldata timer thread
        private void ReadValuesModbusRTU()
        {
            //turns off the threading timer
            //  the timer is restarted at the end of the after reading the value
            _threadingTimer.Change(-1, -1);

            // Each poll takes one of four paths: reconnect after more than 3 failures, read the
            // reply body once enough bytes have arrived, count a timeout once _interMessageDelay
            // has passed since the request, or count a function-code mismatch. Each path arms the
            // next timer itself unless a stop is forced.
            bool messageBytesReadError = false;  //issue with response

            // This path leaves the polling timer off and hands recovery to the reconnect timer.
            if (_failedReadAttempts > 3)
            {
                lock (_commErrorObject)
                {
                    _commError = true;
                }
                //try to reconnect
                if (!_threadingTimerForceStop)
                    _reconnectTimer.Change(1000, 1000);
            }
            else
            {
                int bytesInBuffer = 0;
                try
                {
                    lock (_modbusRegistersLockObject)
                    {
                        bytesInBuffer = _serialPort.BytesToRead;
                    }
                }
                catch
                {
                    // bytesInBuffer stays 0 here, so this pass falls through to the timeout check,
                    // and a later pass takes the reconnect path.
                    _failedReadAttempts = 4;
                    lock (_commErrorObject)
                    {
                        _commError = true;
                    }
                    //just fail the attempt
                    //could not read the buffer
                }

                //if first Three bytes have not been read and enough bytes avalable in the buffer
                if (bytesInBuffer >= _firstBytesLength && !_firstBytesRead)
                {
                    // The header is read once per reply; readNumberOfMessageBytes asks only for
                    // the bytes still missing, so a header split across polls is completed on a
                    // later pass.
                    readNumberOfMessageBytes();

                    if (_responseBytes.Count >= _firstBytesLength)
                    {
                        _firstBytesRead = true;

                        //check the returned first bytes
                        //  for a matching function return code
                        //  if the function code does not match then restart the request
                        int checkRetFunctionCode = 4; //input register
                        // Holding registers expect function code 3 and every other register type
                        // 4; a Modbus exception reply, whose function code has its high bit set
                        // such as 0x83, also fails this check.
                        if (_modbusRegisters[_currentRegisterCount].RegisterType == ModbusRegisterInfo.ModbusRegisterType.HoldingRegister)
                        {
                            checkRetFunctionCode = 3; //holding register
                        }

                        if (_currentFunctionCode != checkRetFunctionCode)
                        {
                            messageBytesReadError = true;
                            _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.InvalidReturnFunctionCode;
                        }
                    }
                }

                //if the number of bytes avalable in the buffer is greater than the size of the message
                //  add 2 for the CRC/LRC bytes
                //  subtract the number of bytes that have been copied to the response List
                //  file bytes have been copied 
                //      this is done after the number of bytes is identified above
                if (bytesInBuffer >= (_currentNumberOfBytesToRead + _numOfCheckBytes) - (_responseBytes.Count - _firstBytesLength) && _firstBytesRead && !messageBytesReadError)
                {
                    // If readData throws, the count jumps to 4 and polling is re-armed, so the
                    // next pass takes the reconnect path.
                    try
                    {
                        readData();
                    }
                    catch
                    {
                        //try to restart
                        _failedReadAttempts = 4;

                        //wait before restitaing the read from the begining
                        _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);

                    }
                }
                else if (!messageBytesReadError)
                {
                    // No full reply yet: the time since the request decides between a timeout and
                    // another poll. In binary framing, 500 ms without a complete reply counts as
                    // one failure.
                    TimeSpan ts = System.DateTime.Now - _lastSent;
                    double timeDiff = ts.TotalMilliseconds;

                    if (timeDiff > (_interMessageDelay))
                    { //message timeout
                      //restart data read with next Holding Register
                        _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.CommTimeoutExceeded;

                        //restart the register read
                        _failedReadAttempts++;

                        // readErrorCount is per register while _failedReadAttempts is shared, so
                        // more than 3 failures since the last complete reply on any registers
                        // trigger a reconnect.
                        _modbusRegisters[_currentRegisterCount].readErrorCount++;
                        //check the max error count
                        if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                        {
                            if (!_firstBytesRead)
                            {
                                _modbusRegisters[_currentRegisterCount].registerValue = 0.0;
                            }
                            else
                            {
                                _modbusRegisters[_currentRegisterCount].registerValue = 0.0;
                            }

                            _modbusRegisters[_currentRegisterCount].CommError = true;
                            _modbusRegisters[_currentRegisterCount].readErrorCount = 0;
                        }

                        //wait before restitaing the read from the begining
                        _waitTimeStart = System.DateTime.Now;
                        // Going through the wait timer sends a fresh request, which moves on to
                        // the next register instead of retrying this one.
                        _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                    }
                    else
                    {
                        if (!_threadingTimerForceStop)
                            _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                    }


                }
                else if (messageBytesReadError)
                {
                    //restart data read with next Holding Register
                    _failedReadAttempts++;
                    // After the limit is passed, each further mismatch zeroes the value again, and
                    // only a good reply resets readErrorCount.
                    _modbusRegisters[_currentRegisterCount].readErrorCount++;
                    if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                    {
                        _modbusRegisters[_currentRegisterCount].registerValue = 0.0;
                        _modbusRegisters[_currentRegisterCount].CommError = true;
                    }

                    //restart the register read

                    //wait before restitaing the read from the begining
                    _waitTimeStart = System.DateTime.Now;
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);

                }
            }
        }

        /// <summary>
        /// Appends the header bytes still missing and, once the header is complete, records the
        /// function code and the expected body length. Only _bytesRead of the returned bytes are
        /// added, so a short read leaves the rest of the header for a later pass.
        /// </summary>
        public void readNumberOfMessageBytes()
        {
            //read first 3 bytes
            lock (_modbusRegistersLockObject)
            {
                // Example: with 1 byte already held in binary framing, 3 - 1 = 2 more are
                // requested.
                int numByteRead = _firstBytesLength - _responseBytes.Count;
                byte[] tempByteList = _modbusRTUComms.receiveFirstBytes(numByteRead);
                int TempNumberBytes = _modbusRTUComms._bytesRead;

                for (int i = 0; i < TempNumberBytes; i++)
                {
                    _responseBytes.Add(tempByteList[i]);
                }

                //verify the bytes have been read and parse response
                if (_responseBytes.Count >= _firstBytesLength)
                {
                    // In text framing, index 0 is the start character and indexes 1 and 2 the
                    // address, so the function code and count are the hex pairs at 3–4 and 5–6,
                    // each decoded to one byte.
                    if (_isAscii)
                    {
                        byte[] FnCode = new byte[2];
                        byte[] NumBytesByteArray = new byte[2];

                        FnCode[0] = _responseBytes[3];
                        FnCode[1] = _responseBytes[4];

                        NumBytesByteArray[0] = _responseBytes[5];
                        NumBytesByteArray[1] = _responseBytes[6];

                        _currentFunctionCode = _modbusRTUComms.getBytesFromAscii(FnCode)[0];
                        // Each data byte arrives as two characters, plus 2 more for CR LF.
                        // Example: a count of 4 gives 4 * 2 + 2 = 10 characters after the
                        // 7-character header, with the two LRC characters added by the caller.
                        _currentNumberOfBytesToRead = (_modbusRTUComms.getBytesFromAscii(NumBytesByteArray)[0] * 2) + 2; //+ (2 Start char + 2 end CRLF)
                    }
                    else
                    {
                        // In binary framing, byte 0 is the address, byte 1 the function code and
                        // byte 2 the count of data bytes that follow, for example 4 for two
                        // registers.
                        _currentNumberOfBytesToRead = _responseBytes[2];
                        _currentFunctionCode = _responseBytes[1];
                    }

                }
            }
        }



        /// <summary>
        /// Sleeps for the register's delay, reads what has arrived of the body, and once body and
        /// check bytes are all in, validates and converts the reply into the current register;
        /// otherwise polling is re-armed to collect more. The sleep runs inside the list lock, so
        /// value lookups wait for it.
        /// </summary>
        public void readData()
        {
            bool readSuccess = false;
            lock (_modbusRegistersLockObject)
            {
                Thread.Sleep(_modbusRegisters[_currentRegisterCount].messageDelay + _messageReadDelay);

                byte[] tempByteList = new byte[0];
                //now read the amount of bytes based on the data
                try
                {
                    tempByteList = _modbusRTUComms.receiveReadRegisterBytes();

                    // UpdateCount goes up on every receive, including partial ones and ones that
                    // later fail the check, and wraps from 999 back to 0, so it stays within
                    // 0–999.
                    _modbusRegisters[_currentRegisterCount].UpdateCount += 1;
                    if (_modbusRegisters[_currentRegisterCount].UpdateCount > 999)
                    {
                        _modbusRegisters[_currentRegisterCount].UpdateCount = 0;
                    }
                }
                catch
                {

                    // A failed receive counts toward the register's error limit but leaves its
                    // value as it was.
                    _modbusRegisters[_currentRegisterCount].readErrorCount++;
                    //check the max error count then apply the error
                    if (_modbusRegisters[_currentRegisterCount].readErrorCount > _modbusRegisters[_currentRegisterCount].MaxErrorCount)
                    {
                        _modbusRegisters[_currentRegisterCount].CommError = true;
                    }
                }

                for (int i = 0; i < _modbusRTUComms._bytesRead; i++)
                {
                    _responseBytes.Add(tempByteList[i]);
                }

                // Example in text framing with a count of 4: 7 header characters, then 10 body and
                // 2 LRC characters, so the full reply is 19 characters and this holds once 19 - 7
                // >= 12.
                if ((_responseBytes.Count - _firstBytesLength) >= _currentNumberOfBytesToRead + _numOfCheckBytes)
                {
                    //full message response has been loaded
                    byte[] responseArray = _responseBytes.ToArray();
                    // A second copy keeps the frame as received, text framing included, for
                    // errorInfo if the check fails.
                    byte[] responseArrayWithCheckCharacters = _responseBytes.ToArray();

                    lock (_debugStringLock)
                    {
                        _debugString = "";
                        _debugString = responseArray.Length.ToString();
                    }

                    // The check runs over the whole frame as received, before any text framing is
                    // removed.
                    bool responseGood = _modbusRTUComms.checkResponceCrcLrc(responseArray);

                    if (responseGood)
                    {
                        if (_isAscii)
                        {
                            //remove the leading : and the CRLF character
                            byte[] tmpResponseArray = new byte[responseArray.Length - 3];
                            // Copying from index 1 for Length - 3 drops the start character and
                            // the final CR LF; the 19-character example leaves 16 characters that
                            // decode to 8 bytes: address, function code, count, 4 data bytes and
                            // the LRC, the same 3-byte header layout the converters skip.
                            Array.Copy(responseArray, 1, tmpResponseArray, 0, (responseArray.Length - 3));
                            responseArray = _modbusRTUComms.getBytesFromAscii(tmpResponseArray);
                        }

                        //have to handle Ascii differently from a double
                        if (_modbusRegisters[_currentRegisterCount].DataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII)
                        {
                            _modbusRegisters[_currentRegisterCount].AsciiValue = convertValueFromReturnedBytes(responseArray, _modbusRegisters[_currentRegisterCount].DataValueType, _modbusRegisters[_currentRegisterCount].ByteOffset, _modbusRegisters[_currentRegisterCount].numOfAsciiChars);
                        }
                        else
                        {
                            _modbusRegisters[_currentRegisterCount].registerValue = convertValueFromReturnedBytes(responseArray, _modbusRegisters[_currentRegisterCount].DataValueType, _modbusRegisters[_currentRegisterCount].ByteOffset);
                        }

                        // A frame that passed the check clears the error state and count. A value
                        // that converted to double.MinValue then reports a conversion error.
                        _modbusRegisters[_currentRegisterCount].CommError = false;
                        _modbusRegisters[_currentRegisterCount].readErrorCount = 0;
                        _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.None;
                        _modbusRegisters[_currentRegisterCount].errorInfo = "";

                        //error in converting the bytes to the expected datatype
                        if (_modbusRegisters[_currentRegisterCount].registerValue == double.MinValue)
                        {
                            _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.ValueConversionError;
                        }
                    }
                    else
                    {
                        _modbusRegisters[_currentRegisterCount].CommError = true;
                        _modbusRegisters[_currentRegisterCount].readErrorCount++;
                        // double.MinValue marks the value as unusable, the same marker the
                        // converters return.
                        _modbusRegisters[_currentRegisterCount].registerValue = double.MinValue;

                        _modbusRegisters[_currentRegisterCount].ModbusRegisterErrorType = ModbusRegisterInfo.CommErrorType.CheckByteError;
                        // errorInfo receives the raw frame as dash-separated hex pairs, such as
                        // 01-03-04-...
                        _modbusRegisters[_currentRegisterCount].errorInfo = BitConverter.ToString(responseArrayWithCheckCharacters);
                    }

                    //restart
                    _firstBytesRead = false;
                    // A complete reply, good or bad, resets the shared failure count and the
                    // header flag, so reconnects follow only from timeouts, header mismatches or
                    // exceptions.
                    _failedReadAttempts = 0;
                    readSuccess = true;
                }
            }

            // A partial body keeps polling every _pullTimerInterval ms; a handled reply goes
            // through the wait timer to the next register.
            if (!_threadingTimerForceStop)
            {
                if (!readSuccess)
                { //restart threadingTimer
                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                }
                else
                { //wait for the next request
                    _waitTimeStart = System.DateTime.Now;
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
                }
            }

        }

        /// <summary>
        /// On each wait-timer tick both timers are disarmed, then either the next request is sent
        /// and polling starts for its reply, or this timer re-arms until the wait has passed. The
        /// wait is the messageWaitTime of the register just handled, so with 100 ms and 20 ms ticks
        /// the request goes out on the first tick at or after 100 ms.
        /// </summary>
        private void waitBeforeNextMessage()
        {
            _waitTimer.Change(-1, -1);
            _threadingTimer.Change(-1, -1);
            TimeSpan ts = System.DateTime.Now - _waitTimeStart;
            // Until a register is added, the wait never ends and the timer checks again.
            double waitTime_ms = _modbusRegisters.Count == 0 ? double.MaxValue : Convert.ToDouble(_modbusRegisters[_currentRegisterCount].messageWaitTime);
            double timeElapsed = ts.TotalMilliseconds;

            if (timeElapsed >= waitTime_ms)
            {
                SendNextReadRegisterRequest();

                if (!_threadingTimerForceStop)
                {
                    _threadingTimer.Change(_pullTimerInterval, _pullTimerInterval);
                }
            }
            else
            {
                if (!_threadingTimerForceStop)
                    _waitTimer.Change(_waitTimerInterval, _waitTimerInterval);
            }
        }

        /// <summary>
        /// Moves to the next register, wrapping to 0 after the last, then clears leftover data and
        /// sends a read for it. The index starts at 0 and is advanced before sending, so with two
        /// or more registers the first request after start goes to index 1, and index 0 follows the
        /// last register.
        /// </summary>
        private void SendNextReadRegisterRequest()
        {

            //set the count to the next count
            if (_currentRegisterCount < (_modbusRegisters.Count - 1))
            {
                _currentRegisterCount++;
            }
            else
            {
                _currentRegisterCount = 0;
            }

            lock (_modbusRegistersLockObject)
            {

                try
                {
                    //clear the buffer for recieved data before sending next command
                    //clears the buffer of any response data that may have been errounously read from the buffer from the last communication session
                    _responseBytes.Clear();
                    // The reply to this request is parsed from its own header.
                    _firstBytesRead = false;
                    _modbusRTUComms._serialPort.DiscardInBuffer();
                    _modbusRTUComms._serialPort.DiscardOutBuffer();

                    // The same send call serves every register type, with RegisterType passed
                    // along; _lastSent is set only after it returns, so the timeout counts from a
                    // completed send.
                    _modbusRTUComms.sendReadHoldingRegisterRequest3(_modbusRegisters[_currentRegisterCount].DeviceAddress, _modbusRegisters[_currentRegisterCount].RegisterAddress, _modbusRegisters[_currentRegisterCount].NumberOfRegisters, _modbusRegisters[_currentRegisterCount].RegisterType);
                    _lastSent = System.DateTime.Now;
                }
                catch
                {
                    // The polling started right after this call then sees a count above 3 and
                    // takes the reconnect path.
                    _failedReadAttempts = 4;
                }
            }
        }

        ///<summary>
        ///converts the response bytes from the read holding register in to an ASCII string
        ///The first 3 header bytes and the byte offset are skipped before the characters are taken
        ///</summary>
        ///<returns>
        ///Returns a string of the value, or an empty string if it cannot be converted
        ///</returns>
        ///<param name="byteOffset">
        ///Byte position after the header that starts the actual read value
        ///</param>
        ///<param name="ReturnedBytes">
        ///list of bytes read from the device
        ///</param>
        ///<param name="numberOfChars">
        ///number of ASCII chars
        ///</param>
        private string convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, int byteOffset, int numberOfChars)
        {
            // An offset that would leave no bytes after the header falls back to 0. The copy runs
            // to the end of the frame, check bytes included, but only the first numberOfChars are
            // decoded; for example offset 2 with 4 characters takes frame bytes 5 to 8. Fewer
            // bytes than numberOfChars give the empty string.
            string returnString = "";

            if (ReturnedBytes.Length - 3 - byteOffset <= 0)
            {
                byteOffset = 0;
            }


            //+3 is to remove the first 3 character bytes
            byte[] tmpReturnedBytes = new byte[(ReturnedBytes.Length) - 3 - byteOffset];
            for (int x = 0; x < ReturnedBytes.Length - 3 - byteOffset; x++)
            {
                tmpReturnedBytes[x] = ReturnedBytes[x + 3 + byteOffset];
            }

            try
            {
                if ((dataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII) && tmpReturnedBytes.Length >= numberOfChars)
                {
                    byte[] Trimmmed = new byte[numberOfChars];

                    for (int i = 0; i < numberOfChars; i++)
                    {
                        Trimmmed[i] = tmpReturnedBytes[i];
                    }

                    returnString = System.Text.Encoding.ASCII.GetString(Trimmmed);
                }
            }
            catch
            {
            }

            return returnString;
        }

        /// <summary>
        /// Multi-byte types are read as big-endian from the bytes after the 3-byte header and
        /// byteOffset; double.MinValue means too few bytes, an unlisted type or an exception, and
        /// readData reports that as a conversion error.
        /// </summary>
        private double convertValueFromReturnedBytes(byte[] ReturnedBytes, ModbusRegisterInfo.ModbusDataValueType dataValueType, int byteOffset)
        {
            // As in the string overload, an offset that leaves no bytes past the header falls back
            // to 0; a 9-byte frame with offset 6 is read from byte 3.
            if (ReturnedBytes.Length - 3 - byteOffset <= 0)
            {
                byteOffset = 0;
            }

            //+3 is to remove the first 3 character bytes
            byte[] tmpReturnedBytes = new byte[(ReturnedBytes.Length) - 3 - byteOffset];
            for (int x = 0; x < ReturnedBytes.Length - 3 - byteOffset; x++)
                tmpReturnedBytes[x] = ReturnedBytes[x + 3 + byteOffset];

            // Each type is tested by its own if, so a type not listed below keeps this marker.
            double returnValue = double.MinValue;

            try
            {
                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Bool)
                {
                    if (tmpReturnedBytes.Length >= 1)
                    {
                        // ToBoolean is true for any nonzero first byte, giving 1.0, and 0.0 for
                        // zero.
                        bool value = BitConverter.ToBoolean(tmpReturnedBytes, 0);
                        returnValue = Convert.ToDouble(value);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Byte)
                {
                    if (tmpReturnedBytes.Length >= 1)
                    {
                        byte value = tmpReturnedBytes[0];
                        returnValue = Convert.ToDouble(value);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.DoubleFloat)
                {
                    if (tmpReturnedBytes.Length >= 8)
                    {
                        byte[] trimmmed = new byte[8];

                        for (int i = 0; i < 8; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        // changeBytesToNetworkOrder reverses the bytes on a little-endian host, so
                        // the first byte of the frame becomes the most significant.
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        returnValue = BitConverter.ToDouble(trimmmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int16)
                {
                    if (tmpReturnedBytes.Length >= 2)
                    {
                        byte[] trimmmed = new byte[2];
                        trimmmed[0] = tmpReturnedBytes[0];
                        trimmmed[1] = tmpReturnedBytes[1];
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        // Example: bytes FF FE give -2, while the same bytes as UInt16 give 65534.
                        returnValue = BitConverter.ToInt16(trimmmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int32)
                {
                    if (tmpReturnedBytes.Length >= 4)
                    {
                        byte[] trimmmed = new byte[4];

                        for (int i = 0; i < 4; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        returnValue = BitConverter.ToInt32(trimmmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int32Swapped)
                {
                    if (tmpReturnedBytes.Length >= 4)
                    {
                        byte[] trimmmed = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        // After reversal the two 16-bit halves are exchanged, so the first
                        // register is the low word: bytes 00 01 00 00 give 1 here but 65536 as
                        // Int32. A big-endian host, where no reversal happens, gets the same
                        // result.
                        byte[] swappedTrimmed = new byte[4];
                        swappedTrimmed[0] = trimmmed[2];
                        swappedTrimmed[1] = trimmmed[3];
                        swappedTrimmed[2] = trimmmed[0];
                        swappedTrimmed[3] = trimmmed[1];

                        returnValue = BitConverter.ToInt32(swappedTrimmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Int64)
                {
                    if (tmpReturnedBytes.Length >= 8)
                    {
                        byte[] trimmmed = new byte[8];

                        for (int i = 0; i < 8; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        returnValue = BitConverter.ToInt64(trimmmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.Sbyte)
                {
                    if (tmpReturnedBytes.Length >= 1)
                    {
                        // The unchecked cast keeps the bit pattern, so 0xFF gives -1.
                        sbyte b = unchecked((sbyte)tmpReturnedBytes[0]);
                        returnValue = b;
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloat)
                {
                    if (tmpReturnedBytes.Length >= 4)
                    {
                        byte[] trimmmed = new byte[4];

                        for (int i = 0; i < 4; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        // The 4-byte float is widened to double; bytes 3F 80 00 00 give 1.0.
                        returnValue = BitConverter.ToSingle(trimmmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.SingleFloatSwapped)
                {
                    if (tmpReturnedBytes.Length >= 4)
                    {
                        byte[] trimmmed = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        // Same word exchange as Int32Swapped: the first register holds the low
                        // half of the float.
                        byte[] swappedTrimmed = new byte[4];
                        swappedTrimmed[0] = trimmmed[2];
                        swappedTrimmed[1] = trimmmed[3];
                        swappedTrimmed[2] = trimmmed[0];
                        swappedTrimmed[3] = trimmmed[1];

                        returnValue = BitConverter.ToSingle(swappedTrimmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt16)
                {
                    if (tmpReturnedBytes.Length >= 2)
                    {
                        byte[] trimmmed = new byte[2];
                        trimmmed[0] = tmpReturnedBytes[0];
                        trimmmed[1] = tmpReturnedBytes[1];
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        returnValue = BitConverter.ToUInt16(trimmmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt32)
                {
                    if (tmpReturnedBytes.Length >= 4)
                    {
                        byte[] trimmmed = new byte[4];

                        for (int i = 0; i < 4; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        returnValue = BitConverter.ToUInt32(trimmmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt32Swapped)
                {
                    if (tmpReturnedBytes.Length >= 4)
                    {
                        byte[] trimmmed = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        // Same word exchange as Int32Swapped, read as unsigned, so bytes FF FF 00
                        // 00 give 65535.
                        byte[] swappedTrimmed = new byte[4];
                        swappedTrimmed[0] = trimmmed[2];
                        swappedTrimmed[1] = trimmmed[3];
                        swappedTrimmed[2] = trimmmed[0];
                        swappedTrimmed[3] = trimmmed[1];

                        returnValue = BitConverter.ToUInt32(swappedTrimmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
                    }
                }

                if (dataValueType == ModbusRegisterInfo.ModbusDataValueType.UInt64)
                {
                    if (tmpReturnedBytes.Length >= 8)
                    {
                        byte[] trimmmed = new byte[8];

                        for (int i = 0; i < 8; i++)
                        {
                            trimmmed[i] = tmpReturnedBytes[i];
                        }
                        trimmmed = changeBytesToNetworkOrder(trimmmed);
                        // A double holds integers exactly only up to 2^53, so larger 64-bit values
                        // are rounded when returned.
                        returnValue = BitConverter.ToUInt64(trimmmed, 0);
                    }
                    else
                    {
                        returnValue = double.MinValue;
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
        /// On little-endian machines, returns the bytes reversed, and otherwise the bytes as given.
        /// </summary>
        private byte[] changeBytesToNetworkOrder(byte[] byteArray)
        {
            // On a big-endian host the same array is returned without copying; on a little-endian
            // one a new reversed array is made, so 12 34 becomes 34 12.
            byte[] returnByteArray = byteArray;

            if (BitConverter.IsLittleEndian)
            {
                returnByteArray = byteArray.Reverse().ToArray();
            }

            return returnByteArray;
        }

    }
}
