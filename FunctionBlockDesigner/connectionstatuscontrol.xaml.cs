/*
 * A status panel that shows a device's connection progress as a coloured bar and a label, plus a
 * log list with the newest entry first. On load it clears the log, uses the existing device or
 * tries to create one, subscribes to its progress and communicating events, and shows the current
 * progress. The handlers can be called off the UI thread. Each one checks the dispatcher's thread
 * and, when needed, re-posts itself asynchronously with BeginInvoke. The failure code shows red,
 * 100 or more shows green, and anything else shows yellow. A command binding copies the whole log
 * to the clipboard when it is not empty.
 */
using System;
using System.Text;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO.Ports;
using static FunctionBlockDesigner.Communications;
using X_Series_Comm;
using System.Threading;


namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for ConnectionStatusControl.xaml
    /// </summary>
    public partial class ConnectionStatusControl : UserControl
    {
        /// <summary>
        /// An orange-tinted yellow, RGB 255, 166, 9, shown while a connection is in progress.
        /// </summary>
        SolidColorBrush c_scbYellow = new SolidColorBrush(Color.FromArgb(255, (byte)255, (byte)166, (byte)9));
        SolidColorBrush c_scbGreen = new SolidColorBrush(Colors.Green);
        SolidColorBrush c_scbRed = new SolidColorBrush(Colors.Red);

        #region Constructor

        public ConnectionStatusControl()
        {
            // Required to initialize variables
            InitializeComponent();
        }

        #endregion

        #region UserControl_Loaded

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            lvCommStatusLog.Items.Clear();
            
            // Because of short-circuiting, CreateDevice runs only when there is no device yet. If
            // it returns false, nothing subscribes and the bar is left as it was.
            if (XSeriesComm.Device != null ||
                DeviceComm.CreateDevice())
            {
                lblLinkStateStatus.Content = XSeriesComm.Device.CommunicationStatus;

                XSeriesComm.Device.ConnectionProgressChangedEvent += ConnectionProgressChanged;
                XSeriesComm.Device.CommunicatingStatusChangedEvent += CommunicatingStatusChangedEvent; 

                double dProgress = XSeriesComm.Device.ConnectionProgress;

                // The failure code is tested first, so it wins even if its value is 100 or more.
                if (dProgress == Constants.ConnectionFailureProgessCode)
                {
                    pbProgress.Foreground = c_scbRed;
                }
                else if (dProgress >= 100)
                {
                    pbProgress.Foreground = c_scbGreen;
                }
                else
                {
                    pbProgress.Foreground = c_scbYellow;
                }

                pbProgress.Value = dProgress;
            }
        }

        #endregion

        #region ConnectionProgressChanged

        private void ConnectionProgressChanged(uint uiProgress)
        {
            if (pbProgress.Dispatcher.Thread == System.Threading.Thread.CurrentThread)
            {
                pbProgress.Value = uiProgress;

                // For example, a progress of 40 gives the label "Connecting: 40%" and a yellow
                // bar.
                if (uiProgress == Constants.ConnectionFailureProgessCode)     // Comm error
                {
                    lblLinkStateStatus.Content = "Connection failed";
                    pbProgress.Foreground = c_scbRed;
                }
                else if (uiProgress >= 100)
                {
                    lblLinkStateStatus.Content = XSeriesComm.Device.CommunicationStatus;
                    pbProgress.Foreground = c_scbGreen;
                }
                else
                {
                    lblLinkStateStatus.Content = string.Format("Connecting: {0}%", uiProgress);
                    pbProgress.Foreground = c_scbYellow;
                }
            }
            else
            {
                // The same value is re-posted to the UI thread and the call returns at once. The
                // update happens later, when the dispatcher runs it.
                lblLinkStateStatus.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new X_Series_Comm.Device.ConnectionProgressChangedEventHandler(ConnectionProgressChanged),
                    uiProgress);
            }
        }

        #endregion
        
        #region CommunicatingStatusChangedEvent

        private void CommunicatingStatusChangedEvent(bool bCommunicating)
        {
            if (pbProgress.Dispatcher.Thread == System.Threading.Thread.CurrentThread)
            {
                // This only writes to the console and does not change the panel.
                System.Console.WriteLine(bCommunicating ? "---Communicating---" : "---Not communicating---");
            }
            else
            {
                lblLinkStateStatus.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new X_Series_Comm.Device.CommunicatingStatusChangedEventHandler(CommunicatingStatusChangedEvent), 
                    bCommunicating);
            }
        }

        #endregion

        #region WriteStatus

        public void WriteStatus(string strStatus)
        {
            if (lvCommStatusLog.Dispatcher.Thread == System.Threading.Thread.CurrentThread)
            {
                // Inserting at index 0 keeps the newest entry at the top.
                lvCommStatusLog.Items.Insert(0, strStatus);
            }
            else
            {
                lvCommStatusLog.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new LogMessageEventHandler(WriteStatus), strStatus);
            }
        }

        #endregion

        #region CommandBinding_CanExecute

        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Copying is disabled while the log is empty.
            e.CanExecute = (lvCommStatusLog.Items.Count > 0);
        }

        #endregion

        #region CommandBinding_Executed

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            StringBuilder sb = new StringBuilder();

            foreach (object o in lvCommStatusLog.Items)
            {
                // Each entry becomes one line, in display order, so the newest comes first.
                sb.AppendLine(o.ToString());
            }

            Clipboard.SetText(sb.ToString());
        }

        #endregion
    }
}
