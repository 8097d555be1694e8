using System;
using System.Windows;
using System.Reflection;
using System.ComponentModel;

namespace FunctionBlockDesigner.Extensions
{
    /// <summary>
    /// The ExtensionMethods class defines extensions that will be used throughout the program.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// This method will return the description attribute associated with a field or property assoc
        /// ciated with a variable of type enum.  This is typically used with the 'unfriendly' 
        /// enum objects which are defined by the Comm Library.
        /// </summary>
        /// <param name="value">The enum value</param>
        /// <returns>The description of the enum value, or its name if it has no description</returns>
        public static string Description(this System.Enum value)
        {
            try
            {
                // Flags combinations or undefined numeric values have no matching field, so fi is
                // null and an empty string is returned.
                FieldInfo fi = value.GetType().GetField(value.ToString());
                if (fi != null)
                {
                    DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

                    // Only the first DescriptionAttribute is used; without one the enum name is
                    // returned.
                    return (attributes.Length > 0) ? attributes[0].Description : value.ToStringNullSafe();
                }
            }
            catch (Exception e)
            {
                // Shouldn't happen.  If it does, display it.
                MessageBox.Show(string.Format("Error - {0}", e.ToString()));
            }

            // Return empty string if failed.
            return string.Empty;
        }

        /// <summary>
        /// This method will safely convert any value to a string object.  There is no need to test for nulls.
        /// </summary>
        /// <param name="value">The object to be converted</param>
        /// <returns>The object in string form, or an empty string if the object parameter was null.</returns>
        public static string ToStringNullSafe(this object value)
        {
            // safely handles nulls
            return (value != null) ? value.ToString() : String.Empty;
        }

        /// <summary>
        /// Converts a timespan to a string, rounding off to the nearest second, and adding in the day component to the hours value
        /// </summary>
        /// <param name="ts">The timespan object</param>
        /// <returns>The timespan in a formatted string</returns>
        public static string ToStringFormattedForDisplay(this System.TimeSpan ts)
        {
            // Days are folded into hours, e.g. 1 day 2:03:04 shows as "26:03:04"; milliseconds are
            // dropped, not rounded.
            return string.Format("{0:00}:{1:00}:{2:00}", (ts.Hours + (24 * ts.Days)), ts.Minutes, ts.Seconds);
        }

        /// <summary>
        /// Converts a boolean value to a string object
        /// </summary>
        /// <param name="bValue">The boolean value to be converted to a string</param>
        /// <returns>"Yes" or "No"</returns>
        public static string ToStringAsYesOrNo(this bool bValue)
        {
            return (bValue == true) ? "Yes" : "No";
        }
    }
}
