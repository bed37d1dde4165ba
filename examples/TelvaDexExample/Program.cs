/*
 * Sets up a three-channel Modbus configuration for device 1 and adds each channel to a
 * ModbusRTUCommsService. It starts background polling on the port named by the first argument.
 * Then, once a second for five seconds, it reads each channel's latest value by position, prints
 * it and writes the values as one CSV row. Channels are added to the service in list order, and
 * the CSV headings follow the same order, so index i means the same channel in the service, the
 * headings and each row. Comm errors also go to a separate timestamped application log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using TelvaDex.DataLogging;
using TelvaDex.ModbusRTU;
using TelvaDex.Utilities;

namespace TelvaDex.Example
{
    /// <summary>
    /// Does the host application's part: polls three channels on the serial port given as the
    /// argument, prints them and logs them to a CSV file once a second for a few seconds.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ModbusRtuServiceConfig config = new ModbusRtuServiceConfig();
            // The port name comes only from args[0], so the program needs at least one argument.
            config.CommPort = args[0];
            config.BaudRate = 9600;
            config.SerialPortParity = Parity.None;
            config.SerialPortStopBits = StopBits.One;
            config.LogFileDelimitor = ModbusRtuServiceConfig.DelimitorType.Comma;
            config.ChannelConfigList.Add(new ModbusRtuChannelConfig { ChannelName = "Count", ChDeviceAddress = 1, RegisterAddress = 0,
                ChannelDataValueType = ModbusRegisterInfo.ModbusDataValueType.UInt16, NumberOfRegisters = 1 });
            // An Int32 takes two 16-bit registers, so Total reads registers 2 and 3.
            config.ChannelConfigList.Add(new ModbusRtuChannelConfig { ChannelName = "Total", ChDeviceAddress = 1, RegisterAddress = 2,
                ChannelDataValueType = ModbusRegisterInfo.ModbusDataValueType.Int32, NumberOfRegisters = 2 });
            // Six characters at two per register need three registers, 6 to 8.
            config.ChannelConfigList.Add(new ModbusRtuChannelConfig { ChannelName = "Name", ChDeviceAddress = 1, RegisterAddress = 6,
                ChannelDataValueType = ModbusRegisterInfo.ModbusDataValueType.ASCII, NumberOfRegisters = 3, numberOfAsciiChars = 6 });

            string logFolder = Path.Combine(Environment.CurrentDirectory, "TelvaDexExampleLogs");
            string archiveFolder = Path.Combine(logFolder, "Archive");
            // CreateDirectory also creates the missing log folder above Archive. CsvDataLogger
            // throws DirectoryNotFoundException when its log folder is missing, so this must run
            // before the logger is built.
            Directory.CreateDirectory(archiveFolder);
            AppLogWriter appLog = new AppLogWriter(Path.Combine(logFolder, "TelvaDexExample.log"));

            ModbusRTUCommsService service = new ModbusRTUCommsService();
            // Time comes first because writeDataWithTimestamp puts a timestamp ahead of the
            // channel values in each row.
            List<string> headings = new List<string> { "Time" };
            foreach (ModbusRtuChannelConfig channel in config.ChannelConfigList)
            {
                service.addModbusRTUReadRegister(channel.ChannelName, channel.ChDeviceAddress, channel.RegisterAddress, channel.ChannelRegisterType,
                    channel.ChannelDataValueType, channel.messageDelay, channel.NumberOfRegisters, channel.ByteOffset, channel.numberOfAsciiChars, channel.messageWaitTime);
                headings.Add(channel.ChannelName);
            }
            // 8 data bits, and the final false selects RTU rather than ASCII framing; from here on
            // the service polls in the background, and the loop only reads its latest values.
            service.start(config.CommPort, config.BaudRate, config.SerialPortParity, config.SerialPortStopBits, 8, false);
            appLog.writeLogWithTimeStamp("Started on " + config.CommPort);

            // Building the logger moves existing .CSV files with this name ending out of logFolder
            // into archiveFolder.
            CsvDataLogger csvLogger = new CsvDataLogger(headings, archiveFolder, logFolder, "", getDelimiter(config), "_OI_datalog_file");
            for (int second = 0; second < 5; second++)
            {
                Thread.Sleep(1000);
                if (service.checkForCommError())
                {
                    string portError = "Comm error on " + config.CommPort;
                    appLog.writeLogWithTimeStamp(portError);
                    Console.WriteLine(portError);
                }
                List<string> row = new List<string>();
                for (int i = 0; i < config.ChannelConfigList.Count; i++)
                {
                    ModbusRtuChannelConfig channel = config.ChannelConfigList[i];
                    // Index i matches the channel because the registers were added in list order.
                    ModbusTransferValues values = service.getRegisterValuesUsingIndex(i);
                    string value = channel.ChannelDataValueType == ModbusRegisterInfo.ModbusDataValueType.ASCII ? values.AsciiValue : values.registerValue.ToString();
                    // A first timeout can change CommErrorTypeEnum while CommError is still false,
                    // so an occasional miss is neither logged nor zeroed here.
                    if (values.CommError)
                    {
                        appLog.writeLogWithTimeStamp(channel.ChannelName + " comm error: " + values.CommErrorTypeEnum);
                        // The row then gets 0 in place of whatever value the service holds.
                        if (config.logZerosOnCommError)
                            value = "0";
                    }
                    Console.WriteLine(channel.ChannelName + ": " + value);
                    row.Add(value);
                }
                csvLogger.writeDataWithTimestamp(row);
            }

            service.stop();
            appLog.writeLogWithTimeStamp("Stopped");
            Console.WriteLine("CSV file: " + csvLogger._currentFileName);
            Console.WriteLine("Application log: " + appLog._filePath);
        }

        /// <summary>
        /// Maps the delimiter kind to its text; any kind not named in the cases uses
        /// CustomDelimitor as given.
        /// </summary>
        static string getDelimiter(ModbusRtuServiceConfig config)
        {
            switch (config.LogFileDelimitor)
            {
                case ModbusRtuServiceConfig.DelimitorType.Tab:
                    return "\t";
                case ModbusRtuServiceConfig.DelimitorType.Semicolon:
                    return ";";
                case ModbusRtuServiceConfig.DelimitorType.Comma:
                    return ",";
                case ModbusRtuServiceConfig.DelimitorType.Space:
                    return " ";
                default:
                    return config.CustomDelimitor;
            }
        }
    }
}
