/*
 * Reads and writes a list of alias entries as an XML file, in one direction fixed at construction
 * by the storing flag. When storing, Serialize turns the in-memory list into an AliasList document
 * and saves it. When loading, it replaces the list with AppType, Category and Parameter elements
 * parsed from the file. LoadAliasFile is the shortcut for the loading direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Diagnostics;

namespace FunctionBlockDesigner
{
    public class AliasListArchive
    {
        /// <summary>
        /// Use 'protected' instead of 'private' for testing purposes
        /// </summary>
        protected AliasListArchive() { }

        /// <summary>
        /// The flag is set only here, so it decides once and for all what Serialize does.
        /// </summary>
        public AliasListArchive(string strFileName, bool bStoring)
        {
            m_bIsStoring = bStoring;
            m_strFileName = strFileName;
        }

        public bool IsStoring { get { return m_bIsStoring; } }
        /// <summary>
        /// A null assignment is replaced by an empty list, so AliasListToXML can always enumerate
        /// it.
        /// </summary>
        public List<AliasListEntry> AliasList { get { return m_lstAliases; } set { m_lstAliases = value ?? new List<AliasListEntry>(); } }
        public string Filename { get { return m_strFileName; } }

        /// <summary>
        /// Serialize the AliasList collection to an XML formatted string.
        /// </summary>
        /// <returns>string</returns>
        private string AliasListToXML()
        {
            var xml = new StringBuilder();

            xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.Append("<AliasList Version=\"1.0\">");

            foreach (AliasListEntry appTypeInfo in m_lstAliases)
            {
                // Each entry supplies its own element text through ToXML; the leading spaces are
                // only whitespace between elements and vanish when Serialize parses the string.
                xml.AppendFormat("  {0}", appTypeInfo.ToXML());
            }

            xml.Append("</AliasList>");

            return xml.ToString();
        }

        /// <summary>
        /// Create a new AliasList and load it with values from the specified file.
        /// </summary>
        public static AliasListArchive LoadAliasFile(string strAliasFilePath)
        {
            // The returned archive is in loading mode; if the file is missing or malformed,
            // Serialize only logs the error and the archive keeps its empty list, so callers
            // cannot tell that failure from an empty file here.
            var profileArchive = new AliasListArchive(strAliasFilePath, false);
            if (profileArchive != null)
            {
                profileArchive.Serialize();
            }

            return profileArchive;
        }

        public bool Serialize()
        {
            bool bRetVal = true;

            if (IsStoring)
            {
                // In storing mode an empty file name writes nothing, yet Serialize still returns
                // true.
                if (!string.IsNullOrEmpty(m_strFileName))
                {
                    var strXML = AliasListToXML();
                    // Parsing the built string before saving requires the entries' XML to form one
                    // well-formed document, and Save writes it out indented.
                    var aliasList = XElement.Parse(strXML);
                    aliasList.Save(m_strFileName);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(m_strFileName))
                {
                    try
                    {
                        var profileFile = XElement.Load(m_strFileName);

                        // The query is lazy, so all parsing, including the failures below, happens
                        // at ToList inside the try block.
                        var aliasList = from element in profileFile.Elements("AppType")
                                        select new AliasListEntry
                                        {
                                            // Single throws when the Name attribute is missing,
                                            // which aborts the whole load.
                                            ApplicationName = (string)element.Attributes().Single(att => att.Name == "Name"),
                                            Categories = new List<AliasCategory>(from catElem in element.Elements("Category")
                                                                                 select new AliasCategory
                                                                                 {
                                                                                     CategoryName = (string)catElem.Attributes().Single(att => att.Name == "Name"),
                                                                                     Parameters = new List<AliasParameter>(from paramElem in catElem.Elements("Parameter")
                                                                                                                           select new AliasParameter
                                                                                                                           {
                                                                                                                               // Body text such as "3.12" splits at the dot into
                                                                                                                               // ArrayValue 3 and RegisterValue 12; text without a
                                                                                                                               // dot, or with a non-numeric part, throws and fails
                                                                                                                               // the load.
                                                                                                                               ParameterName = (string)paramElem.Attributes().Single(att => att.Name == "Alias"),
                                                                                                                               ArrayValue = int.Parse(paramElem.Value.Split('.')[0]),
                                                                                                                               RegisterValue = int.Parse(paramElem.Value.Split('.')[1])
                                                                                                                           }),
                                                                                 }),
                                        };

                        // The list is replaced only after every element has parsed, so a failed
                        // load leaves the previous aliases in place.
                        m_lstAliases = aliasList.ToList();
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine("Unable to parse alias list file {0}: {1}", m_strFileName, exc.ToString());
                        bRetVal = false;
                    }
                }
                else
                {
                    // Loading with no file name reports failure without touching the list.
                    bRetVal = false;
                }
            }

            return bRetVal;
        }

        #region Debugging Assert Routines

        [Conditional("DEBUG")]
        protected virtual void AssertValid()
        {
        }

        [Conditional("DEBUG")]
        public static void AssertValid(AliasListArchive archive)
        {
        }


        #endregion Debugging Assert Routines

        private string m_strFileName = string.Empty;
        private bool m_bIsStoring = false;

        private List<AliasListEntry> m_lstAliases = new List<AliasListEntry>();
    }
}
