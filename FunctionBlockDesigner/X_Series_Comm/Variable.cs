using System;
using System.Linq;

namespace X_Series_Comm
{
    /// <summary>
    /// The Variable class is used to store information about a variable and it's current value.
    /// </summary>
    public class Variable
    {
        /// <summary>
        /// Enumerated types for Variable data
        /// </summary>
        public enum VariableType { Float, Int, Short, Byte, String, ThreeTupleAddress, Struct };

        /// <summary>
        /// Declared but not read anywhere in this class.
        /// </summary>
        private const int c_iVersion = 1;

        /// <summary>
        /// Contains the address of the value.  If not specified this will be an invalid address,
        /// although the variable can still contain a value.
        /// </summary>
        private XSeriesAddress m_Address = null;

        /// <summary>
        /// The type of the variable (float, int, short, byte, string, address)
        /// </summary>
        protected VariableType m_VariableType;

        /// <summary>
        /// The value of the variable.  This should always be of the correct type given
        /// by the m_type property.
        /// </summary>
        protected object m_oValue = null;
        /// <summary>
        /// The timestamp of the time of the variable.
        /// </summary>
        protected DateTime m_dtTimestamp;

        /// <summary>
        /// Indicates whether or not the variable is initalized.  If it is not initalized
        /// trying to use the variable results in a value of zero being given.
        /// </summary>
        protected bool m_bInitialized = false;

        /// <summary>
        /// Synchronization object for multi-thread case
        /// </summary>
        private object m_oValueLock = new object();

        /// <summary>
        /// This is the value or property set of the variable.
        /// </summary>
        internal object Value
        {
            set
            {
                // The only acceptable types based on user input are int, float, string, and address.
                // If the type is int, float, or string (not address), we take the value and store
                // it to the correct spot.  If it's an invalid type, the variable gets initalized to zero.             
                if (m_VariableType == (VariableType.String) ||
                    m_VariableType == (VariableType.ThreeTupleAddress))
                {
                    // String and ThreeTupleAddress values must arrive as strings; any other object
                    // type throws an InvalidCastException here, and a null value throws on Trim.
                    string strString = (string)value;
                    strString = strString.Trim();

                    // Trim off from the first NULL characters if we received them as part of the string
                    int iNullLocation = strString.IndexOf('\0');
                    // Everything from the first NUL character on is dropped, e.g. "AB\0\0" becomes
                    // "AB".
                    if (iNullLocation >= 0)
                        strString = strString.Substring(0, iNullLocation);

                    lock (m_oValueLock)
                    {
                        m_oValue = strString;
                    }
                }
                else
                {
                    lock (m_oValueLock)
                    {
                        // Numeric and Struct values are stored as given without conversion, so the
                        // getters' unboxing casts require the exact boxed type (a boxed int stored
                        // as Float throws on read).
                        m_oValue = value;
                    }
                }
                // Set after the lock is released, so another thread can briefly see the new value
                // before the flag or timestamp change.
                m_bInitialized = true;

                m_dtTimestamp = DateTime.Now;
            }
        }

        /// <summary>
        /// The "name" of the address used. Does not match a verbose description of the variable.
        /// </summary>
        public string Name
        {
            get
            {
                // Throws if the variable was built without an address.
                return Address.ToString();
            }
        }

        /// <summary>
        /// The timestamp of the variable.  This marks the last time the variable was set.
        /// </summary>
        public DateTime Timestamp
        {
            get { return m_dtTimestamp; }
        }

        /// <summary>
        /// The address of the variable.  May be invalid if an address wasn't specified when the
        /// variable was created.  In this case, simply printing the variable will have no value.
        /// </summary>
        public XSeriesAddress Address
        {
            get
            {
                return m_Address;
            }
        }

        /// <summary>
        /// The type of the variable.  What type of data does it represent (number, text, address)
        /// </summary>
        public VariableType Type
        {
            get
            {
                return m_VariableType;
            }
        }

        /// <summary>
        /// Indicates if the variable has ever been initialized.
        /// </summary>
        public bool Initialized
        {
            get
            {
                return m_bInitialized;
            }
        }

        // Optional description the user may provide that cannot overwrite a verbose description of the
        // programming language
        private string m_strOptionalDescription = String.Empty;
        /// <summary>
        /// An option description provided by the user.
        /// </summary>
        public string OptionalDescription
        {
            get
            {
                return m_strOptionalDescription;
            }
            set
            {
                m_strOptionalDescription = value;
            }
        }

