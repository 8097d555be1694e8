/*
 * A WPF text box that edits one scalar value, either a float or a short, within a minimum and a
 * maximum. Each constructor settles its bounds and its initial value into a last accepted value,
 * which Initialize then shows. Setting Value goes through SetValue, which parses the text and
 * checks its range. On success SetValue updates both the box and the last accepted value. On
 * failure it leaves both untouched and puts a message in Error. RestoreValue writes the last
 * accepted value back into the text.
 */
using System.Resources;

using System.Windows;
using System.Windows.Controls;

namespace FunctionBlockDesigner
{
    public class ScalarBox : TextBox
    {
        //-------------------------
        //Defaults
        //-------------------------
        private float m_fMinValue = float.MinValue;
        private float m_fMaxValue = float.MaxValue;

        /// <summary>
        /// A constructor sets only one pair of bounds, and the other pair keeps its full-range
        /// default. SetValue reads only the pair that matches the scalar type.
        /// </summary>
        private short m_sMinValue = short.MinValue;
        private short m_sMaxValue = short.MaxValue;

        //-------------------------
        // Properties (Read-Only)
        //-------------------------
        private ScalarType m_sType = ScalarType.Float;
        public string Error { get { return m_strError; } }
        public ScalarType ScalarType { get { return m_sType; } }

        //-------------------------
        // Properties (Read-Write)
        //-------------------------
        public string Value { get { return this.Text; } set { SetValue(value); } }
        /// <summary>
        /// Holds the last accepted value as a float for both types. Every short converts to a float
        /// exactly, so RestoreValue shows it without loss.
        /// </summary>
        private float m_fCurrentValue = 0.0f;

        //-------------------------
        // In-Between (UGh)
        //-------------------------
        private string m_strError = string.Empty;
        /// <summary>
        /// Returns true only when the text parses and falls within range. Example with Short bounds
        /// 0 to 100: "150" parses but exceeds 100, so Error gets the exceed message and the method
        /// returns false with Text unchanged. "42" clears Error, stores 42 and shows "42".
        /// </summary>
        protected bool SetValue(string strValue)
        {
            if (m_sType == ScalarType.Float)
            {
                float fValue;
                if (float.TryParse(strValue, out fValue))
                {
                    if (fValue > m_fMaxValue)
                        m_strError = string.Format("The property value is not valid. The value must be a floating point value and must not exceed {0}.", m_fMaxValue);
                    else if (fValue < m_fMinValue)
                        m_strError = string.Format("The property value is not valid. The value must be a floating point value and must not be less than {0}.", m_fMinValue);
                    else
                    {
                        m_strError = string.Empty;
                        m_fCurrentValue = fValue;
                        // Text gets the caller's string as given, not a reformatted number, so
                        // "1.50" stays "1.50".
                        this.Text = strValue;
                    }
                }
                else
                    m_strError = "The property value is not valid. The value must be a floating point value.";
            }
            else if (m_sType == ScalarType.Short)
            {
                short sValue;
                if (short.TryParse(strValue, out sValue))
                {
                    if (sValue > m_sMaxValue)
                        m_strError = string.Format("The property value is not valid. The value must be a short integer and must not exceed {0}.", m_sMaxValue);
                    else if (sValue < m_sMinValue)
                        m_strError = string.Format("The property value is not valid. The value must be a short integer and must not be less than {0}.", m_sMinValue);
                    else
                    {
                        m_strError = string.Empty;
                        m_fCurrentValue = sValue;
                        this.Text = strValue;
                    }
                }
                else
                    m_strError = "The property value is not valid. The value must be a short integer.";
            }

            if (string.IsNullOrEmpty(m_strError))
                return true;
            return false;
        }

        //---------------------------
        // Constructor (Overloaded)
        //---------------------------
        public ScalarBox(ScalarType sType, float? fInitialValue, float? fMinValue, float? fMaxValue)
        {
            m_fMinValue = fMinValue.HasValue ? (float)fMinValue.Value : float.MinValue;
            m_fMaxValue = fMaxValue.HasValue ? (float)fMaxValue.Value : float.MaxValue;

            // Crossed bounds are not swapped; both go back to the full float range. For example,
            // min 10 with max 5 becomes float.MinValue to float.MaxValue.
            if (m_fMinValue > m_fMaxValue)
            {
                m_fMinValue = float.MinValue;
                m_fMaxValue = float.MaxValue;
            }

            // A missing or out-of-range initial value falls back to the minimum. With bounds 0 to
            // 10, an initial value of 12 starts the box at 0.
            if (fInitialValue.HasValue && fInitialValue >= m_fMinValue && fInitialValue <= m_fMaxValue)
                m_fCurrentValue = (float)fInitialValue.Value;
            else
                m_fCurrentValue = m_fMinValue;

            m_sType = sType;
            Initialize();
        }

        public ScalarBox(ScalarType sType, short? sInitialValue, short? sMinValue, short? sMaxValue)
        {
            m_sMinValue = sMinValue.HasValue ? sMinValue.Value : short.MinValue;
            m_sMaxValue = sMaxValue.HasValue ? sMaxValue.Value : short.MaxValue;

            if (m_sMinValue > m_sMaxValue)
            {
                m_sMinValue = short.MinValue;
                m_sMaxValue = short.MaxValue;
            }

            if (sInitialValue.HasValue && sInitialValue >= m_sMinValue && sInitialValue <= m_sMaxValue)
                m_fCurrentValue = sInitialValue.Value;
            else
                m_fCurrentValue = m_sMinValue;

            m_sType = sType;
            Initialize();
        }

        public void RestoreValue()
        {
            // Throws away any typing that was never accepted, such as text left after SetValue
            // failed.
            this.Text = m_fCurrentValue.ToString();
        }

        private void Initialize()
        {
            this.Text = m_fCurrentValue.ToString();
            // Return is taken as text input, while Tab moves focus away instead of inserting a tab
            // character.
            this.AcceptsReturn = true;
            this.AcceptsTab = false;
        }
    }
}
