using System;
using System.ComponentModel;
using System.Windows.Controls;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// A typed variable identified by name, array name, type and persist flag, plus a GUID. Only
    /// the value field that matches VarType is meaningful; the rest hold stale data.
    /// </summary>
    public class InternalVariable : IXmlSerialize
    {
        /// <summary>
        /// Different variable data types
        /// </summary>
        public enum InternalVarType
        {
            [Description( "Float" )]
            Float = 0, //default

            [Description( "Int16" )]
            Int16 = 1,

            [Description( "Uint16" )]
            Uint16 = 2,

            [Description( "Int32" )]
            Int32 = 3,

            [Description( "Uint32" )]
            Uint32 = 4,

            [Description( "Byte" )]
            Byte = 5
        }

        /// <summary>
        /// The variable's data type
        /// </summary>
        protected InternalVarType m_varType;

        /// <summary>
        /// The constant flag
        /// </summary>
        protected bool m_bConstant;

        /// <summary>
        /// The persist value flag
        /// </summary>
        protected bool m_bPersistValue;

        /// <summary>
        /// The float value
        /// </summary>
        protected float m_fFloatValue;

        /// <summary>
        /// The _short value
        /// </summary>
        protected short m_sInt16Value;

        /// <summary>
        /// The _ ushort value
        /// </summary>
        protected ushort m_usInt16Value;

        /// <summary>
        /// The int32 value
        /// </summary>
        protected int m_iInt32Value;

        /// <summary>
        /// The uint32 value
        /// </summary>
        protected uint m_uiUint32Value;

        /// <summary>
        /// The byte value
        /// </summary>
        protected byte m_byByteValue;

        /// <summary>
        /// The name
        /// </summary>
        protected string m_strVarName = String.Empty;

        /// <summary>
        /// The array name
        /// </summary>
        protected string m_strArrayName = string.Empty;

        /// <summary>
        /// The background color
        /// </summary>
        protected string m_strBackgroundColor = "White";

        /// <summary>
        /// The _guid
        /// </summary>
        protected Guid m_guid = System.Guid.NewGuid();

        /// <summary>
        /// Unassigned name
        /// </summary>
        public static readonly string UnassignedName = "Unassigned";

        /// <summary>
        /// The unassigned description
        /// </summary>
        public static readonly string UnassignedDescription = "EZBBRESERVED_Unassigned_EZBBRESERVED";

        /// <summary>
        /// The unassigned var
        /// </summary>
        public static InternalVariable UnassignedVar = CreateUnassignedVar();

        /// <summary>
        /// Creates the unassigned var.
        /// </summary>
        /// <returns></returns>
        protected static InternalVariable CreateUnassignedVar()
        {

            // The shared "unassigned" placeholder. Its ArrayName is the reserved marker that
            // IsAssigned tests, so this marker must not be used as a real array name.
            var vbitem = new InternalVariable
            {
                VarName = UnassignedName,
                VarType = InternalVarType.Byte,
                PersistValue = true,
                IsConstant = false,
                ArrayName = UnassignedDescription,
                Value = (byte) 0
            };

            return vbitem;
        }

        /// <summary>
        /// Gets and sets BackgroundColor.
        /// </summary>
        public string BackgroundColor {
            get {
                return m_strBackgroundColor;
            }
            set {
                m_strBackgroundColor = value ;
            }
        }

        /// <summary> 
        /// Gets or sets ArrayDotRegister.
        /// </summary>
        public string ArrayDotRegister {
            // The value is held in a field with no other reader or writer shown here, and it is
            // never serialized.
            get => mw;
            set => mw = value;
        }

        /// <summary>
        /// Gets and sets VarName.
        /// </summary>
        public string VarName {
            get {
                return m_strVarName;
            }
            set {
                m_strVarName = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value><c>true</c> if this instance is empty; otherwise, <c>false</c>.</value>
        public bool IsEmpty {
            get {
                // An empty or null name makes the variable count as empty, even though the other
                // fields may be set.
                return String.IsNullOrEmpty( m_strVarName );
            }
        }

        /// <summary>
        /// Gets and sets ArrayName.
        /// </summary>
        public string ArrayName {
            get {
                return m_strArrayName;
            }
            set {
                m_strArrayName = value;
            }
        }

        /// <summary>
        /// Gets and sets VarType.
        /// </summary>
        public InternalVarType VarType {
            get {
                return m_varType;
            }
            set {
                m_varType = value;
            }
        }

        /// <summary>
        /// Gets TypeString.
        /// </summary>
        public string TypeString {
            get {
                return m_varType.Description();
            }
        }

        /// <summary>
        /// Gets and sets Value.
        /// </summary>
        public object Value {
            get {
                // Returns the boxed field for the current type. Changing VarType later exposes
                // that type's field, which was kept unchanged, rather than converting the old
                // value.
                switch( VarType ) {
                    case InternalVarType.Float:
                        return m_fFloatValue;
                    case InternalVarType.Int16:
                        return m_sInt16Value;
                    case InternalVarType.Uint16:
                        return m_usInt16Value;
                    case InternalVarType.Int32:
                        return m_iInt32Value;
                    case InternalVarType.Uint32:
                        return m_uiUint32Value;
                    case InternalVarType.Byte:
                        return m_byByteValue;
                    default:
                        return null;
                }
            }
            // Any object is accepted by parsing its string form. A null value, or text that fails
            // to parse, leaves the stored value unchanged.
            set {

                Boolean bTryParseResult = false;

                if( value != null ) {
                    switch( VarType ) {
                        case InternalVarType.Float:

                            float fTempValue;
                            // When parsing fails, TryParse outputs 0. If the current value is
                            // already 0, the early return fires, which has the same effect as
                            // ignoring the failure.
                            bTryParseResult = float.TryParse( value.ToStringNullSafe(), out fTempValue );

                            // checking if its the same value of just quick return
                            if( m_fFloatValue == fTempValue ) return;

                            if( bTryParseResult == true ) {
                                m_fFloatValue = fTempValue;
                            }
                            break;

                        case InternalVarType.Int16:

                            short sTempValue;
                            // Out-of-range text, such as "40000" for Int16, fails TryParse and is
                            // ignored rather than wrapped or clamped. The same holds for the other
                            // integer types.
                            bTryParseResult = Int16.TryParse( value.ToStringNullSafe(), out sTempValue );

                            // checking if its the same value of just quick return
                            if( m_sInt16Value == sTempValue ) return;

                            if( bTryParseResult == true ) {
                                m_sInt16Value = sTempValue;
                            }
                            break;

                        case InternalVarType.Uint16:

                            ushort usTempValue;
                            bTryParseResult = UInt16.TryParse( value.ToStringNullSafe(), out usTempValue );

                            // checking if its the same value of just quick return
                            if( m_usInt16Value == usTempValue ) return;

                            if( bTryParseResult == true ) {
                                m_usInt16Value = usTempValue;
                            }
                            break;

                        case InternalVarType.Int32:

                            int iTempValue;
                            bTryParseResult = Int32.TryParse( value.ToStringNullSafe(), out iTempValue );

                            // checking if its the same value of just quick return
                            if( m_iInt32Value == iTempValue ) return;

                            if( bTryParseResult == true ) {
                                m_iInt32Value = iTempValue;
                            }
                            break;

                        case InternalVarType.Uint32:

                            uint uiTempValue;
                            bTryParseResult = uint.TryParse( value.ToStringNullSafe(), out uiTempValue );

                            // checking if its the same value of just quick return
                            if( m_uiUint32Value == uiTempValue ) return;

                            if( bTryParseResult == true ) {
                                m_uiUint32Value = uiTempValue;
                            }
                            break;

                        case InternalVarType.Byte:

                            byte byTempValue;
                            bTryParseResult = byte.TryParse( value.ToStringNullSafe(), out byTempValue );

                            // checking if its the same value of just quick return
                            if( m_byByteValue == byTempValue ) return;

                            if( bTryParseResult == true ) {
                                m_byByteValue = byTempValue;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is assigned.
        /// </summary>
        /// <value><c>true</c> if this instance is assigned; otherwise, <c>false</c>.</value>
        public bool IsAssigned {
            get {
                // A variable counts as assigned unless ArrayName equals the reserved marker. An
                // empty ArrayName therefore still counts as assigned.
                return m_strArrayName != UnassignedDescription;
            }
        }

        /// <summary>
        /// Gets and sets IsConstant.
        /// </summary>
        public bool IsConstant {
            get {
                return m_bConstant;
            }
            set {
                m_bConstant = value;
            }
        }

        /// <summary>
        /// Gets and sets PersistValue.
        /// </summary>
        public bool PersistValue {
            get {
                return m_bPersistValue;
            }
            set {
                m_bPersistValue = value;
            }
        }

        /// <summary>
        /// Gets and sets GUID.
        /// </summary>
        public Guid GUID {
            get {
                return m_guid;
            }
            set {
                m_guid = value;
            }
        }

        private string mw;

        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return VarName;
        }

        /// <summary>
        /// Determines whether [has same array] [the specified iv].
        /// </summary>
        /// <param name="iv">The iv.</param>
        /// <returns><c>true</c> if [has same array] [the specified iv]; otherwise, <c>false</c>.</returns>
        public bool HasSameArray(InternalVariable iv)
        {
            if( iv != null ) {
                // The same array requires the array name, type and persist flag to match. The
                // variable name is ignored, which mirrors GetVarArrayHashPrefix.
                if( ArrayName == iv.ArrayName && VarType == iv.VarType && PersistValue == iv.PersistValue ) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the var hash.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetVarHash()
        {
            return ComputeHash( ArrayName, VarType, PersistValue, VarName );
        }

        /// <summary>
        /// Gets the var array hash prefix.
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetVarArrayHashPrefix()
        {
            return ComputeArrayHashPrefix( ArrayName, VarType, PersistValue );
        }

        /// <summary>
        /// Computes the array hash prefix.
        /// </summary>
        /// <param name="strArrayName">Name of the string array.</param>
        /// <param name="ivtInternalVarType">Type of the ivt internal variable.</param>
        /// <param name="bPersistValue">if set to <c>true</c> [b persist value].</param>
        /// <returns>System.String.</returns>
        protected static string ComputeArrayHashPrefix( string strArrayName, InternalVarType ivtInternalVarType, bool bPersistValue )
        {
            // Produces text like "Arr:Int16:True". The ":" separator is not escaped, so a colon
            // inside an array name can make two different inputs produce the same prefix.
            return String.Format( "{0}:{1}:{2}", strArrayName, ivtInternalVarType.Description(), bPersistValue );
        }

        /// <summary>
        /// Computes the hash.
        /// </summary>
        /// <param name="strArrayName">Name of the string array.</param>
        /// <param name="ivtInternalVarType">Type of the ivt internal variable.</param>
        /// <param name="bPersistValue">if set to <c>true</c> [b persist value].</param>
        /// <param name="strVarName">Name of the string variable.</param>
        /// <returns>System.String.</returns>
        protected static string ComputeHash( string strArrayName, InternalVarType ivtInternalVarType, bool bPersistValue, string strVarName )
        {
            // Appends the variable name to the array prefix, for example "Arr:Int16:True:Speed".
            return String.Format( "{0}:{1}", ComputeArrayHashPrefix( strArrayName, ivtInternalVarType, bPersistValue ), strVarName );
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override Boolean Equals( object obj ) {

            Boolean bReturn = false;

            if( obj is InternalVariable ) {

                InternalVariable iv = obj as InternalVariable;

                // Equality also requires the same GUID, so two copies with identical settings but
                // separate GUIDs are unequal. Value is never compared.
                if( iv.ArrayName == this.ArrayName && iv.IsConstant == this.IsConstant && iv.VarName == this.VarName && iv.PersistValue == this.PersistValue && iv.VarType == this.VarType && iv.GUID == this.GUID ) {
                    bReturn = true;
                } else {
                    bReturn = false;
                }

            }

            return bReturn;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode() {
            // Covers only the fields that Equals compares, which keeps equal instances hashing
            // alike.
            string strTemp = String.Format( "{0}{1}{2}", GetVarHash(), IsConstant, GUID.ToStringNullSafe() );
            return strTemp.GetHashCode();
        }

        /// <summary>
        /// Converts the text to var type.
        /// </summary>
        /// <param name="strVarType">Type of the string var.</param>
        /// <returns>InternalVariable.InternalVarType.</returns>
        public static InternalVarType ConvertTextToVarType(string strVarType) {
            // Parses enum member names, not the Description text, and is case-sensitive. Unknown
            // text makes Enum.Parse throw.
            return (InternalVarType)System.Enum.Parse(typeof(InternalVarType), strVarType);
        }

        /// <summary>
        /// Serialize everything
        /// </summary>
        /// <param name="ar">The ar.</param>
        /// <param name="strInstance">The string instance.</param>
        public void SerializeAll(XmlArchive ar, string strInstance) {

            ar.SerializeClass<InternalVariable>(strInstance, this);

        }

        /// <summary>
        /// Class body for serialization
        /// </summary>
        public void SerializeBody(XmlArchive ar) {

            if (ar.IsStoring) {

                // Unassigned variables write nothing at all, so the placeholder is never stored.
                if( IsAssigned ) {

                    ar.Write<string>( "Name", m_strVarName );

                    // ArrayName is stored under the element name "Description". Renaming that
                    // element would break existing files.
                    ar.Write<string>( "Description", m_strArrayName );

                    ar.Write<InternalVarType>( "VarType", m_varType );

                    ar.Write<bool>( "Constant", m_bConstant );

                    ar.Write<bool>( "PersistValue", m_bPersistValue );

                    switch( m_varType ) {
                        case InternalVarType.Float:
                            ar.Write<float>( "Value", m_fFloatValue );
                            break;
                        case InternalVarType.Int16:
                            ar.Write<short>( "Value", m_sInt16Value );
                            break;
                        case InternalVarType.Uint16:
                            ar.Write<ushort>( "Value", m_usInt16Value );
                            break;
                        case InternalVarType.Int32:
                            ar.Write<int>( "Value", m_iInt32Value );
                            break;
                        case InternalVarType.Uint32:
                            ar.Write<uint>( "Value", m_uiUint32Value );
                            break;
                        case InternalVarType.Byte:
                            ar.Write<byte>( "Value", m_byByteValue );
                            break;
                    }

                }

            } else {

                String strTemp = string.Empty;
                ar.Read<String>( "Name", ref strTemp );
                // The name is trimmed on load only. On store it is written as it stands.
                strTemp = strTemp.Trim();

                VarName = strTemp;

                ar.Read<String>( "Description", ref m_strArrayName );
                m_strArrayName = m_strArrayName.Trim();

                // VarType has to be read before Value, because the switch below picks which field
                // receives the value.
                ar.Read<InternalVarType>( "VarType", ref m_varType );

                ar.Read<bool>( "Constant", ref m_bConstant );

                ar.Read<bool>( "PersistValue", ref m_bPersistValue );

                switch( m_varType ) {
                    case InternalVarType.Float:
                        ar.Read<float>( "Value", ref m_fFloatValue );
                        break;
                    case InternalVarType.Int16:
                        ar.Read<short>( "Value", ref m_sInt16Value );
                        break;
                    case InternalVarType.Uint16:
                        ar.Read<ushort>( "Value", ref m_usInt16Value );
                        break;
                    case InternalVarType.Int32:
                        ar.Read<int>( "Value", ref m_iInt32Value );
                        break;
                    case InternalVarType.Uint32:
                        ar.Read<uint>( "Value", ref m_uiUint32Value );
                        break;
                    case InternalVarType.Byte:
                        ar.Read<byte>( "Value", ref m_byByteValue );
                        break;
                }

            }

        }
    }

}
