/*
 * A text box that limits key presses to digits, an optional decimal point and minus sign, editing
 * and navigation keys, and Ctrl+C or Ctrl+V. A rejected key is marked handled before the base
 * handler runs, so the TextBox does not act on it. m_bValidKeystroke records whether the last key
 * passed.
 */
using System;

using System.Windows.Controls;
using System.Windows.Input;

namespace FunctionBlockDesigner
{
    public class NumericTextBox : TextBox
    {
        /// <summary>
        /// True by default. When false, OemMinus and Subtract are rejected.
        /// </summary>
        protected bool m_bMinusAllowed = true;

        public bool MinusAllowed
        {
            get { return m_bMinusAllowed; }
            set { m_bMinusAllowed = value; }
        }

        /// <summary>
        /// True by default. When false, OemPeriod and Decimal are rejected.
        /// </summary>
        protected bool m_bDecimalsAllowed = true;

        public bool DecimalsAllowed
        {
            get { return m_bDecimalsAllowed; }
            set { m_bDecimalsAllowed = value; }
        }

        protected bool m_bValidKeystroke = false;

        public NumericTextBox() : base() {  }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The flag is reset on every key, so it only describes the most recent key.
            m_bValidKeystroke = false;

            if ((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) ||
                (e.Key == Key.OemPeriod && m_bDecimalsAllowed) ||
                (e.Key == Key.Decimal && m_bDecimalsAllowed) ||
                (e.Key == Key.OemMinus && m_bMinusAllowed) ||
                (e.Key == Key.Subtract && m_bMinusAllowed) ||
                (e.Key == Key.Delete) ||
                (e.Key == Key.Insert) ||
                (e.Key == Key.Home) ||
                (e.Key == Key.End) ||
                (e.Key == Key.Return) ||
                (e.Key == Key.NumLock) ||
                (e.Key == Key.Left) ||
                (e.Key == Key.Right) ||
                (e.Key == Key.Back) ||
                (e.Key == Key.Escape) ||
                (e.Key == Key.Return) ||
                (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C) ||
                (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V))
            {
                m_bValidKeystroke = true;
            }
            else
            {
                // Marking the key handled is what stops the TextBox from using it.
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }
    }
}
