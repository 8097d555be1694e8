/*
 * Holds one process-wide communications object that owns at most one local or remote Device and
 * exposes whichever exists through a static property. The constructor records itself and the
 * application name in static fields and throws when a second instance is made. CreateDevice picks
 * local mode from settings or an IP check, and otherwise a remote device for the configured meter
 * ID. The local and remote creators each refuse while the other kind exists. Dispose, also run by
 * the finalizer, closes both devices once, marks the object shut down so later creation calls
 * return false, and saves settings.
 */
using System;
using System.Text;
using System.Diagnostics;
using FunctionBlockDesigner;

namespace X_Series_Comm
{
    public class XSeriesComm : IDisposable
    {
        protected bool m_bShutdown = false;

        protected static int s_iNumInstances = 0;
        protected static XSeriesComm s_XSeriesComm = null;
        protected static string s_strApplicationName;

        protected Device m_LocalDevice = null;
        protected Device m_RemoteDevice = null;

        public delegate void UINotificationEventHandler(string strMessage);

        public static event UINotificationEventHandler UINotificationEvent;
        public static string ApplicationName
        {
            get
            {
                return s_strApplicationName;
            }
        }

        public Device RemoteDevice
        {
            get 
            { 
                return m_RemoteDevice; 
            }
        }
        public Device LocalDevice
        {
            get
            {
                return m_LocalDevice;
            }
        }

        /// <summary>
        /// Returns the singleton's local device when present, else its remote device, else null,
        /// including when no XSeriesComm has been created.
        /// </summary>
        public static Device Device
        {
            get
            {
                Device device = null;

                if (s_XSeriesComm != null)
                {
                    if (s_XSeriesComm.LocalDevice != null)
                    {
                        device = s_XSeriesComm.LocalDevice;
                    }
                    else
                    {
                        if (s_XSeriesComm.RemoteDevice != null)
                        {
                            device = s_XSeriesComm.RemoteDevice;
                        }
                    }
                }

                return device;
            }
        }
        public XSeriesComm(string strApplicationName)
        {

            s_XSeriesComm = this;
            s_iNumInstances++;
            s_strApplicationName = strApplicationName;

            // The counter is raised on every construction and never lowered in this class, so any
            // second instance throws ApplicationException.
            if (s_iNumInstances != 1)
            {
                string strException = "Only one XSeriesComm object should be created";
                
                throw new ApplicationException(strException);
            }

        }

        ~XSeriesComm()
        {            
            Dispose();

            return;
        }

        public void Dispose()
        {
            // m_bShutdown makes repeated calls, such as an explicit Dispose followed by the
            // finalizer, close connections and save settings only once.
            if (!m_bShutdown)
            {
                CloseConnections();
                m_bShutdown = true;
                FunctionBlockDesigner.Properties.Settings.Default.Save();
            }

            return;
        }

        public void CloseConnections()
        {
            // Each field is nulled after disposal, so a later create call builds a fresh device
            // unless the object is shut down.
            if (m_LocalDevice != null)
            {
                m_LocalDevice.Dispose();
                m_LocalDevice = null;
            }

            if (m_RemoteDevice != null)
            {
                m_RemoteDevice.Dispose();
                m_RemoteDevice = null;
            }

            return;
        }
        public bool CreateDevice()
        {
            if (m_bShutdown)
            {
                return false;
            }

            // Local mode wins when either the saved setting or Communications.UseIP() is true;
            // otherwise the saved MeterID selects the remote device.
            if (FunctionBlockDesigner.Properties.Settings.Default.UseLocalMode || FunctionBlockDesigner.Communications.UseIP() == true)
            {
                return CreateLocalDevice();
            }
            else
            {
                return CreateRemoteDevice(FunctionBlockDesigner.Properties.Settings.Default.MeterID);
            }
        }

        public bool CreateLocalDevice()
        {
            if (m_bShutdown)
            {
                return false;
            }

            bool bDeviceCreated = false;

            /*If we are not already connected in remote mode, create a local version*/
            if (m_RemoteDevice == null)
            {
                // True whenever no remote device exists, even when an existing local device is
                // simply reused; false while a remote device is held.
                bDeviceCreated = true;

                if (m_LocalDevice == null)
                {
                    m_LocalDevice = new Device();
                }
            }

            return bDeviceCreated;
        }

        public bool CreateRemoteDevice(string strMeterID)
        {
            if (m_bShutdown)
            {
                return false;
            }

            bool bDeviceCreated = false;

            /*Don't create a remote comm object if we are in local mode*/
            if (m_LocalDevice == null)
            {
                // True whenever no local device exists; an existing remote device is kept when its
                // MeterID matches and replaced otherwise, so "A" then "B" disposes the "A" device
                // and creates one for "B".
                bDeviceCreated = true;
                if (m_RemoteDevice != null)
                {
                    if (m_RemoteDevice.MeterID != strMeterID)
                    {
                        m_RemoteDevice.Dispose();
                        m_RemoteDevice = new Device(strMeterID);
                    }
                }
                else
                {
                    m_RemoteDevice = new Device(strMeterID);
                }
            }
            return bDeviceCreated;
        }

        /// <summary>
        /// This function will return an ASCII byte array from a given managed string
        /// </summary>
        protected static byte[] StringToByteArray(string str)
        {
            // Characters outside ASCII are replaced by the encoder's fallback character '?'.
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            return encoding.GetBytes(str);
        }

        internal static void UINotification(string strMessage)
        {
            if (UINotificationEvent != null)
            {
                UINotificationEvent(strMessage);
            }
        }

        public static void LaunchPropertiesForm()
        {
            FunctionBlockDesigner.CommConfigDialog config = new FunctionBlockDesigner.CommConfigDialog();
            config.ShowDialog();
        }
        internal static void DebugLog(EventLogEntryType type, string message, bool bWriteToEventLog = false)
        {
            // The type argument is unused; the message reaches the console only when
            // bWriteToEventLog is true, and a failed write is caught and its exception message
            // written instead.
            if (bWriteToEventLog)
            {
                try
                {
                    Console.WriteLine(message);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }

            }
        }
    }
}
