/*
 * Fills WinForms combo boxes with serial port choices: available port names, Parity values, one or
 * two stop bits and a fixed list of baud rates. It also converts between byte arrays and
 * dash-separated hex strings. attachCommonUiItems keeps references to the boxes it is given and
 * subscribes to the port box, so choosing its trailing refresh entry rescans the ports. The hex
 * helpers do not touch the boxes.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace TelvaDex.ModbusRTU
{
    public class byteDiagnosticsHelper
    {
        #region ComboBox Properties
        /// <summary>
        /// Placeholder boxes keep the fields non-null when attachCommonUiItems receives null for a
        /// box.
        /// </summary>
        private ComboBox _commPortComboBox = new ComboBox();
        private ComboBox _parityComboBox = new ComboBox();
        private ComboBox _stopBitsComboBox = new ComboBox();
        private ComboBox _baudRateComboBox = new ComboBox();

        /// <summary>
        /// Order matters, because attachCommonUiItems preselects a baud rate by its index in this
        /// array.
        /// </summary>
        public int[] _baudRates = new int[] { 110, 300, 600, 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 56000, 57600, 115200, 128000, 153600, 230400, 256000, 460800, 921600 };
        #endregion


        /// <summary>
        /// Each box passed in is stored and filled, while a null one keeps its placeholder. Items
        /// are appended, so a second call with the same boxes duplicates the stop-bit and baud
        /// entries and subscribes the port handler again.
        /// </summary>
        public void attachCommonUiItems(ComboBox commPortComboBox, ComboBox ParityComboBox, ComboBox StopBitsComboBox, ComboBox BaudRateComboBox)
        {
            // assigns the ui events if the combo boxes are not null

            if (commPortComboBox != null)
            {
                _commPortComboBox = commPortComboBox;
                PopulateCommPortCombobox(_commPortComboBox);
                _commPortComboBox.SelectedIndexChanged += new EventHandler(_commPortComboBox_SelectedIndexChanged);
            }
            if (ParityComboBox != null)
            {
                _parityComboBox = ParityComboBox;
                _parityComboBox.DataSource = Enum.GetValues(typeof(Parity));
            }
            if (StopBitsComboBox != null)
            {
                _stopBitsComboBox = StopBitsComboBox;
                _stopBitsComboBox.Items.Add(StopBits.One);
                _stopBitsComboBox.Items.Add(StopBits.Two);
                _stopBitsComboBox.SelectedIndex = 0;
            }
            if (BaudRateComboBox != null)
            {
                _baudRateComboBox = BaudRateComboBox;
                for(int i = 0; i < _baudRates.Length;i++)
                  _baudRateComboBox.Items.Add(_baudRates[i]);
                _baudRateComboBox.SelectedIndex = 6;//9600;
            }
        }


        private void _commPortComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The "+REFRESH+" entry added by PopulateCommPortCombobox re-scans the ports when it
            // is chosen. SelectedItem is null when the selection is cleared, which is no refresh.
            if (_commPortComboBox.SelectedItem?.ToString() == "+REFRESH+")
            {
                PopulateCommPortCombobox(_commPortComboBox);
            }
        }


        /// <summary>
        /// Parses dash-separated hex pairs, such as 0A-FF into { 0x0A, 0xFF }. A part that is not
        /// hex makes Convert.ToByte throw a FormatException.
        /// </summary>
        public byte[] StringToByteArray(string value)
        {
            string[] hexValuesSplit = value.Split('-');
            byte[] hexValuesByte = new byte[hexValuesSplit.Length];
            for (int i = 0; i < hexValuesSplit.Length; i++)
            {
                hexValuesByte[i] = Convert.ToByte(hexValuesSplit[i], 16);
            }
            return hexValuesByte;
        }

        /// <summary>
        /// BitConverter.ToString produces the same form, such as 0A-FF, so this method and
        /// StringToByteArray round-trip.
        /// </summary>
        public string ByteArrayToString(byte[] ba)
        {
            string hex = BitConverter.ToString(ba);
            return hex;

        }



        /// <summary>
        /// Rebuilds the list from the current port names, with +REFRESH+ added last as the rescan
        /// entry.
        /// </summary>
        public void PopulateCommPortCombobox(ComboBox comboBoxCommPortSelect)
        {
            comboBoxCommPortSelect.Items.Clear();
            string[] strArray = SerialPort.GetPortNames();
            comboBoxCommPortSelect.Items.AddRange(strArray);
            comboBoxCommPortSelect.Items.Add("+REFRESH+");
        }
        /// <summary>
        /// Binds the box to every ModbusRegisterType value after clearing any items it held.
        /// </summary>
        public void PopulateModbusRegisterTypeCommPort(ComboBox comboBoxRegisterType)
        {
            comboBoxRegisterType.Items.Clear();
            comboBoxRegisterType.DataSource = Enum.GetValues(typeof(ModbusRegisterInfo.ModbusRegisterType));
        }

    }
}
