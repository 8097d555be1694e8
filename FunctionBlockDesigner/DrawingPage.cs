/*
 * Paints the background of one complex block's drawing area as a DrawingVisual. The layers are an
 * optional two-tone grid, page-break lines worked out from the block's paper size and margins,
 * and, when tiles are shown, every tile of the canvas's plane with optional stitch lines, tile
 * names or route lengths. UpdateSize does all of the painting, reading sizes and print settings
 * from the ComplexFunctionBlock and the grid and break switches from the PageCanvas. The
 * constructor and the two tile setters call it. The tile flags are static, so a setter on one page
 * changes how every page draws, but only that page repaints at once. Clone makes a new page and
 * flattens this page's child visuals into one child.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FunctionBlockDesigner
{
    public class DrawingPage : DrawingVisual
    {

        #region Attributes

        #region Private, Static

        /// <summary>
        /// These are the light and darker greys of the grid. Odd-numbered lines are light and even
        /// ones darker, so the darker lines mark every second grid step.
        /// </summary>
        private static Brush brushGrid1 = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 242, 242, 242));
        private static Brush brushGrid2 = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 212, 212, 212));
        private static Pen   s_penBorder = new Pen(Brushes.Black, 1);
        private static Pen   s_penGrid1  = new Pen(brushGrid1, 1);
        private static Pen   s_penGrid2  = new Pen(brushGrid2, 1);
        private static Pen   s_penStitch1 = new Pen(Brushes.Green, 1);
        private static Pen   s_penStitch2 = new Pen(Brushes.Blue, 1);
        private static Pen   s_penPageBreak = new Pen(Brushes.Orange, 3);
        /// <summary>
        /// The alpha of 128 makes the tile outline half-transparent red, so the routing layer stays
        /// visible over the grid.
        /// </summary>
        private static Pen   s_penTile = new Pen(new SolidColorBrush(Color.FromArgb(128, 255, 0, 0)), 1);
        private static Brush s_brushTile = new SolidColorBrush(Color.FromArgb(100, 192, 192, 192));
        /// <summary>
        /// These flags are shared by all DrawingPage instances, and they all start false.
        /// </summary>
        private static bool  s_bShowTileNumbers = false;
        private static bool  s_bShowTiles = false;
        private static bool s_bDrawStitches = false;
        #endregion //Private, Static

        #region Private

        private PageCanvas m_canvas = null;
        private ComplexFunctionBlock m_complexFunctionBlock = null;

        #endregion //Private

        #region Public

        public bool ShowTileNumbers
        {
            get { return s_bShowTileNumbers; }
            // Only this page repaints now. Other pages pick up the shared flag on their next
            // UpdateSize.
            set
            {
                s_bShowTileNumbers = value;
                UpdateSize();
            }
        }

        public bool ShowTiles
        {
            get { return s_bShowTiles; }
            // This setter behaves like ShowTileNumbers: the flag is static, but only this page is
            // redrawn right away.
            set
            {
                s_bShowTiles = value;
                UpdateSize();
            }
        }

        public ComplexFunctionBlock ComplexFunctionBlock
        {
            get { return m_complexFunctionBlock; }
        }

        #endregion //Public

        #endregion //Attributes


        #region Constructor

        //---------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>        
        public DrawingPage( ComplexFunctionBlock block, PageCanvas canvas )
        {
            m_canvas = canvas;
            // Both references are stored before UpdateSize runs, because it reads the page size
            // from the block and the grid size from the canvas.
            m_complexFunctionBlock = block;
            UpdateSize();
        }

        #endregion //Constructor

        #region Methods


        #region Public

        //---------------------------------------------------------------------------
        public void UpdateSize()
        {
            // RenderOpen replaces all earlier content of this visual. Each call repaints grid,
            // page breaks and tiles from scratch in that order, and later layers lie on top.
            double dHeight = m_complexFunctionBlock.DrawingPageHeight;
            double dWidth = m_complexFunctionBlock.DrawingPageWidth;
            double dGridSize = m_canvas.GridSize ;
            
            Rect rectBlock = new Rect(0, 0, dWidth, dHeight);

            using( DrawingContext dc = this.RenderOpen() )
            {
                if( m_canvas.ShowGrid == true )
                {
                    dc.DrawRectangle(Brushes.White, null, rectBlock);
                    
                    Point pt1 = new Point( 0, 0 );
                    Point pt2 = new Point( 0, dHeight ); 

                    bool bDrawAllGridPixels = true;

                    // When the block is zoomed out (BlockScale below 1), the light odd lines are
                    // skipped and only the darker even lines are drawn, which thins the grid.
                    if( m_complexFunctionBlock != null && m_complexFunctionBlock.BlockScale < 1 )
                        bDrawAllGridPixels = false;

                    if( bDrawAllGridPixels )
                    {
                        // The light vertical lines sit at odd multiples of the grid size. The loop
                        // stops below (int)(width / grid): width 1000 and grid 10 give i from 1 to
                        // 99, so no line falls on the right border.
                        for( int i = 1; i < (int)(dWidth / dGridSize); ++i )
                        {
                            pt1.X = i * dGridSize;
                            pt2.X = pt1.X;

                            if( i % 2 == 1 )
                                dc.DrawLine(s_penGrid1, pt1, pt2);
                        }
                    }

                    pt1.X = 0;
                    pt2.X = dWidth;

                    // Horizontal lines follow the same rule: odd i is light and drawn only at full
                    // detail, even i is darker and always drawn.
                    for( int i = 1; i < (int)(dHeight / dGridSize); ++i )
                    {
                        pt1.Y = i * dGridSize;
                        pt2.Y = pt1.Y;

                        if( i % 2 == 1 )
                        {
                            if( bDrawAllGridPixels )
                                dc.DrawLine(s_penGrid1, pt1, pt2);
                        }
                        else
                            dc.DrawLine(s_penGrid2, pt1, pt2);
                    }

                    pt1.Y = 0;
                    pt2.Y = dHeight;

                    // A second pass over the columns draws the darker vertical lines at even
                    // multiples, at any scale.
                    for( int i = 1; i < (int)(dWidth / dGridSize); ++i )
                    {
                        pt1.X = i * dGridSize;
                        pt2.X = pt1.X;

                        if( i % 2 == 0 )
                            dc.DrawLine(s_penGrid2, pt1, pt2);
                    }

                    // The border is drawn after the grid so no grid line covers it. The white fill
                    // was drawn first.
                    dc.DrawRectangle(null, s_penBorder, rectBlock);
                }
                else
                {
                    // Wipe it off with a white rectangle
                    dc.DrawRectangle(Brushes.White, s_penBorder, rectBlock);
                }

                if( m_canvas.ShowPageBreaks )
                {
                    if( m_complexFunctionBlock != null )
                    {
                        // Initial orientation from the paper size. 
                        double dPageWidth;
                        double dPageHeight;

                        // In landscape the paper's height becomes the page width, and the other
                        // way round.
                        if( m_complexFunctionBlock.PrinterPageIsLandscape )
                        {
                            dPageWidth = m_complexFunctionBlock.PaperSize.HeightInWpfPixels;
                            dPageHeight = m_complexFunctionBlock.PaperSize.WidthInWpfPixels;
                        }
                        else
                        {
                            dPageHeight = m_complexFunctionBlock.PaperSize.HeightInWpfPixels;
                            dPageWidth = m_complexFunctionBlock.PaperSize.WidthInWpfPixels;
                        }

                        Point pt1 = new Point(0, 0);
                        Point pt2 = new Point(0, dHeight);

                        double dWidthWithoutMargin = dPageWidth - (m_complexFunctionBlock.PrintMarginLeft + m_complexFunctionBlock.PrintMarginRight);

                        // A break falls at each multiple of the printable width (paper width minus
                        // left and right margins). The tiny subtraction keeps a break off the far
                        // edge when the width is an exact multiple: width 1632 with printable
                        // width 816 gives 2 - 1e-7, which truncates to 1, so there is one break at
                        // 816.
                        for( int i = 1; i <= (int)((dWidth / dWidthWithoutMargin)-.0000001); ++i )
                        {
                            pt1.X = i * dWidthWithoutMargin;
                            pt2.X = pt1.X;
                            dc.DrawLine(s_penPageBreak, pt1, pt2);
                        }

                        pt1 = new Point(0, 0);
                        pt2 = new Point(dWidth, 0);

                        double dHeightWithoutMargin = dPageHeight - (m_complexFunctionBlock.PrintMarginTop + m_complexFunctionBlock.PrintMarginBottom);

                        // Horizontal breaks use the printable height in the same way. For example,
                        // height 2000 with printable height 960 gives about 2.08, which truncates
                        // to 2, so there are breaks at 960 and 1920.
                        for( int i = 1; i <= (int)(dHeight / dHeightWithoutMargin - .0000001); ++i )
                        {
                            pt1.Y = i * dHeightWithoutMargin;
                            pt2.Y = pt1.Y;
                            dc.DrawLine(s_penPageBreak, pt1, pt2);
                        }
                    }
                }

                if( s_bShowTiles )
                {
                    foreach( Tile tile in m_canvas.Plane.Tiles )
                    {
                        // Space tiles get only the translucent red outline. Other tiles are also
                        // filled with translucent grey.
                        if( tile.IsSpaceTile )
                        {
                            // Just outline it in red so it can be seen here
                            dc.DrawRectangle(null, s_penTile, new Rect(tile.X, tile.Y, tile.Width, tile.Height));
                        }
                        else
                        {
                            dc.DrawRectangle(s_brushTile, s_penTile, new Rect(tile.X, tile.Y, tile.Width, tile.Height));
                        }

                        // Each stitch runs from just inside this tile's edge to the facing edge of
                        // the linked neighbour, inset 2 to 4 units so the lines stay clear of the
                        // outlines. Links along the left and top edges are green and those along
                        // the right and bottom edges are blue.
                        if (s_bDrawStitches)
                        {
                            Tile leftTop = tile.LeftTop;

                            if (leftTop != null)
                            {                                
                                dc.DrawLine(s_penStitch1, new System.Windows.Point(tile.X + 4, tile.Y + 2), new System.Windows.Point(tile.X + 4, leftTop.Bottom - 2));
                            }

                            Tile rightTop = tile.RightTop;

                            if (rightTop != null)
                            {
                                dc.DrawLine(s_penStitch2, new System.Windows.Point(tile.Right - 4, tile.Y + 2), new System.Windows.Point(tile.Right - 4, rightTop.Bottom - 2));
                            }

                            Tile leftBottom = tile.LeftBottom;

                            if (leftBottom != null)
                            {
                                dc.DrawLine(s_penStitch1, new System.Windows.Point(tile.X + 4, tile.Bottom - 2), new System.Windows.Point(tile.X + 4, leftBottom.Y + 2));
                            }

                            Tile rightBottom = tile.RightBottom;

                            if (rightBottom != null)
                            {
                                dc.DrawLine(s_penStitch2, new System.Windows.Point(tile.Right - 4, tile.Bottom - 2), new System.Windows.Point(tile.Right - 4, rightBottom.Y + 2));
                            }

                            Tile topLeft = tile.TopLeft;

                            if (topLeft != null)
                            {                                                                
                                dc.DrawLine(s_penStitch1, new System.Windows.Point(tile.X + 2, tile.Y + 4), new System.Windows.Point(topLeft.Right - 2, tile.Y + 4));
                            }

                            Tile bottomLeft = tile.BottomLeft;

                            if (bottomLeft != null)
                            {
                                dc.DrawLine(s_penStitch2, new System.Windows.Point(tile.X + 2, tile.Bottom - 4), new System.Windows.Point(bottomLeft.Right - 2, tile.Bottom - 4));
                            }

                            Tile topRight = tile.TopRight;

                            if (topRight != null)
                            {
                                dc.DrawLine(s_penStitch1, new System.Windows.Point(tile.Right + 2, tile.Y + 4), new System.Windows.Point(topRight.X - 2, tile.Y + 4));
                            }

                            Tile bottomRight = tile.BottomRight;

                            if (bottomRight != null)
                            {
                                dc.DrawLine(s_penStitch2, new System.Windows.Point(tile.Right + 2, tile.Bottom - 4), new System.Windows.Point(bottomRight.X - 2, tile.Bottom - 4));
                            }

                           
                        }

                        // The tile name is repeated in the corners as space allows. The top-right
                        // copy needs a width above three text widths. The bottom copies also need
                        // a height above 2.4 text heights. Tiles wider than 1000 get extra copies
                        // at the horizontal middle.
                        if( s_bShowTileNumbers )
                        {
                            string str = tile.Name;
                            FormattedText ftxt = FunctionBlock.FormatText(str);                            
                            dc.DrawText(ftxt, new Point(tile.X + 1.7, tile.Y + 1.7));

                            if (tile.Width > ftxt.Width * 3)
                            {
                                dc.DrawText(ftxt, new Point(tile.Right - ftxt.Width - 1.7, tile.Y + 1.7));

                                if (tile.Height > ftxt.Height * 2.4)
                                {
                                    dc.DrawText(ftxt, new Point(tile.Right - ftxt.Width - 1.7, tile.Bottom - ftxt.Height - 1.7));
                                    dc.DrawText(ftxt, new Point(tile.X + 1.7, tile.Bottom - ftxt.Height - 1.7));
                                }

                                if (tile.Width > 1000)
                                {
                                    double dx = tile.X + tile.Width / 2;
                                    dc.DrawText(ftxt, new Point(dx, tile.Y + 1.7));

                                    if (tile.Height > ftxt.Height * 2.4)
                                    {
                                        dc.DrawText(ftxt, new Point(dx, tile.Bottom - ftxt.Height - 1.7));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Display route length in the corners 
                            if (tile.TotalDistance > 0 && tile.RoutingPass == Connector.MostRecentRoutingPass - 1)
                            {
                                // Only tiles with a positive distance that were visited in the
                                // pass just before Connector.MostRecentRoutingPass show their
                                // length, rounded to whole units by F0. There is no top-right copy
                                // unless the tile is wider than three text widths.
                                FormattedText ftxt = FunctionBlock.FormatText(String.Format("{0:F0}", tile.TotalDistance));
                                dc.DrawText(ftxt, new Point(tile.X + 1.7, tile.Y + 1.7));

                                if (tile.Width > ftxt.Width * 3)
                                {
                                    dc.DrawText(ftxt, new Point(tile.Right - ftxt.Width - 1.7, tile.Y + 1.7));
                                }
                                
                                if (tile.Width > 1000)
                                {
                                    double dx = tile.X + tile.Width / 2;
                                    dc.DrawText(ftxt, new Point(dx, tile.Y + 1.7));

                                    if (tile.Height > ftxt.Height * 2.4)
                                    {
                                        dc.DrawText(ftxt, new Point(dx, tile.Bottom - ftxt.Height - 1.7));
                                    }
                                }
                            
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The copy builds a new page over the same block and canvas, then adds one child visual
        /// holding the drawings of this page's block visuals, each at its place.
        /// </summary>
        public DrawingPage Clone()
        {
            // The new page paints its own background from the current block and canvas settings,
            // so the copy matches this page only while those settings stay the same.
            DrawingPage canvas = new DrawingPage(m_complexFunctionBlock, m_canvas);
            canvas.UpdateSize();

            DrawingVisual v1 = new DrawingVisual();
            // Drawing every child into one DrawingVisual turns the copy's child tree into a single
            // child that holds all their drawings.
            using (DrawingContext dc = v1.RenderOpen())
            {
                DrawChildren(dc, this);
            }

            canvas.Children.Add(v1);

            return canvas;
        }

        /// <summary>
        /// Draws the drawings of the visual's children, and of theirs, under their transforms.
        /// </summary>
        private static void DrawChildren(DrawingContext dc, ContainerVisual visual)
        {
            // Only DrawingVisual children are drawn, and any other kind of visual is skipped along
            // with its subtree. Each pushed transform is popped only after recursing, so a child's
            // Transform also applies to everything beneath it.
            foreach (Visual child in visual.Children)
            {
                DrawingVisual dv = child as DrawingVisual;
                if (dv != null)
                {
                    if (dv.Transform != null)
                    {
                        dc.PushTransform(dv.Transform);
                    }
                    dc.DrawDrawing(dv.Drawing);
                    DrawChildren(dc, dv);
                    if (dv.Transform != null)
                    {
                        dc.Pop();
                    }
                }
            }
        }


        #endregion //Public

        #region Protected


        #endregion //Protected

        #region Private
        #endregion //Private

        #endregion //Methods
    }
}
