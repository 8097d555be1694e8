/*
 * Serializes objects that implement IXmlSerialize to and from XML on a stream, in one direction
 * chosen at construction. When storing, each write appends element text to a buffer;
 * SerializeClass wraps an object's body in a tag named after its type, and the outermost call
 * parses the buffer and writes it to the stream. When loading, the stream is read into an
 * XmlDocument and reads follow an XPath that grows and shrinks level by level. Each node read is
 * deleted afterwards, so the next lookup of the same name reaches the next sibling and repeated
 * elements come back in document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.XPath;
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    public class XmlArchive
    {
        /// <summary>
        /// Use 'protected' instead of 'private' for testing purposes
        /// </summary>
        protected XmlArchive() { }

        /// <summary>
        /// In loading mode the document is parsed here at once, and setting XmlResolver to null
        /// stops external references in it from being fetched; in storing mode, or with a null
        /// stream, no navigator exists and the read methods cannot be used.
        /// </summary>
        public XmlArchive(Stream stream, bool bStoring, string strDefaultNamespace)
        {
            m_bIsStoring = bStoring;
            m_stream = stream;
            m_strDefaultNamespace = strDefaultNamespace;

            if (bStoring == false && m_stream != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(stream);
                m_XPN = doc.CreateNavigator();
            }
        }

        public bool IsStoring { get { return m_bIsStoring; } }
        public int? CurrentInstance { get; set; }
        public Program ArchiveProg { get; set; }
        public ComplexFunctionBlock ArchiveCFB { get; set; }

        /// <summary>
        /// Writes the cached serialized data to the stream and waits for all caches to be written before closing the stream.
        /// </summary>
        protected void CommitToStream()
        {
            // The buffer is parsed as a single element, so this works only once a complete
            // top-level element has been written.
            if (m_stream != null && m_bIsStoring)
            {
                //  load formatted raw XML data into an XElement
                var fragments = XElement.Parse(m_sbXML.ToString());

                System.IO.StreamWriter writer = null;
                try
                {
                    writer = new System.IO.StreamWriter(m_stream);
                    fragments.Save(writer);
                    if (m_stream is System.IO.MemoryStream)  // We can't completely dispose of this since we still need the memory stream.
                    {
                        writer.Flush();
                    }
                }
                finally
                {
                    // Disposing a StreamWriter also closes the stream beneath it, so this happens
                    // only for streams other than a MemoryStream, which must stay readable.
                    if (writer != null && !(m_stream is System.IO.MemoryStream))
                    {
                        writer.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Flushes a writable stream and drops the reference without closing it; the caller still
        /// owns the stream.
        /// </summary>
        public void Close()
        {
            if (m_stream != null)
            {
                if (m_stream.CanWrite)
                {
                    m_stream.Flush();
                }
                m_stream = null;
            }
        }

        #region Serialization Code

        public void WriteClass(string strElementName, IXmlSerialize obj)
        {
            // Raising the depth around the nested call keeps SerializeClass in the child from
            // committing the buffer before the enclosing element is complete.
            m_iWriteDepth++;
            obj.SerializeAll(this, strElementName);
            m_iWriteDepth--;
        }

        public T ReadClass<T>(string strElementName) where T : IXmlSerialize
        {
            // The object is built by its full type name from this assembly through its
            // parameterless constructor, then fills itself from the archive.
            T retObj = (T)s_assembly.CreateInstance(typeof(T).ToString());
            retObj.SerializeAll(this, strElementName);
            return retObj;
        }

        public void Write<T>(string strElementName, T value)
        {
            // Values that are not IXmlSerialize become a single element holding their text;
            // serializable ones are written as nested classes.
            if (!(value is IXmlSerialize))
            {
                XElement elem = null;

                if (value is Pin)
                {
                    var pin = value as Pin;
                    // Input and periodic output pins store the name of what they are assigned to,
                    // or empty when unassigned; output pins store their address.
                    if (pin.IsInputPin() || pin.IsPeriodicOutputPin())
                    {
                        elem = new XElement(strElementName, pin.Assignment != null ? pin.Assignment.SerializeableName : string.Empty);
                    }
                    else if (pin.IsOutputPin())
                    {
                        elem = new XElement(strElementName, (value as Pin).Address.ToStringNullSafe());
                    }
                }
                else if ((value is TimeSpan))
                {
                    elem = new XElement(strElementName, ((TimeSpan)(object)value).ToString());
                }
                else
                {
                    // Invariant culture keeps a number such as 1.5 from being written as "1,5"
                    // under other locales.
                    elem = new XElement(strElementName, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                }

                m_sbXML.Append(elem.ToString(SaveOptions.None));
            }
            else
            {
                WriteClass(strElementName, value as IXmlSerialize);
            }
        }

        public bool Read<T>(string strElementName, ref T value)
        {
            bool bRetVal = true;

            XPathNavigator currNode = null;
            // When the element is missing, AddLevelToPath has already restored the path, and false
            // is returned with value untouched.
            if (AddLevelToPath(strElementName, null))
            {
                //  try to parse the request node
                try
                {
                    currNode = m_XPN.SelectSingleNode(m_strXPath);
                }
                catch (Exception exc)
                {
                    throw new XmlArchiveException("Invalid file format: Unable to read the the Type attribute of a tag in the file.", exc);
                }

                if (currNode != null) // We found it!
                {
                    m_XPN = currNode;

                    try
                    {
                        // A Pin is a reference object updated in place; the other types replace
                        // value, which the ref parameter hands back to the caller.
                        if (value is Pin)
                        {
                            var pin = value as Pin;
                            // A program with no instance yet (-1) leaves the stored instances;
                            // values above 255 wrap.
                            if (this.CurrentInstance >= 0)
                            {
                                pin.Address.Instance = (byte)this.CurrentInstance.Value;
                            }

                            // The function block link is cleared and the element name becomes the
                            // label; the stored assignment text is kept in AssignmentOLD.
                            if (pin.IsInputPin() || pin.IsPeriodicOutputPin())
                            {
                                pin.FunctionBlock = null;
                                pin.Label = strElementName;
                                pin.AssignmentOLD = m_XPN.Value;
                            }
                            else if (pin.IsOutputPin())
                            {
                                pin.FunctionBlock = null;
                                pin.Label = strElementName;
                                (pin.Address).FromString(m_XPN.Value);
                            }
                        }
                        else if (value is TimeSpan)
                        {
                            value = (T)(object)TimeSpan.Parse(m_XPN.Value);
                        }
                        else if (value is InternalVariable.InternalVarType)
                        {
                            value = (T)(object)InternalVariable.ConvertTextToVarType(m_XPN.Value);
                        }
                        else if (value is bool)
                        {
                            // Only the exact text "False" reads as false; any other text,
                            // including "false" or "0", reads as true.
                            value = (T)(object)((m_XPN.Value == bool.FalseString ? (int)0 : (int)1) == 1);
                        }
                        else
                        {
                            // Other types convert through XPathNavigator.ValueAs; text that does
                            // not convert is logged and makes Read return false.
                            value = (T)m_XPN.ValueAs(typeof(T));
                        }
                    }
                    catch (Exception exc)
                    {
                        Trace.WriteLine(string.Format("Attempted to read a node that is not present in the XML file.  Exception:{0}", exc.ToString()));
                        bRetVal = false;
                    }

                    // Deleting the read node lets a later Read of the same name find the next
                    // element of that name.
                    RemoveLevelFromPath(true);
                }
                else // We didn't find it.
                {
                    RemoveLevelFromPath(false);

                    bRetVal = false;
                }
            }

            return bRetVal;
        }

        public void WriteCollection<T>(string strCollectionElementName, IEnumerable<T> objCollection) where T : IXmlSerialize
        {
            m_sbXML.AppendFormat("<{0}>", strCollectionElementName);

            object obj;
            foreach (T item in objCollection)
            {
                obj = item;
                m_iWriteDepth++;
                (obj as IXmlSerialize).SerializeAll(this, string.Empty);
                m_iWriteDepth--;
            }

            m_sbXML.AppendFormat("</{0}>", strCollectionElementName);
        }

        public IEnumerable<T> ReadCollection<T>(string strCollectionName) where T : IXmlSerialize
        {
            // The collection element is matched by name alone, without an instance filter.
            bool bAdded = AddLevelToPath(strCollectionName, string.Empty);

            List<T> uniqueItems = new List<T>();

            string strPath = m_strXPath;
            XPathNavigator tmpNav = m_XPN.SelectSingleNode(strPath);

            if (tmpNav != null && tmpNav.Name == strCollectionName)
            {

                m_XPN = tmpNav;

                string strType = String.Empty;
                // Each pass takes the first child still present; the loop ends only when none
                // remain, so every child must be removed, either by its own read or by the delete
                // below.
                while (m_XPN.MoveToFirstChild())
                {
                    // A child name without a dot is taken as a type in the default namespace, so
                    // Gate under FunctionBlockDesigner becomes FunctionBlockDesigner.Gate.
                    if (m_XPN.Name.Contains("."))
                    {
                        strType = m_XPN.Name;
                    }
                    else
                    {
                        strType = string.Format("{0}.{1}", m_strDefaultNamespace, m_XPN.Name);
                    }

                    T item = (T)s_assembly.CreateInstance(strType);

                    if (item != null)
                    {
                        item.SerializeAll(this, string.Empty);
                        uniqueItems.Add(item);
                    }
                    else
                    {
                        Trace.WriteLine("Skipping unknown block type");
                        m_XPN.DeleteSelf();
                    }

                    // The navigator is moved back to the collection node so the next
                    // MoveToFirstChild starts from it again.
                    m_XPN = m_XPN.SelectSingleNode(strPath);
                }

                // After the loop the collection element itself is deleted, so another collection
                // with the same name can be read next.
                RemoveLevelFromPath(true);
            }
            else // couldn't find node
            {
                if (bAdded)
                    RemoveLevelFromPath(false);                
            }

            return uniqueItems;
        }

        protected bool AddLevelToPath(string strElementName, string strInstance)
        {
            string strPreviousPath = m_strXPath;

            if (!string.IsNullOrEmpty(strInstance))
            {
                // With an instance, the step gains a filter, giving for example
                // "/Program/Block[@Instance='3']".
                m_strXPath = string.Format("{0}/{1}[@{2}='{3}']",
                                           m_strXPath, strElementName, c_strInstanceAttribute, strInstance);
            }
            else
            {
                m_strXPath = string.Format("{0}/{1}", m_strXPath, strElementName);
            }

            // The path always begins with "/", so it is absolute and the navigator's current
            // position does not change what is found.
            XPathNavigator xpn = m_XPN.SelectSingleNode(m_strXPath);
            if (xpn != null)
            {
                m_XPN.MoveTo(xpn);
                return true;
            }
            else
            {
                // On a miss the path is restored, so callers must not remove a level for it.
                m_strXPath = strPreviousPath;
                return false;
            }
        }
        protected void RemoveLevelFromPath(bool bDeleteNodeFromPath)
        {
            // For a single level such as "/Program" the slash is at index 0, so the path is not
            // shortened and the node is not deleted.
            int i = m_strXPath.LastIndexOf(@"/");
            if (i > 0)
            {
                m_strXPath = m_strXPath.Remove(i);

                try
                {
                    if (m_XPN != null && bDeleteNodeFromPath)
                    {
                        m_XPN.DeleteSelf(); // This will delete the element that could be changed by serialization process.
                    }
                }
                catch (Exception exc)
                {
                    Trace.WriteLine(string.Format("A requested node is missing from XML path. Exception:{0}", exc.ToString()));
                }
            }
        }

        public bool SerializeClass<T>(string strInstance, T obj) where T : IXmlSerialize
        {
            bool bRetVal = true;

            if (IsStoring)
            {
                // Open tag
                if (!string.IsNullOrEmpty(strInstance))
                {
                    m_sbXML.AppendFormat("<{0} {1}=\"{2}\">",
                                            typeof(T).Name, c_strInstanceAttribute, strInstance);
                }
                else
                {
                    m_sbXML.AppendFormat("<{0}>", typeof(T).Name);
                }

                // Serialize body
                obj.SerializeBody(this);

                // Close tag
                m_sbXML.AppendFormat("</{0}>", typeof(T).Name);

                // Only the outermost call, reached with depth 0 because WriteClass and
                // WriteCollection raise the depth for nested ones, commits the buffer to the
                // stream.
                if (m_iWriteDepth < 1)
                {
                    CommitToStream();
                }
            }
            else
            {
                // Reading enters the element named after the type, with the instance filter if one
                // is given, and deletes it after the body is read.
                if (AddLevelToPath(typeof(T).Name, strInstance))
                {
                    // Deserialize body
                    obj.SerializeBody(this);

                    RemoveLevelFromPath(true);
                }
                else
                {
                    bRetVal = false;
                }
            }

            return bRetVal;
        }
        #endregion Serialization Code

        #region Debugging Assert Routines

        [Conditional("DEBUG")]
        protected virtual void AssertValid()
        {
        }

        [Conditional("DEBUG")]
        public static void AssertValid(XmlArchive archive)
        {
        }

        #endregion Debugging Assert Routines

        #region Member Variables
        /// <summary>
        /// Attribute that tells apart elements of the same type written with different instances.
        /// </summary>
        private const string c_strInstanceAttribute = "Instance";

        private static readonly Assembly s_assembly;

        /// <summary>
        /// Buffer of element text built while storing and committed to the stream as one document.
        /// </summary>
        private StringBuilder m_sbXML = new StringBuilder();

        private bool m_bIsStoring = false;
        private Stream m_stream = null;
        /// <summary>
        /// Nesting depth of writes; zero means the current SerializeClass is the top level.
        /// </summary>
        private int m_iWriteDepth = 0;

        private XPathNavigator m_XPN = null;
        /// <summary>
        /// Starts null, which string formatting treats as empty, so the first level yields a path
        /// like "/Program".
        /// </summary>
        private string m_strXPath = null;
        private string m_strDefaultNamespace = string.Empty;

        #endregion Member Variables

        static XmlArchive()
        {
            s_assembly = System.Reflection.Assembly.GetExecutingAssembly();  // holds assembly of currently running code.
        }
    }
}
