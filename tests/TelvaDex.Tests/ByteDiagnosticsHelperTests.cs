/*
 * Checks byteDiagnosticsHelper against real WinForms combo boxes. The tests cover how
 * attachCommonUiItems fills and refreshes the serial setting pickers and how it skips null
 * pickers. They also cover the register type list and the dashed hex conversion of byte arrays in
 * both directions.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;
using TelvaDex.ModbusRTU;
using Xunit;

namespace TelvaDex.Tests
{
    /// <summary>Real WinForms combo boxes on a form, under Xvfb.</summary>
    public class ByteDiagnosticsHelperTests
    {
        /// <summary>
        /// Item texts in list order, so a picker's contents compare as one array.
        /// </summary>
        static string[] Texts(ComboBox comboBox)
        {
            return comboBox.Items.Cast<object>().Select(item => item.ToString()).ToArray();
        }

        [Fact]
        public void FillsTheSerialSettingPickers()
        {
            using (Form form = new Form())
            {
                ComboBox port = new ComboBox(), parity = new ComboBox(), stopBits = new ComboBox(), baudRate = new ComboBox();
                form.Controls.AddRange(new Control[] { port, parity, stopBits, baudRate });
                new byteDiagnosticsHelper().attachCommonUiItems(port, parity, stopBits, baudRate);

                // The port picker lists the machine's serial ports followed by a +REFRESH+ entry.
                string[] ports = SerialPort.GetPortNames().Concat(new[] { "+REFRESH+" }).ToArray();
                Assert.Equal(ports, Texts(port));
                Assert.Equal(Enum.GetNames(typeof(Parity)), Texts(parity));
                // Stop bits offer only One and Two, with One preselected; the baud rate starts
                // selected at 9600.
                Assert.Equal(new[] { "One", "Two" }, Texts(stopBits));
                Assert.Equal(StopBits.One, stopBits.SelectedItem);
                Assert.Equal(9600, baudRate.SelectedItem);

                // Choosing +REFRESH+ rebuilds the list from the system ports, so the inserted
                // stale entry disappears.
                port.Items.Insert(0, "stale");
                port.SelectedItem = "+REFRESH+";
                Assert.Equal(ports, Texts(port));
                // Ordinary picks, including clearing the selection with -1, must not throw.
                port.SelectedIndex = 0;
                port.SelectedIndex = -1;

                ComboBox onlyParity = new ComboBox();
                form.Controls.Add(onlyParity);
                // Null pickers are skipped; Parity has five names, so the one picker given gets
                // five items.
                new byteDiagnosticsHelper().attachCommonUiItems(null, onlyParity, null, null);
                Assert.Equal(5, onlyParity.Items.Count);
            }
        }

        [Fact]
        public void ListsTheRegisterTypes()
        {
            using (Form form = new Form())
            {
                ComboBox types = new ComboBox();
                form.Controls.Add(types);
                new byteDiagnosticsHelper().PopulateModbusRegisterTypeCommPort(types);
                Assert.Equal(new[] { "InputRegister", "HoldingRegister", "Coil" }, Texts(types));
            }
        }

        [Fact]
        public void ConvertsBytesToAndFromDashedHex()
        {
            byteDiagnosticsHelper helper = new byteDiagnosticsHelper();
            Assert.Equal("01-03-0A", helper.ByteArrayToString(helper.StringToByteArray("01-03-0A")));
            // A pair that is not hex raises FormatException.
            Assert.Throws<FormatException>(() => helper.StringToByteArray("01-ZZ"));
        }
    }
}
