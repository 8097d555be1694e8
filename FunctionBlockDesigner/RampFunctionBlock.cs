using System;

using System.Windows.Media;
using System.Windows;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Ramp function block
    /// </summary>
    public class RampFunctionBlock : FunctionBlock, IOutput
    {
        #region Debug Locations
        /// Debug Pin Address
        public const byte DebugArray = 109;
        #endregion

        #region Fields

        /// <summary>
        /// Only R1 is compared, hashed and written by the serializers; Output is rebuilt by the
        /// constructor and only has its instance corrected on load.
        /// </summary>
        private Pin m_R1;
        private Pin m_Output;
        #endregion


        #region Properties
        // Serialized Fields
        public override string ImageResourcePath
        {
            get { return @"images\Ramp.gif"; }
        }

        [FBConfigurableProperty(SortOrder=1)]
        [ArrayAssignment(49)]
        public Pin R1
        {
            get { return this.m_R1; }
            set { this.m_R1 = value; }
        }

        [FBConfigurableProperty(SortOrder=1)]
        [ArrayAssignment(50)]
        public Pin Output
        {
            get { return this.m_Output; }
            set { this.m_Output = value; }
        }

        #region SpecificProperties

        /// <summary>
        /// Name (special case for unique)
        /// </summary>
        [FBConfigurableProperty(SortOrder = -9999)]
        [ArrayAssignment(47)]
        public override string Name
        {
            get { return m_strName; }
            // Name is trimmed and then made unique, so the value read back can differ from the
            // value assigned; a null value throws on Trim.
            set { m_strName = EnsureUniqueName(value.Trim()); }
        }

        /// <summary>
        /// Slope value of the ramp
        /// </summary>
        private float m_fSlope = 1.000f;
        [FBConfigurableProperty]
        [ArrayAssignment(48)]
        public float Slope
        { 
            get { return m_fSlope; }
            set { this.m_fSlope = value; }
        }
        #endregion

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor to create a Ramp Block
        /// </summary>
        public RampFunctionBlock()
            : base()
        {
            // Prefix, type and name are set before the pins are made, and the pins before
            // Initialize, because Initialize sizes the block by its pin count.
            this.m_strLongNamePrefix = "Rmp";

            this.m_strType = "Ramp";
            this.Name = "Block";
            this.m_color = System.Windows.Media.Color.FromArgb(255, 161, 219, 218);

            // Create the input Pins
            // Pins should be created before Initialize() [which resizes the blocks
            // based on the number of pins]
            this.m_R1 = new Pin(this, PinType.ValueConsumer, @"R1");

            // Create the Output Pins
            this.m_Output = new Pin(this, PinType.ValueSupplier);

            Initialize();
        }
        #endregion

        #region Methods

        #region Debug

        /// <summary>
        /// UpdateLockedPins - sends the locked pin values and lock flags of this block
        /// to the debug location
        /// </summary>
        public override void UpdateLockedPins()
        {
            // Every lock flag starts cleared, so a pin that is not locked has its lock bit cleared
            // on the device when this struct is sent.
            OperDatFlags flags = 0;
            // The struct starts from GetStruct, so an unlocked pin keeps that value and is not
            // zeroed.
            RampDat structValue = GetStruct<RampDat>();

            if (R1.IsLocked)
            {
                flags |= OperDatFlags.LOCKREG1;
                structValue.Input = R1.LockedValue;
            }
            if (Output.IsLocked)
            {
                flags |= OperDatFlags.LOCKOUTPUT;
                structValue.Output = Output.LockedValue;
            }

            // The flags are narrowed to a byte, so they must fit in the low eight bits to reach
            // the device.
            structValue.Flags = (byte)flags;

            // The address reuses R1's application, instance and register, and only the array is
            // replaced with this block's debug array.
            X_Series_Comm.XSeriesAddress addr = new X_Series_Comm.XSeriesAddress(R1.Address.AppID,
                R1.Address.Instance, GetDebugArrayNumber(this),
               R1.Address.Register);
            Communications.UpdateDebugPinValue(addr, structValue);
        }

        /// <summary>
        /// UpdateDebugValues - updates the pin debug values as they are disassembled.  It 
        /// is the responsibility of the function block to update all of its own debug values
        /// </summary>
        /// <param name="oDebugStruct">debug struct</param>
        public override void UpdateDebugValues(object oDebugStruct)
        {
            // Structs of any other type are ignored, so pins keep their last debug values.
            if (oDebugStruct is RampDat)
            {
                RampDat debugStruct = (RampDat)oDebugStruct;

                UpdateDebugPin(this.R1, debugStruct.Input, debugStruct.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(this.Output, debugStruct.Output, debugStruct.Flags, OperDatFlags.LOCKOUTPUT);
            }
        }
        #endregion

        #region Rendering

        /// <summary>
        /// Render this object
        /// </summary>
        /// <param name="visual">visual</param>
        /// <param name="dc">Drawing context</param>
        /// <param name="iHighlight">highlight</param>
        /// <param name="dOffsetX">X offset</param>
        /// <param name="dOffsetY">Y offset</param>
        internal override void Render(FunctionBlockVisual visual, DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            // Every offset and font size below is multiplied by the canvas block scale; at a scale
            // of 2, the 5-unit text inset becomes 10.
            double dBlockScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            // Get the Brush
            Brush objBrush = new SolidColorBrush(m_colorFont);

            // Create the textual description
            FormattedText ftxtDesc = new FormattedText(this.LongName, System.Globalization.CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight, new Typeface("Verdana"), (this.m_dHeight >= 1 ? s_dTitleFontSize * dBlockScale : s_dTitleFontSize * (this.m_dHeight / 1) * dBlockScale), objBrush);
            // Create the textual description of the property

            FormattedText ftxtDesc1 = FunctionBlock.FormatText(string.Format("XSlope: {0:f3}", this.Slope));

            // Resize if necessary
            ResizeToFitContent(ftxtDesc, new FormattedText[] { ftxtDesc1 }, dBlockScale);

            // ResizeToFitContent runs first so the title split below is measured against the
            // block's final width.
            FormattedText ftxtTepNameTop, ftxtTepNameBottom; bool bDualLine;
            ResizeToFitTitle(this.LongName, dBlockScale, out ftxtTepNameTop, out ftxtTepNameBottom,out bDualLine);

            // Render elements of the block itself
            if (s_bShowBlocks)
            {
                RenderBlock(dc, (double)dOffsetX, (double)dOffsetY, this.m_dWidth, this.m_dHeight);

                // Render the text description of the function
                if (bDualLine)
                {
                    // On two lines the top line is lifted by 6% of its height and the bottom one
                    // starts at 70% of it, so the two lines overlap slightly and stay compact.
                    dc.DrawText(ftxtTepNameTop, new System.Windows.Point((double)dOffsetX + 5 * dBlockScale, (double)dOffsetY - ftxtTepNameTop.Height * 0.06));
                    dc.DrawText(ftxtTepNameBottom, new System.Windows.Point((double)dOffsetX + 5 * dBlockScale, (double)dOffsetY + ftxtTepNameTop.Height * 0.7));
                }
                else
                {
                    dc.DrawText(ftxtTepNameTop, new System.Windows.Point((double)dOffsetX + 5 * dBlockScale, (double)dOffsetY + 5 * dBlockScale));
                }
            }

            // Render Pins
            this.RenderPins(dc, visual, dOffsetX, dOffsetY);


            // Details are drawn after the pins so they paint over them, and the highlight comes
            // last so it sits on top of everything.
            if (s_bShowBlocks)
                RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

            // Highlight if indicated
            if (iHighlight > 0)
            {
                RenderBlockHighlight(dc, (double)dOffsetX, (double)dOffsetY, this.m_dWidth, this.m_dHeight, s_penHighlight);
            }

        }

        /// <summary>
        /// Method to Render the contents of the block
        /// </summary>
        /// <param name="dc">Drawing Context</param>
        /// <param name="iHighlight">Highlight</param>
        /// <param name="dOffsetX">X offset</param>
        /// <param name="dOffsetY">Y Offset</param>
        internal override void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            if (MainWindow.Window.ShowBlockDetails)
            {
                double dBlockScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
                base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);
                FormattedText ftxtDesc = FunctionBlock.FormatText(string.Format("Slope: {0:f3}",this.Slope));

                double dWidth = ftxtDesc.Width;
                // The slope text is centred across the block and placed 70 scaled units below the
                // top edge.
                dc.DrawText(ftxtDesc, new System.Windows.Point((double)dOffsetX + ((double)this.m_dWidth / 2 - dWidth / 2), (double)dOffsetY + 70 * dBlockScale));
            }
        }
        #endregion

        /// <summary>
        /// Determine the string to display in the tooltips
        /// </summary>
        /// <returns></returns>
        public override string HelpString()
        {
            string strHelpString = "Ramp block";
            return strHelpString;
        }

      

        #region Comparator

        public override int GetHashCode()
        {
            // The hash uses the same R1 and Slope that Equals compares; a null R1 is handled by
            // ToStringNullSafe.
            string strCompareValue = string.Format("{0}{1}{2}", base.GetHashCode(), R1.ToStringNullSafe(), Slope);
            return strCompareValue.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            bool bCompare = false;
            if (obj is RampFunctionBlock)
            {
                bCompare = base.Equals(obj);
                if (bCompare)
                {
                    RampFunctionBlock objCompare = obj as RampFunctionBlock;
                    // Only reached after base.Equals, so blocks differing in base fields are never
                    // equal; a null R1 here throws rather than comparing false.
                    if ((this.R1.Equals(objCompare.R1))
                        && (this.Slope == objCompare.Slope))
                    {
                        bCompare = true;
                    }
                    else
                    {
                        bCompare = false;
                    }
                }
            }
            return bCompare;
        }
        #endregion

        /// <summary>
        /// Method to Serialize this object
        /// </summary>
        /// <param name="ar">archive</param>
        public override void SerializeAll(XmlArchive ar, string  strInstance)
        {
            ar.SerializeClass<RampFunctionBlock>(strInstance, this);
        }

        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);
                ar.Write(@"R1", this.m_R1);
                ar.Write(@"Slope", this.m_fSlope);
            }
            else
            {
                base.SerializeBody(ar);
                // The pin read from XML has its FunctionBlock set back to this block, and Output's
                // instance is corrected, because both pins must belong to this block after
                // loading.
                ar.Read(@"R1", ref this.m_R1); this.m_R1.FunctionBlock = this;
                ar.Read(@"Slope", ref this.m_fSlope);
                CorrectPinInstanceValue(ar, this.m_Output);
            }
        }

        /// <summary>
        /// Serialization to the Archive
        /// </summary>
        /// <param name="ar">Archive</param>
        public override void Serialize(TorbeFen.Archive ar)
        {
            // The binary format writes base data, then R1, then Slope; reading must use the same
            // order.
            base.Serialize(ar);
            if (ar.IsStoring)
            {
                ar.Write(this.m_R1);            
                ar.Write(this.m_fSlope);
            }
            else
            {
                // A float is read with ReadFloat, and its width must match the float written by
                // Write.
                ar.Read(ref this.m_R1); this.m_R1.FunctionBlock = this;
                this.m_fSlope = ar.ReadFloat();
            }
        }
        #endregion
    }
}
