/*
 * Shows a program's validation results in a text box under a system warning icon, one line per
 * item that names a function block. The constructor keeps the program and the item list for
 * Window_Loaded, which builds the text. The OK and Cancel buttons close the dialog with true or
 * false as its result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Drawing.Printing;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Documents;
using FunctionBlockDesigner.Extensions;
using Microsoft.Win32;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Displays the validation issues found in a Program.
    /// </summary>
    public partial class ProgramValidationWindow : Window
    {
        public ProgramValidationWindow(Program prog, List<ValidationItem> lstVIs, bool bAllowCancel)
        {
            m_Program = prog;
            m_lstVIs = lstVIs;
            InitializeComponent();
            this.Owner = MainWindow.Window;
            // Hiding Cancel leaves OK as the only button.
            this.btnCancel.Visibility = (bAllowCancel ? Visibility.Visible : Visibility.Collapsed);
        }

        #region Event Handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Drawing.Icon symbolIcon = System.Drawing.SystemIcons.Warning;
            var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                         symbolIcon.Handle,
                         Int32Rect.Empty,
                         BitmapSizeOptions.FromEmptyOptions());
            this.iconWarning.Source = src;

            // Nothing is listed when the program is null or the list is null or empty; items
            // without a function block are skipped.
            if (m_Program != null && m_lstVIs != null && m_lstVIs.Count > 0)
            {
                string strHierarchy = string.Empty;

                foreach (var validationItem in m_lstVIs)
                {
                    ComplexFunctionBlock cfbTmp;
                    if (validationItem.FunctionBlock != null)
                    {
                        cfbTmp = validationItem.FunctionBlock.Parent;

                        // The parent chain is walked upward, prefixing each name, until the
                        // program's top-level block or null is reached, so the outermost block
                        // comes first: for a block in B, inside A, inside the top level, the line
                        // starts "A:B:".
                        while (cfbTmp != m_Program.ComplexFunctionBlock && cfbTmp != null)
                        {
                            strHierarchy = string.Format("{0}:{1}", cfbTmp.Name, strHierarchy);
                            cfbTmp = cfbTmp.Parent;
                        }

                        // A pin with a non-empty short name adds ".name" after the block name, and
                        // the status follows after a space.
                        this.textBox1.Text += string.Format("{0}{1}{2} {3}\n",
                            strHierarchy, validationItem.FunctionBlock.LongName,
                            validationItem.Pin != null && !string.IsNullOrEmpty(validationItem.Pin.ToShortName()) ? string.Format(".{0}", validationItem.Pin.ToShortName()) : string.Empty,
                            validationItem.Status);

                        // Reset so the next item's path does not build on this one's.
                        strHierarchy = string.Empty;
                    }
                }
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        #endregion Event Handlers

        #region Member Variables

        protected Program m_Program = null;
        protected List<ValidationItem> m_lstVIs = null;

        #endregion 
    }
}
