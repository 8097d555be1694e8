using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    public class ScaleFunctionBlock : FunctionBlock, IOutput
    {
        #region Properties
        /// <summary>
        /// This is the debug array number for the scale block.
        /// </summary>
        public const Byte DebugArray = 112;

        private Pin m_R1;
        private Pin m_Output;

        public override string ImageResourcePath
        {
            get
            {
                return "images\\Scale.gif";
            }
        }

        [FBConfigurableProperty(SortOrder = 1)]
        [ArrayAssignment(67)]
        public Pin R1
        {
            get { return m_R1; }
            set { m_R1 = value; }
        }

        [ArrayAssignment(68)]
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin Output
        {
            get { return m_Output; }
            set
            {
                m_Output = value;
            }
        }


        [ArrayAssignment(62)]
        [FBConfigurableProperty(SortOrder = -9999)]
        public override string Name
        {
            get
            {
                return m_strName;
            }
            set
            {
                m_strName = EnsureUniqueName(value.Trim());
            }
        }

        [FBConfigurableProperty(Description = "In High", SortOrder = 1)]
        [ArrayAssignment(63)]
        public float InHigh
        {
            get { return m_fInHigh; }
            set { m_fInHigh = value; }
        }

        [ArrayAssignment(64)]
        [FBConfigurableProperty(Description = "In Low", SortOrder = 2)]
        public float InLow
        {
            get { return m_fInLow; }
            set { m_fInLow = value; }
        }

        [FBConfigurableProperty(Description = "Out High", SortOrder = 3)]
        [ArrayAssignment(65)]
        public float OutHigh
        {
            get { return m_fOutHigh; }
            set { m_fOutHigh = value; }
        }

        [ArrayAssignment(66)]
        [FBConfigurableProperty(Description = "Out Low", SortOrder = 4)]
        public float OutLow
        {
            get { return m_fOutLow; }
            set { m_fOutLow = value; }
        }
        #endregion

        #region Member Variables
        private float m_fInHigh = 0;
        private float m_fInLow = 0;
        private float m_fOutHigh = 0;
        private float m_fOutLow = 0;
        #endregion

        /// <summary>
        /// This will instantiate a scale block in default mode with the correct color, linefigure and an R1
        /// character pin on the left and output port on the right.
        /// </summary>
        public ScaleFunctionBlock()
            : base()
        {
            m_strLongNamePrefix = "Sca";
            m_strType = "Scale";
            Name = "Block";
            m_color = Colors.DeepSkyBlue;
            // Create pins
            m_R1 = new Pin(this, PinType.ValueConsumer, "R1");
            m_Output = new Pin(this, PinType.ValueSupplier);

            Initialize();
        }

        /// <summary>
        /// This method checks to see if the pin values are locked
        /// and updates the debug array flags.
        /// </summary>
        public override void UpdateLockedPins()
        {
            OperDatFlags flags = 0;
            // The lock flags are rebuilt from scratch each time, so a pin that is no longer locked
            // has its flag cleared on the controller.
            ScaleDat debugStruct = GetStruct<ScaleDat>();
            if (R1.IsLocked)
            {
                flags |= OperDatFlags.LOCKREG1;
                debugStruct.Input = R1.LockedValue;
            }
            if (Output.IsLocked)
            {
                flags |= OperDatFlags.LOCKOUTPUT;
                debugStruct.Output = Output.LockedValue;
            }

            debugStruct.Flags = (Byte)flags;
            // The debug address reuses R1's AppID, Instance and Register with this block's debug
            // array, so R1 must already have an address.
            X_Series_Comm.XSeriesAddress xsaPin = new X_Series_Comm.XSeriesAddress(R1.Address.AppID, R1.Address.Instance,
                GetDebugArrayNumber(this), R1.Address.Register);
            Communications.UpdateDebugPinValue<ScaleDat>(xsaPin, debugStruct);
        }

        /// <summary>
        /// This method updates the displayed value of the
        /// debug pins to the live values.
        /// </summary>
        /// <param name="oDebugStruct">the debug array that is specific to this type of function block</param>
        public override void UpdateDebugValues(object oDebugStruct)
        {
            // Debug data of any other type is ignored.
            if (oDebugStruct is ScaleDat)
            {
                ScaleDat debugStruct = (ScaleDat)oDebugStruct;
                UpdateDebugPin(R1, debugStruct.Input, debugStruct.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(Output, debugStruct.Output, debugStruct.Flags, OperDatFlags.LOCKOUTPUT);
            }
        }

        protected FormattedText GetInHighText()
        {
            return FormatText(String.Format("XXIn Hi: {0:f2}", m_fInHigh));
        }

        protected FormattedText GetInLowText()
        {
            return FormatText(String.Format("XXIn Low: {0:f2}", m_fInLow));
        }

        protected FormattedText GetOutHightText()
        {
            return FormatText(String.Format("XXOut Hi: {0:f2}", m_fOutHigh));
        }

        protected FormattedText GetOutLowText()
        {
            return FormatText(String.Format("XXOut Low: {0:f2}", m_fOutLow));
        }

        /// <summary>
        /// Draws the Scale FB directly onto the Canvas, scaling and translating it to the current zoom level 
        /// and translation
        /// </summary>
        /// <param name="visual">the hit testable on screen visual drawn for this function block</param>
        /// <param name="dc">the drawing context to render this function block onto</param>
        /// <param name="iHighlight">an integer indicating the current state of this function block with respect to
        /// whether it has been selected or it's bound pins are hovered over</param>
        /// <param name="dOffsetX">the real time x canvas coordinate of the function block (with scroll and zoom)</param>
        /// <param name="dOffsetY">the real time y canvas coordinate of the function block (with scroll and zoom)</param>
        internal override void Render(FunctionBlockVisual visual, DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

            // draw all the visual content
            Brush brush = new SolidColorBrush(m_colorFont);
            FormattedText FormattedTextTitle = new FormattedText(
                LongName,
                CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight,
                new Typeface("Verdana"),
                (m_dHeight >= 1 ? s_dTitleFontSize : s_dTitleFontSize * m_dHeight) * dScale,
                brush);

            // These texts are only used to size the block; the visible values are drawn in
            // RenderFunctionBlockVisualContent.
            FormattedText FormattedTextIn = GetInHighText();
            FormattedText FormattedTextOut = GetInLowText();
            FormattedText InHigh = GetOutHightText();
            FormattedText OutLow = GetOutLowText();

            ResizeToFitContent(FormattedTextTitle, new FormattedText[]{FormattedTextIn, FormattedTextOut,
                InHigh, OutLow}, dScale);

            FormattedText DisplayedTitle;
            FormattedText DisplayedSubtitle;
            bool bShowSubtitle;
            ResizeToFitTitle(LongName, dScale, out DisplayedTitle,
                out DisplayedSubtitle, out bShowSubtitle);

            if (s_bShowBlocks) 
            {
                RenderBlock(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight);
                if (bShowSubtitle)
                {
                    dc.DrawText(DisplayedTitle, new Point(dOffsetX + (5 * dScale),
                     dOffsetY - (DisplayedTitle.Height * 0.06)));
                    dc.DrawText(DisplayedSubtitle, new Point(dOffsetX + (5 * dScale),
                        dOffsetY + (DisplayedTitle.Height * 0.7)));
                }
                else
                {
                    dc.DrawText(DisplayedTitle, new Point(dOffsetX + (5 * dScale),
                        dOffsetY + (5 * dScale)));
                }
            }

            // Draws pins and their labels
            RenderPins(dc, visual, dOffsetX, dOffsetY);
            // Renders the function block view when zoom and detailsview is on
            if (s_bShowBlocks) RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

            if (iHighlight > 0)
            {
                RenderBlockHighlight(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight, s_penHighlight);
            }
        }

        /// <summary>
        /// Called by the render method this specifies the additional text details to be drawn inside the orig
        /// function block
        /// </summary>
        /// <param name="dc">the drawing context to render this function block onto</param>
        /// <param name="iHighlight">an integer indicating the current state of this function block with respect to
        /// whether it has been selected or it's bound pins are hovered over</param>
        /// <param name="dOffsetX">the real time x canvas coordinate of the function block (with scroll and zoom)</param>
        /// <param name="dOffsetY">the real time y canvas coordinate of the function block (with scroll and zoom)</param>
        internal override void RenderFunctionBlockVisualContent(System.Windows.Media.DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            if (MainWindow.Window.ShowBlockDetails)
            {
                double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

                // First, render all content that is specific to our class instance...
                base.RenderFunctionBlockVisualContent (dc, iHighlight,dOffsetX,dOffsetY);

                double dStartX = dOffsetX + (4 * dScale);
                
                FormattedText FormattedTextInHI = FormatText("In Hi: ");
                FormattedText FormattedTextInLow = FormatText("In Lo: ");
                FormattedText FormattedTextOutHigh = FormatText("Out Hi:");
                FormattedText FormattedTextOutLow = FormatText("Out Lo:");

                //size of the longest label
                double dLabelLen = Math.Max(FormattedTextOutHigh.Width,
                    FormattedTextOutLow.Width);

                FormattedText FormattedTextValInHI = FormatText(String.Format("{0:f2}", m_fInHigh));
                FormattedText FormattedTextValInLow = FormatText(String.Format("{0:f2}", m_fInLow));

                // find the longest value len of the two in values
                double dInValLen = Math.Max(FormattedTextValInHI.Width,
                    FormattedTextValInLow.Width);

                FormattedText FormattedTextValOutHigh = FormatText(String.Format("{0:f2}", m_fOutHigh));
                FormattedText FormattedTextValOutLow = FormatText(String.Format("{0:f2}", m_fOutLow));

                //the length of the longest out value 
                double dOutValLen = Math.Max(FormattedTextValOutHigh.Width,
                    FormattedTextValOutLow.Width);

                // finde the longest value
                double dLongestVal = Math.Max(dInValLen, dOutValLen);

                //right-aligned labels and values
                dc.DrawText(FormattedTextInHI, new Point(dStartX + dLabelLen - FormattedTextInHI.Width,
                    dOffsetY + (29 * dScale)));
                // Each value is right-aligned to the widest of the four values, 3 scaled units
                // after the label column.
                dc.DrawText(FormattedTextValInHI, new Point(dStartX + (3 * dScale) + dLabelLen + dLongestVal
                    - FormattedTextValInHI.Width,
                   dOffsetY + (29 * dScale)));
                dc.DrawText(FormattedTextInLow, new Point(dStartX + dLabelLen - FormattedTextInLow.Width,
                   dOffsetY + (40 * dScale)));
                dc.DrawText(FormattedTextValInLow, new Point(dStartX + (3 * dScale) + dLabelLen + dLongestVal - FormattedTextValInLow.Width,
                   dOffsetY + (40 * dScale)));
                dc.DrawText(FormattedTextOutHigh, new Point(dStartX + dLabelLen - FormattedTextOutHigh.Width,
                   dOffsetY + (67 * dScale)));
                dc.DrawText(FormattedTextValOutHigh, new Point(dStartX + (3 * dScale) + dLabelLen + dLongestVal - FormattedTextValOutHigh.Width,
                   dOffsetY + (67 * dScale)));
                dc.DrawText(FormattedTextOutLow, new Point(dStartX + dLabelLen - FormattedTextOutLow.Width,
                   dOffsetY + (78 * dScale)));
                dc.DrawText(FormattedTextValOutLow, new Point(dStartX + (3 * dScale) + dLabelLen + dLongestVal - FormattedTextValOutLow.Width,
                   dOffsetY + (78 * dScale)));
            }
        }

        /// <summary>
        /// Used in the Document properties panel to add in help about this function block
        /// </summary>
        /// <returns>A string for the document properties panel</returns>
        public override string HelpString()
        {
            return "Scale block";
        }

        /// <summary>
        /// Returns a hash code of a string concatenatation of all class properties and it's super class hashcode
        /// </summary>
        /// <returns>An int representing the hash code of this Scale object instance</returns>
        public override int GetHashCode()
        {
            // The hash combines the base hash, R1 and the four float settings as a string, so
            // blocks that are Equal produce the same string.
            string tempString = String.Format("{0}{1}{2}{3}{4}{5}",
                base.GetHashCode(),
                R1.ToStringNullSafe(),
                InHigh,
                InLow,
                OutHigh,
                OutLow);
            return tempString.GetHashCode();
        }

        /// <summary>
        /// Standard equals method, checks to see if passed in parameter is the same type as this object, calls the base
        /// equals method in the super class and then compares all class properties
        /// </summary>
        /// <param name="obj">an object of type ScaleFunctionBlock to compare against this instance</param>
        /// <returns>True if equal, false otherwise</returns>
        public override bool Equals(object obj)
        {
            bool bRetVal = false;
            if (obj is ScaleFunctionBlock)
            {
                bRetVal = base.Equals(obj);
                if (bRetVal)
                {
                    ScaleFunctionBlock source = obj as ScaleFunctionBlock;
                    // The float fields are compared with exact equality.
                    if (R1.Equals(source.R1) &&
                        InHigh == source.InHigh &&
                        InLow == source.InLow &&
                        OutHigh == source.OutHigh &&
                        OutLow == source.OutLow)
                    {
                        bRetVal = true;
                    }
                    else
                    {
                        bRetVal = false;
                    }
                }
            }
            return bRetVal;
        }

        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass(strInstance, this as ScaleFunctionBlock);
        }

        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                // Storing and loading call the base first so the element order matches. The field
                // order must stay the same in both branches.
                base.SerializeBody(ar);

                ar.Write("R1", m_R1);
                ar.Write("InHigh", m_fInHigh);
                ar.Write("InLow", m_fInLow);
                ar.Write("OutHigh", m_fOutHigh);
                ar.Write("OutLow", m_fOutLow);
            }
            else
            {
                base.SerializeBody(ar);

                ar.Read("R1", ref m_R1);
                // The loaded pin is reattached to this block. Output is not read here; only its
                // instance value is corrected.
                m_R1.FunctionBlock = this;
                ar.Read("InHigh", ref m_fInHigh);
                ar.Read("InLow", ref m_fInLow);
                ar.Read("OutHigh", ref m_fOutHigh);
                ar.Read("OutLow", ref m_fOutLow);
                CorrectPinInstanceValue(ar, m_Output);
            }
        }


        /// <summary>
        /// This is the binary format. Its field order must exactly match the read branch, and
        /// Output is not written in either branch.
        /// </summary>
        public override void Serialize(TorbeFen.Archive ar)
        {
            base.Serialize(ar);

            // Save the scale values.
            if (ar.IsStoring)
            {
                ar.Write((TorbeFen.ISerialize)m_R1);
                ar.Write(m_fInHigh);
                ar.Write(m_fInLow);
                ar.Write(m_fOutHigh);
                ar.Write(m_fOutLow);
            }
            else
            {
                ar.Read(ref m_R1);
                m_R1.FunctionBlock = this;
                m_fInHigh = ar.ReadFloat();
                m_fInLow = ar.ReadFloat();
                m_fOutHigh = ar.ReadFloat();
                m_fOutLow = ar.ReadFloat();
            }
        }
    }
}
