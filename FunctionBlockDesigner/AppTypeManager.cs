/*
 * Loads a list of named application types, each with an integer value, from an XML file next to
 * the running assembly, and looks values up by name. LoadAppTypes creates a manager, calls
 * ReadAppTypes and returns either the parsed list or an empty one on failure. The file's
 * PartNumber attribute goes into a static field shared by all managers, so it reflects the last
 * file read that carried one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Reflection;

namespace FunctionBlockDesigner
{
    public class AppTypeManager
    {
        /// <summary>
        /// Use 'protected' instead of 'private' for testing purposes
        /// </summary>
        protected AppTypeManager() { }

        /// <summary>
        /// The name is relative; ReadAppTypes resolves it against the folder of this assembly.
        /// </summary>
        public AppTypeManager(string strFileName) { m_strFileName = strFileName; }

        public List<AppType> AppTypes { get { return m_lstAppTypes; } set { m_lstAppTypes = value; } }

        /// <summary>
        /// Look up the AppType.Value by searching for a name match.
        /// </summary>
        public int? GetAppID(string strAppName)
        {
            // Names compare case-insensitively and the first match wins, so "motor" finds an entry
            // named "Motor"; null means no entry matched.
            foreach (AppType appType in m_lstAppTypes)
            {
                if (String.Compare(appType.Name, strAppName, true) == 0)
                {
                    return appType.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Load the specified AppTypes.xml file.
        /// </summary>
        public static List<AppType> LoadAppTypes(string strFilename)
        {
            AppTypeManager appTypeMgr = new AppTypeManager(strFilename);
            bool bRetVal = appTypeMgr.ReadAppTypes();

            // Failure gives a new empty list rather than null.
            return bRetVal ? appTypeMgr.AppTypes : new List<AppType>();
        }


        public static string AppTypesPartNumber { get { return m_strAppTypesPartNumber; } }

        public bool ReadAppTypes()
        {
            bool bRetVal = true;
            if (!string.IsNullOrEmpty(m_strFileName))
            {
                try
                {
                    string strPath = s_Assembly.Location;
                    // Everything from the last backslash of the assembly path onward is cut off,
                    // leaving its folder; for an assembly at ...\Bin\Tool.dll and the name X.xml,
                    // the file read is ...\Bin\X.xml.
                    strPath = strPath.Remove(strPath.LastIndexOf('\\'));
                    strPath = string.Format(@"{0}\{1}", strPath, m_strFileName);
                    XElement element = XElement.Load(strPath);

                    try
                    {
                        // A missing PartNumber is only logged, and the previous value stays,
                        // starting from "Unknown"; the app types are still read.
                        m_strAppTypesPartNumber = element.Attribute("PartNumber").Value;
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine(string.Format("Unable to retrieve Part Number from AppTypes.xml file. Exc: {0}", exc.ToString()));
                    }

                    var appTypes = from appType in element.Elements("AppType")
                                   select new AppType
                                   {
                                       // Each AppType needs a Name attribute and an integer body;
                                       // any deviation throws at ToList and leaves the earlier
                                       // list in place.
                                       Name = (string)appType.Attributes().Single(att => att.Name == "Name"),
                                       Value = int.Parse(appType.Value),
                                   };

                    m_lstAppTypes = appTypes.ToList();
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Unable to parse Application Table XML file {0}: {1}", m_strFileName, exc.ToString());
                    bRetVal = false;
                }
            }
            else
            {
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Serialize the AppTypes collection to an XML formatted string.
        /// </summary>
        /// <returns>string</returns>
        private string AppTypesToXML()
        {
            // Wraps each type's own XML in a ProfileEntries root that carries a version attribute.
            var xml = new StringBuilder();

            xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.Append("<ProfileEntries Version=\"1.0\">");

            foreach (AppType appType in m_lstAppTypes)
            {
                xml.AppendFormat("  {0}", appType.ToXML());
            }

            xml.Append("</ProfileEntries>");

            return xml.ToString();
        }

        private static readonly System.Reflection.Assembly s_Assembly = System.Reflection.Assembly.GetExecutingAssembly();  // holds assembly of currently running code.

        private string m_strFileName = string.Empty;
        private List<AppType> m_lstAppTypes = new List<AppType>();
        private static string m_strAppTypesPartNumber = "Unknown";
    }
}
