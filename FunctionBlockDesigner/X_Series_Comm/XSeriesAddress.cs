/*
 * Holds a device register address in two forms. The four-part form is application ID, instance,
 * array and register. The three-part form replaces application ID and instance with a slot looked
 * up from the connected device. The slot is resolved lazily and cached behind a flag; changing
 * AppID or Instance clears the flag, so the next read of Slot repeats the lookup. The three-part
 * constructor and deserialization set both slot and flag directly. The four-part form drives text
 * conversion, equality and hashing, and the formatting methods render the three-part form for
 * display or for transmission.
 */
using System;

using TorbeFen;
using FunctionBlockDesigner;
using static FunctionBlockDesigner.Communications;

namespace X_Series_Comm
{
    public class XSeriesAddress : ISerialize
    {
        #region Properties
        protected byte m_byAppID;
        /// <summary>
        /// Only a real change clears the cached slot; assigning the same value keeps it.
        /// </summary>
        public byte AppID { get { return m_byAppID; } set { if (m_byAppID != value) { m_byAppID = value; m_bSlotResolved = false; } } }

        protected byte m_byInstance;
        public byte Instance { get { return m_byInstance; } set { if (m_byInstance != value) { m_byInstance = value; m_bSlotResolved = false; } } }

        protected byte m_byArray;
        /// <summary>
        /// Array and Register play no part in the slot lookup, so changing them leaves the cached
        /// slot valid.
        /// </summary>
        public byte Array { get { return m_byArray; } set { m_byArray = value; } }

        protected ushort m_usRegister;
        public ushort Register { get { return m_usRegister; } set { m_usRegister = value; } }

        protected byte m_bySlot = 0;
        /// <summary>
        /// True once the slot came from a successful lookup, from the slot constructor or from an
        /// archive. While it is false, reading Slot calls ResolveSlot.
        /// </summary>
        protected bool m_bSlotResolved = false;

        //Slot is a read-only property with a get accessor only.  The reason we don't attempt to resolve the 3-tuple from the 4-tuple
        //When the 3-tuple property is accessed is that resolving the 3-tuple could fail, and we'd have nothing to return in the case
        //of a failure, further, it's a waste of resources to continually attempt a failed operation
        public byte Slot { get { if (!m_bSlotResolved) ResolveSlot(); return m_bySlot; } }


        protected bool m_bInstanceSetByDevice = false;
        /// <summary>
        /// Within this class, this flag is copied along with the address and otherwise only decides
        /// whether ThreeTupleAddressFormattedForUI shows the slot.
        /// </summary>
        public bool InstanceSetByDevice { get { return m_bInstanceSetByDevice; } set { m_bInstanceSetByDevice = value; } }
        #endregion Properties

        #region Constructors
        public XSeriesAddress()
        {
            AppID = 0;
            Instance = 0;
            Array = 0;
            Register = 0;
            m_bySlot = 0;
            m_bSlotResolved = false;
        }

        public XSeriesAddress(byte byAppID, byte byInstance, byte byArray, ushort usRegister)
        {
            AppID = byAppID;
            Instance = byInstance;
            Array = byArray;
            Register = usRegister;
            m_bySlot = 0;
            m_bSlotResolved = false;
        }

        /// <summary>
        /// Builds an address straight from a known slot. AppID and Instance stay 0 and the slot
        /// counts as resolved, so no device lookup happens unless AppID or Instance later changes.
        /// </summary>
        public XSeriesAddress(byte bySlot, byte byArray, ushort usRegister)
        {
            AppID = 0;
            Instance = 0;
            Array = byArray;
            Register = usRegister;
            m_bySlot = bySlot;
            m_bSlotResolved = true;
        }

        public XSeriesAddress(XSeriesAddress addr)
        {
            InstanceSetByDevice = addr.InstanceSetByDevice;
            AppID = addr.m_byAppID;
            Instance = addr.m_byInstance;
            Array = addr.m_byArray;
            Register = addr.m_usRegister;
            m_bySlot = addr.m_bySlot;
            // The flag is copied last because the AppID and Instance setters above clear it when
            // they change a value away from 0.
            m_bSlotResolved = addr.m_bSlotResolved;
        }

        /// <summary>
        /// On failure the resolved flag is not cleared and a resolved slot is kept, so an earlier good
        /// result still counts as resolved; an unresolved slot is set to 0. Exceptions are logged
        /// and swallowed, and a missing device is created on demand first.
        /// </summary>
        public void ResolveSlot()
        {
            int nSlot = 0;
            bool bLookupSucceeded = false;

            try
            {
                if (XSeriesComm.Device == null) // Lazy-initialize a device so our app ID and Instance lookup has something valid to look at.
                    DeviceComm.CreateDevice();

                // Checked a second time because CreateDevice may still leave Device null. In that
                // case the lookup is skipped and counts as failed.
                if (XSeriesComm.Device != null)
                    bLookupSucceeded = XSeriesComm.Device.GetApplicationSlot(AppID, Instance, out nSlot);
            }
            catch (Exception ex)
            {
                Console.Write("Exception while attempting to get slot: {0}", ex.ToString());
            }

            if (bLookupSucceeded)
            {
                m_bySlot = (byte)nSlot;
                m_bSlotResolved = true;
            }
            else
            {
                if (!m_bSlotResolved)
                    m_bySlot = 0;
            }
        }
        #endregion Constructors

