/*
 * Records an alias for one application, array and register address in the assigned program's alias
 * list, then rewrites the alias file. Window_Loaded fills the description labels and stores the
 * application name, which btnOK_Click later uses as the lookup key, so OK depends on the load
 * having run first. OK adds the application entry, category and parameter where each is missing.
 * It returns DialogResult true unless saving throws, in which case the dialog stays open; Cancel
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.IO;


namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for AliasCreationWindow.xaml
    /// </summary>
    public partial class AliasCreationWindow : Window
    {
        protected int m_iAppID = 0;
        protected int m_iArray = 0;
        protected int m_iRegister = 0;

        protected string m_strAppIDName = String.Empty;


        protected Program m_assignedProgram = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="prog">program</param>
        /// <param name="iAppID">app ID</param>
        /// <param name="iArray">array #</param>
        /// <param name="iRegister">register #</param>
        public AliasCreationWindow(Program prog, int iAppID, int iArray, int iRegister)
        {
            m_assignedProgram = prog;
            m_iAppID = iAppID;
            m_iArray = iArray;
            m_iRegister = iRegister;

            // Setting Owner ties the dialog to the main window so it stays above it.
            Owner = MainWindow.Window;

            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Populate Dialog
            if (m_assignedProgram.IsAliasListLoaded)
            {
                tblkAliasFileDesc.Text = System.IO.Path.GetFileName(m_assignedProgram.AliasListArchive.Filename);
            }


            // The out parameter fills m_strAppIDName, the key that btnOK_Click matches against
            // ApplicationName when finding or creating the entry.
            MainWindow.GetAliasAppIDName(m_iAppID, out m_strAppIDName);
            tblkAppDesc.Text = string.Format("{0} ({1})", m_iAppID, m_strAppIDName);
            tblkArrayDesc.Text = m_iArray.ToString();
            tblkRegisterDesc.Text = m_iRegister.ToString();

        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (m_assignedProgram.IsAliasListLoaded)
            {
                // Trimming makes " Temp " and "Temp" match the same existing category or
                // parameter.
                string strCategory = txtCategory.Text.Trim();
                string strParameter = txtParameter.Text.Trim();

                // Get the Application Name
                AliasListEntry aliasEntry = m_assignedProgram.AliasList.Find(s => s.ApplicationName == m_strAppIDName);
                // A missing application gets an empty category list and is added at once, so the
                // later lookups by the same name find it.
                if (aliasEntry == null)
                {
                    aliasEntry = new AliasListEntry();
                    aliasEntry.ApplicationName = m_strAppIDName;
                    aliasEntry.Categories = new List<AliasCategory>();
                    m_assignedProgram.AliasList.Add(aliasEntry);
                }

                // Check to see if the category exists under aliaslist entry
                AliasCategory category = aliasEntry.Categories.Find(s => s.CategoryName == strCategory);
                if (category == null)
                {
                    // if the category does not exist create the category and add it to the application
                    category = new AliasCategory();
                    category.CategoryName = strCategory;
                    category.Parameters = new List<AliasParameter>();

                    // This lookup returns the same entry as aliasEntry above, so the new category
                    // is attached there.
                    AliasListEntry foundEntry = m_assignedProgram.AliasList.Find(s => s.ApplicationName == m_strAppIDName);
                    if (foundEntry != null)
                    {
                        foundEntry.Categories.Add(category);
                    }
                }

                // An existing parameter with the same name is left unchanged; array and register
                // are only set on a new one. For example, if "Speed" already maps to array 3
                // register 5, it keeps that mapping even when this dialog was opened for array 4.
                AliasParameter param = category.Parameters.Find(s => s.ParameterName == strParameter);
                if (param == null)
                {
                    param = new AliasParameter();
                    param.ParameterName = strParameter;
                    param.ArrayValue = m_iArray;
                    param.RegisterValue = m_iRegister;

                    AliasListEntry foundEntry = m_assignedProgram.AliasList.Find(s => s.ApplicationName == m_strAppIDName);
                    if (foundEntry != null)
                    {
                        AliasCategory foundCategory = foundEntry.Categories.Find(s => s.CategoryName == strCategory);
                        if (foundCategory != null)
                        {
                            foundCategory.Parameters.Add(param);
                        }
                    }
                }

                // Without a filename the additions stay only in the in-memory list.
                if (!string.IsNullOrEmpty(m_assignedProgram.AliasListArchive.Filename))
                {
                    // Save the AliasList to the file.
                    try
                    {
                        // A new archive for the same file writes the whole in-memory list, not
                        // just this alias.
                        AliasListArchive aliasListArchive = new AliasListArchive(m_assignedProgram.AliasListArchive.Filename, true);
                        aliasListArchive.AliasList = m_assignedProgram.AliasList;
                        aliasListArchive.Serialize();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Unable to save alias to the specified file.  Please check to see if a valid alias list file exists.");
                        Console.WriteLine("Unable to save alias to the specified file: {0}", ex.ToString());
                        // Returning skips setting DialogResult, so the dialog stays open, but the
                        // in-memory additions remain.
                        return;
                    }
                }
            }

            // This is also reached when no alias list is loaded, so OK closes with true without
            // adding anything.
            this.DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

    }
}
