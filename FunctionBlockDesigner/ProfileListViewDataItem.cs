/*
 * Holds one list row for a profile entry: the application name plus its editable instance names,
 * from which the instance count is derived.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FunctionBlockDesigner
{
    //Used by the ProfilePropertiesWindow class.
    public class ProfileListViewDataItem
    {
        protected ProfileListViewDataItem()
        {
        }
        
        public ProfileListViewDataItem(string strAppName)
        {
            this.AppName = strAppName;
            this.InstanceNames = new List<string>();
        }

        public string AppName { get; private set; }
        /// <summary>
        /// Derived from InstanceNames on every read, and gives 0 when the list has been set to
        /// null.
        /// </summary>
        public byte NumInstances 
        { 
            get
            {
                if (InstanceNames != null)
                {
                    return (byte)(InstanceNames.Count);
                }
                return 0;
            }
        }
        public List<string> InstanceNames { get; set; }        
    }
}
