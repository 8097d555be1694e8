/*
 * Holds one fully qualified pin name and moves it to and from an XmlArchive. SerializeAll passes
 * the whole object to the archive under a caller-chosen instance name. SerializeBody checks the
 * archive's direction and then either writes the name or reads it back under the "Pin" key.
 */
namespace FunctionBlockDesigner
{
    public class FullyQualifiedPinDescriptor : IXmlSerialize
    {
        public string FullyQualifiedName
        {
            get { return m_strFullyQualifiedName; }
            set { m_strFullyQualifiedName = value; }
        }

        /// <summary>
        /// Starts as an empty string, so the property returns empty rather than null until it is
        /// set.
        /// </summary>
        private string m_strFullyQualifiedName = string.Empty;               // Fully Qualified name for our FBPin
      
              
        /// <summary>
        /// Default Constructor
        /// </summary>
        public FullyQualifiedPinDescriptor()
        {
        }

        /// <summary>
        /// The argument is stored as given with no null check.
        /// </summary>
        public FullyQualifiedPinDescriptor(string strFullyQualifiedName)
        {
            m_strFullyQualifiedName = strFullyQualifiedName;
        }



        #region IXmlSerialize Members

        public void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<FullyQualifiedPinDescriptor>(strInstance, this);
        }

        public void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                // The write and read branches must use the same "Pin" key, or a saved pin would
                // not load back.
                ar.Write<string>("Pin", m_strFullyQualifiedName);
            }
            else
            {
                // Read takes the field by ref, so the loaded value replaces the current name in
                // place.
                ar.Read<string>("Pin", ref m_strFullyQualifiedName);
            }
        }
        #endregion
    }
}