        #region Methods
        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}", AppID.ToString(), Instance.ToString(), Array.ToString(), Register.ToString());
        }

        public void FromString(string strFourTuple)
        {
            try
            {
                string[] strTokens = strFourTuple.Split('.');
                if (strTokens.Length == 4)
                {
                    // Each token is parsed as an int and then narrowed. In an unchecked context,
                    // 300 becomes 44 as a byte.
                    byte byAppID = (byte)int.Parse(strTokens[0]);
                    byte byInstance = (byte)int.Parse(strTokens[1]);
                    byte byArray = (byte)int.Parse(strTokens[2]);
                    ushort usRegister = (ushort)int.Parse(strTokens[3]);

                    // The fields are assigned only after all four tokens have parsed, so a bad
                    // last token cannot leave a half-updated address.
                    AppID = byAppID;
                    Instance = byInstance;
                    Array = byArray;
                    Register = usRegister;
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Failed to convert {0} to valid 4-tuple address: {1}", strFourTuple, Ex.ToString());
            }
        }

        /// <summary>
        /// Copies the four-part fields and the device flag but not the slot. When AppID or Instance
        /// differ on the target, its setters mark its slot unresolved for a later lookup.
        /// </summary>
        public void CopyTo(XSeriesAddress xsaTarget)
        {
            xsaTarget.InstanceSetByDevice = InstanceSetByDevice;
            xsaTarget.AppID = AppID;
            xsaTarget.Instance = Instance;
            xsaTarget.Array = Array;
            xsaTarget.Register = Register;
        }

        public string FourTupleAddress()
        {
            return ToString();
        }

        /// <summary>
        /// A slot that is already resolved counts as valid without contacting the device; otherwise
        /// a single lookup decides.
        /// </summary>
        public bool ThreeTupleAddressIsValid()
        {
            try
            {
                if (m_bSlotResolved)
                    return true;

                // Only resolve slot if needed
                ResolveSlot();
                return m_bSlotResolved;
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Exception while determining validity of 3-tuple for address {0}: {1}", ToString(), Ex.ToString());
            }
            return false;
        }

        public string ThreeTupleAddressFormattedForUI()
        {
            try
            {
                // Reading Slot starts a lookup only while the slot is not yet resolved.
                byte bySlot = Slot;

                // The slot is shown only when it is resolved and the instance was set by the
                // device; otherwise it prints as X, as in "X.2.15". An exception gives "N/A"
                // instead.
                string strThreeTuple = string.Format("{0}.{1}.{2}",
                    (m_bSlotResolved && InstanceSetByDevice) ? bySlot.ToString() : "X",
                    Array.ToString(), Register.ToString());
                return strThreeTuple;
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Could not compute 3-tuple for address {0}: {1}", ToString(), Ex.ToString());
            }
            return "N/A";
        }

        public string ThreeTupleAddressFormattedForTransmission()
        {
            try
            {
                byte bySlot = Slot;

                // Unlike the UI form, this form never puts X in place of the slot. Without a
                // resolved slot the result is "N/A".
                if (!m_bSlotResolved)
                    return "N/A";

                string strThreeTuple = string.Format("{0}.{1}.{2}",
                    bySlot.ToString(), Array.ToString(), Register.ToString());

                return strThreeTuple;
            }
            catch (Exception Ex)
            {
                Console.WriteLine("Could not compute 3-tuple for address {0}: {1}", ToString(), Ex.ToString());
            }
            return "N/A";
        }

        public static bool IsAssigned(XSeriesAddress xsa)
        {
            bool bIsAssigned = false;
            if (xsa != null)
            {
                if (xsa.AppID != 0x00 || xsa.Array != 0x00 || xsa.Register != 0x0000)
                    bIsAssigned = true;
            }
            return bIsAssigned;
        }

        /// <summary>
        /// Compares only the four-part fields; slot, resolution state and InstanceSetByDevice have
        /// no effect on equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is XSeriesAddress)
            {
                XSeriesAddress xsa = obj as XSeriesAddress;
                if (xsa.AppID == AppID &&
                    xsa.Instance == Instance &&
                    xsa.Array == Array &&
                    xsa.Register == Register)
                    return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the dotted text of the same four fields that Equals compares, so equal
            // addresses get equal hash codes.
            return ToString().GetHashCode();
        }
        #endregion Methods

        #region Serialization
        public void Serialize(Archive ar)
        {
            // The read order must match the write order exactly. Reading assigns the fields
            // directly and bypasses the setters, so a stored resolved slot comes back resolved
            // without a lookup.
            if (ar.IsStoring)
            {
                ar.Write(m_byAppID);
                ar.Write(m_byInstance);
                ar.Write(m_byArray);
                ar.Write(m_usRegister);

                ar.Write(m_bySlot);
                ar.Write(m_bSlotResolved);
            }
            else
            {
                m_byAppID = ar.ReadByte();
                m_byInstance = ar.ReadByte();
                m_byArray = ar.ReadByte();
                m_usRegister = ar.ReadUInt16();

                m_bySlot = ar.ReadByte();
                m_bSlotResolved = ar.ReadBool();
            }
        }
        #endregion Serialization
    }
}
