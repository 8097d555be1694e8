/*
 * Shows the applications in a profile file with their instance names, lets the user edit one
 * entry's names in a child dialog, and writes the result back to the same file. Window_Loaded
 * reads the file into m_ProfileArchive and builds one ProfileListViewDataItem per application, and
 * edits change only those row objects. btnOK_Click copies each row's names back into the archive
 * entries and then serializes them, so the archive must have loaded before OK is pressed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for ProfilePropertiesWindow.xaml
    /// </summary>
    public partial class ProfilePropertiesWindow : Window
    {
        /// <summary>
        /// Set in Window_Loaded and left null if loading fails; SetProfileInstances and SaveProfile
        /// both write through it.
        /// </summary>
        ProfileArchive m_ProfileArchive = null;
        private string m_strProfilePath = string.Empty;

        public ProfilePropertiesWindow(string strProfilePath)
        {
            m_strProfilePath = strProfilePath;            
            this.InitializeComponent();
            // Owner ties the dialog to the main window, so MainWindow.Window must already exist
            // when this is constructed.
            this.Owner = MainWindow.Window;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //Disable the edit button until an item is selected in lvProfile
            this.btnEdit.IsEnabled = false;

            this.lblProfileFile.Text = m_strProfilePath;

            try
            {
                // A failure here, or a null result, leaves the list empty; the exception is only
                // written to the console.
                m_ProfileArchive = ProfileArchive.LoadProfile(m_strProfilePath);

                if (m_ProfileArchive != null)
                {
                    ProfileListViewDataItem drvDataItem;
                    foreach (AppTypeNode appNode in m_ProfileArchive.ProfileEntries)
                    {
                        drvDataItem = new ProfileListViewDataItem(appNode.Name);
                        // Rows are filled in the archive's entry order, and each row's names
                        // follow the entry's instance order.
                        drvDataItem.InstanceNames.Clear();

                        foreach (InstanceNode instanceNode in appNode.Instances)
                        {
                            drvDataItem.InstanceNames.Add(instanceNode.InstanceName);
                        }

                        lvProfile.Items.Add(drvDataItem);
                    }

                }
            }
            catch (System.Exception except)
            {
                System.Console.WriteLine("Exception while loading profile: {0}", except.ToString());
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lvProfile.Items != null)
                {
                    // Every row is written back, edited or not, so each entry's instances are
                    // rebuilt from the displayed names.
                    foreach (ProfileListViewDataItem drvDataItem in lvProfile.Items)
                    {
                        SetProfileInstances(drvDataItem.AppName, drvDataItem.InstanceNames);
                    }

                    // An exception while saving keeps the window open with DialogResult unset;
                    // success closes it with true.
                    SaveProfile(m_strProfilePath);
                }
            }
            catch (System.Exception except)
            {
                System.Windows.MessageBox.Show("Unable to save profile values to the specified file.  Please check to see if a valid profile exists.");
                System.Console.WriteLine("Unable to save profile to the specified file: {0}", except.ToString());

                return;
            }

            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Replaces the instances of the archive entry named strAppName with new InstanceNode
        /// objects holding lstInstanceNames. SingleOrDefault throws when two entries share the name
        /// and yields null when none matches, which then fails on Instances; either way the error
        /// is logged and swallowed, so btnOK_Click still goes on to save.
        /// </summary>
        protected void SetProfileInstances(string strAppName, List<string> lstInstanceNames)
        {
            try
            {
                m_ProfileArchive.ProfileEntries.SingleOrDefault(s => s.Name == strAppName).Instances.Clear();

                foreach (string strInstanceName in lstInstanceNames)
                {
                    InstanceNode instanceNode = new InstanceNode();
                    instanceNode.InstanceName = strInstanceName;
                    
                    m_ProfileArchive.ProfileEntries.SingleOrDefault(s => s.Name == strAppName).Instances.Add(instanceNode);
                }
            }
            catch (System.Exception except)
            {
                System.Console.WriteLine("Unable to set profile instances to values given: {0}", except.ToString());
            }
        }

        protected void SaveProfile(string strFileDestination)
        {
            // The loaded entries are handed to a new archive for strFileDestination, whose
            // Serialize does the writing; its exceptions reach btnOK_Click.
            ProfileArchive tempArchive = new ProfileArchive(strFileDestination, true);
            tempArchive.ProfileEntries = m_ProfileArchive.ProfileEntries;

            tempArchive.Serialize();
        }

        /// <summary>
        /// Opens the name editor for the selected row; with nothing selected SelectedIndex is -1,
        /// the indexer throws, and the error is only logged.
        /// </summary>
        private void LaunchInstanceNameWindow()
        {
            try
            {
                ProfileInstanceNameWindow instanceNameWindow = new ProfileInstanceNameWindow((ProfileListViewDataItem)lvProfile.Items[lvProfile.SelectedIndex]);

                bool? bResult = instanceNameWindow.ShowDialog();
                // Only an accepted dialog replaces the row's list, by assigning the dialog item's
                // list; a cancelled one leaves the row's list reference as it was.
                if (bResult == true)
                {
                    ((ProfileListViewDataItem)(lvProfile.SelectedItem)).InstanceNames = instanceNameWindow.InstanceDataItem.InstanceNames;
                }

                // Refreshing the items forces the list to update so the Instances column shows the
                // new count.
                lvProfile.Items.Refresh();
            }
            catch (System.Exception except)
            {
                System.Console.WriteLine("Unable to complete call to Profile Instance Name Window. Exception: {0}", except.ToString());
            }
        }

        private void lvProfile_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click opens the editor even while btnEdit is disabled, so
            // LaunchInstanceNameWindow has to cope with no selection.
            LaunchInstanceNameWindow();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            LaunchInstanceNameWindow();
        }

        private void lvProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //If one item is selected in lvProfile, enable edit button.  Otherwise, don't allow it to be used.
            if (lvProfile.SelectedItems != null && lvProfile.SelectedItems.Count == 1)
            {
                this.btnEdit.IsEnabled = true;
            }
            else
            {
                this.btnEdit.IsEnabled = false;
            }
        }
    }
}
