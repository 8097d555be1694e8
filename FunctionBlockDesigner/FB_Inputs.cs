using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// This is the OutputPinVisual Visual.  This visual is used to represent an Pin
    /// Output Pin for each function block when in the Design Canvas.
    /// This Visual is what allows programmers to draw an entire function block
    /// </summary>
    internal class OutputPinVisual : DrawingVisual
    {
        protected FunctionBlock m_block;
        protected Pin m_pin;
        protected int m_iIndex;

        public FunctionBlock FunctionBlock
        {
            get { return m_block; }
        }

        public Pin Pin
        {
            get { return m_pin; }
        }

        public int Index
        {
            get { return m_iIndex; }
        }

        public OutputPinVisual(FunctionBlock block, Pin pin, int index)
        {
            m_block = block;
            m_pin = pin;
            m_iIndex = index;
        }
    }



    /// <summary>
    /// The complex input function block for complex function blocks.  Only one of these are permitted per function block
    /// using the complex type.  There is only one way to interact with this block -- DataIn.  It is only available within a complex function block
    /// and serves as the inputs to the complex function block as a whole.
    /// </summary>
    public abstract class ComplexInputBase : FunctionBlock
    {
        #region Internal Properties

        /// <summary>
        /// Both input kinds share this toolbox image.
        /// </summary>
        public override string ImageResourcePath { get { return "images\\CFB_Input.gif"; } }

        #endregion
        #region Protected Members

        protected Pin m_output;
        protected Pin m_complexInputPin;
        protected PathGeometry m_geometryBorder;

        #endregion Protected Members

        #region Exposed Properties ("extrinsic")

        [FBConfigurableProperty(SortOrder = 1), ExternalAssignment]
        public Pin Output
        {
            set { m_output = value; }
            get { return m_output; }
        }

        /// <summary>
        /// The large negative sort order puts Name before the other configurable properties.
        /// </summary>
        [FBConfigurableProperty(SortOrder = -9999)]
        public override string Name
        {
            set 
            {
                // The name is trimmed and then copied to the outer pin's label, so the pin on the
                // containing composite block shows the same text as this block.
                this.m_strName = value.Trim();
                if (m_complexInputPin != null)
                {
                    m_complexInputPin.Label = this.m_strName;
                }
            }
            get { return m_strName; }
        }

        public Pin ComplexInputPin 
        {
            set { m_complexInputPin = value; }
            get { return m_complexInputPin; }
        }

        #endregion Exposed Properties ("extrinsic")

        #region Private Methods

        protected PathGeometry BorderGeometry
        {
            get
            {
                // The geometry is rebuilt on every read so it follows the current width, which
                // Render recalculates from the title text.
                m_geometryBorder = GeneratePathGeometry(0.0, 0.0);
                return m_geometryBorder;
            }
        }

        #endregion Private Methods
        #region Ctors and Init

        /// <summary>
        /// Initializes various components in the function block
        /// </summary>
        public ComplexInputBase()
        {
            m_color = Color.FromArgb(255, 255, 255, 240);

            // The owner is null here; after loading, Serialize sets it to the containing block via
            // Parent.
            m_complexInputPin = new Pin(null, PinType.None, Name);
            m_output = new Pin(this, PinType.None, "Output");

            m_dHeight = 24;
        }

        #endregion Ctors and Init

        #region Private Methods

        private PathGeometry GeneratePathGeometry(double dOffsetX, double dOffsetY)
        {
            PathGeometry pathGeometry = new PathGeometry();

            // The outline is a pentagon pointing right, e.g. width 96 and height 24 gives points
            // (0,0), (72,0), (96,12), (72,24), (0,24). The tip sits where the output pin is drawn.
            PathSegment segTop = new LineSegment(new Point(dOffsetX + m_dWidth - m_dHeight, dOffsetY), true);
            PathSegment segPoint = new LineSegment(new Point(dOffsetX + m_dWidth, dOffsetY + m_dHeight / 2), true);
            PathSegment segBottom = new LineSegment(new Point(dOffsetX + m_dWidth - m_dHeight, dOffsetY + m_dHeight), true);
            PathSegment segLeft = new LineSegment(new Point(dOffsetX, dOffsetY + m_dHeight), true);
            PathSegment segBack = new LineSegment(new Point(dOffsetX, dOffsetY), true);

            PathFigure figure = new PathFigure();
            figure.StartPoint = new Point(dOffsetX, dOffsetY);
            figure.Segments.Add(segTop);
            figure.Segments.Add(segPoint);
            figure.Segments.Add(segBottom);
            figure.Segments.Add(segLeft);
            figure.Segments.Add(segBack);

            pathGeometry.Figures.Add(figure);

            return pathGeometry;
        }

        #endregion Private Methods
        #region Overrides ("virtual")

        /// <summary>
        /// Returns false because this will only be used within a complex block.
        /// </summary>
        /// <returns></returns>
        public override bool IsUploadedToDevice()
        {
            return false;
        }

        public override string HelpString()
        {
            return "Complex Input.";
        }

        internal override void RenderBlock(DrawingContext dc, double dX, double dY, double dBlockWidth, double dBlockHeight)
        {
            Pen pen = new Pen(Brushes.Black, 1.0);

            Color colorBrush = m_color;
            colorBrush.A = 255;
            Brush brush = new SolidColorBrush(colorBrush);

            if (FunctionBlock.s_bShowBlocks)
            {
                PathGeometry pathGeometry = BorderGeometry;

                // The cached outline sits at the origin, so any offset needs a freshly generated,
                // shifted path.
                if (dX != 0.0 || dY != 0.0)
                {
                    pathGeometry = GeneratePathGeometry(dX, dY);
                }

                dc.DrawGeometry(brush, pen, pathGeometry);
            }
        }

        internal override void RenderBlockHighlight(DrawingContext dc, double dX, double dY, double dBlockWidth, double dBlockHeight, Pen pen)
        {
            if (FunctionBlock.s_bShowBlocks)
            {
                PathGeometry pathGeometry = BorderGeometry;

                if (dX != 0.0 || dY != 0.0)
                {
                    pathGeometry = GeneratePathGeometry(dX, dY);
                }

                dc.DrawGeometry(null, pen, pathGeometry);
            }
        }

        internal override void Render(FunctionBlockVisual visual, DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            // Determine Width of block from text
            double scale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale; 
            Brush brushFont = new SolidColorBrush(m_colorFont);
            FormattedText textTitle = new FormattedText(LongName, System.Globalization.CultureInfo.GetCultureInfo("en-us"), FlowDirection.LeftToRight,
            new Typeface("Verdana"), (m_dHeight >= 1) ? s_dTitleFontSize * scale : s_dTitleFontSize * m_dHeight * scale, brushFont);
            // The width grows to fit the title only when the text is wider than 80% of the default
            // 96-unit width. The extra two text heights leave room for the pointed end, e.g. 100
            // wide by 12 high gives 124.
            if (textTitle.Width > 96.0 * scale * 0.8)
            {
                m_dWidth = textTitle.Width + 2 * textTitle.Height;
            }
            else
            {
                m_dWidth = 96.0 * scale ;
            }

            if (FunctionBlock.s_bShowBlocks)
            {
                RenderBlock(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight);

                if (iHighlight > 0) RenderBlockHighlight(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight, s_penHighlight);

                dc.DrawText(textTitle, new Point(dOffsetX + 5 * scale, dOffsetY + 5 * scale));

                // Draw the output pin

                OutputPinVisual pvOutputPin = new OutputPinVisual(this, m_output, 0);
                // The transparent rectangle widens the clickable area around the pin, even when
                // pins are hidden.
                using (DrawingContext oc = pvOutputPin.RenderOpen())
                {
                    // At scale 1 the hit rectangle is 24 wide and 12 high, starting 15 units left
                    // of the tip and centred on the pin's Y value.
                    oc.DrawRectangle(FunctionBlock.s_brushTransparent, null, new Rect(dOffsetX + m_dWidth - 15 * scale, dOffsetY + GetOutputPinYValue(0) - 6 * scale, 24 * scale, 12 * scale));

                    if (FunctionBlock.s_bShowPins)
                    {
                        oc.DrawRectangle(FunctionBlock.s_brushGlowGoodPin, null, new Rect(dOffsetX + m_dWidth - 6 * scale / 2, dOffsetY + GetOutputPinYValue(0) - 6 * scale, 12 * scale, 12 * scale));
                        
                        oc.DrawRectangle(Brushes.Black, null, new Rect(dOffsetX + m_dWidth, dOffsetY + GetOutputPinYValue(0) - 6 * scale / 2, 6 * scale, 6 * scale));
                    }
                }
                visual.Children.Add(pvOutputPin);
            }
        }

        protected override double GetOutputPinYValue(int uiZeroBasedPinLocation)
        {
            // There is a single output pin, centred vertically at every index.
            return (m_dHeight) / 2;
        }

        /// <summary>
        /// For getting the outputs of this Block.  Assume these will never change, so ignore the bRefresh
        /// </summary>
        /// <param name="bRefresh">Is ignored</param>
        /// <returns>A new list containing the output of the Complex Input Block</returns>
        public override System.Collections.Generic.List<Pin> GetOutputs(bool bRefresh)
        {
            return new System.Collections.Generic.List<Pin> { m_output };
        }

        /// <summary>
        /// Overrides the base version.  This Function Block does not store debug data, rather
        /// it queries the Complex Function Block container.
        /// </summary>
        public override void UpdateDebugValues(object oDebugStruct)
        {
            // A reference input takes its debug value from whatever its own output is connected
            // to, while a value input takes it from the source feeding the outer pin. Either way
            // the connection must be assigned, or this throws.
            if (ComplexInputPin.PinType == PinType.ReferenceSupplier)
            {
                m_output.Assignment.FunctionBlock.UpdateDebugValues(oDebugStruct);
                ComplexInputPin.DebugValue = m_output.Assignment.DebugValue;
            }
            else if (ComplexInputPin.PinType == PinType.ValueConsumer)
            {
                ComplexInputPin.Assignment.FunctionBlock.UpdateDebugValues(oDebugStruct);
                ComplexInputPin.DebugValue = ComplexInputPin.Assignment.DebugValue;
            }
        }

        #endregion Overrides ("virtual")

        #region Serialization

        public override void Serialize(TorbeFen.Archive ar)
        {
            base.Serialize(ar);

            if (ar.IsStoring)
            {
                ar.Write(m_output);
                ar.Write(m_complexInputPin);
            }
            else
            {
                ar.Read(ref m_output);
                // The pin's owner is restored after reading, since the loaded pin is not linked
                // back to this block. The outer pin belongs to the containing block instead.
                m_output.FunctionBlock = this;
                ar.Read(ref m_complexInputPin);
                m_complexInputPin.FunctionBlock = Parent;            
            }
        }

        #endregion Serialization
    
    }


    /// <summary>
    /// The complex input function block for complex function blocks.  Only one of these are permitted per function block
    /// using the complex type.  There is only one way to interact with this block -- DataIn.  It is only available within a complex function block
    /// and serves as the inputs to the complex function block as a whole.
    /// </summary>
    public class ComplexReferenceInput : ComplexInputBase
    {
        #region Ctors and Init

        /// <summary>
        /// Initializes various components in the function block
        /// </summary>
        public ComplexReferenceInput()
        {
            m_strLongNamePrefix = "CRI";
            m_strType = "ComplexReferenceInput";
            // Name is set before the pins are created, because the outer pin takes its label from
            // Name.
            Name = "PerIn";

            m_complexInputPin = new Pin(null, PinType.ReferenceSupplier, Name);
            m_output = new Pin(this, PinType.ReferenceConsumer, "Output");

            Initialize();
        }

        #endregion Ctors and Init

        #region Overrides ("virtual")

        public override string HelpString()
        {
            return "Complex Reference Input.";
        }

        public override List<Pin> GetLockableInputs(bool bRefresh)
        {
            return new System.Collections.Generic.List<Pin> { };
        }

        public override List<Pin> GetLockableOutputs(bool bRefresh)
        {
            return new System.Collections.Generic.List<Pin> { };
        }

        #endregion Overrides ("virtual")

        #region Serialization

        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<ComplexReferenceInput>(strInstance, this);
        }

        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);
                ar.Write(m_output.Label, m_output);
            }
            else
            {
                base.SerializeBody(ar);
                // Files without an outer pin get one created here; an existing pin takes the
                // loaded name as its label.
                if (m_complexInputPin == null)
                {
                    m_complexInputPin = new Pin(Parent, PinType.ReferenceSupplier, Name);
                }
                else
                {
                    m_complexInputPin.Label = Name;
                }
                ar.Read(m_output.Label, ref m_output);
                m_output.FunctionBlock = this;
            }
        }

        #endregion Serialization
    }

    /// <summary>
    /// The complex input function block for complex function blocks.  Only one 
    /// of these are permitted per function block using the complex type.  
    /// There is only one way to interact with this block -- DataIn.  It 
    /// is only available within a complex function block and serves as the 
    /// inputs to the complex function block as a whole.
    /// </summary>
    public class ComplexValueInput : ComplexInputBase
    {
        #region Ctors and Init
        /// <summary>
        /// Initializes various components in the function block
        /// </summary>
        public ComplexValueInput()
        {
            m_strLongNamePrefix = "CVI";
            m_strType = "ComplexValueInput";
            Name = "In";

            m_complexInputPin = new Pin(null, PinType.ValueConsumer, Name);
            m_output = new Pin(this, PinType.ValueSupplier, "Output");

            Initialize();
        }

        #endregion Ctors and Init

        #region Overrides ("virtual")

        /// <summary>
        /// Explains what this function block does
        /// </summary>
        /// <returns>The Help string</returns>
        public override string HelpString()
        {
            return "Complex Value Input.";
        }

        /// <summary>
        /// Returns a list of all of the watchable pin names and offsets
        /// </summary>
        /// <returns>A list where each item is a watchable pin on this Function Block</returns>
        public override List<Pin> GetWatchPinList(bool bRefresh)
        {
            List<Pin> list = new List<Pin>();
            list.Add(m_output);
            return list;
        }

        #endregion Overrides ("virtual")
        #region Serialization

        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<ComplexValueInput>(strInstance, this);
        }

        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);
                // The outer pin is stored under the block's name, so loading must read it back
                // under the same name that base.SerializeBody has just restored.
                ar.Write(Name, m_complexInputPin);
            }
            else
            {
                base.SerializeBody(ar);
                if (m_complexInputPin == null)
                {
                    m_complexInputPin = new Pin(Parent, PinType.ValueConsumer, Name);
                }
                ar.Read(Name, ref m_complexInputPin);
            }
        }

        #endregion Serialization
    }
}
