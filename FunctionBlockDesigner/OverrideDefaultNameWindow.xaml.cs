using System.Windows;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for OverrideDefaultNameWindow.xaml
    /// </summary>
    public partial class OverrideDefaultNameWindow : Window
    {
        #region Attributes

        #region Protected

        protected string m_strDescription = string.Empty;

        #endregion //Protected

        #endregion //Attributes

        #region Properties

        /// <summary>
        /// The program name the user confirmed or typed, trimmed. Before OK it holds the default
        /// name given to the constructor.
        /// </summary>
        public string Description
        {
            get { return m_strDescription; }
        }

        #endregion //Properties

        #region Constructor

        //---------------------------------------------------------------------------
        public OverrideDefaultNameWindow(string strDefaultName)
        {
            m_strDescription = (strDefaultName != null) ? strDefaultName.Trim() : string.Empty;

            InitializeComponent();

            Owner = MainWindow.Window;
        }

        #endregion // Constructor

        #region Methods

        #region Private

        //---------------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The default name is offered selected, so typing replaces it and Enter confirms it.
            txtName.Text = m_strDescription;
            txtName.SelectAll();
            txtName.Focus();
        }
        //---------------------------------------------------------------------------
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            string strName = txtName.Text.Trim();
            // A program on the device must have a name, so an empty one is not accepted.
            if (string.IsNullOrEmpty(strName))
            {
                MessageBox.Show("Enter a name for the program.", "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            m_strDescription = strName;
            DialogResult = true;

            Close();
        }
        //---------------------------------------------------------------------------
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;

            Close();
        }

        #endregion //Private

        #endregion //Methods
    }
}
