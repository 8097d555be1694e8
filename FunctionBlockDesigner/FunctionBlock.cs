/*
 * Provides the abstract base for blocks on a design canvas. It holds position, size, name, comment
 * and register, and finds input and output pins by reflection over Pin properties marked with
 * FBConfigurablePropertyAttribute. It draws itself into WPF visuals and saves to an XML archive or
 * a binary Archive. CreateFunctionBlockVisual calls Render, which widens the block to fit its
 * title before drawing body, title, pins, content and highlight. Pin lists are cached and rebuilt
 * by Initialize, which UpdatePinState runs between validation and pruning. Styles and the show
 * switches are static and shared by all blocks, and debug helpers map block classes to debug array
 * numbers and zero-filled structs.
 */
using TorbeFen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using X_Series_Comm;
using System.Reflection;

namespace FunctionBlockDesigner
{
    public abstract class FunctionBlock : IXmlSerialize, ISerialize
    {
        /// <summary>
        /// Edge length of the black square drawn for each pin, before multiplying by the block
        /// scale. RenderPins also uses it to centre the glow and hit rectangles on the pin row.
        /// </summary>
        public const double PinSize = 6.0;

        /// <summary>
        /// Default block size in canvas units at scale 1. SerializeBody divides by these values on
        /// write and multiplies by them on read, so stored sizes and positions are in units of one
        /// default block.
        /// </summary>
        protected const double c_dDefaultWidth = 96.0;
        protected const double c_dDefaultHeight = 96.0;
        /// <summary>
        /// Header height as a share of block height. The default 96-unit block gets a 24-unit
        /// header, and the Height setter keeps this ratio.
        /// </summary>
        protected const double c_HeaderHeightFactor = 0.25;
        protected static byte m_byDebugStructArray = 0x00;
        
        /// <summary>
        /// Shared drawing resources: every block uses the same typefaces, brushes and font sizes,
        /// so changing one of these statics changes the look of all blocks.
        /// </summary>
        protected static Typeface s_defaultTypeFace = new Typeface("Verdana");
        protected static Typeface s_defaultBoldTypeFace = new Typeface(new FontFamily("Verdana"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        protected static Brush s_defaultBrush = Brushes.Black;
        /// <summary>
        /// The two glow brushes and s_brushTransparent have alpha 0, so they draw nothing visible.
        /// A transparent brush still fills its area for WPF hit testing, so the pin visuals receive
        /// mouse hits over their full rectangle.
        /// </summary>
        protected static Brush s_brushGlowGoodPin = new SolidColorBrush(Color.FromArgb(0, 40, 244, 40));
        protected static Brush s_brushGlowBadPin = new SolidColorBrush(Color.FromArgb(0, 255, 25, 0));
        protected static Brush s_brushTransparent = new SolidColorBrush(Color.FromArgb(0,25, 25, 255));
        
        protected static double s_dTitleFontSize = 11;
        protected static double s_dPinFontSize = 10;
        protected static double s_dContentFontSize = 10;

        /// <summary>
        /// Magenta pen, 3 units thick, used by Render to outline a highlighted block. The static
        /// constructor makes it dashed.
        /// </summary>
        protected static Pen s_penHighlight = new Pen(new SolidColorBrush(Color.FromArgb(255, 255, 0, 255)), 3.0);

        /// <summary>
        /// Global switches read by the rendering methods. s_bShowPins hides pin squares and glows;
        /// s_bShowBlocks hides block bodies, titles, pin labels and content. Both are static, so
        /// the instance ShowPins setter changes them for every block.
        /// </summary>
        protected static bool s_bShowPins = true;
        protected static bool s_bShowBlocks = true;

        protected static MemoryStream m_streamMemory = null;

        /// <summary>
        /// Position of the block's top-left corner on the canvas; Right and Bottom add the width
        /// and height to it.
        /// </summary>
        protected double m_dX = 0.0;
        protected double m_dY = 0.0;

        protected double m_dWidth = FunctionBlock.c_dDefaultWidth;
        protected double m_dHeight = FunctionBlock.c_dDefaultHeight;
        /// <summary>
        /// Kept equal to c_HeaderHeightFactor times the height by the Height setter and by Scale.
        /// The header is the coloured top band drawn by RenderBlock.
        /// </summary>
        protected double m_dHeaderHeight = FunctionBlock.c_dDefaultHeight * FunctionBlock.c_HeaderHeightFactor;

        protected Color m_color = Colors.Silver;
        protected Color m_colorFont = Colors.Black;

        /// <summary>
        /// Optional prefix that LongName puts before the name, separated by a colon.
        /// </summary>
        protected string m_strLongNamePrefix = string.Empty;
        protected string m_strName = string.Empty;
        protected string m_strComment = string.Empty;
        protected string m_strType = "Generic";

        /// <summary>
        /// Register number that the Register setter copies into the Address of each Pin property
        /// carrying ArrayAssignmentAttribute.
        /// </summary>
        protected int m_iRegister = 0x00;

        /// <summary>
        /// Containing complex block. It scopes name uniqueness, supplies the block scale for pin
        /// placement, and supplies the program through AssignedProgram.
        /// </summary>
        protected ComplexFunctionBlock m_parent = null;

        /// <summary>
        /// Cached pin lists built by reflection in InitializeOutputList and InitializeInputList.
        /// Each flag records whether its list has been built, and GetOutputs and GetInputs build a
        /// list on first use.
        /// </summary>
        protected List<Pin> m_lstOutputs = new List<Pin>();
        protected bool m_bOutputListInitialized = false;
        
        protected List<Pin> m_lstInputs = new List<Pin>();
        protected bool m_bInputPinListInitialized = false;

        protected bool m_bResizeable = false;

        public readonly string m_strGuid = Guid.NewGuid().ToString();  // guid required for XML serialization

        /// <summary>
        /// Scale applied by SerializeBody when reading. Set it before loading blocks so their
        /// stored unit sizes are converted to the current canvas scale.
        /// </summary>
        private static double s_dSerializeInBlockScaleFactor = 1.0;

        protected Type m_DebugStructType = typeof(object);

        /// <summary>
        /// Runs once before any block is used and gives the shared highlight pen its dashed style.
        /// </summary>
        static FunctionBlock()
        {
            s_penHighlight.DashStyle = DashStyles.Dash;
        }

        public abstract String ImageResourcePath { get; }

        public abstract String Name { get; set; }

        /// <summary>
        /// Display name used for the title. With prefix "P" and name "N" it returns "P:N"; with an
        /// empty or null prefix it returns the name alone.
        /// </summary>
        public String LongName 
        {
            get
            {
                string strReturn = null;

                if (!string.IsNullOrEmpty(m_strLongNamePrefix))
                {
                    strReturn = string.Format("{0}:{1}", m_strLongNamePrefix, m_strName);
                }
                else
                {
                    strReturn = m_strName;
                }

                return strReturn;
            }
        }

        public String Type { get { return m_strType; } }
        public Color ColorBackground { get { return m_color; } }
        public Color ColorFont { get { return m_colorFont; } }
        /// <summary>
        /// Instance property over a static field, so setting it on any block toggles pin drawing
        /// for all blocks.
        /// </summary>
        public bool ShowPins { get { return s_bShowPins; } set { s_bShowPins = value; } }

        public double X { get { return m_dX; } set { m_dX = value; } }
        public double Y { get { return m_dY; } set { m_dY = value; } }
        public double Right { get { return m_dX + m_dWidth; } }
        public double Bottom { get { return m_dY + m_dHeight; } }

        public double Width { get { return m_dWidth; } set { m_dWidth = value; } }
        /// <summary>
        /// Setting the height also resets the header to a quarter of it, so 120 gives a 30-unit
        /// header. The Width setter has no such side effect.
        /// </summary>
        public double Height
        {
            get
            {
                return m_dHeight;
            }
            set
            {
                m_dHeight = value;
                m_dHeaderHeight = c_HeaderHeightFactor * m_dHeight;                
            }
        }

        /// <summary>
        /// Assigning a parent can change the name: the current name goes through
        /// EnsureUniqueNameWithoutRefFixing, which consults the new parent. With a null parent the
        /// name is kept.
        /// </summary>
        public ComplexFunctionBlock Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                m_parent = value;
                m_strName = EnsureUniqueNameWithoutRefFixing(m_strName);
            }
        }
            

