/*
 * Shows a yes/no dialog asking whether to reuse a register number that a block of the given type
 * used before it was removed from the program. The constructor stores the type and register,
 * builds the window and makes MainWindow.Window its owner. Window_Loaded then shows the system
 * question icon and fills in the message. The buttons set DialogResult to true or false and close
 * the window. Setting DialogResult only works when the window was opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for RegisterPromptWindow.xaml
    /// </summary>
    public partial class RegisterPromptWindow : Window
    {
        #region Attributes

        #region Protected


        protected int         m_iRegister  = 0;
        protected string      m_strBlockType = string.Empty;

        #endregion //Protected

        #endregion //Attributes


        #region Constructor

        //---------------------------------------------------------------------------
        public RegisterPromptWindow( string strBlockType, int iRegister )
        {
            m_strBlockType = strBlockType;
            m_iRegister    = iRegister;

            InitializeComponent();

            // The owner keeps this dialog above the main window.
            Owner          = MainWindow.Window;
        }

        #endregion // Constructor

        #region Methods


        #region Public
        #endregion //Public

        #region Protected


        //---------------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This converts the Windows question icon's handle into a WPF image source. The empty
            // rect takes the whole icon.
            BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(
                                        SystemIcons.Question.Handle,
                                        System.Windows.Int32Rect.Empty,
                                        BitmapSizeOptions.FromEmptyOptions());

            this.iconQuestion.Source = source;

            // {1} appears twice, so the block type is named in both sentences.
            string strText = string.Format(
                    "Would you like to use the register value {0} for the new {1} EZ block?\r\n\r\nThis register value was previously used for a {1} EZ block that is no longer present in the program.\r\n\r\nIf you select \"No\", a register number that has not been previously used will be assigned to this EZ block.",
                    m_iRegister,
                    m_strBlockType );

            textBlock1.Text = strText;
        }
        //---------------------------------------------------------------------------
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // A true result tells the caller to reuse the suggested register.
            DialogResult = true;

            Close();
        }
        //---------------------------------------------------------------------------
        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

            Close();
        }


        #endregion //Protected

        #region Private
        #endregion //Private
        #endregion //Methods
    }
}
