using System.Windows.Controls;
using System.Windows;




using Microsoft.Win32;

using System.Windows.Annotations;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// class to hold pollable pin info
    /// </summary>
    
    public class DebugPollData
    {
        public Pin fbpinDebug;     //fbpin that needs led indication
        /// <summary>
        /// Stays null unless the pin is a deref pin; a non-null value names the variable whose
        /// value is polled in place of the pin.
        /// </summary>
        public Pin derefpinDebug = null;   //if this is a deref pin (targets another variable) this holds that var
        /// <summary>
        /// Stays null until an X/S address is set for polling.
        /// </summary>
        public X_Series_Comm.XSeriesAddress xsaDebug = null;        //hold the X/S address for polling

        public DebugPollData()
        {

        }

    }




}
