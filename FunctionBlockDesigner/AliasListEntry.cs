/*
 * Holds one application's alias categories and writes them as an AppType element wrapping each
 * category's XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FunctionBlockDesigner
{
    public class AliasListEntry
    {
        String _strApplication;
        List<AliasCategory> _alCategories;

        public String ApplicationName
        {
            get { return _strApplication; }
            set { _strApplication = value; }
        }
        public List<AliasCategory> Categories
        {
            get { return _alCategories; }
            set { _alCategories = value; }
        }

        public string ToXML()
        {
            StringBuilder sbBlockXML = new StringBuilder();
            // A null or empty application name drops the whole entry, categories included; when a
            // name is set, Categories must be non-null or the loop throws.
            if (!String.IsNullOrEmpty(ApplicationName))
            {
                sbBlockXML.AppendFormat("<AppType Name=\"{0}\">", ApplicationName);
                foreach (AliasCategory ParCat in Categories)
                {
                    // A category with a null name contributes just the two spaces.
                    sbBlockXML.AppendFormat("  {0}", ParCat.ToXML());
                }
                sbBlockXML.Append("</AppType>");
            }
            return sbBlockXML.ToString();
        }
    }
}
