/*
 * Base class for blocks that expose an inner Input pin, owned by this block, as a ComplexOutputPin
 * whose label follows the block name and whose owner is set to Parent on binary load. The block
 * draws itself as an arrow-shaped outline widened to fit its title, with one input pin hook at
 * mid-height. It reports that it takes no part in device upload. Subclasses replace both pins with
 * typed ones in their constructors and add XML serialization of their own.
 */
namespace FunctionBlockDesigner
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Globalization;
    using System.Windows.Markup;

    public abstract class ComplexOutputBase : FunctionBlock
    {
        protected Pin m_input;
        protected Pin m_complexOutputPin;

        /// <summary>
        /// Shared by all instances, and BorderGeometry overwrites it on every read, so it holds the
        /// outline of whichever block read it last.
        /// </summary>
        protected static PathGeometry s_geometryBorder = null;

        public override string ImageResourcePath { get { return "images\\CFB_Output.gif"; } }

        [FBConfigurableProperty( SortOrder = 1 )]
        public Pin Input { get { return m_input; } set { m_input = value; } }

        [FBConfigurableProperty( SortOrder = -9999 )]
        public override string Name
        {
            get { return m_strName; }
            set
            {
                // The trimmed name is copied to the output pin label whenever that pin exists,
                // keeping the label and the name in step.
                m_strName = value.Trim();
                if( m_complexOutputPin != null ) { m_complexOutputPin.Label = m_strName; }
            }
        }

        [ExternalAssignment]
        [FBConfigurableProperty(SortOrder = 2, Description = "Output")]
        public Pin ComplexOutputPin { get { return m_complexOutputPin; } set { m_complexOutputPin = value; } }

        protected PathGeometry BorderGeometry
        {
            get
            {
                // A fresh geometry at origin (0,0) is built on every read rather than reused.
                s_geometryBorder = GeneratePathGeometry( 0, 0 );
                return s_geometryBorder;
            }
        }

        public ComplexOutputBase()
            : base()
        {
            m_color = System.Windows.Media.Color.FromArgb( 255, 255, 255, 240 );

            m_input = new Pin( this, PinType.None, "Input" );

            // The output pin starts with no owning block and takes the current Name as its label.
            m_complexOutputPin = new Pin( null, PinType.None, Name );

            // The fixed height of 24 also sets the depth of the arrow tip, because
            // GeneratePathGeometry uses the height as the x offset where the flat top begins.
            m_dHeight = 24;
        }


        /// <summary>
        /// Traces a closed five-sided arrow pointing left. It starts at the mid-left tip and runs
        /// across the top from x = height to the full width. It then goes down the right edge, back
        /// along the bottom to x = height, and returns to the tip. With height 24 and width 96 at
        /// offset (0,0) the points are (0,12), (24,0), (96,0), (96,24), (24,24), (0,12).
        /// </summary>
        private PathGeometry GeneratePathGeometry( double dOffsetX, double dOffsetY )
        {
            var pathGeometry = new PathGeometry();

            var lineSeg1 = new LineSegment( new Point( dOffsetX + m_dHeight, dOffsetY ), true );
            var lineSeg2 = new LineSegment( new Point( dOffsetX + m_dWidth, dOffsetY ), true );
            var lineSeg3 = new LineSegment( new Point( dOffsetX + m_dWidth, dOffsetY + m_dHeight ), true );
            var lineSeg4 = new LineSegment( new Point( dOffsetX + m_dHeight, dOffsetY + m_dHeight ), true );
            var lineSeg5 = new LineSegment( new Point( dOffsetX, dOffsetY + ( m_dHeight / 2 ) ), true );

            var pathFig = new PathFigure();
            pathFig.StartPoint = new Point( dOffsetX, dOffsetY + ( m_dHeight / 2 ) );
            pathFig.Segments.Add( lineSeg1 );
            pathFig.Segments.Add( lineSeg2 );
            pathFig.Segments.Add( lineSeg3 );
            pathFig.Segments.Add( lineSeg4 );
            pathFig.Segments.Add( lineSeg5 );

            pathGeometry.Figures.Add( pathFig );

            return pathGeometry;
        }


        public override bool IsUploadedToDevice()
        {
            // do not participate in code generation
            return false;
        }


        #region FunctionBlock Overrides

        public override string HelpString()
        {
            return "Complex Output.";
        }


        // This virtual function allows function blocks to render any sort of block
        // Most function blocks are normal block shape, some are special like the Complex FB Parent
        internal override void RenderBlock( DrawingContext dc, double dX, double dY, double dBlockWidth, double dBlockHeight )
        {
            // Note in the advanced style we ignore dBlockWidth, dBlockHeight becuse we want to use the block
            // dimensions not the passed in ones.

            var arrowPen = new Pen( System.Windows.Media.Brushes.Black, 1 );
            // Color is a struct, so setting alpha on the copy forces a fully opaque fill while
            // leaving m_color unchanged.
            var tmpc = m_color;
            tmpc.A = 255;
            var brushFBColor = new SolidColorBrush( tmpc );

            if( s_bShowBlocks )
            {
                PathGeometry arrowGeometry = BorderGeometry;
                // The shared origin geometry is used only when drawing at (0,0); any other offset
                // builds a new geometry at that position.
                if( ( dX != 0 ) || ( dY != 0 ) ) { arrowGeometry = GeneratePathGeometry( dX, dY ); }
                dc.DrawGeometry( brushFBColor, arrowPen, arrowGeometry );
            }
        }


        // This virtual function allows function blocks to render a highlight around themselves.
        internal override void RenderBlockHighlight( DrawingContext dc, double dX, double dY, double dBlockWidth, double dBlockHeight, System.Windows.Media.Pen pen )
        {
            if( s_bShowBlocks )
            {
                PathGeometry arrowGeometry = BorderGeometry;
                if( ( dX != 0 ) || ( dY != 0 ) ) { arrowGeometry = GeneratePathGeometry( dX, dY ); }
                dc.DrawGeometry( null, pen, arrowGeometry );
            }
        }


        // This function is called when the FunctionBlock is to be rendered onto the canvas.
        // Render this FunctionBlock and its current state onto the visual returned.
        internal override void Render( FunctionBlockVisual visual, System.Windows.Media.DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY )
        {
            double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            var brushFont = new SolidColorBrush( m_colorFont );

            string strLevel = LongName;

            // At heights of 1 or more the font size is the title size times the scale; below 1 it
            // is also multiplied by the height.
            var txtTitleText = new FormattedText( strLevel, CultureInfo.GetCultureInfo( "en-us" ), FlowDirection.LeftToRight, new Typeface( "Verdana" ), ( m_dHeight >= ( double )1 ) ? s_dTitleFontSize * dScale : s_dTitleFontSize * ( m_dHeight * dScale ), brushFont );

            // The width grows to the title width plus twice its line height once the title is
            // wider than 70% of 96 scaled units; otherwise it is 96 scaled units. Example at scale
            // 1: a title 80 wide and 12 high exceeds 67.2, giving a width of 104.
            if( txtTitleText.Width > ( 96 * dScale * 0.7 ) ) { m_dWidth = ( txtTitleText.Width + ( 2 * txtTitleText.Height ) ); }
            else { m_dWidth = ( 96 * dScale ); }

            // The width is already updated at this point, so it changes even when blocks are
            // hidden.
            if( s_bShowBlocks )
            {
                // Render the outline of the block...
                RenderBlock( dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight );

                // Render the highlight
                if( iHighlight > 0 ) { RenderBlockHighlight( dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight, s_penHighlight ); }

                // draw the name
                dc.DrawText( txtTitleText, new Point( dOffsetX + ( 15 * dScale ), dOffsetY + ( 5 * dScale ) ) );

                // draw input pin label & visual & hook
                var visualInput = new InputPinVisual( this, m_input, 0 );
                // The input pin visual always gets a transparent hit rectangle; when pins are
                // shown it also gets a glow square and a small black hook. It is then added as a
                // child of the block's visual.
                using( DrawingContext dcInput = visualInput.RenderOpen() )
                {
                    dcInput.DrawRectangle( s_brushTransparent, null,
                        new Rect( dOffsetX - ( ( ( 18 * dScale ) ) / 2 ), dOffsetY + GetInputPinYValue( 0 ) - 6, 27 * dScale, 12 * dScale ) );

                    if( s_bShowPins )
                    {
                        dcInput.DrawRectangle( s_brushGlowBadPin, null,
                            new Rect( dOffsetX - ( ( ( 18 * dScale ) ) / 2 ),
                                      dOffsetY + GetInputPinYValue( 0 ) - ( 6 * dScale ), 12 * dScale, 12 * dScale ) );

                        dcInput.DrawRectangle( System.Windows.Media.Brushes.Black, null,
                            new Rect( dOffsetX - ( 6 * dScale ),
                                dOffsetY + GetInputPinYValue( 0 ) - ( ( 6 * dScale ) / 2 ), 6 * dScale, 6 * dScale ) );
                    }
                }
                visual.Children.Add( visualInput );
            }
        }


        protected override double GetInputPinYValue( int uiZeroBasedPinLocation )
        {
            // Every input pin sits at mid-height, whatever index is passed.
            return m_dHeight / 2;
        }


        public override void OnDrop( PageCanvas canvas )
        {
            base.OnDrop( canvas );
        }


        // This function is called when the functionblock is to return its inputs relative to model space.
        public override List<Pin> GetInputs( bool bRefresh )
        {
            return new List<Pin> { m_input };
        }
        #endregion


        #region Serializing

        /// <summary>
        /// Stores and loads in the same order: base data, input pin, then output pin. On load the
        /// input is rebound to this block and the output pin to Parent.
        /// </summary>
        public override void Serialize( TorbeFen.Archive ar )
        {
            base.Serialize( ar );

            if( ar.IsStoring )
            {
                ar.Write( m_input );
                ar.Write( m_complexOutputPin );
            }
            else
            {
                ar.Read( ref m_input );
                m_input.FunctionBlock = this;
                ar.Read( ref m_complexOutputPin );
                m_complexOutputPin.FunctionBlock = Parent;
            }
        }
        #endregion
    }
}