        [FBConfigurableProperty(NumLines = 3, SortOrder = 9999)]
        public string Comment
        {
            get { return m_strComment; }
            // Surrounding whitespace is removed on set, so "  note " is stored as "note".
            set { m_strComment = value.Trim(); }
        }

        /// <summary>
        /// Negative values are ignored and leave the old register. Otherwise the value is stored
        /// and pushed by reflection into every public Pin property marked with
        /// ArrayAssignmentAttribute. The cast to ushort keeps the low 16 bits, so 70000 is written
        /// to the pins as 4464 while m_iRegister keeps 70000.
        /// </summary>
        public int Register
        {
            get { return m_iRegister; }
            set
            {
                if (value < 0)
                    return;

                m_iRegister = value;

                // get all properties
                var variablePropertyList = (from props in GetType().GetProperties()
                                            select new { props, array = (ArrayAssignmentAttribute)Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute)) }
                                          )
                                          .Where(a => (a.array != null))
                                          .Select(a => new {ArrayNumber = a.array.Location , PropInfo = a.props });

                Pin pinValue;

                foreach (var prop in variablePropertyList)
                {
                    if (prop.PropInfo.PropertyType == typeof(Pin))
                    {
                        pinValue = (Pin)prop.PropInfo.GetValue(this, null);
                        pinValue.Address.Register = (ushort)m_iRegister;
                        prop.PropInfo.SetValue(this, pinValue, null);
                    }
                }
            }
        }

        /// <summary>
        /// Static, so it applies to every block at once; see s_bShowBlocks.
        /// </summary>
        public static bool ShowBlocks
        {
            get { return FunctionBlock.s_bShowBlocks; }
            set { 
                FunctionBlock.s_bShowBlocks = value;
            }
        }

        public static Pen HighlightPen { get { return s_penHighlight; } }

        public bool IsResizeable { get { return m_bResizeable; } }

        public static double SerializeInBlockScaleFactor
        {
            get { return s_dSerializeInBlockScaleFactor; }
            set { s_dSerializeInBlockScaleFactor = value; }
        }

        /// <summary>
        /// Blocks hold no program of their own. The getter asks the parent and returns null for a
        /// block without a parent; the setter is dropped in that case.
        /// </summary>
        public virtual Program AssignedProgram
        {
            get
            {
                if (m_parent != null)
                    return m_parent.AssignedProgram;

                return null;
            }
            set
            {
                if (m_parent != null)
                    m_parent.AssignedProgram = value;
            }
        }

        public FunctionBlock()
        {
        }

        /// <summary>
        /// Rebuilds both pin lists from the current Pin properties, then stamps the register-map
        /// AppID and array number onto every array-assigned pin. UpdatePinState calls it after
        /// validation so the lists match the current property values.
        /// </summary>
        protected void Initialize()
        {
            InitializeInputList();
            InitializeOutputList();

            // need to assign array values because if we have copying of blocks, the last drawn block isn't processed in this method.
            SynchAppIDandArrayValues();
        }

        /// <summary>
        /// Loads the icon from a pack URI relative to the application's resources. A null, empty or
        /// whitespace-only path, or any failure while creating the bitmap, yields null instead of
        /// an exception.
        /// </summary>
        public ImageSource GetIconSource()
        {
            ImageSource imsIcon = null;

            if ((ImageResourcePath != null) && (ImageResourcePath.Trim().Length > 0))
            {
                try
                {
                    imsIcon = new BitmapImage(new Uri("pack://application:,,,/" + ImageResourcePath));
                }
                catch (Exception)
                {
                    imsIcon = null;
                }
            }

            return imsIcon;
        }

        /// <summary>
        /// Draws the block at the local origin, then places the whole visual at (X, Y) with a
        /// translate transform. Moving the block then only needs the transform changed, not a
        /// redraw.
        /// </summary>
        public virtual FunctionBlockVisual CreateFunctionBlockVisual()
        {
            FunctionBlockVisual visual = new FunctionBlockVisual(this);
            
            using (DrawingContext dc = visual.RenderOpen())
            {
                Render(visual, dc, 0, 0, 0);
            }
            
            visual.Transform = new TranslateTransform(m_dX, m_dY);
            return visual;
        }

        /// <summary>
        /// Draws several blocks into one visual anchored at this block, each at its offset from
        /// this block's position. With this block at (100, 50) and another at (160, 80), the other
        /// is drawn at (60, 30), and the transform puts it back at (160, 80).
        /// </summary>
        public virtual FunctionBlockVisual CreateFunctionBlockVisual(List<FunctionBlock> list)
        {
            FunctionBlockVisual visual = new FunctionBlockVisual(this, list);

            using (DrawingContext dc = visual.RenderOpen())
            {
                foreach (FunctionBlock fb in list)
                {
                    fb.Render(visual, dc, 0, fb.X - m_dX, fb.Y - m_dY);
                }
            }

            visual.Transform = new TranslateTransform(m_dX, m_dY);
            return visual;
        }

        /// <summary>
        /// Hook for subclasses that change a visual while it is dragged; the base returns the
        /// visual unchanged.
        /// </summary>
        internal virtual FunctionBlockVisual UpdateTrackingVisual(FunctionBlockVisual visual, double dX, double dY)
        {
            return visual;
        }

        /// <summary>
        /// Sets the width from the widest content line. With dFactor 1 the threshold is 0.9 × 96 =
        /// 86.4: a widest line of 100 gives width 110, while 80 or no content gives the default 96.
        /// Unlike ResizeToFitTitle, this can also shrink the block.
        /// </summary>
        protected void ResizeToFitContent(FormattedText textTitle, FormattedText[] atextContent, double dFactor)
        {
            double dContentWidth = 0.0;
            if (atextContent != null)
            {
                foreach (FormattedText text in atextContent)
                {
                    if (text.Width > dContentWidth)
                        dContentWidth = text.Width;
                }

            }

            if (dContentWidth > FunctionBlock.c_dDefaultWidth * dFactor * 0.9)
            {
                m_dWidth = dContentWidth * 1.1;
            }
            else
            {
                m_dWidth = FunctionBlock.c_dDefaultWidth * dFactor;
            }
        }

        /// <summary>
        /// Builds one or two title lines and widens the block if they don't fit. Font size is 11 ×
        /// dFactor, further scaled by the height when the height is under 1. A title wider than 90%
        /// of the width is first split after its first four characters. If the rest still doesn't
        /// fit, it is split in the middle (a 10-character title becomes 5 + 5), and the width grows
        /// to 1.1 times the wider half, but never below the default width times dFactor.
        /// </summary>
        protected void ResizeToFitTitle(string strTitle, double dFactor, out FormattedText text1, out FormattedText text2, out bool bUsesSecondLine)
        {
            Brush brushColor = new SolidColorBrush(m_colorFont);
            
            text2 = null;

            text1 = new FormattedText(strTitle, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight, new Typeface("Verdana"),
                (m_dHeight >= 1.0) ? FunctionBlock.s_dTitleFontSize * dFactor : FunctionBlock.s_dTitleFontSize * m_dHeight * dFactor, 
                brushColor);

            double dWidth;

            // The title fits on one line, so the target width is the default block width; a block
            // that is already wider stays as it is.
            if (text1.Width <= m_dWidth * 0.9)
            {
                bUsesSecondLine = false;
                dWidth = FunctionBlock.c_dDefaultWidth * dFactor;
            }
            else
            {
                text2 = new FormattedText(strTitle.Substring(4), System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                    FlowDirection.LeftToRight, new Typeface("Verdana"),
                    (m_dHeight >= 1.0) ? FunctionBlock.s_dTitleFontSize * dFactor : FunctionBlock.s_dTitleFontSize * m_dHeight * dFactor,
                    brushColor);

                // The first four characters go on line one and the rest on line two. A title split
                // this way keeps the default target width.
                if (text2.Width <= m_dWidth * 0.9)
                {
                    bUsesSecondLine = true;

                    text1 = new FormattedText(strTitle.Substring(0, 4), System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                        FlowDirection.LeftToRight, new Typeface("Verdana"),
                        (m_dHeight >= 1.0) ? FunctionBlock.s_dTitleFontSize * dFactor : FunctionBlock.s_dTitleFontSize * m_dHeight * dFactor,
                        brushColor);

                    dWidth = FunctionBlock.c_dDefaultWidth * dFactor;
                }
                else
                {
                    string strPart1 = strTitle.Substring(0, strTitle.Length / 2);
                    string strPart2 = strTitle.Substring(strTitle.Length / 2);

                    bUsesSecondLine = true;

                    text1 = new FormattedText(strPart1, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                        FlowDirection.LeftToRight, new Typeface("Verdana"),
                        (m_dHeight >= 1.0) ? FunctionBlock.s_dTitleFontSize * dFactor : FunctionBlock.s_dTitleFontSize * m_dHeight * dFactor,
                        brushColor);

                    text2 = new FormattedText(strPart2, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                        FlowDirection.LeftToRight, new Typeface("Verdana"),
                        (m_dHeight >= 1.0) ? FunctionBlock.s_dTitleFontSize * dFactor : FunctionBlock.s_dTitleFontSize * m_dHeight * dFactor,
                        brushColor);

                    dWidth = Math.Max(Math.Max(text1.Width, text2.Width) * 1.1, FunctionBlock.c_dDefaultWidth * dFactor);
                }
            }

            // At present, we only enlarge the block, never shrink it.
            if (dWidth > m_dWidth)
            {
                m_dWidth = dWidth;                
            }
        }

        /// <summary>
        /// Traces the full block outline with pen: up the left side, round the top-left corner,
        /// across the top, round the top-right corner, down the right side to the bottom, along the
        /// bottom and back to the header line. Corner radius is a third of the header height, 8
        /// units for the default 24-unit header.
        /// </summary>
        internal virtual void RenderBlockHighlight(DrawingContext dc, double dX, double dY, double dBlockWidth, double dBlockHeight, Pen pen)
        {            
            double dArcHeight = m_dHeaderHeight / 3;

            PathSegment psLineSegment1 = new LineSegment(new Point(dX, dY + dArcHeight), true);
            PathSegment psArcSegment0 = new ArcSegment(new Point(dX + dArcHeight, dY), new Size(dArcHeight, dArcHeight), 90, false, SweepDirection.Clockwise, true);
            PathSegment psLineSegment2 = new LineSegment(new Point(dX + dBlockWidth - dArcHeight, dY), true);
            PathSegment psArcSegment = new ArcSegment(new Point(dX + dBlockWidth, dY + dArcHeight), new Size(dArcHeight, dArcHeight), 90, false, SweepDirection.Clockwise, true);
            PathSegment psLineSegment3 = new LineSegment(new Point(dX + dBlockWidth, dY + m_dHeaderHeight), true);
            PathSegment psLineSegment4 = new LineSegment(new Point(dX + dBlockWidth, dY + dBlockHeight), true);            
            PathSegment psLineSegment4b = new LineSegment(new Point(dX,dY + dBlockHeight), true);
            PathSegment psLineSegment5 = new LineSegment(new Point(dX, dY + m_dHeaderHeight), true);

            PathFigure pfFigure = new PathFigure();
            pfFigure.StartPoint = new Point(dX, dY + m_dHeaderHeight);
            pfFigure.Segments.Add(psLineSegment1);
            pfFigure.Segments.Add(psArcSegment0);
            pfFigure.Segments.Add(psLineSegment2);
            pfFigure.Segments.Add(psArcSegment);
            pfFigure.Segments.Add(psLineSegment3);
            pfFigure.Segments.Add(psLineSegment4);
            pfFigure.Segments.Add(psLineSegment4b);
            pfFigure.Segments.Add(psLineSegment5);
            
            PathGeometry pgHeader = new PathGeometry();
            pgHeader.Figures.Add(pfFigure);

            dc.DrawGeometry(null,pen,pgHeader);
        }

        /// <summary>
        /// Draws the white body below the header, then the header band with rounded top corners
        /// filled with the block colour, then the body border. When s_bShowBlocks is off only the
        /// border is drawn; the body fill and header are skipped.
        /// </summary>
        internal virtual void RenderBlock(DrawingContext dc, double dX, double dY, double dBlockWidth, double dBlockHeight)
        {
            Rect rectBlock = new Rect(dX, dY + m_dHeaderHeight, dBlockWidth, dBlockHeight - m_dHeaderHeight);

            Rect rectHeader = new Rect(dX,dY, dBlockWidth, m_dHeaderHeight);
            Pen penBorder = new Pen(Brushes.Black, 1.0);
            Color solidColor = m_color;
            // Alpha is forced to 255 on a local copy, so m_color itself keeps its stored alpha.
            solidColor.A = 255; // make block fully opaque (no transparency)
            Brush brushColor = new SolidColorBrush(solidColor);

            if(FunctionBlock.s_bShowBlocks)
                dc.DrawRectangle(Brushes.White, null, rectBlock);

            double dArcHeight = m_dHeaderHeight / 3;

            PathSegment psLineSegment1 = new LineSegment(new Point(dX, dY + dArcHeight), true);
            PathSegment psArcSegment0 = new ArcSegment(new Point(dX + dArcHeight, dY), new Size(dArcHeight, dArcHeight), 90, false, SweepDirection.Clockwise, true);
            PathSegment psLineSegment2 = new LineSegment(new Point(dX + dBlockWidth - dArcHeight, dY), true);
            PathSegment psArcSegment = new ArcSegment(new Point(dX + dBlockWidth, dY + dArcHeight), new Size(dArcHeight, dArcHeight), 90, false, SweepDirection.Clockwise, true);
            PathSegment psLineSegment3 = new LineSegment(new Point(dX + dBlockWidth, dY + m_dHeaderHeight), true);

            PathFigure pfFigure = new PathFigure();
            pfFigure.StartPoint = new Point(dX, dY + m_dHeaderHeight);
            pfFigure.Segments.Add(psLineSegment1);
            pfFigure.Segments.Add(psArcSegment0);
            pfFigure.Segments.Add(psLineSegment2);
            pfFigure.Segments.Add(psArcSegment);
            pfFigure.Segments.Add(psLineSegment3);
            
            PathGeometry pgHeader = new PathGeometry();
            pgHeader.Figures.Add(pfFigure);

            if(FunctionBlock.s_bShowBlocks)
                dc.DrawGeometry(brushColor, penBorder, pgHeader);
            dc.DrawRectangle(null, penBorder, rectBlock);
        }

        /// <summary>
        /// Subclasses override this to draw their contents; the base draws nothing. Render calls it
        /// only when blocks are shown.
        /// </summary>
        internal virtual void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            if (MainWindow.Window.ShowBlockDetails)
            {
            }
        }

        /// <summary>
        /// Adds one child pin visual per input and output to visual so each pin can be hit-tested
        /// on its own, and draws the pin labels into dc. With scale 1, height 96 and offset 0,
        /// input pin 0 sits at y 60. Its hit area spans x -9 to 18 and y 54 to 66, and its black
        /// square spans x -6 to 0 and y 57 to 63, just left of the block edge.
        /// </summary>
        internal virtual void RenderPins(DrawingContext dc, FunctionBlockVisual visual, double dOffsetX, double dOffsetY)
        {
            // Pin sizes follow the scale of the canvas's top complex block, while
            // GetInputPinYValue uses the parent's scale when the block has a parent.
            double dBlockScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

            for (int i = 0; i < m_lstInputs.Count; i++)
            {
                InputPinVisual pv = new InputPinVisual(this, m_lstInputs[i], i);

                using (DrawingContext dcPin = pv.RenderOpen())
                {
                    dcPin.DrawRectangle(FunctionBlock.s_brushTransparent, null,
                            new Rect(dOffsetX - 3 * dBlockScale * PinSize / 2, 
                                     dOffsetY + GetInputPinYValue(i) - PinSize * dBlockScale,
                                     27 * dBlockScale,
                                     12 * dBlockScale));

                    if (FunctionBlock.s_bShowPins)
                    {
                        dcPin.DrawRectangle(s_brushGlowBadPin, null,
                            new Rect(dOffsetX - 3 * dBlockScale * PinSize / 2, 
                                     dOffsetY + GetInputPinYValue(i) - PinSize * dBlockScale,
                                     12 * dBlockScale, 
                                     12 * dBlockScale));

                        dcPin.DrawRectangle(Brushes.Black, null,
                            new Rect(dOffsetX - PinSize * dBlockScale,
                                     dOffsetY + GetInputPinYValue(i) - PinSize * dBlockScale / 2,
                                     PinSize * dBlockScale,
                                     PinSize * dBlockScale));
                    }
                }

                // Pin visuals become children of the block visual, so they move with its
                // transform.
                visual.Children.Add(pv);

                FormattedText ftPinName = FormatText(m_lstInputs[i].Label, FunctionBlock.s_dPinFontSize * dBlockScale, s_defaultBoldTypeFace);

                // Input labels are drawn inside the block, 2 scaled units right of its left edge
                // and centred on the pin row.
                if (FunctionBlock.s_bShowBlocks) 
                    dc.DrawText(ftPinName, new Point(dOffsetX + 2 * dBlockScale, 
                                                     dOffsetY + GetInputPinYValue(i) - ftPinName.Height / 2));
            }

            for (int i = 0; i < m_lstOutputs.Count; i++)
            {
                // An output pin's hit area starts 15 scaled units inside the right edge and is 24
                // wide, so it reaches 9 units past the edge. The black square lies fully outside
                // the edge.
                OutputPinVisual ov = new OutputPinVisual(this, m_lstOutputs[i],i);

                using (DrawingContext dcPin = ov.RenderOpen())
                {
                    bool bDebugRenderPins = false;
                    
                    if (bDebugRenderPins)
                    {
                        dcPin.DrawRectangle(Brushes.Red, null,
                                new Rect(dOffsetX + m_dWidth - 15 * dBlockScale,
                                         dOffsetY + GetOutputPinYValue(i) - PinSize * dBlockScale,
                                         24 * dBlockScale,
                                         12 * dBlockScale));
                    }
                    else
                    {
                        dcPin.DrawRectangle(FunctionBlock.s_brushTransparent, null,
                               new Rect(dOffsetX + m_dWidth - 15 * dBlockScale,
                                        dOffsetY + GetOutputPinYValue(i) - PinSize * dBlockScale,
                                        24 * dBlockScale,
                                        12 * dBlockScale));
                    }

                    if (FunctionBlock.s_bShowPins)
                    {
                        dcPin.DrawRectangle(FunctionBlock.s_brushGlowGoodPin, null,
                                            new Rect(dOffsetX + m_dWidth - PinSize * dBlockScale / 2,
                                                     dOffsetY + GetOutputPinYValue(i) - PinSize * dBlockScale,
                                                     12 * dBlockScale,
                                                     12 * dBlockScale));

                        dcPin.DrawRectangle(Brushes.Black, null,
                                            new Rect(dOffsetX + m_dWidth,
                                                     dOffsetY + GetOutputPinYValue(i) - PinSize * dBlockScale / 2,
                                                     PinSize * dBlockScale,
                                                     PinSize * dBlockScale));
                    }
                }                

                visual.Children.Add(ov);

                FormattedText ftPinName;
                string strLabel = "";

                // With register notation on, supplier pins show two texts. The pin row shows the
                // label, or the address when there is no label, and the address also appears just
                // below in a smaller font.
                if (MainWindow.IsAppArrayRegisterNotationEnabled &&
                   (m_lstOutputs[i].HasPinMask(PinType.ReferenceSupplier) || m_lstOutputs[i].HasPinMask(PinType.ValueSupplier)))
                {
                    string strTop = "";
                    // render the pin label, not the address, at the top of the pin
                    // if a pin label was set
                    if (m_lstOutputs[i].Label.Length > 0)
                    {
                        strTop = m_lstOutputs[i].Label;
                    }
                    else
                    {
                        strTop = m_lstOutputs[i].Address.ThreeTupleAddressFormattedForUI();
                    }
                    ftPinName = FormatText(strTop, FunctionBlock.s_dPinFontSize * dBlockScale, s_defaultBoldTypeFace);
                    // separate address is displayed at the bottom
                    strLabel = string.Format("{0}", m_lstOutputs[i].Address.ThreeTupleAddressFormattedForUI());
                }
                else
                {
                    ftPinName = FormatText(m_lstOutputs[i].Label, FunctionBlock.s_dPinFontSize * dBlockScale, s_defaultBoldTypeFace);
                    strLabel = "";
                }

                // Address text is drawn at 80% of the pin font size.
                FormattedText ftPinLabel = FormatText(strLabel, FunctionBlock.s_dPinFontSize * dBlockScale * 0.8, s_defaultTypeFace);

                if (FunctionBlock.s_bShowBlocks)
                {
                    // Output texts are right-aligned and end 2 units inside the block's right
                    // edge.
                    dc.DrawText(ftPinName, new Point(dOffsetX + m_dWidth - ftPinName.Width - 2, dOffsetY + GetOutputPinYValue(i) - ftPinName.Height / 2));

                    // draw the address if the pin has a label - otherwise the user is already seeing the address
                    if (m_lstOutputs[i].Label.Length > 0)
                    {
                        dc.DrawText(ftPinLabel, new Point(dOffsetX + m_dWidth - ftPinLabel.Width - 2, dOffsetY + GetOutputPinYValue(i) + ftPinName.Height / 3.5));
                    }
                }
            }
        }

        internal virtual void Render(FunctionBlockVisual visual, DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            double dBlockScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            
            Brush brushColor = new SolidColorBrush(m_colorFont);

            FormattedText ftTitleLine1 = null;
            FormattedText ftTitleLine2 = null;
            bool bUsesSecondLine = false;
            ResizeToFitTitle(LongName, dBlockScale, out ftTitleLine1, out ftTitleLine2, out bUsesSecondLine);
            
            if (FunctionBlock.s_bShowBlocks)
            {
                RenderBlock(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight);

                if (bUsesSecondLine)
                {
                    dc.DrawText(ftTitleLine1, new Point(dOffsetX + 5 * dBlockScale, dOffsetY - ftTitleLine1.Height * 0.06));
                    dc.DrawText(ftTitleLine2, new Point(dOffsetX + 5 * dBlockScale, dOffsetY + ftTitleLine1.Height * 0.7));
                }
                else
                {
                    dc.DrawText(ftTitleLine1, new Point(dOffsetX + 5 * dBlockScale, dOffsetY + 5 * dBlockScale));
                }
            }

            RenderPins(dc, visual, dOffsetX, dOffsetY);

            if (FunctionBlock.s_bShowBlocks)
                RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

            if (iHighlight > 0)
            {
                RenderBlockHighlight(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight, s_penHighlight);
            }
        }

        /// <summary>
        /// Multiplies position, size and header height by the ratio of the new scale to the old.
        /// Going from 1 to 1.5 turns a 96-unit block at x 200 into a 144-unit block at x 300.
        /// </summary>
        internal virtual void Scale(double dOldScale, double dNewScale)
        {
            double dScale = dNewScale / dOldScale;

            m_dX *= dScale;
            m_dY *= dScale;

            m_dWidth *= dScale;
            m_dHeight *= dScale;

            m_dHeaderHeight *= dScale;
        }

        /// <summary>
        /// Makes text in the shared content typeface at 10 units times the current canvas block
        /// scale, with an en-US culture and a black brush. The other overloads take the font size,
        /// and the typeface, from the caller.
        /// </summary>
        internal static FormattedText FormatText(string strText)
        {
            double dBlockScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

            FormattedText ft = new FormattedText(strText, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight, s_defaultTypeFace, s_dContentFontSize * dBlockScale, s_defaultBrush);

            return ft;
        }

        internal static FormattedText FormatText(string strText, double dFontSize)
        {
            FormattedText ft = new FormattedText(strText, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight, s_defaultTypeFace, dFontSize, s_defaultBrush);

            return ft;
        }

        internal static FormattedText FormatText(string strText, double dFontSize, Typeface typeface)
        {
            FormattedText ft = new FormattedText(strText, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight, typeface, dFontSize, s_defaultBrush);

            return ft;
        }

        /// <summary>
        /// Returns a pin's y offset from the block's top. Pins 0, 1 and 2 sit 36, 12 and 60 scaled
        /// units above the bottom, and higher indexes continue from pin 1 downward in steps of 12.
        /// With height 96 and scale 1, pins 0, 1, 2 and 3 get 60, 84, 36 and 120. The scale comes
        /// from the parent, or from the canvas's top block when there is no parent.
        /// </summary>
        protected virtual double GetInputPinYValue(int uiZeroBasedPinLocation)
        {
            double dBlockScale = 1.0;
            if (this.Parent != null)
            {
                dBlockScale = this.Parent.BlockScale;
            }
            else
            {
                dBlockScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            }
            double dPinYValue = 0.0;
            switch (uiZeroBasedPinLocation)
            {
                case 0:
                    dPinYValue = m_dHeight - 36*dBlockScale;
                    break;
                case 1:
                    dPinYValue = m_dHeight - 12*dBlockScale;
                    break;
                case 2:
                    dPinYValue = m_dHeight - 60 * dBlockScale;
                    break;
                default:
                    dPinYValue = m_dHeight - 12 * dBlockScale + uiZeroBasedPinLocation * 12 * dBlockScale;
                    break;
            }

            return dPinYValue;
        }

        /// <summary>
        /// Uses the same row layout as GetInputPinYValue, so input and output pins with the same
        /// index line up.
        /// </summary>
        protected virtual double GetOutputPinYValue(int uiZeroBasedPinLocation)
        {
            double dBlockScale = 1.0;
            if (this.Parent != null)
            {
                dBlockScale = this.Parent.BlockScale;
            }
            else
            {
                dBlockScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            }
            double dPinYValue = 0.0;
            switch (uiZeroBasedPinLocation)
            {
                case 0:
                    dPinYValue = m_dHeight - 36 * dBlockScale;
                    break;
                case 1:
                    dPinYValue = m_dHeight - 12 * dBlockScale;
                    break;
                case 2:
                    dPinYValue = m_dHeight - 60 * dBlockScale;
                    break;
                default:
                    dPinYValue = m_dHeight - 12 * dBlockScale + uiZeroBasedPinLocation * 12 * dBlockScale;
                    break;
            }

            return dPinYValue;
        }

        /// <summary>
        /// Canvas position of an input pin, on the block's left edge; the output version uses the
        /// right edge, X + Width.
        /// </summary>
        public Point GetAbsoluteInputPinPosition(int uiZeroBasedPinLocation)
        {
            double dY = GetInputPinYValue(uiZeroBasedPinLocation);

            dY += m_dY;

            double dX = m_dX;

            return new Point(dX, dY);
        }

        public Point GetAbsoluteOutputPinPosition(int uiZeroBasedPinLocation)
        {
            double dY = GetOutputPinYValue(uiZeroBasedPinLocation);

            dY += m_dY;

            double dX = m_dX + m_dWidth;

            return new Point(dX, dY);
        }

        /// <summary>
        /// Returns (0, 0) when the pin is not among the block's inputs.
        /// </summary>
        public Point GetAbsoluteInputPinPosition(Pin pin)
        {
            Point p = new Point();

            int iPinIndex = GetInputPinIndex(pin);

            if (iPinIndex >= 0)
            {
                p = GetAbsoluteInputPinPosition(iPinIndex);
            }

            return p;
        }

        /// <summary>
        /// Returns (0, 0) when the pin is not among the block's outputs.
        /// </summary>
        public Point GetAbsoluteOutputPinPosition(Pin pin)
        {
            Point p = new Point();

            int iPinIndex = GetOutputPinIndex(pin);
            var outputPinList = GetOutputs(false);

            if (iPinIndex >= 0)
            {
                p = GetAbsoluteOutputPinPosition(iPinIndex);
            }

            return p;
        }

        /// <summary>
        /// Returns the index of the first input equal to pin by Pin.Equals, or -1 when none
        /// matches. This index sets the pin's row in GetInputPinYValue.
        /// </summary>
        public int GetInputPinIndex(Pin pin)
        {
            int iReturn = -1;

            List<Pin> lstInputs = GetInputs(false);

            for (int i = 0; i < lstInputs.Count; i++)
            {
                if (lstInputs[i].Equals(pin))
                {
                    iReturn = i;
                    break;
                }
            }

            return iReturn;
        }
        
        /// <summary>
        /// Same search over the outputs, returning -1 when none matches.
        /// </summary>
        public int GetOutputPinIndex(Pin pin)
        {
            int iReturn = -1;

            List<Pin> lstInputs = GetOutputs(false);

            for (int i = 0; i < lstInputs.Count; i++)
            {
                if (lstInputs[i].Equals(pin))
                {
                    iReturn = i;
                    break;
                }
            }

            return iReturn;
        }

        /// <summary>
        /// Validation runs against the pin lists as they were before the refresh, and then
        /// Initialize rebuilds them. Each input pin reported as not required loses three things:
        /// its connector (the first one in the parent whose Endpoint2 is that pin), its assignment,
        /// and its place in the input list. Last, the canvas tiles and connector routes are
        /// recomputed; any exception there is written to the console and not rethrown.
        /// </summary>
        public virtual void UpdatePinState()
        {
            
            // get a validation list
            List<ValidationItem> lstValidation = ValidateFunctionBlock();

            // re-init pin and output maps
            Initialize();

            // execute post validation. this is the soft area. set any algo specific required pin handling
            foreach (ValidationItem item in lstValidation)
            {
                // Items without a pin have nothing to unassign and are skipped.
                if (item.Pin != null)
                {
                    // check for input pins that are valid, but not required for the FB type, and unassign them
                    if (item.Pin.IsInputPin() && (!item.PinIsRequired))
                    {
                        // NOTE: Connectors connect pins via refs, we can delete the connector because its pin is not required
                        if (Parent != null)
                        {
                            foreach (FunctionBlock subfb in Parent.FunctionBlocks)
                            {
                                if ((subfb is Connector) && (item.Pin == (subfb as Connector).Endpoint2))
                                {
                                    Parent.DeleteFunctionBlock(AssignedProgram, (subfb as Connector));
                                    // Only the first matching connector is deleted, and the loop
                                    // stops there before the parent's collection is enumerated
                                    // further.
                                    break;
                                }
                            }
                        }

                        // NOW re-assign the pin
                        item.Pin.Assignment=null;

                        // Removing the pin from m_lstInputs hides it from GetInputs until the list
                        // is next rebuilt.
                        if (m_lstInputs.Contains(item.Pin))
                        {
                            m_lstInputs.Remove(item.Pin);
                        }
                    }
                }
            }

            // re-allocate tile bins...this will handle moving blocks that may potentially be outside the parent block
            if (!(MainWindow.Window is null))
            {
                try
                {
                    MainWindow.Window.CurrentProgramControl.Canvas.UpdateTiles();
                    MainWindow.Window.CurrentProgramControl.Canvas.RerouteAllConnectors();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception while attempting layout: {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Hooks for subclasses used in debugging. The base keeps no locked pins, ignores debug
        /// data, and accepts every pin for polling by returning true.
        /// </summary>
        public virtual void UpdateLockedPins()
        {
        }

        public virtual void UpdateDebugValues(object oDebugStruct)
        {
        }

        public virtual bool UpdatePinValueOnDebugPoll(Pin pin)
        {
            return true;
        }

        /// <summary>
        /// Applies one polled value and its flag byte to a pin. In both paths DebugValue always
        /// takes fValue, and LockedValue takes it only when the flag is set. The LOCKOUTPUT path
        /// sets IsLocked before the values; the other path sets it after DebugValue.
        /// </summary>
        protected void UpdateDebugPin(Pin pin, float fValue, byte bFlags, OperDatFlags odf)
        {
            // special case: if OUTPUT pin we need to properly handle access/release state
            //               which is an amalgamation of both flags and lock values
            if (odf == OperDatFlags.LOCKOUTPUT)
            {
                pin.IsLocked = HasFlag(bFlags, odf);

                if (pin.IsLocked)
                {
                    // this condition should correspond to both FORCED = true, and RELEASE = false
                    //
                    // since this is a forced condition, we need to set BOTH the current value AND the locked value
                    // to the forced value in order to replicate and represent device state
                    pin.DebugValue = fValue;
                    pin.LockedValue = fValue;
                }
                else
                {
                    // this condition should correspond to both FORCED = false, and RELEASE = true
                    //
                    // since this is a release condition, we need only to set the current value. the locked value 
                    // remains as is so we can re-start forcing acting at the same value the next time the UI pushes
                    // new values into the registry
                    pin.DebugValue = fValue;
                }
            }
            else
            {
                // update the debug value
                pin.DebugValue = fValue;

                // update forced state
                pin.IsLocked = HasFlag(bFlags, odf);

                // update locked value
                if (pin.IsLocked)
                {
                    pin.LockedValue = fValue;
                }
            }
        }

        /// <summary>
        /// Returns true when any bit of odfTarget is also set in bAllFlags. A target with several
        /// bits matches when just one of them is set.
        /// </summary>
        protected bool HasFlag(byte bAllFlags, OperDatFlags odfTarget)
        {
            if ((bAllFlags & (byte)odfTarget) != 0)
                return true;

            return false;
        }

        /// <summary>
        /// Reads each output pin's address from the device as a float; outputs with a null address
        /// are skipped.
        /// </summary>
        public void ExecuteBlock()
        {
            foreach (Pin p in m_lstOutputs)
            {
                if (p.Address != null)
                {
                    float fValue = 0.0f;
                    Communications.ReadVarFromDevice<float>(p.Address, X_Series_Comm.Variable.VariableType.Float, ref fValue);
                }
            }
        }

        /// <summary>
        /// Blocks see each other only when they have the same Parent.
        /// </summary>
        public virtual bool IsVisibleTo(FunctionBlock fb)
        {
            if (Parent == fb.Parent)
                return true;

            return false;
        }

        public virtual List<Pin> GetInputs(bool bRefresh)
        {
            // bRefresh is always ignored, 
            // but it can be used in the future if needed.
            bRefresh = false;
            
            // Because bRefresh is forced to false, the list is built only on first use. Later
            // property changes need Initialize or InitializeInputList to show up here.
            if (!m_bInputPinListInitialized || bRefresh)
            {
                InitializeInputList();
            }

            return m_lstInputs;
        }

        // separate virtual function rather than changing the
        // variables used in GetInputs
        public virtual List<Pin> GetLockableInputs(bool bRefresh)
        {
            return GetInputs(bRefresh);
        }

        /// <summary>
        /// Collects, in SortOrder, the values of all public Pin properties marked with
        /// FBConfigurablePropertyAttribute whose pin reports itself as an input. A new list
        /// replaces m_lstInputs, so a list a caller got earlier from GetInputs does not reflect
        /// later rebuilds.
        /// </summary>
        protected virtual void InitializeInputList()
        {
            var listInputPins = from props in GetType().GetProperties()
                            select new { props, att = (FBConfigurablePropertyAttribute)Attribute.GetCustomAttribute(props, typeof(FBConfigurablePropertyAttribute)) }
                            into a
                            where (a.att != null) &&
                                    (a.props.PropertyType == typeof(Pin)) &&
                                    (((Pin)a.props.GetValue(this, null)).IsInputPin())
                                    orderby a.att.SortOrder ascending
                            select (Pin)a.props.GetValue(this, null);

            m_lstInputs = listInputPins.ToList<Pin>();

             m_bInputPinListInitialized = true;
        }

        /// <summary>
        /// Returns a new list on each call, inputs first and then outputs, so indexes past the
        /// input count refer to outputs.
        /// </summary>
        public virtual List<Pin> GetPinList(bool bRefresh)
        {
            List<Pin> lstPins = new List<Pin>();

            lstPins.AddRange(GetInputs(bRefresh));
            lstPins.AddRange(GetOutputs(bRefresh));

            return lstPins;
        }

        public virtual List<Pin> GetWatchPinList(bool bRefresh)
        {
            return GetPinList(bRefresh);
        }

        /// <summary>
        /// Finds the first pin whose Label equals the name exactly, searching inputs before
        /// outputs. No match makes First throw; the exception is caught and logged, so the result
        /// is null, just as for a block without pins.
        /// </summary>
        public virtual Pin GetPinByName(string strPinName)
        {
            Pin p = null;

            try
            {
                List<Pin> lstPins = GetPinList(false);

                if ((lstPins != null) && (lstPins.Count > 0))
                {
                    p = lstPins.First(s => s.Label == strPinName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to find specified input pin exception: {0}", ex.ToString());
            }

            return p;
        }

        public virtual List<Pin> GetOutputs(bool bRefresh)
        {
            // Unlike GetInputs, bRefresh is honoured here: true forces the reflection pass again.
            if (!m_bOutputListInitialized || bRefresh)
            {
                InitializeOutputList();
            }

            return m_lstOutputs;
        }

        // separate virtual function rather than changing the
        // variables used in GetOutputs
        public virtual List<Pin> GetLockableOutputs(bool bRefresh)
        {
            return GetOutputs(bRefresh);
        }

        /// <summary>
        /// Same reflection pass as InitializeInputList, keeping the pins that report themselves as
        /// outputs.
        /// </summary>
        protected virtual void InitializeOutputList()
        {
            var listInputPins = from props in GetType().GetProperties()
                                select new { props, att = (FBConfigurablePropertyAttribute)Attribute.GetCustomAttribute(props, typeof(FBConfigurablePropertyAttribute)), isPin = (props.PropertyType == typeof(Pin)) }
                                into a
                                where (a.att != null) &&
                                        a.isPin &&
                                        (((Pin)a.props.GetValue(this, null)).IsOutputPin())
                                        orderby a.att.SortOrder ascending
                                select (Pin)a.props.GetValue(this, null);

            m_lstOutputs = listInputPins.ToList<Pin>();
            
            m_bOutputListInitialized = true;
        }

        /// <summary>
        /// Runs the reflection pass on every call and caches nothing. It returns, in SortOrder, the
        /// pins that report themselves as periodic outputs.
        /// </summary>
        public virtual List<Pin> GetPeriodicOutputPins()
        {
            var listInputPins = from props in GetType().GetProperties()
                                select new { props, att = (FBConfigurablePropertyAttribute)Attribute.GetCustomAttribute(props, typeof(FBConfigurablePropertyAttribute)) }
                                into a
                                where (a.att != null) &&
                                        (a.props.PropertyType == typeof(Pin)) &&
                                        (((Pin)a.props.GetValue(this, null)).IsPeriodicOutputPin())
                                        orderby a.att.SortOrder ascending
                                select (Pin)a.props.GetValue(this, null);

            return listInputPins.ToList<Pin>(); 
        }

        /// <summary>
        /// Reports each visible input and output pin that is not fully configured and marks it as
        /// required. It reads the cached lists directly, so on a block whose lists were never built
        /// it finds nothing.
        /// </summary>
        public virtual List<ValidationItem> ValidateFunctionBlock()
        {
            List<ValidationItem> lstInvalid = new List<ValidationItem>();

            // check all inputs
            foreach (Pin pin in m_lstInputs)
            {
                Pin p = (Pin)pin;

                if (p.IsVisible(this) && !p.IsFullyConfiguredNEW())
                {
                    lstInvalid.Add(new ValidationItem(this, p, true, 
                            "Input pin is not assigned."));
                }
            }

            // check all outputs
            foreach (Pin pin in m_lstOutputs)
            {
                Pin p = (Pin)pin;

                if (p.IsVisible(this) && !p.IsFullyConfiguredNEW())
                {
                    lstInvalid.Add(new ValidationItem(this, p, true, "Output pin is not assigned."));
                }
            }

            return lstInvalid;
        }

        /// <summary>
        /// Builds at most one item. Required but unused gives "Pin assignment required."; required
        /// and used gives an empty list. A pin that is not required always gets an item whose
        /// reason says whether it is still assigned.
        /// </summary>
        public static List<ValidationItem> ValidateItem(FunctionBlock fb, Pin pin, bool bPinRequired, bool bPinInUse)
        {
            List<ValidationItem> vi = new List<ValidationItem>();
            ValidationItem var;

            if (bPinRequired && !bPinInUse)
            {
                var = new ValidationItem(fb, pin, bPinRequired, "Pin assignment required.");
                vi.Add(var);
            }

            if (!bPinRequired)
            {
                string strReason = string.Empty;

                if (bPinInUse)
                {
                    strReason = "Pin is assigned but not required.";
                }
                else
                {
                    strReason = "Pin is not required.";
                }

                var = new ValidationItem(fb, pin, bPinRequired, strReason);
                vi.Add(var);
            }
            
            return vi;
        }
        
        /// <summary>
        /// Base blocks always count as uploaded; subclasses can override this.
        /// </summary>
        public virtual bool IsUploadedToDevice()
        {
            return true;
        }

        /// <summary>
        /// Stamps every Pin property marked with ArrayAssignmentAttribute with the register-map
        /// AppID. It also sets the attribute's Location as the array number, cast to byte so only
        /// the low 8 bits are kept.
        /// </summary>
        public void SynchAppIDandArrayValues()
        {
            // get all properties
            var variablePropertyList = (from props in GetType().GetProperties()
                                        select new { props, array = (ArrayAssignmentAttribute)Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute)) }
                                          )
                                          .Where(a => (a.array != null))
                                          .Select(a => new { ArrayNumber = a.array.Location, PropInfo = a.props });

            Pin pinValue;

            foreach (var prop in variablePropertyList)
            {
                if (prop.PropInfo.PropertyType == typeof(Pin))
                {
                    pinValue = (Pin)prop.PropInfo.GetValue(this, null);
                    pinValue.Address.AppID = (byte)FB_TYPE_APP_ID.FB_TYPE_REGMAP;
                    pinValue.Address.Array = (byte)prop.ArrayNumber;
                    prop.PropInfo.SetValue(this, pinValue, null);
                }
            }
        }

        /// <summary>
        /// Returns the ArrayAssignmentAttribute location of the property whose display name matches
        /// strPropertyName. The display name is the FBConfigurablePropertyAttribute Description
        /// when that is set and non-empty, otherwise the property's own name. Returns null when no
        /// array-assigned property matches.
        /// </summary>
        public Nullable<int> GetArrayValueForProperty(string strPropertyName)
        {
            var variablePropertyList = (from props in GetType().GetProperties()
                                        select new { props, array = (ArrayAssignmentAttribute)Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute)), 
                                                     fbConfig = (FBConfigurablePropertyAttribute)Attribute.GetCustomAttribute(props, typeof(FBConfigurablePropertyAttribute)) }
                                          ).Where(a => (a.array != null))
                                          .Select(a => new { Description = (a.fbConfig != null && !string.IsNullOrEmpty(a.fbConfig.Description)) ? a.fbConfig.Description : a.props.Name, ArrayNumber = a.array.Location, PropInfo = a.props });

            foreach (var prop in variablePropertyList)
            {
                if (prop.Description == strPropertyName)
                {
                    return prop.ArrayNumber;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a block's class to its debug array number by testing types in a fixed order. The
        /// first match wins, so a class deriving from a listed type gets that type's number;
        /// unlisted types get 0. GetFBType turns the number back into a matching struct.
        /// </summary>
        public static byte GetDebugArrayNumber(FunctionBlock fb)
        {
            if (fb is MathFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_MATH_DEBUG_ID;
            }
            else if (fb is BitFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_BIT_DEBUG_ID;
            }
            else if (fb is CompareFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_CMP_DEBUG_ID;
            }
            else if (fb is PeriodicFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_PERIODIC_DEBUG_ID;
            }
            else if (fb is ArrayFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_ARRAY_DEBUG_ID;
            }
            else if (fb is SelectFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_SELECT_DEBUG_ID;
            }
            else if (fb is LagFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_LAG_DEBUG_ID;
            }
            else if (fb is LeadFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_LEAD_DEBUG_ID;
            }
            else if (fb is QueueFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_QUEUE_DEBUG_ID;
            }
            else if (fb is RampFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_RAMP_DEBUG_ID;
            }
            else if (fb is PulseFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_PULSE_DEBUG_ID;
            }
            else if (fb is LimitFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_LIMIT_DEBUG_ID;
            }
            else if (fb is ScaleFunctionBlock)
            {
                return (byte)FB_TYPE_DEBUG_ID.FB_SCALE_DEBUG_ID;
            }
            else
            {
                return 0x00;
            }
        }

        /// <summary>
        /// Returns a zero-filled instance of the debug struct for a number from
        /// GetDebugArrayNumber, boxed as object. An unknown number gives a plain object.
        /// </summary>
        public static object GetFBType(byte byArray)
        {
            switch (byArray)
            {
                case (byte)FB_TYPE_DEBUG_ID.FB_MATH_DEBUG_ID:
                    return GetStruct<MathDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_BIT_DEBUG_ID:
                    return GetStruct<BitDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_CMP_DEBUG_ID:
                    return GetStruct<CompareDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_PERIODIC_DEBUG_ID:
                    return GetStruct<PeriodDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_ARRAY_DEBUG_ID:
                    return GetStruct<ArrayDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_SELECT_DEBUG_ID:
                    return GetStruct<SelectDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_LAG_DEBUG_ID:
                    return GetStruct<LagDat>();
                
                case (byte)FB_TYPE_DEBUG_ID.FB_LEAD_DEBUG_ID:
                    return GetStruct<LeadDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_QUEUE_DEBUG_ID:
                    return GetStruct<QueueDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_RAMP_DEBUG_ID:
                    return GetStruct<RampDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_PULSE_DEBUG_ID:
                    return GetStruct<PulseDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_LIMIT_DEBUG_ID:
                    return GetStruct<LimitDat>();

                case (byte)FB_TYPE_DEBUG_ID.FB_SCALE_DEBUG_ID:
                    return GetStruct<ScaleDat>();

                default:
                    return new object();
            }
        }

        /// <summary>
        /// Makes an instance of T from a zero-filled byte buffer of T's marshalled size. The buffer
        /// is pinned so its address stays fixed while Marshal.PtrToStructure copies from it, and is
        /// then unpinned. Any exception, such as a T with no marshalled layout, gives default(T).
        /// </summary>
        public static T GetStruct<T>()
        {
            T rsTemp;

            try
            {
                byte[] structBytes = new byte[Marshal.SizeOf(typeof(T))];

                GCHandle ghStruct = GCHandle.Alloc(structBytes, GCHandleType.Pinned);
                rsTemp = (T)Marshal.PtrToStructure(ghStruct.AddrOfPinnedObject(), typeof(T));
                ghStruct.Free();

                return rsTemp;
            }
            catch (Exception)
            {            	
            }

            return default(T);
        }

        protected void CorrectPinInstanceValue(XmlArchive ar, Pin pin)
        {
            // we need to correct the pin info when we have an instance and the value is actually the array
            // the intial setup for the pin is only the AppID/Array/Index so we need to adjust those values here
            if (ar.CurrentInstance >= 0 && pin != null)
            {
                if (pin.Address != null)
                {
                    pin.Address.Instance = (byte)ar.CurrentInstance;
                }
            }
        }

        /// <summary>
        /// Base blocks have no help text; subclasses override this to supply their own.
        /// </summary>
        public virtual String HelpString()
        {
            return String.Empty;
        }

        /// <summary>
        /// Hashes a string built from Name and Type, matching Equals; Name "N" and Type "T" hash "
        /// NT". Renaming a block changes its hash, so don't rename blocks while they are keys in a
        /// hash-based collection.
        /// </summary>
        public override int GetHashCode()
        {
            string str = string.Format(" {0}{1}", Name, Type);
            return str.GetHashCode();
        }

        /// <summary>
        /// Blocks are equal when Name and Type match, regardless of position, parent or GUID.
        /// Objects that are not blocks, and null, are never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool bReturn = false;

            if (obj is FunctionBlock)
            {
                FunctionBlock fb = obj as FunctionBlock;

                if ((this.Name == fb.Name) && (this.Type == fb.Type))
                {
                    bReturn = true;
                }                    
            }

            return bReturn;
        }

        public virtual void SerializeAll(XmlArchive ar, string strInstance)
        {
            // Hands the whole object to the archive, which stores it under the given instance
            // name.
            ar.SerializeClass<FunctionBlock>(strInstance, this);
        }

        /// <summary>
        /// The XML form stores position and size in units of one default block at the current
        /// parent scale. A block at x 192 in a parent with scale 2 stores X as 192 / (2 × 96) = 1.
        /// Reading multiplies back by SerializeInBlockScaleFactor instead, so the same file can
        /// load at a different scale.
        /// </summary>
        public virtual void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                ar.Write("Name", m_strName);

                double dCurrentBlockScale = 1.0;

                if (m_parent != null)
                    dCurrentBlockScale = m_parent.BlockScale;

                double padX = m_dX / (dCurrentBlockScale * FunctionBlock.c_dDefaultWidth);
                double padY = m_dY / (dCurrentBlockScale * FunctionBlock.c_dDefaultHeight);
                double padW = m_dWidth / (dCurrentBlockScale * FunctionBlock.c_dDefaultWidth);
                double padH = m_dHeight / (dCurrentBlockScale * FunctionBlock.c_dDefaultHeight);

                ar.Write("X", padX);
                ar.Write("Y", padY);

                ar.Write("Width", padW);
                ar.Write("Height", padH);

                ar.Write("Comment", m_strComment);
                ar.Write("Register", m_iRegister);
            }
            else
            {
                ar.Read("Name", ref m_strName);

                double dCurrentBlockScale = FunctionBlock.SerializeInBlockScaleFactor;

                ar.Read("X", ref m_dX);
                ar.Read("Y", ref m_dY);

                ar.Read("Width", ref m_dWidth);
                ar.Read("Height", ref m_dHeight);

                m_dX *= dCurrentBlockScale * FunctionBlock.c_dDefaultWidth;
                m_dY *= dCurrentBlockScale * FunctionBlock.c_dDefaultHeight;
                m_dWidth *= dCurrentBlockScale * FunctionBlock.c_dDefaultWidth;
                m_dHeight *= dCurrentBlockScale * FunctionBlock.c_dDefaultHeight;

                // Header height comes from the default height at the load scale, not from the
                // loaded Height.
                m_dHeaderHeight = FunctionBlock.c_dDefaultHeight * dCurrentBlockScale * FunctionBlock.c_HeaderHeightFactor;

                ar.Read("Comment", ref m_strComment);
                ar.Read("Register", ref m_iRegister);
                // Assigning through the property copies the loaded register into every
                // array-assigned pin. A negative stored value leaves the pins unchanged.
                Register = m_iRegister;

                // Parent is set last, after the name has been read, so the uniqueness check in the
                // Parent setter applies to the loaded name.
                this.Parent = ar.ArchiveCFB;
            }
        }
        /// <summary>
        /// Copies the block by writing it to an in-memory binary Archive and reading it back. Both
        /// archives get the same parent and program, so the copy resolves to the same context. The
        /// copy carries only what Serialize and the Archive write.
        /// </summary>
        public virtual FunctionBlock CreateDeepCopy()
        {
            MemoryStream ms = new MemoryStream(4096);
            ms.SetLength(0);
            Archive ar = new Archive(ms, true);
            ar.ArchiveCFB = this.Parent;
            ar.ArchiveProg = this.AssignedProgram;
            ar.Write(this);
            byte[] bytes = ms.ToArray();
            ar.Close();

            ms = new MemoryStream(bytes);
            ar = new Archive(ms, false);
            ar.ArchiveCFB = this.Parent;
            ar.ArchiveProg = this.AssignedProgram;
            FunctionBlock fb = ar.Read<FunctionBlock>();
            ar.Close();

            return fb;
        }

        /// <summary>
        /// Binary form: colours as A, R, G, B bytes, then header height, height, width, X, Y,
        /// register, comment, name and type. The read branch must consume the fields in exactly
        /// this order. Positions here are raw canvas units, not the scaled units used by
        /// SerializeBody.
        /// </summary>
        public virtual void Serialize(Archive ar)
        {
            if (ar.IsStoring)
            {
                ar.Write(m_color.A);
                ar.Write(m_color.R);
                ar.Write(m_color.G);
                ar.Write(m_color.B);

                ar.Write(m_colorFont.A);
                ar.Write(m_colorFont.R);
                ar.Write(m_colorFont.G);
                ar.Write(m_colorFont.B);

                ar.Write(m_dHeaderHeight);
                ar.Write(m_dHeight);
                ar.Write(m_dWidth);
                ar.Write(m_dX);
                ar.Write(m_dY);
                
                ar.Write(m_iRegister);

                ar.Write(m_strComment);
                ar.Write(m_strName);
                ar.Write(m_strType);
            }
            else
            {
                byte a = ar.ReadByte();
                byte r = ar.ReadByte();
                byte g = ar.ReadByte();
                byte b = ar.ReadByte();

                m_color = Color.FromArgb(a,r,g,b);

                a = ar.ReadByte();
                r = ar.ReadByte();
                g = ar.ReadByte();
                b = ar.ReadByte();

                m_colorFont = Color.FromArgb(a,r,g,b);

                m_dHeaderHeight = ar.ReadDouble();
                m_dHeight = ar.ReadDouble();
                m_dWidth = ar.ReadDouble();
                m_dX = ar.ReadDouble();
                m_dY = ar.ReadDouble();
                
                m_iRegister = ar.ReadInt32();

                m_strComment = ar.ReadString();
                m_strName = ar.ReadString();
                m_strType = ar.ReadString();

                // Setting Parent after the name runs the uniqueness check, so a copy read into the
                // same parent can get a different name.
                this.Parent = ar.ArchiveCFB;
            }
        }

        public override string ToString()
        {
            return m_strName;
        }

        /// <summary>
        /// Asks the parent for a unique name, keeping the proposed one when it is free. Without a
        /// parent the proposal is returned unchanged.
        /// </summary>
        public string EnsureUniqueNameWithoutRefFixing(string strProposedName)
        {
            string strReturn = strProposedName;

            if (m_parent != null)
            {
                strReturn = ComplexFunctionBlock.GenerateUniqueName(m_parent, this, strProposedName, NamingStrategy.UseNameGivenIfAvailable);
            }

            return strReturn;
        }
        /// <summary>
        /// Makes the same GenerateUniqueName call as EnsureUniqueNameWithoutRefFixing.
        /// </summary>
        public string EnsureUniqueName(string strProposedName)
        {
            string strReturn = strProposedName;

            if (m_parent != null)
            {
                // Create unique name ignores "this" fb's name but also scopes to a complex fb.
                strReturn = ComplexFunctionBlock.GenerateUniqueName(m_parent, this, strProposedName, NamingStrategy.UseNameGivenIfAvailable);
            }

            return strReturn;
        }

        /// <summary>
        /// Calls to this method are dropped from builds without the DEBUG symbol, so the status
        /// text changes only in debug builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public virtual void UpdateDebugInfo()
        {
            MainWindow.Window.StatusText.Text = Name + " selected";
        }

        /// <summary>
        /// Hook run when the block is dropped on a canvas; the base does nothing.
        /// </summary>
        public virtual void OnDrop(PageCanvas canvas)
        {

        }

        /// <summary>
        /// Two output blocks are the same when this block's output address is non-null and equals
        /// the other's. Two variable blocks defer to VariableFunctionBlock.Equals. Any other
        /// pairing, including mixed kinds or a null address, gives false.
        /// </summary>
        public bool IsSameFunctionBlockAs(FunctionBlock fb)
        {
            if (this is IOutput && fb is IOutput)
            {
                if ((this as IOutput).Output.Address != null)
                    return (this as IOutput).Output.Address.Equals((fb as IOutput).Output.Address);
            }
            else if (this is VariableFunctionBlock && fb is VariableFunctionBlock)
            {
                return (this as VariableFunctionBlock).Equals(fb as VariableFunctionBlock);
            }

            return false;
        }
    }

}
