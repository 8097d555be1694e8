using System;
using System.Windows;
using System.Windows.Documents;
using System.Collections.Generic;
using System.ComponentModel;
using MessageBox = System.Windows.MessageBox;
using X_Series_Comm;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for SaveFileToDeviceWindow.xaml
    /// </summary>
    public partial class SaveFileToDeviceWindow : Window
    {
        public SaveFileToDeviceWindow()
        {
            InitializeComponent();
            // Setting Owner keeps this window above the main window and centred on it
            // (CenterOwner).
            this.Owner = MainWindow.Window; // So it's always on top of the main program
        }

        /// <summary>
        /// The application selected by the user as the save location
        /// </summary>
        public DeviceApplication DeviceApplicationUsed
        {
            get
            {
                return m_daSelected;
            }
        }

        /// <summary>
        /// The application table retrieved from the device
        /// </summary>
        private List<X_Series_Comm.DeviceApplication> m_lstAppTable = new List<X_Series_Comm.DeviceApplication>();

        /// <summary>
        /// Background worker declared here for getting the AppTable
        /// </summary>
        private BackgroundWorker m_bgwCommWorker = null;

        /// <summary>
        /// Indicating whether the current connection to the device needs to be aborted due to
        /// user request
        /// </summary>
        private bool m_bAbortConnectionIssued = false;

        /// <summary>
        /// Holding register table of the application being saved
        /// </summary>
        private Communications.HRTable m_hrt = null;

        /// <summary>
        /// Indicates whether the application has been saved to the device
        /// </summary>
        private bool m_bApplicationHasBeenSaved = false;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            btnOK.IsEnabled = false;

            // Log to the communications log
            Communications.LogMessage += new Communications.LogMessageEventHandler(Communications_LogMessage);

            // Create and utilize a background worker to handle the download process so we don't block
            // the main window controls
            m_bgwCommWorker = new BackgroundWorker();
            // Cancellation only sets CancellationPending; PerformAbortIfRequired turns that into a
            // device abort.
            m_bgwCommWorker.WorkerSupportsCancellation = true;

            // Setup for the next two background worker tasks to potentially occur after the OK button
            // is clicked.

            // The first function we'll setup the background worker to do is retrieve the app table from the device.
            m_bgwCommWorker.DoWork += new DoWorkEventHandler(DoWork_GetAppTable);
            // The completed handler is swapped between GetAppTable and SaveApplication as the
            // worker alternates tasks, so each run must have exactly one attached.
            m_bgwCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted_GetAppTable);

            // Create the device if it is not already created
            if (!Communications.IsConnected)
            {
                Communications.Log("Creating device manager");
                // If creating the device fails, connections are closed and creation is retried
                // once; the second result is not checked.
                if (!Communications.DeviceComm.CreateDevice())
                {
                    Communications.DeviceComm.CloseConnections();
                    Communications.DeviceComm.CreateDevice();
                }
            }

            if (XSeriesComm.Device != null)
            {
                XSeriesComm.Device.ConnectionProgressChangedEvent += new Device.ConnectionProgressChangedEventHandler(ConnectionProgressChanged);
                XSeriesComm.Device.ReadAppTableFromDevice();
            }
            m_bgwCommWorker.RunWorkerAsync();
        }

        private void Communications_LogMessage(string strMessage)
        {
            // Log messages arrive during device work, so each one is also a chance to act on a
            // pending cancel.
            PerformAbortIfRequired();
            this.ucCommStatus.WriteStatus(strMessage);
        }

        private bool m_bDisplayAppTableRefreshStatus = true;
        private void DoWork_GetAppTable(object sender, DoWorkEventArgs e)
        {
            bool bDeviceIsCompatible = false;
            try
            {
                m_lstAppTable.Clear(); // Clear prior app table from memory

                // Pass only occurrances of NONE amd Operations Functions
                m_lstAppTable = Communications.GetFilteredAppTable(new int[] { Constants.SpareAppID, Constants.OperationsAppID }, 
                                                                   m_bDisplayAppTableRefreshStatus,
                                                                   out bDeviceIsCompatible);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception while getting App Table from device: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// The RunWorkCompleted method will be invoked when the background worker task has completed (assuming the task was retrieving the 
        /// App Table)
        /// </summary>
        private void RunWorkerCompleted_GetAppTable(object sender, RunWorkerCompletedEventArgs e)
        {
            m_bgwCommWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(RunWorkerCompleted_GetAppTable);

            // Both lists are rebuilt from scratch on every table read, which drops any current
            // selection.
            this.listView1.Items.Clear();
            this.listViewSpare.Items.Clear();

            // Populate both user visible lists of AppIDs with the table we got from the device
            if (m_lstAppTable == null || m_lstAppTable.Count == 0)
            {
                Communications.Log("ERROR while retrieving application table from device.");
            }
            else 
            {
                foreach (DeviceApplication da in m_lstAppTable)
                {
                    if (da.AppID == Constants.OperationsAppID)
                    {
                        this.listView1.Items.Add(new DevAppListViewDataItem(da));
                    }
                    if (da.AppID == Constants.SpareAppID)
                    {
                        this.listViewSpare.Items.Add(new DevAppListViewDataItem(da));
                    }
                }
            }
            
            // The next completion of the worker is treated as the end of a save, so this must
            // follow every table read.
            m_bgwCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted_SaveApplication);
        }

        private void DoWork_SaveApplication(object sender, DoWorkEventArgs e)
        {
            try
            {
                if (Communications.IsConnected)
                {
                    // A null slot number ends the save silently with no log entry.
                    int? iSlotNumber = Communications.GetSlotNumber(m_daSelected.AppID, m_daSelected.Instance);

                    if (iSlotNumber.HasValue)
                    {
                        if (Communications.DeviceIsCompatible == false)
                        {
                            // MessageBox is shown from the worker thread here, not the UI thread.
                            MessageBoxResult result = MessageBox.Show(string.Format("Device support for Operations applications revision {0} was not detected.  EZ Block Builder may not be able to transfer Operations applications to the connected device.  To attempt the transfer anyway, select OK.",
                                                                                    Properties.Settings.Default.CompatibleDeviceFirmware),
                                                                                    "Operations revision",
                                                                                    MessageBoxButton.OKCancel,
                                                                                    MessageBoxImage.Warning,
                                                                                    MessageBoxResult.OK);
                            if (result != MessageBoxResult.OK)
                            {
                                Communications.Log("Save operation cancelled");
                                return;
                            }
                        }


                        if (XSeriesComm.Device.IsSlotInUseByOperationsApp(iSlotNumber.Value))
                        {
                            MessageBoxResult result = MessageBox.Show("The selected location is already in use by an Operations application.  Select OK to overwrite.", 
                                                                      "EZ Block Builder", 
                                                                      MessageBoxButton.OKCancel, 
                                                                      MessageBoxImage.Warning);
                            if (result != MessageBoxResult.OK)
                            {
                                Communications.Log("Save operation cancelled");
                                return;
                            }
                        }

                        Communications.Log(
                            String.Format("Attempting to claim App ID {0}, Instance {1} as Slot #{2}", m_daSelected.AppID, m_daSelected.Instance, iSlotNumber));

                        // Claim the slot in the device's application table
                        DeviceApplication da = XSeriesComm.Device.ClaimSlot((byte)iSlotNumber.Value, Constants.OperationsAppID, m_daSelected.Description);

                        if (da != null)
                        {
                            Communications.Log(
                                String.Format("Slot #{0} claimed for App ID {1}, Instance {2}", iSlotNumber, da.AppID, da.Instance));

                            Communications.Log(
                                String.Format("Application name set to \"{0}\"", da.Description));

                            // Set the current program's instance to the one that was selected for the app table
                            MainWindow.Window.CurrentProgram.Instance = da.Instance;

                            // Prior to performing the save, update the function blocks to reflect the new instance
                            if (MainWindow.Window.CurrentProgram.ComplexFunctionBlock != null)
                            {
                                // The function blocks must carry the new instance before the file
                                // is sent, or they would keep the old instance.
                                MainWindow.Window.CurrentProgram.ComplexFunctionBlock.SetAllInstances(MainWindow.Window.CurrentProgram.Instance);
                            }

                            m_hrt = new Communications.HRTable(da.AppID, da.Instance);

                            // The device's register table is cleared before being reinitialised
                            // and written, so a failure after this leaves the slot empty.
                            m_hrt.ClearTableInDevice();
                            m_hrt.InitializeTable();

                            // Save the app to the device
                            Communications.SaveOperationsAppToDevice(MainWindow.Window.CurrentProgram.ProgramFileFullPath,
                                                                     da.AppID,
                                                                     da.Instance,
                                                                     m_hrt);
                        }
                        else
                        {
                            Communications.Log("Unable to claim slot");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception while saving Operations app to device: {0}", ex.ToString());
                Communications.Log("ERROR while saving application to device.");
                throw;
            }
        }

        private void ConnectionProgressChanged(uint uiProgress)
        {
            PerformAbortIfRequired();
        }

        private void PerformAbortIfRequired()
        {
            // Check for the need to abort, and if there's a background worker, cancel it
            if (m_bgwCommWorker.CancellationPending && !m_bAbortConnectionIssued)
            {
                try
                {
                    this.ucCommStatus.WriteStatus("Cancelling operation");
                    XSeriesComm.Device.AbortConnect();
                    m_bAbortConnectionIssued = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception while cancelling connection to device: {0}", ex.ToString()); 
                }
            }
        }

        /// <summary>
        /// The RunWorkCompleted method will be invoked when the background worker task has completed (assuming the task was saving the 
        /// application to the device)
        /// </summary>
        /// <param name="sender">The background worker object that invoked this method</param>
        /// <param name="e">The parameters related to the completion of the background worker</param>
        private void RunWorkerCompleted_SaveApplication(object sender, RunWorkerCompletedEventArgs e)
        {
            // Handlers are detached and reattached so the refresh that follows completes through
            // RunWorkerCompleted_GetAppTable.
            m_bgwCommWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(RunWorkerCompleted_SaveApplication);

            // Rename the cancel button to close
            btnCancel.Content = "Close";

            // Restore the connection process complete event handler
            m_bgwCommWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted_GetAppTable);

            // Refresh the app table after the save
            RefreshAppTable();

            // Once a save succeeds, selection changes no longer re-enable OK, so only one
            // successful save is allowed per window; a failed one can be retried.
            if (e.Error == null)
            {
                m_bApplicationHasBeenSaved = true;
            }

            // And update all of the FBs to reflect the new instance and conection
            if (MainWindow.Window != null && MainWindow.Window.CurrentProgramControl != null && 
                MainWindow.Window.CurrentProgramControl.Canvas != null)
            {
                MainWindow.Window.CurrentProgramControl.Canvas.UpdateAllFunctionBlockAppearances();
            }
        }


        /// <summary>
        /// The OK button has been pressed
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Clicks during an active table read or save are ignored.
            if (m_bgwCommWorker.IsBusy == false)
            {
                // Determine which AppID was selected
                if (listView1.SelectedItems.Count > 0)
                {
                    // Items are DevAppListViewDataItem, a DeviceApplication subclass, so the cast
                    // holds.
                    m_daSelected = (DeviceApplication)listView1.SelectedItem;
                }
                else if (listViewSpare.SelectedItems.Count > 0)
                {
                    m_daSelected = (DeviceApplication)listViewSpare.SelectedItem;
                }
                else
                    return; // Exit, nothing is selected.

                // Check to see if we have any saved program name, if not, give the user the option to provide one as 
                // we do not want a blank program name in the Operations userspace when it runs on the device.
                if (m_daSelected != null)
                {
                    string strDevAppDescr = m_daSelected.Description;
                    // Do we have a name?
                    if (string.IsNullOrEmpty(strDevAppDescr) || string.IsNullOrWhiteSpace(strDevAppDescr))
                    {
                        // No name, request it of the user
                        OverrideDefaultNameWindow nameWindow = new OverrideDefaultNameWindow(MainWindow.Window.ReadDefaultSaveProgramName());
                        bool? bDialogResult = nameWindow.ShowDialog();
                        if (bDialogResult == true)
                        {
                            m_daSelected.Description = nameWindow.Description;
                        }
                        else // Sorry, a program name is required
                        {
                            // Restores the original (blank) description and aborts the save, since
                            // a program name is required.
                            m_daSelected.Description = strDevAppDescr;
                            return;
                        }
                    }
                }

                btnOK.IsEnabled = false;

                btnCancel.Content = "Cancel";

                // Both DoWork handlers are removed before one is added, so exactly one task runs
                // regardless of prior state.
                m_bgwCommWorker.DoWork -= new DoWorkEventHandler(DoWork_GetAppTable);
                m_bgwCommWorker.DoWork -= new DoWorkEventHandler(DoWork_SaveApplication);
                m_bgwCommWorker.DoWork += new DoWorkEventHandler(DoWork_SaveApplication);

                // Save the file first so the device can access it from disk
                Communications.Log("Saving configuration to disk");
                // The program file is written to disk before the worker starts, because the save
                // reads it from ProgramFileFullPath.
                MainWindow.Window.CurrentProgram.SaveFile();

                m_bgwCommWorker.RunWorkerAsync();
            }

        }

        /// <summary>
        /// The Cancel button has been pressed
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (m_bgwCommWorker.IsBusy)
            {
                // Request a device abort.
                m_bgwCommWorker.CancelAsync();
            }
        }

         /// <summary>
        /// Method to refresh the display of the App Table contents
        /// </summary>
        private void RefreshAppTable()
        {
            m_bgwCommWorker.DoWork -= new DoWorkEventHandler(DoWork_GetAppTable);
            m_bgwCommWorker.DoWork -= new DoWorkEventHandler(DoWork_SaveApplication);
            m_bgwCommWorker.DoWork += new DoWorkEventHandler(DoWork_GetAppTable);
            // Refreshes after a save run without showing table-read status.
            m_bDisplayAppTableRefreshStatus = false;
            m_bgwCommWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The window is closing, ergo, abort future device transfer efforts
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_bgwCommWorker.IsBusy)
            {
                // Request a device abort.
                m_bgwCommWorker.CancelAsync();
            }
        }

        private DeviceApplication m_daSelected = null;

        private void listView1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (null != listViewSpare)
            {
                // The handler is detached while clearing the other list's selection so the two
                // handlers don't trigger each other.
                listViewSpare.SelectionChanged -= listViewSpare_SelectionChanged;
                listViewSpare.SelectedItem = null;
                if (listView1.SelectedItems.Count == 1 && m_bgwCommWorker.IsBusy == false)
                {
                    if (m_bApplicationHasBeenSaved == false)
                    {
                        btnOK.IsEnabled = true;   
                    }
                }
                listViewSpare.SelectionChanged += listViewSpare_SelectionChanged;
            }
        }

        private void listViewSpare_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (null != listView1)
            {
                listView1.SelectionChanged -= listView1_SelectionChanged;
                listView1.SelectedItem = null;
                if (listViewSpare.SelectedItems.Count == 1 && m_bgwCommWorker.IsBusy == false)
                {
                    if (m_bApplicationHasBeenSaved == false)
                    {
                      btnOK.IsEnabled = true;
                    }
                }
                listView1.SelectionChanged += listView1_SelectionChanged;
            }
        }


        /// <summary>
        /// When App Ids in use is expanded, toggle the 'in use' app ID list gui sizing
        /// </summary>
        private void expanderInUse_Expanded(object sender, RoutedEventArgs e)
        {
            if (null != expanderSpare && null != expanderInUse &&
                null != listViewSpare && null != listView1)
            {
                if (expanderSpare.IsExpanded)
                {
                    listViewSpare.Height = 130.0;
                    listView1.Height = 130.0;
                }
                else
                {
                    listViewSpare.Height = 0.0;
                    // With only the in-use list expanded it takes the full 260 the two lists
                    // share.
                    listView1.Height = 260.0;
                }
            }
        }

        /// <summary>
        /// When App Ids in use is collapsed, toggle the 'in use' app ID list gui sizing
        /// </summary>
        private void expanderInUse_Collapsed(object sender, RoutedEventArgs e)
        {
            if (null != expanderSpare && null != expanderInUse &&
                null != listViewSpare && null != listView1)
            {
                if (expanderSpare.IsExpanded)
                {
                    listViewSpare.Height = 260.0;
                    listView1.Height = 0.0;
                }
                else
                {
                    listView1.Height = 0.0;
                }
            }
        }

        /// <summary>
        /// When spare App Id is expanded, toggle the 'spare' app ID list gui sizing
        /// </summary>
        private void expanderSpare_Expanded(object sender, RoutedEventArgs e)
        {
            if (null != expanderSpare && null != expanderInUse &&
                null != listViewSpare && null != listView1)
            {
                if (expanderInUse.IsExpanded)
                {
                    listViewSpare.Height = 130.0;
                    listView1.Height = 130.0;
                }
                else
                {
                    listViewSpare.Height = 260.0;
                    listView1.Height = 0.0;
                }
            }
        }

        /// <summary>
        /// When spare App Id is collapsed, toggle the 'spare' app ID list gui sizing
        /// </summary>
        private void expanderSpare_Collapsed(object sender, RoutedEventArgs e)
        {
            if (null != expanderSpare && null != expanderInUse &&
                null != listViewSpare && null != listView1)
            {
                if (expanderInUse.IsExpanded)
                {
                    listViewSpare.Height = 0.0;
                    listView1.Height = 260.0;
                }
                else
                {
                    listViewSpare.Height = 0.0;
                }
            }
        }

        private void InUseTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)e.Source;
            // Focusing a name TextBox selects its row so the edited entry is the one OK will use.
            listView1.SelectedItem = tb.DataContext;
        }

        private void SpareTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)e.Source;
            listViewSpare.SelectedItem = tb.DataContext;
        }
    }
}
