/*
 * Holds the settings of one Modbus RTU service: serial port parameters, the delimiter for its log
 * file, a list of channel configurations and whether zeros are logged on comm errors. It has no
 * behaviour of its own; every member is a settable property or public field.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows;
using System.IO.Ports;


namespace TelvaDex.ModbusRTU
{
    public class ModbusRtuServiceConfig
    {
        public enum DelimitorType { Tab, Semicolon, Comma, Space, Custom };


        #region Service Properties
        public int serviceID { get; set; }
        public string CommPort { get; set; }
        public int BaudRate { get; set; }
        public bool StabilityDelay { get; set; }
        public Parity SerialPortParity { get; set; } 
        public StopBits SerialPortStopBits { get; set; }
        #endregion

        #region LogFile Properties

        public DelimitorType LogFileDelimitor = DelimitorType.Tab;
        public string CustomDelimitor;
        #endregion

        #region channel config properties
        /// <summary>
        /// Starts as an empty list, so callers can add channels without creating it first.
        /// </summary>
        public List<ModbusRtuChannelConfig> ChannelConfigList = new List<ModbusRtuChannelConfig>();
        #endregion




        public bool logZerosOnCommError = true;

    }
}
