/*
 * Defines an exception for invalid program files and two classes that turn an app type name and
 * its instance names into XML text. AppTypeNode holds a name and a list of InstanceNode objects.
 * Its ToXML wraps each instance's own ToXML output inside a single AppType element. Value reports
 * how many instances the list holds.
 */
namespace FunctionBlockDesigner
{
    using System;
    using System.Windows;
    /// <summary>
    /// Exceptions to be thrown
    /// </summary>
    public class InvalidProgramFileException: System.ApplicationException
    {
        /// <summary>
        /// Uses a fixed default message, so callers can throw without writing their own text.
        /// </summary>
        public InvalidProgramFileException()
            : base("Attempted to read an invalid program file")
        {  

        }
        public InvalidProgramFileException(string strMessage)
            : base(strMessage)
        {  

        }

        public InvalidProgramFileException(string strMessage, Exception innerException)
            : base (strMessage, innerException)
        {
            
        }
    }


    /// <summary>
    /// used by code instancing, Apt type node
    /// </summary>
    public class AppTypeNode
    {
        String name;
        System.Collections.Generic.List<InstanceNode> instances;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public System.Collections.Generic.List<InstanceNode> Instances
        {
            get
            {
                return instances;
            }
            set
            {
                instances = value;
            }
        }


        /// <summary>
        /// Returns 0 when the list is null, so callers get a count without checking for null first.
        /// </summary>
        public int Value
        {
            get
            {
                if (this.Instances != null)
                {
                    return Instances.Count;
                }
                else
                {
                    return 0;
                }
            }
        }

        public string ToXML()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // A null or empty name makes ToXML return an empty string, even when instances exist.
            if (!string.IsNullOrEmpty(this.Name))
            {
                sb.AppendFormat("<AppType Name=\"{0}\">", this.Name);

                if (this.Instances != null)
                {
                    foreach (InstanceNode eachInstance in this.Instances)
                    {
                        // Each child gets two leading spaces and no newline, so name "A" with
                        // instance "x" gives <AppType Name="A">  <Instance Name="x"/></AppType>.
                        sb.AppendFormat("  {0}", eachInstance.ToXML());
                    }
                }
                sb.Append("</AppType>");
            }

            return sb.ToString();
        }

    }



    /// <summary>
    ///  instance name
    /// </summary>
    public class InstanceNode
    {

        private string instanceName;
        public string InstanceName
        {
            get
            {
                return instanceName;
            }
            set
            {
                instanceName = value;
            }
        }
        public InstanceNode()
        {
            // A new node starts with an empty name rather than null.
            InstanceName = string.Empty;
        }
        //To <Instance Name="instancename"/>
        public string ToXML()
        {
            return string.Format("<Instance Name=\"{0}\"/>", InstanceName);
        }

    }

}