        /// <summary>
        /// The string value of the variable.
        /// </summary>
        /// <returns>The value of the variable as a string.</returns>
        public string StringValue
        {
            get
            {
                string strValue = "";

                lock (m_oValueLock)
                {
                    // Uninitialized or null values read back as an empty string.
                    if (m_bInitialized && m_oValue != null)
                    {
                        switch (m_VariableType)
                        {
                            case VariableType.Float:
                                strValue = ((float)m_oValue).ToString();
                                break;
                            case VariableType.Int:
                                strValue = ((int)m_oValue).ToString();
                                break;
                            case VariableType.Short:
                                Int16 s = (Int16)m_oValue;
                                strValue = s.ToString();
                                break;
                            case VariableType.Byte:
                                Byte b = (Byte)m_oValue;
                                strValue = b.ToString();
                                break;
                            case VariableType.String:
                            case VariableType.ThreeTupleAddress:
                                strValue = (string)m_oValue;
                                break;
                        }
                    }
                }
                return strValue;
            }
        }

        /// <summary>
        /// The byte value of the variable.
        /// </summary>
        /// <returns>The value of the variable as a byte</returns>
        public byte ByteValue
        {
            get
            {
                // Truncates to the low 8 bits of IntValue, e.g. 300 becomes 44.
                return (Byte)IntValue;
            }
        }

        /// <summary>
        /// The short value of the variable.
        /// </summary>
        /// <returns>The value of the variable as a short</returns>
        public short ShortValue
        {
            get
            {
                // Truncates to the low 16 bits of IntValue, e.g. 70000 becomes 4464.
                return (Int16)IntValue;
            }
        }

