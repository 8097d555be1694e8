/*
 * Edits a Program's options: an alias list file, a profile file, the register assignment mode and
 * a default program name. Window_Loaded copies the program's current state into the controls and
 * records the starting file paths. The checkboxes enable or disable the path boxes, and the browse
 * buttons fill them. OK loads an alias list or profile only when it is enabled and its path
 * changed or nothing is loaded, stops with a message if a load fails, and otherwise writes
 * everything back to the Program and marks it modified. The archive properties give callers what
 * OK loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for OptionsManager.xaml
    /// </summary>
    public partial class OptionsManager : Window
    {
        /// <summary>
        /// Holds the program's archive from construction; OK replaces it when a new file is loaded.
        /// </summary>
        public AliasListArchive AliasListArchive
        {
            get { return m_AliasListArchive; }
        }

        /// <summary>
        /// Unlike the alias archive, this is not seeded from the program, so it stays null until OK
        /// loads a profile.
        /// </summary>
        public ProfileArchive ProfileArchive
        {
            get { return m_ProfileArchive; }
        }

        /// <summary>
        /// Window_Loaded and btnOK_Click dereference this, so the dialog is meant to be built with
        /// a non-null program.
        /// </summary>
        protected Program m_Program = null;

        protected string  m_strOriginalAliasListFile = string.Empty;
        protected AliasListArchive m_AliasListArchive = null;

        protected string m_strOriginalProfileFile = string.Empty;
        protected ProfileArchive m_ProfileArchive = null;

        public OptionsManager(Program prog)
        {
            // With a null program the fields keep their null defaults.
            if (prog != null)
            {
                m_Program = prog;
                m_AliasListArchive = m_Program.AliasListArchive;
            }
            this.Owner = MainWindow.Window;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            chkEnableAliasList.IsChecked = m_Program.AliasListEnabled;
            if (m_Program.AliasListArchive != null)
            {
                txtAliasListFilePath.Text = m_Program.AliasListArchive.Filename;
            }
            else
            {
                txtAliasListFilePath.Text = string.Empty;
            }

            chkEnableProfile.IsChecked = m_Program.ProfileEnabled;
            if (m_Program.ProfileArchive != null)
            {
                txtProfileFilePath.Text = m_Program.ProfileArchive.Filename;
            }
            else
            {
                txtProfileFilePath.Text = string.Empty;
            }

            // Read once the boxes hold the program's file names, so OK reloads only a changed path.
            m_strOriginalAliasListFile = txtAliasListFilePath.Text;
            m_strOriginalProfileFile = txtProfileFilePath.Text;

            // Selected by the mode's description text; OK maps the strings "Optimize", "Prompt"
            // and "Preserve" back to modes.
            cboRegisterAssign.SelectedItem = m_Program.OperationalMode.Description();

            if (MainWindow.Window != null)
            {
                // A null or empty stored name leaves the box as the XAML set it.
                string strDefSaveProfileName = MainWindow.Window.ReadDefaultSaveProgramName();
                if (!string.IsNullOrEmpty(strDefSaveProfileName))
                {
                    txtDefName.Text = strDefSaveProfileName.Trim();
                }
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string strRA;

            // Reload when the path changed or no archive is held; if the program's file A is left
            // unchanged, the existing archive is kept without reading the file again.
            if (((bool)chkEnableAliasList.IsChecked) &&
                ((m_strOriginalAliasListFile != txtAliasListFilePath.Text) || (m_AliasListArchive == null)))
            {
                // load alias list
                m_AliasListArchive = AliasListArchive.LoadAliasFile(txtAliasListFilePath.Text);
                // A null result is a failure, and so is an empty list read from a non-empty path;
                // an empty path with an empty list is accepted.
                if ((m_AliasListArchive == null) ||
                    ((m_AliasListArchive.AliasList.Count < 1) && 
                    (!string.IsNullOrEmpty(txtAliasListFilePath.Text))))
                {
                    m_AliasListArchive = null;
                    MessageBox.Show("Unable to load alias list from selected file.", "Alias List",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Returning here leaves the dialog open with nothing yet written to the
                    // program or the default name.
                    return;
                }
            }

            // m_ProfileArchive starts null, so an enabled profile is read again from its file on
            // every OK.
            if (((bool)chkEnableProfile.IsChecked) &&
                ((m_strOriginalProfileFile != txtProfileFilePath.Text) || (m_ProfileArchive == null)))
            {
                // load profile
                m_ProfileArchive = ProfileArchive.LoadProfile(txtProfileFilePath.Text);
                if ((m_ProfileArchive == null) ||
                    ((m_ProfileArchive.ProfileEntries.Count < 1) &&
                    (!string.IsNullOrEmpty(txtProfileFilePath.Text))))
                {
                    m_ProfileArchive = null;
                    MessageBox.Show("Unable to load the specified profile.", "Profile",
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            // Save off the default name
            if (txtDefName.Text != null)
            {
                // The name is trimmed, so "  Main " is stored as "Main".
                MainWindow.Window.SaveDefaultProgramName(txtDefName.Text.Trim());
            }
            else
            {
                MainWindow.Window.SaveDefaultProgramName(string.Empty);
            }

            // save to the program
            m_Program.AliasListEnabled = (bool)chkEnableAliasList.IsChecked;
            // A disabled list leaves the program without an alias archive, as a disabled profile
            // does.
            m_Program.AliasListArchive = (bool)chkEnableAliasList.IsChecked ? m_AliasListArchive : null;

            m_Program.ProfileEnabled = (bool)chkEnableProfile.IsChecked;
            // The profile is loaded only while its box is checked and is never seeded from the
            // program, so a disabled profile stores null here.
            m_Program.ProfileArchive = m_ProfileArchive;

            try
            {
                // A null or unmatched selection leaves the program's mode unchanged.
                strRA = cboRegisterAssign.SelectedItem as string;
                if (strRA == "Optimize")
                {
                    m_Program.OperationalMode = eOperationalModes.Optimize;
                }
                else if (strRA == "Prompt")
                {
                    m_Program.OperationalMode = eOperationalModes.Prompt;
                }
                else if (strRA == "Preserve")
                {
                    m_Program.OperationalMode = eOperationalModes.Preserve;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error attempting to set register assignment strategy. {0}", ex.ToString());
            }

            // The program is marked modified on every OK, even when no option changed.
            m_Program.Modified = true;

            this.DialogResult = true;
            // DialogResult is set first, so ShowDialog returns true.
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void btnAliasListSelect_Click(object sender, RoutedEventArgs e)
        {
            // Picking a file also checks the enable box and fills the path; cancelling leaves both
            // as they were.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Alias List files (*.xml)|*.xml|All files (*.*)|*.*";
            ofd.Title = "Open Alias List";
            ofd.DefaultExt = "xml";
            ofd.InitialDirectory = Program.DefaultAliasListFilePath;

            // ShowDialog returns a nullable bool, which is cast here.
            bool bResult = (bool)ofd.ShowDialog();
            if (bResult)
            {
                chkEnableAliasList.IsChecked = true;
                txtAliasListFilePath.Text = ofd.FileName;
            }
        }

        private void chkEnableAliasList_Checked(object sender, RoutedEventArgs e)
        {
            txtAliasListFilePath.IsEnabled = true;
            btnAliasListSelect.IsEnabled = true;
        }

        private void chkEnableAliasList_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking clears the path, so a disabled alias list keeps no file name.
            txtAliasListFilePath.Text = string.Empty;
            txtAliasListFilePath.IsEnabled = false;
            btnAliasListSelect.IsEnabled = false;
        }

        private void btnProfileSelect_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Profiles (*.xml)|*.xml|All files (*.*)|*.*";
            ofd.Title = "Open Profile";
            ofd.DefaultExt = "xml";
            ofd.InitialDirectory = Program.DefaultProfileFilePath;

            bool bResult = (bool)ofd.ShowDialog();
            if (bResult)
            {
                chkEnableProfile.IsChecked = true;
                txtProfileFilePath.Text = ofd.FileName;
            }
        }

        private void chkEnableProfile_Checked(object sender, RoutedEventArgs e)
        {
            txtProfileFilePath.IsEnabled = true;
            btnProfileSelect.IsEnabled = true;
        }

        private void chkEnableProfile_Unchecked(object sender, RoutedEventArgs e)
        {
            // As with the alias list, unchecking clears the path.
            txtProfileFilePath.Text = string.Empty;
            txtProfileFilePath.IsEnabled = false;
            btnProfileSelect.IsEnabled = false;
        }

        private void btnProfileEdit_Click(object sender, RoutedEventArgs e)
        {
            // Opened on whatever path is currently typed, which may be empty; its result is not
            // read here.
            ProfilePropertiesWindow ProfilePropertiesDlg = new ProfilePropertiesWindow(txtProfileFilePath.Text);
            ProfilePropertiesDlg.ShowDialog();
        }
    }
}
