using System;

using System.Windows;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
  public class TimeSpanBox : System.Windows.Controls.TextBox
  {
    TimeSpan m_tsZeroTime = new TimeSpan( 0, 0, 0 );
    TimeSpan m_tsCurrentValue = new TimeSpan( 0, 0, 0 );
    string m_strError = String.Empty;

    /// <summary>
    /// Gets the current error statement if there is one.
    /// </summary>
    public string Error { get { return m_strError; } }

    /// <summary>
    /// Gets or sets the current value.
    /// </summary>
    public string Value
    {
      get
      {
        return this.Text;
      }

      set
      {
        SetValue( value );
      }
    }

    /// <summary>
    /// Gets the currently formatted time string for entering into a TimeSpan.
    /// </summary>
    public string TimeFormattedForTimeSpan
    {
      get
      {
        // Check whether there are days to display
        if (m_tsCurrentValue.Days > 0)
        {
          // Format the text with zero padded days.hh:mm:ss
          return String.Format( "{0}.{1:00}:{2:00}:{3:00}",
            m_tsCurrentValue.Days,
            m_tsCurrentValue.Hours,
            m_tsCurrentValue.Minutes,
            m_tsCurrentValue.Seconds );
        }
        else
        {
          // Format the text with zero padded hh:mm:ss
          return String.Format( "{0:00}:{1:00}:{2:00}",
            m_tsCurrentValue.Hours,
            m_tsCurrentValue.Minutes,
            m_tsCurrentValue.Seconds );
        }
      }
    }

    /// <summary>
    /// Sets the internal value to the specified string and updates the text box.
    /// Returns false if input is invalid and remains unchanged.
    /// </summary>
    /// <param name="strValue">Takes in a format of HH:MM:SS, MM:SS, or SS</param>
    /// <returns>Returns true if value is valid and set.</returns>
    protected bool SetValue( string strValue )
    {
      bool bError = false;
      TimeSpan tsSpan;
      string strTimeSpan = String.Empty;

      // Split in to parts
      string[] strParts = strValue.Split( new string[] { ":" }, StringSplitOptions.None );

      // Take appropriate action based on how many parts there are.
      if (3 == strParts.Length)
      {
        // This is the right format to begin with
        strTimeSpan = strValue;

        // Try converting strParts[0] to see if it is a value to support hh:mm:ss input over 24 where hh could be larger
        int iHours = 0;
        if (int.TryParse( strParts[0], out iHours ))
        {
          // If the hh part is over 23 we need to format it accordingly using day, hours, minutes and seconds
          if (iHours > 23)
            strTimeSpan = String.Format( "{0}.{1}:{2}:{3}", iHours / 24, iHours % 24, strParts[1], strParts[2] );
        }
        else
        {
          // See if it is a decimal number such as ss.ms which is valid.
          double dSeconds = 0.0;
          if (double.TryParse( strParts[0], out dSeconds ))
          {
            // Try parsing the value as a TimeSpan.
            strTimeSpan = strValue;
          }
          else
            bError = true;
        }
      }

      if (1 == strParts.Length)
      {
        // This is correct so we will left pad the string with "0:0:"
        strTimeSpan = String.Format( "00:00:{0:00}", strParts[0] );
      }

      if (2 == strParts.Length)
      {
        // This is correct so we will left pad the string with "0:"
        strTimeSpan = String.Format( "00:{0:00}:{1:00}", strParts[0], strParts[1] );
      }

      // Split always returns at least one element, so only more than three parts can hit this
      // check.
      if (strParts.Length > 3 || strParts.Length < 1)
      {
        // Too many or  too few parts is not correct
        bError = true;
      }

      // On failure the previous value and the text box contents are left unchanged.
      if (!bError && TimeSpan.TryParse( strTimeSpan, out tsSpan ))
      {
        m_strError = String.Empty;
        m_tsCurrentValue = tsSpan;

        // Set the value in the text box too.
        this.Text = m_tsCurrentValue.ToStringFormattedForDisplay();
      }
      else
        bError = true;

      if (!bError)
      {
        m_strError = String.Empty;
        return true;
      }
      else
      {
        m_strError = "The property value is not valid. The value must be expressed as a time value in the format HH:MM:SS.";
        return false;
      }
    }

    public TimeSpanBox( TimeSpan? tsInitialValue )
    {
      if (tsInitialValue.HasValue)
        m_tsCurrentValue = tsInitialValue.Value;
      else
        m_tsCurrentValue = m_tsZeroTime;

      this.Initialize();
    }

    public void RestoreValue()
    {
      // Restore the value to the original value.
      this.Value = m_tsCurrentValue.ToStringFormattedForDisplay();
		}

		private void Initialize()
	{
		// This uses TimeSpan.ToString rather than the display format, and the result is parsed
		// again by SetValue.
		this.Value = m_tsCurrentValue.ToString();
		AcceptsReturn = true;
		AcceptsTab = false;
	}
  }
}