        /// <summary>
        /// The int value of the variable.
        /// </summary>
        /// <returns>The value of the variable as an integer</returns>
        public int IntValue
        {
            get
            {
                int iValue = 0;

                lock (m_oValueLock)
                {
                    if (m_bInitialized && m_oValue != null)
                    {
                        String str;
                        switch (m_VariableType)
                        {
                            case VariableType.Float:
                                // Casting float to int drops the fraction toward zero, e.g. 2.9f
                                // gives 2 and -2.9f gives -2.
                                iValue = (int)(float)m_oValue;
                                break;
                            case VariableType.Int:
                                iValue = (int)m_oValue;
                                break;
                            case VariableType.Short:
                                Int16 s = (Int16)m_oValue;
                                iValue = s;
                                break;
                            case VariableType.Byte:
                                Byte b = (Byte)m_oValue;
                                iValue = b;
                                break;
                            case VariableType.String:
                                try
                                {
                                    // Parsed as a double and then truncated, so "3.7" gives 3;
                                    // parsing uses the current culture's number format.
                                    iValue = (int)double.Parse((string)m_oValue);
                                }
                                catch
                                {
                                    // Any parse failure, including empty text, yields 0 and logs
                                    // an error instead of throwing.
                                    iValue = 0;
                                    str = string.Format("Unable to represent {0} as an integer value.", Name);
                                    XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, str);
                                }
                                break;
                            case VariableType.ThreeTupleAddress:
                                // An address has no integer form, so 0 is returned and the failure
                                // is logged.
                                iValue = 0;
                                str = string.Format("Unable to represent {0} as an integer value.", Name);
                                XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, str);
                                break;
                        }
                    }
                }
                return iValue;
            }
        }

        /// <summary>
        /// The float value of the variable.
        /// </summary>
        /// <returns>The value of the variable as a float.</returns>
        public float FloatValue
        {
            get
            {
                float fValue = 0;

                lock (m_oValueLock)
                {
                    String str;
                    if (m_bInitialized && m_oValue != null)
                    {
                        switch (m_VariableType)
                        {
                            case VariableType.Float:
                                fValue = (float)m_oValue;
                                break;

                            case VariableType.Int:
                                fValue = (int)m_oValue;
                                break;

                            case VariableType.Short:
                                Int16 s = (Int16)m_oValue;
                                fValue = s;
                                break;

                            case VariableType.Byte:
                                Byte b = (Byte)m_oValue;
                                fValue = b;
                                break;

                            case VariableType.String:
                                try
                                {
                                    // Values beyond float range become infinity; parsing uses the
                                    // current culture.
                                    fValue = (float)double.Parse((string)m_oValue);
                                }
                                catch
                                {
                                    fValue = 0;
                                    str = string.Format("Unable to represent {0} as a floating point value.", Name);
                                    XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, str);
                                }
                                break;

                            case VariableType.ThreeTupleAddress:
                                fValue = 0;
                                str = string.Format("Unable to represent {0} as a floating point value.", Name);
                                XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, str);
                                break;
                        }
                    }
                }
                return fValue;
            }
        }

        /// <summary>
        /// The address value of the variable.
        /// </summary>
        /// <returns>The value of the variable as an xseries address.</returns>
        public XSeriesAddress XSeriesAddressValue
        {
            get
            {
                XSeriesAddress addr = null;
                lock (m_oValueLock)
                {
                    if (m_bInitialized && m_oValue != null)
                    {
                        if (m_VariableType == VariableType.ThreeTupleAddress)
                        {
                            string strVar = (string)m_oValue;
                            string[] data = strVar.Split('.');
                            // The text must have exactly three dot-separated parts,
                            // device.mcode.point; anything else yields null.
                            if (data.Length == 3)
                            {
                                // Each part must fit its type (byte, byte, UInt16); non-numeric or
                                // out-of-range parts leave the address null.
                                byte device;
                                byte mcode;
                                UInt16 point;
                                if (byte.TryParse(data[0], out device) &&
                                    byte.TryParse(data[1], out mcode) &&
                                    UInt16.TryParse(data[2], out point))
                                {
                                    // Translate the device number to the correct app ID and instance.
                                    byte appId = 0;
                                    byte instance = 0;
                                    // The device number is mapped to an app ID and instance; an
                                    // unknown device leaves the address null.
                                    if (XSeriesComm.Device.GetAppIDAndInstance(device, out appId, out instance))
                                    {
                                        addr = new XSeriesAddress(appId, instance, mcode, point);
                                    }
                                }
                            }
                        }
                    }
                }

                // There's no way to convert the current value to an address, so
                // output a debug message and give a null return.
                if (addr == null)
                {
                    // Logged outside the lock, and also when the variable is simply uninitialized
                    // or not an address type.
                    string str = string.Format("Unable to represent {0} as an X-Series Address.", Name);
                    XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, str);
                }
                return addr;
            }
        }

        /// <summary>
        /// The object value of the variable.
        /// </summary>
        /// <returns>The value of the variable as an object.</returns>
        public object ObjectValue
        {
            get
            {
                // Non-Struct and uninitialized variables return a fresh empty object, never null.
                object objOut = new object();
                lock (m_oValueLock)
                {
                    if (m_bInitialized && m_oValue != null)
                    {
                        if (m_VariableType == VariableType.Struct)
                        {
                            objOut = m_oValue;
                        }
                    }
                }
                return objOut;
            }
        }

        /// <summary>
        /// Constructor for the Variable class, sets the description, type, value and address
        /// of the variable.
        /// </summary>
        /// <param name="strDescription">Optional description of the variable the user specified</param>
        /// <param name="vtType">The variable type (String, int, float, address)</param>
        /// <param name="objValue">The value of the variable</param>
        /// <param name="xsaValue">The address of the variable</param>
        public Variable(string strDescription, VariableType vtType, object objValue, XSeriesAddress xsaValue)
        {
            m_strOptionalDescription = strDescription;
            m_VariableType = vtType;
            // Goes through the Value setter so strings are trimmed and the variable is marked
            // initialized with a timestamp.
            this.Value = objValue;
            m_Address = xsaValue;
        }

        /// <summary>
        /// Constructor for the Variable class, copies the address of the variable and sets a zero
        /// value of the given type.  The variable is left uninitialized.
        /// </summary>
        /// <param name="addr">The address of the variable</param>
        /// <param name="type">The type of the variable</param>
        public Variable(XSeriesAddress addr, VariableType type)
        {
            // Copies the given address, so later changes to the caller's instance do not affect
            // this variable.
            m_Address = new XSeriesAddress(addr);
            m_VariableType = type;
            // Seeds a zero of the exact boxed type the getters expect, but m_bInitialized stays
            // false, so reads still return their empty defaults.
            switch (type)
            {
                case VariableType.Float:
                    m_oValue = 0.0f;
                    break;
                case VariableType.Int:
                    m_oValue = (int)0;
                    break;
                case VariableType.Short:
                    m_oValue = (Int16)0;
                    break;
                case VariableType.Byte:
                    m_oValue = (Byte)0;
                    break;
                case VariableType.String:
                case VariableType.ThreeTupleAddress:
                    m_oValue = "";
                    break;
                case VariableType.Struct:
                    m_oValue = new object();
                    break;
            }
        }
    }
}
