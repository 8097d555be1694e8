/*
 * A modal dialog that lists a block's lockable input and output pins, one grid row per pin. Each
 * row has a lock checkbox, a label with the pin's full name and a value text box. Pins,
 * checkboxes, labels and text boxes sit in four parallel lists that share one index, and each
 * checkbox stores that index in its Tag. For array blocks, the inputs follow R1: only R1's input
 * checkbox is visible, and toggling any row but the last toggles every row except the last. On OK
 * the values are checked as floats, then the lock states and values are written to the pins under
 * the caller's lock object, and the dialog closes with a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for LockPinsWindow.xaml
    /// </summary>
    public partial class LockPinsWindow : Window
    {
        /// <summary>
        /// Rows are filled from grid row 1, so a pin's list index is m_iRow - 1.
        /// </summary>
        int m_iRow = 1;
        /// <summary>
        /// Set by Window_Loaded. Checked and Unchecked events raised before the window has loaded
        /// are ignored.
        /// </summary>
        bool m_bInitialized = false;
        List<Pin> m_listPins = new List<Pin>();
        List<CheckBox> m_listLockedCheckBoxes = new List<CheckBox>(); 
        List<TextBox> m_listValueTextBoxes = new List<TextBox>();
        List<Label> m_listLabels = new List<Label>(); 

        public List<Pin> LockedPins
        {
            get { return m_listPins; }
        }

        /// <summary>
        /// Used only when the caller passes no lock object. In that case the lock in btnOk_Click
        /// excludes nothing outside this window.
        /// </summary>
        private object m_objPinLock = new object();

        FunctionBlock m_FB = null;

        bool m_bIsArrayFB = false;

        #region Constructor

        public LockPinsWindow(FunctionBlock block, object objPinLock)
        {
            InitializeComponent();

            m_FB = block;

            if (objPinLock != null)
            {
                m_objPinLock = objPinLock;
            }

            this.Owner = MainWindow.Window;

            Background = SystemColors.ControlBrush;

            if (m_FB != null)
            {
                Title += " - " + m_FB.Name;

                List<Pin> lockableInputs = m_FB.GetLockableInputs(true);
                List<Pin> lockableOutputs = m_FB.GetLockableOutputs(true);
                List<Pin> periodicOutputs = m_FB.GetPeriodicOutputPins();

                m_bIsArrayFB = (m_FB is ArrayFunctionBlock);
                if (m_bIsArrayFB)
                {
                    ArrayFunctionBlock arrayFB = m_FB as ArrayFunctionBlock;
                    // Each input of an array block takes R1's lock state before the rows are
                    // built, so its checkbox starts in that state.
                    foreach (Pin p in lockableInputs)
                    {
                        p.IsLocked = arrayFB.R1.IsLocked;
                    }
                }

                // Inputs are added before outputs. This order fixes the indices that the handlers
                // and btnOk_Click rely on.
                foreach (Pin pin in lockableInputs)
                {
                    AddRow(pin);
                }

                foreach (Pin pin in lockableOutputs)
                {
                    AddRow(pin);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            m_bInitialized = true;
        }

        #endregion

        private void AddRow(Pin pin)
        {
            bool bIsInput = pin.IsInputPin();
            m_listPins.Add(pin);

            // Create a new row.
            gridPins.RowDefinitions.Add(new RowDefinition());

            // Create the checkbox.
            CheckBox checkBox = new CheckBox();
            m_listLockedCheckBoxes.Add(checkBox);
            checkBox.Margin = new Thickness(10, 0, 4, 5);
            checkBox.VerticalAlignment = VerticalAlignment.Center;
            // The Tag holds the index into the parallel lists. For example, the first pin is
            // placed in row 1 and gets Tag 0.
            checkBox.Tag = m_iRow - 1;
            checkBox.IsChecked = pin.IsLocked;
            // A hidden checkbox gets no handlers, but its IsChecked still mirrors the pin's lock
            // state.
            if (m_bIsArrayFB && bIsInput && pin.ToShortName() != "R1")
            {
                checkBox.Visibility = Visibility.Hidden;
            }
            else
            {
                checkBox.Checked += new RoutedEventHandler(chkbox_Checked);
                checkBox.Unchecked += new RoutedEventHandler(chkbox_Unchecked);
            }
            gridPins.Children.Add(checkBox);

            Grid.SetRow(checkBox, m_iRow);
            Grid.SetColumn(checkBox, 0);

            // Create the label.
            Label label = new Label();
            m_listLabels.Add(label);
            label.Margin = new Thickness(2, 0, 1, 5);
            label.Content = pin.FullyQualifiedName;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.HorizontalAlignment = HorizontalAlignment.Right;
            label.IsEnabled = pin.IsLocked;
            gridPins.Children.Add(label);

            Grid.SetRow(label, m_iRow);
            Grid.SetColumn(label, 1);

            // Create the textbox.
            TextBox textBox = new TextBox();       
            m_listValueTextBoxes.Add(textBox);
            textBox.Margin = new Thickness(0, 0, 10, 5);
            textBox.Width = 90;
            textBox.VerticalAlignment = VerticalAlignment.Center;
            // An array input's text box is enabled by R1's lock state, not by the input's own.
            if (m_bIsArrayFB && bIsInput)
            {
                textBox.IsEnabled = (m_FB as ArrayFunctionBlock).R1.IsLocked;
            }
            else
            {
                textBox.IsEnabled = pin.IsLocked;
            }

            // A value is shown only for locked pins, or for array inputs while R1 is locked. Other
            // rows stay blank.
            if (pin.IsLocked || (m_bIsArrayFB && bIsInput && (m_FB as ArrayFunctionBlock).R1.IsLocked))
            {
                textBox.Text = pin.LockedValue.ToString();
            }
            gridPins.Children.Add(textBox);

            Grid.SetRow(textBox, m_iRow);
            Grid.SetColumn(textBox, 2);

            // Increment m_iRow so the next pin is placed in the next row.
            m_iRow++;
        }

        private void chkbox_Checked(object sender, RoutedEventArgs e)
        {
            if (m_bInitialized)
            {
                CheckBox checkBox = (CheckBox)sender;

                int id = (int)checkBox.Tag;
                // Enable the textbox
                if (!m_bIsArrayFB)
                {
                    m_listValueTextBoxes[id].IsEnabled = true;
                    m_listLabels[id].IsEnabled = true;
                }
                else
                {
                    // Any row but the last acts as a group. For example, with 4 rows (indices 0 to
                    // 3), checking row 0 enables text boxes and labels 0 to 2 and checks boxes 1
                    // and 2. Each of those raises Checked and re-enters this handler. Row 3 is
                    // left alone.
                    if (id < m_listValueTextBoxes.Count - 1)
                    {
                        for (int i = 0; i < m_listValueTextBoxes.Count - 1; i++)
                        {
                            m_listValueTextBoxes[i].IsEnabled = true;
                        }
                        for (int i = 0; i < m_listLabels.Count - 1; i++)
                        {
                            m_listLabels[i].IsEnabled = true;
                        }
                        // Lock all rows except last one.
                        for (int i = 1; i < m_listLockedCheckBoxes.Count - 1; i++)
                        {
                            m_listLockedCheckBoxes[i].IsChecked = true;
                        }
                    }
                    else
                    {
                        // The last row is switched on its own.
                        m_listValueTextBoxes[m_listValueTextBoxes.Count - 1].IsEnabled = true;
                        m_listLabels[m_listLabels.Count - 1].IsEnabled = true;
                    }
                }
            }
        }

        private void chkbox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (m_bInitialized)
            {
                CheckBox checkBox = (CheckBox)sender;

                int id = (int)checkBox.Tag;

                if (!m_bIsArrayFB)
                {
                    // Clear and disable the textbox
                    m_listValueTextBoxes[id].Text = string.Empty;
                    m_listValueTextBoxes[id].IsEnabled = false;
                    m_listLabels[id].IsEnabled = false;
                }
                else
                {
                    // This mirrors the group rule of chkbox_Checked, and it also clears the text
                    // of every row except the last.
                    if (id < m_listValueTextBoxes.Count - 1)
                    {
                        for (int i = 0; i < m_listValueTextBoxes.Count - 1; i++)
                        {
                            m_listValueTextBoxes[i].Text = string.Empty;
                            m_listValueTextBoxes[i].IsEnabled = false;
                        }
                        for (int i = 0; i < m_listLabels.Count - 1; i++)
                        {
                            m_listLabels[i].IsEnabled = false;
                        }
                        // Unlock all rows except last one.
                        for (int i = 1; i < m_listLockedCheckBoxes.Count - 1; i++)
                        {
                            m_listLockedCheckBoxes[i].IsChecked = false;
                        }
                    }
                    else
                    {
                        m_listValueTextBoxes[m_listValueTextBoxes.Count - 1].Text = string.Empty;
                        m_listValueTextBoxes[m_listValueTextBoxes.Count - 1].IsEnabled = false;
                        m_listLabels[m_listLabels.Count - 1].IsEnabled = false;
                    }
                }
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Perform some validation.
            float fValue;
            bool bValid = true;
            // Only checked rows are validated, and an empty value is accepted. The first
            // non-numeric value shows a message, focuses that box and stops, leaving the dialog
            // open.
            for (int i = 0; i < m_listValueTextBoxes.Count; i++)
            {
                if (m_listLockedCheckBoxes[i].IsChecked == true)
                {
                    string strValue = m_listValueTextBoxes[i].Text;
                    if (string.IsNullOrEmpty(strValue))
                    {
                        fValue = 0.0f;
                        continue;
                    }
                    else if (!float.TryParse(strValue, out fValue))
                    {
                        bValid = false;
                        MessageBox.Show("Please enter a valid number.", "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Error);
                        m_listValueTextBoxes[i].Focus();
                        break;
                    }
                }
            }

            if (bValid)
            {
                lock (m_objPinLock)
                {
                    for (int i = 0; i < m_listPins.Count; i++)
                    {
                        Pin pin = m_listPins[i];

                        // Every input of an array block takes the state of the first checkbox.
                        if (m_bIsArrayFB && pin.IsInputPin())
                        {
                            pin.IsLocked = m_listLockedCheckBoxes[0].IsChecked == true;
                        }
                        else
                        {
                            pin.IsLocked = m_listLockedCheckBoxes[i].IsChecked == true;
                        }
                        // The TryParse result is ignored, so empty or unparsable text becomes 0.
                        // Unchecked rows also receive a locked value from their text.
                        float.TryParse(m_listValueTextBoxes[i].Text, out fValue);
                        pin.LockedValue = fValue;
                    }
                }

                this.DialogResult = true;
                Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without touching any pin.
            this.DialogResult = false;
            Close();
        }
    }
}
