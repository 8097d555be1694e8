/*
 * Loads and saves a profile as XML: a list of named app types, each with a list of instance names.
 * The constructor fixes the file name and the direction. Serialize then either writes the string
 * from ProfileToXML to the file or reads the AppType elements into ProfileEntries. LoadProfile
 * builds a reading archive and runs Serialize. GetProfileValue then searches the loaded entries by
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.Reflection;

namespace FunctionBlockDesigner
{
    public class ProfileArchive
    {
        #region Member Variables
        /// <summary>
        /// Set only by the public constructor, since IsStoring has no setter, so one archive either
        /// saves or loads, never both.
        /// </summary>
        bool m_bIsStoring = false;
        string m_strFileName = string.Empty;
        /// <summary>
        /// Starts empty, so GetProfileValue returns null for every name until a load succeeds or
        /// the list is set.
        /// </summary>
        List<AppTypeNode> m_lstProfileEntry = new List<AppTypeNode>();
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves the file name empty, so Serialize returns false when loading and writes nothing
        /// when storing.
        /// </summary>
        protected ProfileArchive()
        {
        }
        
        public ProfileArchive(string strFileName,bool bStoring)
        {
            m_bIsStoring = bStoring;
            m_strFileName = strFileName;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Asses Whether or Not we are storing or loading the file
        /// </summary>
        public bool IsStoring
        {
            get { return m_bIsStoring; }
        }

        /// <summary>
        /// Get/Set the list of AppType Nodes
        /// </summary>
        public List<AppTypeNode> ProfileEntries
        {
            get { return m_lstProfileEntry; }
            set { m_lstProfileEntry = value; }
        }


        /// <summary>
        /// Get the filename we are using to store/restore profile information
        /// </summary>
        public string Filename
        {
            get { return m_strFileName; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Method attempts to locate an "App" based upon user specified name
        /// </summary>
        /// <param name="strAppName"></param>
        /// <returns></returns>
        public Nullable<int> GetProfileValue(string strAppName)
        {
            foreach (AppTypeNode node in m_lstProfileEntry)
            {
                // The compare ignores case, so "Motor" matches "MOTOR". If names repeat, the first
                // entry in list order wins.
                if (String.Compare(node.Name, strAppName, true) == 0)
                {
                    return node.Value;
                }
            }
            return null;
        }


        /// <summary>
        /// Load our Profile file
        /// </summary>
        /// <param name="strProfileFilePath"></param>
        /// <returns></returns>
        public static ProfileArchive LoadProfile(string strProfileFilePath)
        {
            ProfileArchive profileArchive = new ProfileArchive(strProfileFilePath, false);
            if (profileArchive != null)
            {
                // The bool from Serialize is dropped, so after a failed parse the caller gets an
                // archive whose entries are still empty.
                profileArchive.Serialize();
            }
            return profileArchive;
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Method is responsible for the actual loading and saving of our XML based FBProfile file
        /// </summary>
        /// <returns></returns>
        public bool Serialize()
        {
            bool bResult = true;
            if (IsStoring == true)
            {
                // When storing with no file name, nothing is written and the method still returns
                // true.
                if (String.IsNullOrEmpty(m_strFileName) == false)
                {
                    string strXML = ProfileToXML();
                    // The built string is parsed before saving, so malformed XML from a node's
                    // ToXML throws here. The storing branch has no catch.
                    XElement xmlFile = XElement.Parse(strXML);
                    xmlFile.Save(m_strFileName);
                }
            }
            else
            {
                if (String.IsNullOrEmpty(m_strFileName) == false)
                {
                    try
                    {
                        // DTDs are ignored and no resolver is set, so no external DTD or entity is
                        // fetched while reading.
                        XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                        using (XmlReader reader = XmlReader.Create(m_strFileName, settings))
                        {
                            XElement xmlelement = XElement.Load(reader);
                            var allAppTypes = from element in xmlelement.Elements("AppType")
                                              select new AppTypeNode
                                              {
                                                  // Single throws if the Name attribute is missing or
                                                  // repeated. The query is lazy, so this only runs at
                                                  // ToList, inside the try. Value is not assigned here
                                                  // and keeps whatever AppTypeNode starts it with.
                                                  Name = (string)element.Attributes().Single(att => att.Name == "Name"),
                                                  Instances = new List<InstanceNode>
                                                   (from catElem in element.Elements("Instance")
                                                   select new InstanceNode
                                                   {
                                                       // Only each Instance element's Name attribute is
                                                       // read. The same Single rule applies.
                                                       InstanceName = (string)catElem.Attributes().Single(att => att.Name == "Name"),
                                                   })
                                              };
                            // ToList forces the whole query to run, and the field is replaced only
                            // if every element parses. A failure leaves the previous list in
                            // place.
                            m_lstProfileEntry = allAppTypes.ToList(); 
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is written to the console and not rethrown, so the only signal
                        // a caller gets is the false result.
                        Console.WriteLine("Unable to parse Profile XML file {0}: {1}", m_strFileName, ex.ToString());
                        bResult = false;
                    }
                }
                else
                {
                    bResult = false;
                }
            }
            return (bResult);
        }

        /// <summary>
        /// Convert our document to XML
        /// </summary>
        /// <returns></returns>
        private string ProfileToXML()
        {
            StringBuilder builder = new StringBuilder();
            // Builds the declaration, a Profile root with a Version attribute, and each node's
            // ToXML with two leading spaces. That whitespace falls between elements, so parsing
            // ignores it.
            builder.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            builder.Append(@"<Profile Version=""1.0"">");
            foreach (AppTypeNode profileNode in m_lstProfileEntry)
            {
                builder.AppendFormat("  {0}", profileNode.ToXML());
            }
            builder.Append(@"</Profile>");
            return builder.ToString();
        }

        #endregion

        #region Validation
        /// <summary>
        /// Verify this archive is valid
        /// </summary>
        [Conditional("DEBUG")]
        protected virtual void AssertValid()
        {
        }

        /// <summary>
        /// Verify the given profile archive is valid
        /// </summary>
        /// <param name="archive"></param>
        [Conditional("DEBUG")]
        public static void AssertValid(ProfileArchive archive)
        {
        }
        #endregion

        #region Statics

        /// <summary>
        /// Captured once when the type is initialized, using the assembly this code is compiled
        /// into.
        /// </summary>
        static Assembly s_Assembly = Assembly.GetExecutingAssembly();

        #endregion

    }
}
