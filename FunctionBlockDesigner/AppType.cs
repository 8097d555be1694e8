/*
 * Pairs an application type name with an integer value and renders both as a single AppType
 * element.
 */
using System;

namespace FunctionBlockDesigner
{
    public class AppType
    {
        private String _name;
        private Int32 _value;

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public Int32 Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string ToXML()
        {
            string strTypeXML = string.Empty;
            // A null or empty name yields an empty string; Name "Pump" with Value 3 gives <AppType
            // Name="Pump">3</AppType>.
            if (!string.IsNullOrEmpty(Name))
            {
                strTypeXML = string.Format("<AppType Name=\"{0}\">{1}</AppType>", Name, Value);
            }
            return strTypeXML;
        }
    }
}
