using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security;

namespace FunctionBlockDesigner
{
    public class AliasCategory
    {
        private String _strCategory;
        private List<AliasParameter> _ParAlias;

        public String CategoryName
        {
            get { return _strCategory; }
            set { _strCategory = value; }
        }

        public List<AliasParameter> Parameters
        {
            get { return _ParAlias; }
            set { _ParAlias = value; }
        }

        public string ToXML()
        {
            StringBuilder sbBlockXML = new StringBuilder();
            // A blank name, which the alias dialog accepts, is written as Name="" so that the
            // category and its parameters survive a reload; only a null name writes nothing.
            if (CategoryName != null)
            {
                sbBlockXML.AppendFormat("<Category Name=\"{0}\">", SecurityElement.Escape(CategoryName));
                // Parameters must not be null once a name is set, or this loop throws. An empty
                // list gives an empty Category element.
                foreach (AliasParameter ParA in Parameters)
                {
                    sbBlockXML.AppendFormat("  {0}", ParA.ToXML());
                }
                sbBlockXML.Append("</Category>");
            }
            return sbBlockXML.ToString();
        }
    }
}
