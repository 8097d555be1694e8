/*
 * Two attribute classes carry metadata for configurable properties: one holds a description,
 * numeric bounds given as values or as strings, a line count and a sort order, and the other holds
 * a single method string; both parameterless constructors default their string to empty.
 */
using System;



namespace FunctionBlockDesigner
{
    public sealed class FBConfigurablePropertyAttribute : Attribute
    {
        public string Description;
        public FBConfigurablePropertyAttribute()
            : this(string.Empty)
        {
        }

        public string MinValueMethod = string.Empty;
        public string MaxValueMethod = string.Empty;
        /// <summary>
        /// Defaults span the whole double range, so an attribute that leaves these fields unset
        /// sets no numeric limit.
        /// </summary>
        public double MinValue = Double.MinValue;
        public double MaxValue = Double.MaxValue;
        public int NumLines = 1;
        public int SortOrder = 1;
        public FBConfigurablePropertyAttribute(string strDescription)
        {
            Description = strDescription;
        }
    }

    public sealed class FBConfigurablePropertyDataSourceAttribute : Attribute
    {
        public string Method;
        public FBConfigurablePropertyDataSourceAttribute()
            : this(string.Empty)
        {
        }
        public FBConfigurablePropertyDataSourceAttribute(string strMethodName)
        {
            Method = strMethodName;
        }
    }


}
