using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections;   // for IList
using System.Collections.ObjectModel;  // for ReadOnlyCollection


namespace FunctionBlockDesigner
{
    /// <summary>
    /// Represents an input or output pin on a function block.
    /// </summary>
    public class BoundaryItem
    {
        private string description = null;
        /// <summary>
        /// Description of the pin
        /// </summary>
        /// <remarks>
        /// This is distinct from the comment field.  The comment is used by the 
        /// class methods (usually Properties) for documentation, while the Description
        /// is used for pins.  It's identical at the outset, but the description can be 
        /// changed in the function block editor.
        /// </remarks>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        private FunctionBlock functionBlock = null;
        /// <summary>
        /// The function block containing the input or output
        /// </summary>
        public FunctionBlock FunctionBlockInstance
        {
            get { return functionBlock; }
            set { functionBlock = value; }
        }

        private PropertyInfo pinProperty = null;
        /// <summary>
        /// Used when the BoundaryItem represents a class property
        /// </summary>
        public PropertyInfo Property
        {
            get { return pinProperty; }
            set { pinProperty = value; }
        }

        private Pin complexPin = null;
        /// <summary>
        /// Used when the BoundaryItem represents a complex pin
        /// </summary>
        public Pin ComplexPin
        {
            get { return complexPin; }
            set { complexPin = value; }
        }

        /// <summary>
        /// Property takes precedence over ComplexPin. Returns null when neither is set, or when
        /// reading the property throws, since that exception is only written to the console.
        /// </summary>
        public Object GetBoundaryObject()
        {
            Object obj = null;

            if (pinProperty != null)
            {
                try
                {
                    // The property is read from the owning block instance, so a null block makes
                    // an instance getter fail into the catch below.
                    obj = pinProperty.GetValue(functionBlock, null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Unable to obtain BoundaryItem object value. Exception: {0}", ex.ToString());
                }
            }
            else if (complexPin != null)
                obj = complexPin;

            return obj;
        }

        /// <summary>
        /// Returns a string value of the BoundaryItem.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Same precedence as GetBoundaryObject: a set Property hides any ComplexPin.
            if (Property != null)
                return PropertyToString();
            else if (ComplexPin != null)
                return ComplexPinToString();
            else
                return string.Empty;
        }

        protected string PropertyToString()
        {
            string pinName = string.Empty;

            // The label stays empty unless the block exists and has a non-empty Name, even though
            // the label itself uses LongName.
            if (functionBlock != null)
            {
                if (!string.IsNullOrEmpty(functionBlock.Name))
                {
                    bool hasDescription = !string.IsNullOrEmpty(Description);
                    bool hasPinName = (pinProperty != null && !string.IsNullOrEmpty(pinProperty.Name));

                    // && binds tighter than ||, so a pin described or named "Output" gets the bare
                    // LongName. Otherwise Description wins over the property name, e.g. LongName
                    // "Mixer" with Description "Gain" gives "Mixer:Gain".
                    if (hasDescription && Description == "Output" || hasPinName == true && pinProperty.Name == "Output")
                    {
                        pinName = functionBlock.LongName;
                    }
                    else if (hasDescription)
                        pinName = string.Format("{0}:{1}", functionBlock.LongName, Description);
                    else if (hasPinName)
                        pinName = string.Format("{0}:{1}", functionBlock.LongName, pinProperty.Name);
                    else
                        pinName = functionBlock.LongName;
                }
            }

            return pinName;
        }

        protected string ComplexPinToString()
        {
            string pinName = string.Empty;

            if (functionBlock != null)
            {
                if (!string.IsNullOrEmpty(functionBlock.Name))
                {
                    bool hasDescription = !string.IsNullOrEmpty(Description);
                    bool hasPinName = (complexPin != null && !string.IsNullOrEmpty(complexPin.Label));

                    // As in PropertyToString, "Output" in the description or label yields the bare
                    // LongName.
                    if (hasDescription && Description == "Output" || hasPinName == true && complexPin.Label == "Output")
                    {
                        pinName = functionBlock.LongName;
                    }
                    else if (hasDescription)
                        pinName = string.Format("{0}:{1}", functionBlock.LongName, Description);
                    else if (hasPinName 
                        && !((functionBlock as ExternalLocationFunctionBlock) != null)
                        && !((functionBlock as ComplexReferenceOutput) != null))
                    {
                        // The label is never appended for ExternalLocationFunctionBlock or
                        // ComplexReferenceOutput blocks, which fall back to LongName, though a
                        // Description is still appended.
                        pinName = string.Format("{0}:{1}", functionBlock.LongName, complexPin.Label);
                    }
                    else
                        pinName = functionBlock.LongName;

                }
            }

            return pinName;
        }
    };
}
