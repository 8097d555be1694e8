/*
 * Lets the user pick how the program talks to a device (serial COM port, IP address or simulator)
 * and stores that choice in the application settings. Window_Loaded fills the fields from saved
 * settings, lists the serial ports in sorted order with the saved port selected, and checks the
 * radio button for the saved connection type. The radio handlers call
 * UpdateConnectionModeSettings, which enables only the inputs the chosen type uses. btnOK_Click
 * checks only the enabled inputs plus the security code, closes device connections when the type
 * has changed, and then saves every setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO.Ports;
using System.Net;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for CommConfigDialog.xaml
    /// </summary>
    public partial class CommConfigDialog : Window
    {
        /// <summary>
        /// Set to true on load and compared on OK with the saved UseLocalMode setting; a mismatch
        /// closes the open device connections.
        /// </summary>
        private bool m_bOriginalUsedLocalMode = true;
        /// <summary>
        /// Connection type read from settings at load ("Serial", "IP", "Simulator" or empty); OK
        /// compares the new choice against it.
        /// </summary>
        private string m_strOriginalConnectionType = string.Empty;

        public CommConfigDialog()
        {
            InitializeComponent();
            // Owning the dialog by the main window keeps it above that window while it is shown.
            this.Owner = MainWindow.Window;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtPCCUSecurityCode.Text = Properties.Settings.Default.PCCUSecurityCode;
            txtIPTarget.Text = Properties.Settings.Default.TargetIPAddress;

            // With no ports found, the combo stays empty, and OK then rejects Serial because no
            // port is selected.
            string[] commPorts = SerialPort.GetPortNames();
            if (commPorts.Length > 0)
            {
                // Plain string ordering, so "COM10" sorts before "COM2".
                cboCommPort.ItemsSource = commPorts.OrderBy(name => name);
                cboCommPort.SelectedIndex = 0;

                // The setting holds only the port number; 3 becomes "COM3" so it can be matched
                // against the port names.
                string curPort = string.Format("COM{0}", Properties.Settings.Default.LocalCommPort.ToString());
                // If the saved port is not present, the first port chosen above stays selected.
                foreach (object or in cboCommPort.ItemsSource)
                {
                    if (or as string == curPort)
                    {
                        cboCommPort.SelectedItem = or;
                    }
                }
            }

            // The original type is captured before the radio buttons change, so OK can tell
            // whether the user switched types.
            m_strOriginalConnectionType = Properties.Settings.Default.ConnectionType;
            UpdateConnTypeRadioButtons(m_strOriginalConnectionType);
            m_bOriginalUsedLocalMode = true;
            // Run after the radio buttons are set, so the enabled inputs match the loaded type.
            UpdateConnectionModeSettings();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // One of the three radio buttons must be checked; otherwise the last branch asks the
            // user to pick one.
            if ((rbIP.IsChecked == true) ||
                (rbSerial.IsChecked == true) ||
                (rbSimulator.IsChecked == true))
            {
                // The COM port is checked only when its box is enabled; otherwise the saved one is
                // kept.
                string strCommPort = cboCommPort.SelectedItem.ToStringNullSafe();
                // Starts as the saved port, so with the combo disabled (IP or Simulator) the saved
                // number is written back unchanged.
                int nCommPort = Properties.Settings.Default.LocalCommPort;

                // The first three characters are stripped before parsing: "COM4" gives 4, while an
                // empty selection fails at once.
                if ((cboCommPort.IsEnabled == true) && ((string.IsNullOrEmpty(strCommPort)) ||
                    (!int.TryParse(strCommPort.Remove(0, 3), out nCommPort))))
                {
                    System.Windows.MessageBox.Show("An invalid comm port value was selected.  Please choose a COM port with a value " +
                            "such as COMn (where n is an integer value of 1 or greater).",
                        "EZ Block Builder",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                    cboCommPort.Focus();
                    return;
                }
                // The address is only required when its box is enabled, which means IP is the
                // chosen type.
                if (txtIPTarget.IsEnabled == true)
                {
                    IPAddress targetIP = new IPAddress(0);

                    // "localhost" is accepted in any letter case without parsing; any other text
                    // must parse as an IPv4 or IPv6 address.
                    if ((string.IsNullOrEmpty(txtIPTarget.Text)) ||
                        ((txtIPTarget.Text.ToUpper() != "LOCALHOST") &&
                        (!IPAddress.TryParse(txtIPTarget.Text, out targetIP))))
                    {
                        System.Windows.MessageBox.Show(string.Format("Please enter a valid IP address.", 65),
                            "EZ Block Builder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Exclamation);
                        txtIPTarget.Focus();
                        return;
                    }
                }
                // The security code is checked for every connection type and must be 1 to 65
                // characters long.
                if ((string.IsNullOrEmpty(txtPCCUSecurityCode.Text)) ||
                    (txtPCCUSecurityCode.Text.Length > 65))
                {
                    System.Windows.MessageBox.Show(string.Format("A valid PCCU security code must contain between 1 and {0} " +
                            "characters. Please enter a valid PCCU security code.", 65),
                        "EZ Block Builder",
                        MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                    txtPCCUSecurityCode.Focus();
                    return;
                }
                else
                {
                    // The open connection is closed when the chosen connection type differs from
                    // the one the dialog loaded.
                    string strConnectionType = rbSimulator.IsChecked == true ? "Simulator" : ((rbIP.IsChecked == true) ? "IP" : "Serial");
                    // Either a change of local mode or a change of connection type closes
                    // connections, so the next use reconnects with the new settings.
                    if ((Properties.Settings.Default.UseLocalMode != (bool)m_bOriginalUsedLocalMode) ||
                        (strConnectionType != m_strOriginalConnectionType))
                    {
                        try
                        {
                            Communications.DeviceComm.CloseConnections();
                        }
                        catch (Exception ex)
                        {
                            // A failure to close is only logged; the new settings are still saved.
                            Console.WriteLine("Unable to dispose of device connection: {0}", ex.ToString());
                        }
                    }
                    // All four settings are written, including values from disabled inputs, and
                    // Save persists them for the next run.
                    Properties.Settings.Default.ConnectionType = strConnectionType;
                    Properties.Settings.Default.LocalCommPort = nCommPort;
                    Properties.Settings.Default.PCCUSecurityCode = txtPCCUSecurityCode.Text;
                    Properties.Settings.Default.TargetIPAddress = txtIPTarget.Text;
                    Properties.Settings.Default.Save();

                    // Setting DialogResult closes the modal dialog and makes ShowDialog return
                    // true.
                    DialogResult = true;
                }                
            }
            else
            {
                System.Windows.MessageBox.Show("Select a connection mode.",
                    "EZ Block Builder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                rbIP.Focus();
            } 
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void rbSerial_Checked(object sender, RoutedEventArgs e)
        {
            UpdateConnectionModeSettings();
        }

        private void rbIP_Checked(object sender, RoutedEventArgs e)
        {
            UpdateConnectionModeSettings();
        }

        /// <summary>
        /// Of the three branches, only the matching type's inputs are enabled; Serial is the
        /// fallback when neither IP nor Simulator is checked, including when none is checked.
        /// </summary>
        private void UpdateConnectionModeSettings()
        {
            if (rbIP.IsChecked == true)
            {
                tbIPAddress.IsEnabled = true;
                txtIPTarget.IsEnabled = true;
                tbCOMPort.IsEnabled = false;
                cboCommPort.IsEnabled = false;
            }
            else if (rbSimulator.IsChecked == true)
            {
                tbIPAddress.IsEnabled = false;
                txtIPTarget.IsEnabled = false;
                tbCOMPort.IsEnabled = false;
                cboCommPort.IsEnabled = false;
            }
            else
            {
                tbIPAddress.IsEnabled = false;
                txtIPTarget.IsEnabled = false;
                tbCOMPort.IsEnabled = true;
                cboCommPort.IsEnabled = true;
            }
        }

        private void rbSimulator_Checked(object sender, RoutedEventArgs e)
        {
            UpdateConnectionModeSettings();
        }

        /// <summary>
        /// All three buttons are cleared first, so exactly one ends up checked; null, empty or
        /// unknown names (e.g. "Modem") select Serial.
        /// </summary>
        private void UpdateConnTypeRadioButtons(string strConnType)
        {
            rbSerial.IsChecked = false;
            rbIP.IsChecked = false;
            rbSimulator.IsChecked = false;

            if (string.IsNullOrEmpty(strConnType))
            {
                rbSerial.IsChecked = true;
            }
            else
            {
                switch (strConnType)
                {
                    case "Serial":
                        rbSerial.IsChecked = true;
                        break;
                    case "IP":
                        rbIP.IsChecked = true;
                        break;
                    case "Simulator":
                        rbSimulator.IsChecked = true;
                        break;
                    default:
                        rbSerial.IsChecked = true;
                        break;
                }
            }
        }
    }
}
