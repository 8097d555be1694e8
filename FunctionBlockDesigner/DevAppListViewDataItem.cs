using System;
using System.Collections.Generic;
using System.Linq;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// This class allows us to derive from DeviceApplication and provide user friendly naming of the AppID
    /// </summary>
    public class DevAppListViewDataItem : X_Series_Comm.DeviceApplication
    {
        /// <summary>
        /// Protected constructor to complement copy constructor
        /// </summary>
        protected DevAppListViewDataItem()
        {
        }

        /// <summary>
        /// Copy constructor utilizes the deep copy method defined within the comm library.
        /// </summary>
        /// <param name="da">The DeviceApplicaiton object containing information that should be copied to this display object</param>
        public DevAppListViewDataItem(X_Series_Comm.DeviceApplication da)
        {
            // The base fields, including AppID, must be copied before the alias lookup, which
            // reads AppID.
            da.CopyTo(this);
            MainWindow.GetAliasAppIDName(AppID, out m_strAppName);
        }

        /// <summary>
        /// The user friendly name of the Application ID
        /// </summary>
        public string AppName
        {
            get
            {
                // The alias is looked up again on every read, so the displayed name follows any
                // change to the alias table since construction.
                MainWindow.GetAliasAppIDName(AppID, out m_strAppName);
                return m_strAppName;
            }
        }
        protected string m_strAppName = string.Empty;

    }
}
