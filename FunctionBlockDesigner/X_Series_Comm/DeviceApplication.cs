using System;

namespace X_Series_Comm
{
    /// <summary>
    /// One entry of the device's application table: the app ID, its instance among apps with the
    /// same ID, and the description stored on the device.
    /// </summary>
    public class DeviceApplication
    {
        #region Properties
        protected byte m_byAppID = 0;
        public byte AppID { get { return m_byAppID; } set { m_byAppID = value; } }

        protected byte m_byInstance = 0;
        public byte Instance { get { return m_byInstance; } set { m_byInstance = value; } }

        protected string m_strDescription = string.Empty;
        public string Description { get { return m_strDescription; } set { m_strDescription = value; } }
        #endregion Properties

        #region Constructors
        public DeviceApplication()
        {
        }
        #endregion Constructors

        /// <summary>
        /// Deep copy of this entry into daTarget (strings are immutable, so sharing the
        /// description is enough).
        /// </summary>
        public void CopyTo(DeviceApplication daTarget)
        {
            daTarget.AppID = AppID;
            daTarget.Instance = Instance;
            daTarget.Description = Description;
        }

        /// <summary>
        /// The name of the application's file on the device, without folder and extension: AppID
        /// and Instance in decimal joined by an underscore, e.g. "18_0" (at most 7 characters).
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}_{1}", AppID.ToString(), Instance.ToString());
        }
    }
}
