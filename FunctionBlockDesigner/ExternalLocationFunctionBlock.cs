using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using X_Series_Comm;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Function Block that stands for a device address outside the blocks of this program (an
    /// application and instance, an array and a register). Other blocks read from it through its
    /// Output pin and periodic blocks write to it through its Input pin. It has no registers of
    /// its own, so nothing of it is written to the device.
    /// </summary>
    public class ExternalLocationFunctionBlock : FunctionBlock, IOutput
    {
        /// <summary>
        /// Texts shown in the block for its location. RecalculateInstance works them out again
        /// from the address, the program's profile and its alias list.
        /// </summary>
        private string m_strAddressText = string.Empty;
        private string m_strInstanceText = string.Empty;
        private string m_strAliasText = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        public ExternalLocationFunctionBlock()
        {
            m_strLongNamePrefix = "Ext";
            m_strType = "External";
            Name = "Location";
            m_color = Colors.LightSteelBlue;
            // Value consumers find the location through the output; periodic outputs, which are
            // reference consumers, find it through the input. Both pins carry the same address.
            m_Output = new Pin(this, PinType.ValueSupplier);
            m_Input = new Pin(this, PinType.ReferenceSupplier);
            m_Output.Label = "";
            m_Input.Label = "";
            Initialize();

            RecalculateInstance();
        }

        private Pin m_Input;
        public Pin Input
        {
            get { return m_Input; }
            set { m_Input = value; }
        }

        private Pin m_Output;
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin Output
        {
            get { return m_Output; }
            set { m_Output = value; }
        }

        #region FunctionBlock implementation

        public override string ImageResourcePath
        {
            get
            {
                return "images\\Input.gif";
            }
        }

        /// <summary>
        /// Name of the block.
        /// Due to the SortOrder attribute, the Name property will show up
        /// as the first item in the Properties window in MainWindow
        /// </summary>
        [FBConfigurableProperty(SortOrder = -9999)]
        public override string Name
        {
            get
            {
                return base.m_strName;
            }
            set
            {
                m_strName = this.EnsureUniqueName(value.Trim());
            }
        }

        /// <summary>
        /// The location as the 4-tuple AppID.Instance.Array.Register, for example "18.0.3.7". Text
        /// that is not such a 4-tuple leaves the location as it was. The address goes to both pins.
        /// </summary>
        [FBConfigurableProperty(SortOrder = 2, Description = "Location")]
        public string Location
        {
            get
            {
                return m_Output.Address.ToString();
            }
            set
            {
                XSeriesAddress xsa = new XSeriesAddress(m_Output.Address);
                if (value != null)
                {
                    xsa.FromString(value.Trim());
                }
                xsa.CopyTo(m_Output.Address);
                RecalculateInstance();
            }
        }

        public override List<Pin> GetInputs(bool bRefresh)
        {
            return new List<Pin>() { Input };
        }

        protected override void InitializeInputList()
        {
            m_lstInputs.Add(Input);
        }

        /// <summary>
        /// Puts the output's address (the location) on the input too, and works out again the
        /// texts shown for it: the application name, the instance (its name in the program's
        /// profile when the profile names it) and the alias of the array and register. The block
        /// width follows these texts at the next render, so ProgramControl.Redraw calls this
        /// before redrawing, once the options (profile, alias list) or the block scale changed.
        /// </summary>
        public void RecalculateInstance()
        {
            if (m_Output == null || m_Input == null)
                return;

            XSeriesAddress xsa = m_Output.Address;
            xsa.CopyTo(m_Input.Address);

            string strAppName;
            // An application missing from the app types table is shown by its number.
            if (!MainWindow.GetAliasAppIDName(xsa.AppID, out strAppName) || string.IsNullOrEmpty(strAppName))
            {
                strAppName = xsa.AppID.ToString();
            }

            string strInstance = xsa.Instance.ToString();
            string strAlias = string.Empty;
            Program prog = AssignedProgram;
            if (prog != null)
            {
                string strProfileInstanceName;
                if (prog.GetProfileInstanceName(strAppName, xsa.Instance, out strProfileInstanceName) &&
                    !string.IsNullOrEmpty(strProfileInstanceName))
                {
                    strInstance = strProfileInstanceName;
                }

                string strCategory, strParameter;
                if (prog.GetAliasArrayAndRegisterNames(xsa.AppID, xsa.Array, xsa.Register, out strCategory, out strParameter))
                {
                    strAlias = string.Format("{0}:{1}", strCategory, strParameter);
                }
            }

            m_strAddressText = string.Format("Loc:{0}", xsa.ToString());
            m_strInstanceText = string.Format("{0} #{1}", strAppName, strInstance);
            m_strAliasText = strAlias;
        }

        internal override void Render(FunctionBlockVisual visual, DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            Brush br = new SolidColorBrush(m_colorFont);
            FormattedText ft = new FormattedText(LongName, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight, new Typeface("Verdana"),
                (m_dHeight >= 1.0) ? FunctionBlock.s_dTitleFontSize * dScale :
                FunctionBlock.s_dTitleFontSize * m_dHeight * dScale, br);
            // The block is sized from the location texts before the base draws it, so the widest
            // of them sets the width.
            ResizeToFitContent(ft, new FormattedText[] { FormatText(m_strAddressText), FormatText(m_strInstanceText), FormatText(m_strAliasText) }, dScale);
            base.Render(visual, dc, iHighlight, dOffsetX, dOffsetY);
        }

        internal override void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            if (MainWindow.Window.ShowBlockDetails)
            {
                base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

                double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

                // Each text is centred horizontally in the block.
                FormattedText ft = FormatText(m_strAddressText);
                dc.DrawText(ft, new Point(dOffsetX + ((m_dWidth - ft.Width) / 2.0), dOffsetY + 25.0 * dScale));

                ft = FormatText(m_strInstanceText);
                dc.DrawText(ft, new Point(dOffsetX + ((m_dWidth - ft.Width) / 2.0), dOffsetY + 40.0 * dScale));

                if (!string.IsNullOrEmpty(m_strAliasText))
                {
                    ft = FormatText(m_strAliasText);
                    dc.DrawText(ft, new Point(dOffsetX + ((m_dWidth - ft.Width) / 2.0), dOffsetY + 68.0 * dScale));
                }
            }
        }

        public override string HelpString()
        {
            return "External location block";
        }

        public override List<ValidationItem> ValidateFunctionBlock()
        {
            List<ValidationItem> lstReturn = new List<ValidationItem>();

            if (!XSeriesAddress.IsAssigned(m_Output.Address))
            {
                lstReturn.Add(new ValidationItem(this, null, true, "External location block is unassigned"));
            }

            return lstReturn;
        }

        /// <summary>
        /// The location belongs to another part of the device: the block has no registers, so
        /// register numbering never prompts for it.
        /// </summary>
        public override bool IsUploadedToDevice()
        {
            return false;
        }
        #endregion FunctionBlock implementation

        #region Serialization
        /// <summary>
        /// Serializes the block for xml output.  Note that the actual XML writing
        /// is handled by the XmlArchive read/write wrappers that are passed as parameters.
        /// </summary>
        /// <param name="ar"></param>
        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<ExternalLocationFunctionBlock>(strInstance, this);
        }

        /// <summary>
        /// Handles the body of serialization for loading or saving an XML file. The location is
        /// stored once, as the output's 4-tuple, and keeps its own instance on load.
        /// </summary>
        /// <param name="ar"></param>
        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);
                ar.Write<Pin>("Location", m_Output);
            }
            else
            {
                base.SerializeBody(ar);
                ar.Read<Pin>("Location", ref m_Output);
                // Read replaces the pin's back-reference and label, so both are restored here.
                m_Output.FunctionBlock = this;
                m_Output.Label = "";
                m_Input.FunctionBlock = this;
                m_Input.Label = "";
                RecalculateInstance();
            }
        }

        /// <summary>
        /// The field order here (base, output pin) must match between storing and loading,
        /// because this archive is read positionally.
        /// </summary>
        public override void Serialize(TorbeFen.Archive ar)
        {
            base.Serialize(ar);
            if (ar.IsStoring)
            {
                ar.Write(m_Output);
            }
            else
            {
                ar.Read(ref m_Output);
                m_Output.FunctionBlock = this;
                m_Output.Label = "";
                m_Input.FunctionBlock = this;
                m_Input.Label = "";
                RecalculateInstance();
            }
        }

        #endregion Serialization
    }
}
