/*
 * Shows one complex function block's contents as a zoomable, pannable diagram and turns mouse,
 * keyboard and drag-and-drop input into edits of that block. Assigning ComplexFunctionBlock
 * rebuilds the single DrawingPage child, subscribes to the block's add, delete and selection
 * events, creates a visual for every block and registers each non-connector as a tile in the Plane
 * used for routing. Page coordinates map to canvas pixels through the block's LookAt centre and
 * ZoomFactor, in CanvasToPage, PageToCanvas and UpdateDrawingTransform. On a drop, positions snap
 * to the grid, HandleConnectorEnds attaches connector ends to pins found by hit testing, and
 * UpdateTiles then RerouteAllConnectors refresh tiles, routes and line-crossing hops. Collapse and
 * expand move blocks between a complex block and its parent, adding or removing complex input and
 * output blocks at the boundary.
 */
using System ;
using System.Collections.Generic ;
using System.Linq ;
using System.Windows ;
using System.Windows.Controls ;
using System.Windows.Media ;
using System.Windows.Media.Animation ;
using System.Windows.Input ;
using System.Windows.Resources ;
using System.Windows.Shapes ;
using System.Windows.Documents ;
using System.Windows.Ink;

namespace FunctionBlockDesigner
  {
  /// <summary>
  /// A Canvas whose only visual child is the DrawingPage. All block visuals live in that page and
  /// are tracked in m_lstVisuals, so the same block can be found again for redraws, moves and
  /// deletions.
  /// </summary>
  public class PageCanvas : System.Windows.Controls.Canvas
    {
    // The DragSource indicates where the current drag action is coming from
    public enum DragSourceEnum
      {
      /// <summary>
      /// With Toolbox, OnDragEnter scales the dragged block's height by the page's BlockScale and
      /// centres the preview on the cursor, and OnDrop selects the dropped block afterwards.
      /// </summary>
      Toolbox,
      /// <summary>
      /// Set by DragDropBlock and by the pin-drag starts in OnMouseLeftButtonDown. The preview
      /// offset is then taken from the mouse-down point, so the block stays under the spot where it
      /// was grabbed.
      /// </summary>
      WorkArea,
      /// <summary>
      /// The default. It is restored in the finally block after every DoDragDrop started here and
      /// in OnDragLeave, so a later drag from outside is not mistaken for a work-area drag.
      /// </summary>
      Outside
      }

    public delegate void FunctionBlockSelectedDelegate(FunctionBlock block);

    #region Public Event Types
    /// <summary>
    /// Receives the block's ZoomFactor after ZoomIn, ZoomOut, ZoomPage or a parsed zoom string
    /// changes it, and when a new complex block is assigned.
    /// </summary>
    public delegate void ZoomChangedHandler(double dZoomFactor) ;
    /// <summary>
    /// Raised by CanvasFunctionBlockSet with the current block, which is null after the property is
    /// cleared.
    /// </summary>
    public delegate void ComplexFunctionBlockSetHandler(ComplexFunctionBlock complexBlock) ;
    #endregion // Public Event Types

    #region Protected Event Types
    /// <summary>
    /// Chosen by GetSizingPosition from a 3-unit band along a block's edges. The value picks both
    /// the cursor shape and which ResizeBlock methods OnMouseMove calls.
    /// </summary>
    protected enum SizingDirection
      {
      /// <summary>
      /// Outside every edge band; a press then starts a drag instead of a resize.
      /// </summary>
      None,
      Up,
      Down,
      Left,
      Right,
      UpLeft,
      UpRight,
      DownLeft,
      DownRight
      }
    #endregion // Protected Event Types

    #region Public Events
    public event ComplexFunctionBlockSetHandler ComplexFunctionBlockSet;
    public event ZoomChangedHandler ZoomChanged ;
    #endregion // Public Events

    #region Public Constants
    /// <summary>
    /// Lower zoom bound applied by ZoomOut and the mouse wheel. 1% in ValidateZoomPercentString
    /// corresponds to this value.
    /// </summary>
    public const double c_dMinZoomFactor = 0.01 ;
    /// <summary>
    /// Upper zoom bound. It also serves as the divisor that turns a percent into a factor:
    /// ZoomIn(12) gives 1 + 12/100 = 1.12, and "150%" becomes 1.5.
    /// </summary>
    public const double c_dMaxZoomFactor = 100.0 ;
    /// <summary>
    /// Base grid spacing, multiplied by BlockScale when a block is assigned. The unscaled value is
    /// also the smallest size a resize allows and sets the 1.4 × 12 = 16.8 page-unit radius used to
    /// grab connector ends.
    /// </summary>
    public const double c_dDefaultGridSize = 12.0 ;
    #endregion // Public Constants

    #region Construction
    public PageCanvas()
      {
      // Makes the canvas able to take keyboard focus. Every mouse-button branch of OnMouseDown
      // calls Focus, so Escape and C reach OnKeyDown afterwards.
      this.Focusable = true ;
      }
    #endregion // Construction

    #region Public Properties
    public ComplexFunctionBlock ComplexFunctionBlock 
      { 
      // The getter returns null until a block is assigned. Most routines test for null before
      // using it.
      get { return m_complexFunctionBlock ; } 
      // Assigning the same block again still runs every step below. BringSelectedToFront,
      // SendSelectedToBack and ResetSelectedConnectors rely on that to rebuild all visuals in the
      // new order.
      set 
        {
        // Unsubscribe from events for the old complex block
        if (m_complexFunctionBlock != null)
          {
          // Removing with a new delegate works because delegates compare equal when target and
          // method match. Without this the old block would keep calling into this canvas.
          m_complexFunctionBlock.FunctionBlockAdded   -= new ComplexFunctionBlock.FunctionBlockHandler(OnFunctionBlockAdded);
          m_complexFunctionBlock.FunctionBlockDeleted -= new ComplexFunctionBlock.FunctionBlockHandler(OnFunctionBlockDeleted);
          m_complexFunctionBlock.SelectionChanged     -= new ComplexFunctionBlock.SelectionChangedHandler(OnSelectionChanged);
          }

        // Stored before the old page is torn down. The helpers run further down read
        // m_complexFunctionBlock and so see the new block.
        m_complexFunctionBlock  = value ;

        // Destroy the old visuals
        if (m_drawingPage != null)
          {
          // The page is removed from both trees so WPF no longer renders or routes input to it.
          // VisualChildrenCount reports 0 until a new page is added.
          RemoveVisualChild(m_drawingPage);
          RemoveLogicalChild(m_drawingPage);
          m_drawingPage = null ;
          }

        // The old visuals belonged to the discarded page, so lookups through
        // GetFunctionBlockVisual must not find them any more.
        m_lstVisuals.Clear() ;

        if (m_complexFunctionBlock != null)
          {
          // For example, BlockScale 1.5 gives a 18-unit grid for snapping. Any GridSize set
          // earlier is overwritten here.
          m_dGridSize = c_dDefaultGridSize * m_complexFunctionBlock.BlockScale;
          // The page receives both the block and this canvas. It becomes the one visual child and
          // is where AddVisual puts every block visual.
          m_drawingPage = new DrawingPage(m_complexFunctionBlock, this) ;
          AddVisualChild(m_drawingPage) ;
          AddLogicalChild(m_drawingPage);

          // This clears the plane.
          m_plane.Clear() ;

          // Update the transformation matrix.
          UpdateDrawingTransform() ;

          // Each complex block keeps its own zoom and LookAt, so listeners learn the zoom of the
          // block now shown.
          if (ZoomChanged != null)
            ZoomChanged(m_complexFunctionBlock.ZoomFactor) ;

          // Subscribe to events from the new complex block
          m_complexFunctionBlock.FunctionBlockAdded   += new ComplexFunctionBlock.FunctionBlockHandler(OnFunctionBlockAdded);
          // Added blocks get visuals and tiles, deleted ones lose them, and selection changes
          // re-render the affected blocks.
          m_complexFunctionBlock.FunctionBlockDeleted += new ComplexFunctionBlock.FunctionBlockHandler(OnFunctionBlockDeleted);
          // Without this subscription, selection changes in the model would not redraw the
          // highlight.
          m_complexFunctionBlock.SelectionChanged     += new ComplexFunctionBlock.SelectionChangedHandler(OnSelectionChanged);

          // Existing blocks go through the same handler as later additions. A copy of the list is
          // iterated, so the loop does not depend on the live collection staying unchanged while
          // visuals are created.
          List<FunctionBlock> lstTemp = new List<FunctionBlock>(m_complexFunctionBlock.FunctionBlocks) ;
          foreach (FunctionBlock block in lstTemp)
            {
            OnFunctionBlockAdded(block) ;
            }

          // Now it's safe to nail the connectors down.
          RerouteAllConnectors() ;
          }

        // This informs the tool bar to update itself to reflect the current
        // set of blocks in the selected complex function block.
        CanvasFunctionBlockSet();
        }
      }

    /// <summary>
    /// Set from outside, for example by the toolbox, before a drag begins. It tells OnDragEnter and
    /// OnDrop how to position and select the dragged block.
    /// </summary>
    public DragSourceEnum DragSource
      {
      get { return m_dragSource ; }
      set { m_dragSource = value ; }
      }

    public DrawingPage DrawingPage
      {
      get { return m_drawingPage ; }
      }

    public Plane Plane
      {
      get { return m_plane ; }
      }

    /// <summary>
    /// UpdateDrawingTransform writes to this bar without a null check. It has to be assigned before
    /// a complex block is set or any zoom or pan happens.
    /// </summary>
    public System.Windows.Controls.Primitives.ScrollBar HorizontalScrollBar
      {
      get { return m_hScrollBar ; }
      set { m_hScrollBar = value ; }
      }

    /// <summary>
    /// Same requirement as the horizontal bar: UpdateDrawingTransform writes the vertical range and
    /// value on every call.
    /// </summary>
    public System.Windows.Controls.Primitives.ScrollBar VerticalScrollBar
      {
      get { return m_vScrollBar ; }
      set { m_vScrollBar = value ; }
      }
    #endregion // Public Properties

    #region Member Variables
    /// <summary>
    /// Set true when a drag starts from the work area or a new block is dropped, and reset on every
    /// left-button press.
    /// </summary>
    protected bool                  m_bIsDragDropTarget = false ;

    // Support dragging from the workarea
    private Point                   m_ptMouseLeftButtonDown = new Point(0, 0) ;
    /// <summary>
    /// Canvas pixel where the middle button went down. OnMouseMove pans relative to it, together
    /// with the LookAt saved at the same moment.
    /// </summary>
    private Point                   m_ptMouseMiddleButtonDown = new Point(0, 0) ;

    /// <summary>
    /// A point far off any canvas. The first DragOver after it always counts as movement, because
    /// OnDragOver ignores calls whose position equals the previous one.
    /// </summary>
    private Point                   m_ptDragOver = new Point(-100000.0, -100000.0) ;

    /// <summary>
    /// Half-transparent preview shown during a drag. It is created in OnDragEnter, moved in
    /// OnDragOver and removed on drop or leave.
    /// </summary>
    private FunctionBlockVisual     m_trackingVisual = null ;

    /// <summary>
    /// Rubber-band rectangle for box selection. It is redrawn on every mouse move and removed when
    /// the selection ends or is cancelled.
    /// </summary>
    private DrawingVisual            m_selectionVisual = null ;
    private DragSourceEnum          m_dragSource = DragSourceEnum.Outside ;

    /// <summary>
    /// Most recent hit test result, reused within the handler that produced it.
    /// </summary>
    private HitTestResult           m_htResult = null ;

    // Offset of the mouse from the top left of the block being dragged
    private double                  m_dTrackingOffsetX = 0.0 ;
    /// <summary>
    /// Together with the X value: where the cursor sits relative to the dragged block's top-left,
    /// in page units. The preview and the dropped block are placed at cursor minus this offset.
    /// </summary>
    private double                  m_dTrackingOffsetY = 0.0 ;

    // Block geometry at the start of a resize
    protected double                m_dOriginalSizingX = 0.0 ;
    /// <summary>
    /// Geometry captured at mouse down. Each mouse move resizes from these values plus the total
    /// mouse travel, so small moves do not build up rounding or snapping drift.
    /// </summary>
    protected double                m_dOriginalSizingY = 0.0 ;
    protected double                m_dOriginalSizingWidth = 0.0 ;
    protected double                m_dOriginalSizingHeight = 0.0 ;
    /// <summary>
    /// None outside a resize. Set together with m_sizingBlock in OnMouseLeftButtonDown.
    /// </summary>
    protected SizingDirection       m_sizingDirection = SizingDirection.None ;

    private System.Windows.Controls.Primitives.ScrollBar m_hScrollBar = null ;
    private System.Windows.Controls.Primitives.ScrollBar m_vScrollBar = null ;

    /// <summary>
    /// Mirrors what AddVisual put into the drawing page, including the preview and selection
    /// rectangle. GetFunctionBlockVisual searches it linearly and GetChildVisual indexes it in
    /// insertion order.
    /// </summary>
    private List <DrawingVisual> m_lstVisuals                    = new List<DrawingVisual>() ;

    // The visual
    protected DrawingPage   m_drawingPage                        = null ;

    // The transformation matrix
    private MatrixTransform m_transform                          = new MatrixTransform() ;
    /// <summary>
    /// Rebuilt on every UpdateDrawingTransform as a translation followed by a scale, then assigned
    /// to the drawing page.
    /// </summary>
    private TransformGroup m_transformGroup                      = new TransformGroup() ;
    #endregion // Member Variables

    #region Protected Constants
    /// <summary>
    /// Pen for the rubber-band rectangle. It is static, so every canvas shares it.
    /// </summary>
    protected static Pen            m_penSelection = new Pen(new SolidColorBrush(Color.FromArgb(255, 255, 0, 255)), 1.5) ;

    /// <summary>
    /// Drag formats this canvas accepts, tested in this order. The first one present in the data
    /// decides how OnDragEnter and OnDrop read it; if none is present, OnDragOver refuses the drop.
    /// </summary>
    protected static Type[] s_dragDropAcceptableTypes = new Type[]
      {
      typeof(ArrayFunctionBlock),
      typeof(BitFunctionBlock),
      typeof(CompareFunctionBlock),
      typeof(ComplexFunctionBlock),
      typeof(LagFunctionBlock),
      typeof(LeadFunctionBlock),
      typeof(LimitFunctionBlock),
      typeof(MathFunctionBlock),
      typeof(PeriodicFunctionBlock),
      typeof(PulseFunctionBlock),
      typeof(QueueFunctionBlock),
      typeof(RampFunctionBlock),
      typeof(ScaleFunctionBlock),
      typeof(SelectFunctionBlock),
      typeof(ExternalLocationFunctionBlock),
      typeof(ComplexValueOutput),
      typeof(ComplexReferenceOutput),
      typeof(ComplexValueInput),
      typeof(ComplexReferenceInput),
      typeof(Connector),
      typeof(TextBoxBlock),
      typeof(VariableFunctionBlock),
      typeof(FunctionBlockVisualPair),
      typeof(GripPointVisual)
      } ;
    #endregion // Protected Constants

    #region Protected Member Routines
    protected override void OnInitialized(EventArgs e)
      {
      base.OnInitialized(e) ;
      }
    #endregion // Protected MemberRoutines

    #region Public Member Routines
    /// <summary>
    /// Raises ComplexFunctionBlockSet with the current block. The property setter calls it last,
    /// after visuals and routes exist.
    /// </summary>
    public void CanvasFunctionBlockSet()
      {
      if (ComplexFunctionBlockSet != null)
        {
        ComplexFunctionBlockSet(m_complexFunctionBlock);
        }
      }
    #endregion // Public Member Routines

    #region Drawing Point Conversion Routines
    /// <summary>
    /// Needs an assigned block and a non-zero ZoomFactor. With an 800×600 canvas, LookAt (500,400)
    /// and zoom 2, pixel (600,300) maps to X = 500 + (600−400)/2 = 600 and Y = 400 + (300−300)/2 =
    /// 400.
    /// </summary>
    public Point CanvasToPage(Point pt)
      {
      Point ptReturn = new Point();
      double dPageCenterX = m_complexFunctionBlock.LookAtX;
      double dPageCenterY = m_complexFunctionBlock.LookAtY;
      double dZoomFactor = m_complexFunctionBlock.ZoomFactor ;

      ptReturn.X = dPageCenterX + (pt.X - this.ActualWidth / 2.0) / dZoomFactor;
      ptReturn.Y = dPageCenterY + (pt.Y - this.ActualHeight / 2.0) / dZoomFactor;
      return ptReturn;
      }

    /// <summary>
    /// Exact inverse of CanvasToPage. Page (600,400) with the same values gives (600−500)×2 + 400 =
    /// 600 and (400−400)×2 + 300 = 300.
    /// </summary>
    public Point PageToCanvas(Point pt)
      {
      Point ptReturn = new Point();
      double dPageCenterX = m_complexFunctionBlock.LookAtX;
      double dPageCenterY = m_complexFunctionBlock.LookAtY;
      double dZoomFactor = m_complexFunctionBlock.ZoomFactor ;

      ptReturn.X = (pt.X - dPageCenterX) * dZoomFactor + this.ActualWidth / 2.0;
      ptReturn.Y = (pt.Y - dPageCenterY) * dZoomFactor + this.ActualHeight / 2.0;
      return ptReturn;
      }
    #endregion // Drawing Point Conversion

    #region Drawing Transformation Routines
    /// <summary>
    /// Does nothing without a block. It re-creates the page transform, widens the remembered viewed
    /// area to cover the visible part and sets both scroll bars so their Value equals LookAt.
    /// </summary>
    public void UpdateDrawingTransform()
      {
      if (m_complexFunctionBlock != null)
        {
        double dZoomFactor = m_complexFunctionBlock.ZoomFactor ;
        // Shifts page coordinates so the LookAt point lands on the canvas centre before scaling.
        double dAntiTranslateX = ActualWidth / 2.0 - m_complexFunctionBlock.LookAtX;
        double dAntiTranslateY = ActualHeight / 2.0 - m_complexFunctionBlock.LookAtY;
        m_transformGroup.Children.Clear();
        // Translation first, then scaling about the canvas centre. A page point p therefore ends
        // up at (p − LookAt)×zoom + centre, the same formula PageToCanvas uses, so hit tests and
        // drawing agree.
        m_transformGroup.Children.Add(new TranslateTransform(dAntiTranslateX, dAntiTranslateY));
        m_transformGroup.Children.Add(new ScaleTransform(dZoomFactor, dZoomFactor, ActualWidth / 2.0, ActualHeight / 2.0));

        m_drawingPage.Transform = m_transformGroup;

        // The canvas corners converted to page units give the visible rectangle. Its size w × h
        // feeds the viewed-area and scroll-bar maths below.
        Point pt1 = new Point(0d, 0d);
        Point pt2 = new Point(ActualWidth, ActualHeight);
        pt1 = CanvasToPage(pt1) ;
        pt2 = CanvasToPage(pt2) ;
        double w = pt2.X - pt1.X;
        double h = pt2.Y - pt1.Y;
        // The viewed bounds only grow here, each time by the visible area plus a 10% margin.
        // Panning past them pushes them outward, and the scroll range follows.
        if (pt1.X < m_complexFunctionBlock.MinViewedX)
          {
          m_complexFunctionBlock.MinViewedX = pt1.X - w * 0.1;
          }
        if (pt1.Y < m_complexFunctionBlock.MinViewedY)
          {
          m_complexFunctionBlock.MinViewedY = pt1.Y - h * 0.1;
          }
        if (pt2.X > m_complexFunctionBlock.MaxViewedX)
          {
          m_complexFunctionBlock.MaxViewedX = pt2.X + w * 0.1;
          }
        if (pt2.Y > m_complexFunctionBlock.MaxViewedY)
          {
          m_complexFunctionBlock.MaxViewedY = pt2.Y + h * 0.1;
          }

        // The scroll value stands for the view centre, so the range is inset by half a view width.
        // With MinViewedX 0, MaxViewedX 1000 and w 200, Minimum is 100 and Maximum 900.
        m_hScrollBar.Minimum   = (m_complexFunctionBlock.MinViewedX + w / 2.0);
        m_hScrollBar.Maximum   = (m_complexFunctionBlock.MaxViewedX - w / 2.0) ;
        // One large step moves a fifth of the visible width and one small step a tenth.
        m_hScrollBar.LargeChange = (w / 5.0);
        m_hScrollBar.SmallChange = (w / 10.0);
        // Continuing the example: range = 900 − 100 + 200 = 1000, and since w < range,
        // ViewportSize = 1000×200/800 = 250.
        double range = m_hScrollBar.Maximum - m_hScrollBar.Minimum + w;
        // A negative width gives a zero thumb size. A view at least as wide as the range gives the
        // largest thumb.
        if (w < 0)
          m_hScrollBar.ViewportSize = 0;
        else if (w < range)
          m_hScrollBar.ViewportSize = (range * w) / (range - w);
        else
          m_hScrollBar.ViewportSize = double.MaxValue;
        // Set after Minimum and Maximum, so the bar takes the new range into account first.
        m_hScrollBar.Value = m_complexFunctionBlock.LookAtX;

        // Vertical counterpart of the horizontal block above, using the visible height h and
        // LookAtY.
        m_vScrollBar.Minimum   = (m_complexFunctionBlock.MinViewedY + h / 2.0);
        m_vScrollBar.Maximum   = (m_complexFunctionBlock.MaxViewedY - h / 2.0) ;
        m_vScrollBar.LargeChange = (h / 5.0);
        m_vScrollBar.SmallChange = (h / 10.0);
        range = m_vScrollBar.Maximum - m_vScrollBar.Minimum + h;
        if (h < 0)
          m_vScrollBar.ViewportSize = 0;
        else if (h < range)
          m_vScrollBar.ViewportSize = (range * h) / (range - h);
        else
          m_vScrollBar.ViewportSize = double.MaxValue;
        m_vScrollBar.Value = m_complexFunctionBlock.LookAtY;
        }
      }

    /// <summary>
    /// dPercent is read as a percent step: 12 gives a factor of 1.12, so zoom 2 becomes 2.24. A
    /// result at or above 100 is set to exactly 100. The transform is rebuilt before listeners are
    /// told.
    /// </summary>
    public void ZoomIn(double dPercent)
      {
      if (m_complexFunctionBlock != null)
        {
        double dDelta = 1.0 + (dPercent / c_dMaxZoomFactor);
        if (m_complexFunctionBlock.ZoomFactor * dDelta < c_dMaxZoomFactor)
          {
          m_complexFunctionBlock.ZoomFactor *= dDelta;
          }
        else
          {
          m_complexFunctionBlock.ZoomFactor = c_dMaxZoomFactor;
          }
        UpdateDrawingTransform();
        if (ZoomChanged != null)
          ZoomChanged(m_complexFunctionBlock.ZoomFactor);
        }
      }

    /// <summary>
    /// Divides by the same factor, so ZoomOut(12) undoes ZoomIn(12): 2.24 / 1.12 = 2. A result
    /// below 0.01 is set to 0.01.
    /// </summary>
    public void ZoomOut(double dPercent)
      {
      if (m_complexFunctionBlock != null)
        {
        double dDelta = 1.0 + (dPercent / c_dMaxZoomFactor);
        if (m_complexFunctionBlock.ZoomFactor / dDelta >= c_dMinZoomFactor)
          {
          m_complexFunctionBlock.ZoomFactor /= dDelta;
          }
        else
          {
          m_complexFunctionBlock.ZoomFactor = c_dMinZoomFactor;
          }
        UpdateDrawingTransform();
        if (ZoomChanged != null)
          ZoomChanged(m_complexFunctionBlock.ZoomFactor);
        }
      }

    /// <summary>
    /// Fits the whole page into the canvas with a 4% margin, centres it and resets the viewed area.
    /// For a 1000×500 page on an 800×600 canvas, width limits (1.25 &gt; 0.83), so zoom = 800/1000
    /// × 0.96 = 0.768.
    /// </summary>
    public void ZoomPage()
      {
      if (m_complexFunctionBlock != null)
        {
        // ActualWidth and ActualHeight may not have been updated yet at the
        // initial load, so make sure the layout is current.
        UpdateLayout();

        double dPageWidth = m_complexFunctionBlock.DrawingPageWidth;
        double dPageHeight = m_complexFunctionBlock.DrawingPageHeight;

        if (dPageWidth / ActualWidth > dPageHeight / ActualHeight)
          {
          m_complexFunctionBlock.ZoomFactor = ActualWidth / dPageWidth * 0.96;
          }
        else
          {
          m_complexFunctionBlock.ZoomFactor = ActualHeight / dPageHeight * 0.96;
          }

        m_complexFunctionBlock.LookAtX = m_complexFunctionBlock.DrawingPageWidth / 2.0;
        m_complexFunctionBlock.LookAtY = m_complexFunctionBlock.DrawingPageHeight / 2.0;

        // Reset before UpdateDrawingTransform, which then grows the bounds again from the newly
        // visible area.
        m_complexFunctionBlock.ResetMinAndMaxViewed();

        UpdateDrawingTransform();
        if (ZoomChanged != null)
          ZoomChanged(m_complexFunctionBlock.ZoomFactor);
        }
      }

    /// <summary>
    /// Command handler that ignores its arguments and fits the page.
    /// </summary>
    public void OnViewZoomPage(object sender, ExecutedRoutedEventArgs e) // Don't need event args
      {
      ZoomPage();
      }

    /// <summary>
    /// Each '%' is removed before parsing, so "150%" and "150" both give zoom 1.5. "page" in any
    /// case, after trimming, fits the page instead. Text that does not parse changes nothing. The
    /// ZoomFactor setter used here applies no clamping.
    /// </summary>
    public void SetZoomFactorFromString(string strZoomFactor)
      {
      if (m_complexFunctionBlock != null)
        {
        double dPercent = 100.0;
        string str = "";
        for (int i = 0; i < strZoomFactor.Length; i++)
          {
          if (strZoomFactor[i] == '%')
            continue;
          str += strZoomFactor[i];
          }

        // Compares the trimmed, upper-cased original text rather than the stripped copy.
        if (strZoomFactor.Trim().ToUpper() == "PAGE")
          {
          ZoomPage();
          return;
          }

        if (double.TryParse(str, out dPercent) == true)
          {
          // Goes through the ZoomFactor property, which rebuilds the transform; the event is
          // raised here afterwards.
          ZoomFactor = (dPercent / c_dMaxZoomFactor);
          if (ZoomChanged != null)
            ZoomChanged(m_complexFunctionBlock.ZoomFactor);
          }
        }
      }

    /// <summary>
    /// Uses the same '%' stripping and "page" keyword as SetZoomFactorFromString. It accepts 1 to
    /// 10000 percent, which the /100 conversion turns into exactly the 0.01 to 100 zoom limits. On
    /// rejection it shows a modal message box before returning false.
    /// </summary>
    public bool ValidateZoomPercentString(string strPercent)
      {
      double dPercent = 100.0;
      string str = "";
      bool bValid = false;

      for (int i = 0; i < strPercent.Length; i++)
        {
        if (strPercent[i] == '%')
          continue;
        str += strPercent[i];
        }

      if (strPercent.Trim().ToUpper() == "PAGE")
        {
        bValid = true;
        }
        else
      if (double.TryParse(str, out dPercent) == true)
        {
        if ((dPercent >= 1.0) && (dPercent <= 10000.0))
          bValid = true;
        }

      if (bValid == false)
        {
        string strMessage = string.Format("Please enter a valid number between {0} and {1}", (float)(1.0), (float)(10000.0));
        System.Windows.MessageBox.Show(strMessage, "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Hand);
        }


      return bValid;
      }
    #endregion // Drawing Transformation Routines

    #region Event Handlers
    /// <summary>
    /// Handler for the model's SelectionChanged event. It re-renders both lists so the selection
    /// highlight follows, then hands the main window the one selected block, or null when none or
    /// several are selected.
    /// </summary>
    public void OnSelectionChanged(List<FunctionBlock> listDeselect, List<FunctionBlock> listSelect)
      {
      if (listDeselect != null)
        {
        foreach (FunctionBlock block in listDeselect)
          {
          FunctionBlock tempBlock = block as FunctionBlock;
          UpdateFunctionBlockAppearance(tempBlock) ;
          }
        }
      
      if (listSelect != null)
        {
        foreach (FunctionBlock block in listSelect)
          {
          FunctionBlock tempBlock = block as FunctionBlock ;
          UpdateFunctionBlockAppearance(tempBlock) ;
          }
        }

      List<FunctionBlock> listSelected = m_complexFunctionBlock.GetSelectedFunctionBlocks();
      FunctionBlock firstSelected = null;

      if (listSelected.Count == 1)
        {
        firstSelected = listSelected[0];
        }
      MainWindow.Window.OnFunctionBlockSelected(firstSelected);
      }
    #endregion // eventHandlers

    #region Multi-select
    /// <summary>
    /// Only marks a box selection as pending; OnMouseMove starts it on the first move with the left
    /// button held. Capturing the mouse keeps move and up events arriving when the cursor leaves
    /// the canvas.
    /// </summary>
    protected void BeginMultiSelect()
      {
      m_bMultiSelectStartPending = true;
      this.CaptureMouse();
      }

    /// <summary>
    /// The selection is cleared only when a rectangle had actually been drawn. The mouse capture is
    /// always released.
    /// </summary>
    protected void CancelMultiSelect()
      {
      m_bMultiSelectStarted = false;
      m_bMultiSelectStartPending = false;
      if (m_selectionVisual != null)
        {
        m_complexFunctionBlock.SelectBlock(null);
        RemoveVisual(m_selectionVisual);
        m_selectionVisual = null;
        }
      Mouse.Capture(null);
      }

    /// <summary>
    /// The rectangle runs from the mouse-down point to pt, converted to page units, so dragging in
    /// any direction works.
    /// </summary>
    protected void EndMultiSelect(Point pt)
      {
      m_bMultiSelectStarted = false;
      m_bMultiSelectStartPending = false;
      if (m_selectionVisual != null)
        {
        Point pt1 = CanvasToPage(m_ptMouseLeftButtonDown);
        Point pt2 = CanvasToPage(pt);
        double left = Math.Min(pt1.X, pt2.X);
        double right = Math.Max(pt1.X, pt2.X);
        double top = Math.Min(pt1.Y, pt2.Y);
        double bottom = Math.Max(pt1.Y, pt2.Y);

        List<FunctionBlock> blocks = new List<FunctionBlock>();
        foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
          {
          // Blocks have to be *completely* enclosed, not just included within the rectangle.
          if ((block.X >= left) && (block.X < right) && (block.Y >= top) && (block.Y < bottom)  &&
              (block.Right >= left) && (block.Right < right) && (block.Bottom >= top) && (block.Bottom < bottom))
            {
            blocks.Add(block);
            }
          }

        // With Ctrl held, the enclosed blocks are added to the current selection instead of
        // replacing it.
        if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
          {
          List<FunctionBlock> selectedBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks() ;
          selectedBlocks.AddRange(blocks);
          m_complexFunctionBlock.SelectBlocks(selectedBlocks);
          }
        else
          {
          m_complexFunctionBlock.SelectBlocks(blocks);
          }
        RemoveVisual(m_selectionVisual);
        m_selectionVisual = null;
        }
      else
        {
        // With no rectangle drawn, releasing the button clears the selection.
        m_complexFunctionBlock.SelectBlock(null);
        }
      }
    #endregion // Multi-select

    #region Ordering Routines
    /// <summary>
    /// Reorders the selected blocks in the model, then reassigns the same complex block to rebuild
    /// every visual in the new drawing order. The selection is restored afterwards because the
    /// rebuilt visuals need re-rendering with it. Connectors are rerouted even when nothing was
    /// selected.
    /// </summary>
    public void BringSelectedToFront()
      {
      if (m_complexFunctionBlock != null)
        {
        List<FunctionBlock> lstBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks() ;
        if (lstBlocks.Count > 0)
          {
          foreach (FunctionBlock block in lstBlocks)
            {
            m_complexFunctionBlock.BringFunctionBlockToFront(block);
            }
          ComplexFunctionBlock = m_complexFunctionBlock ;
          m_complexFunctionBlock.SelectBlocks(lstBlocks);
          }

        RerouteAllConnectors();
        }
      }

    /// <summary>
    /// Mirror of BringSelectedToFront, except that connectors are rerouted only when something was
    /// selected.
    /// </summary>
    public void SendSelectedToBack()
      {
      if (m_complexFunctionBlock != null)
        {
        List<FunctionBlock> lstBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks() ;
        if (lstBlocks.Count > 0)
          {
          foreach (FunctionBlock block in lstBlocks)
            {
            m_complexFunctionBlock.SendFunctionBlockToBack(block);
            }
          ComplexFunctionBlock = m_complexFunctionBlock ;
          m_complexFunctionBlock.SelectBlocks(lstBlocks);
          RerouteAllConnectors();
          }
        }
      }

    /// <summary>
    /// Resets automatic routing on each selected connector. Other selected blocks are left alone
    /// but stay selected after the visuals are rebuilt.
    /// </summary>
    public void ResetSelectedConnectors()
      {
      if (m_complexFunctionBlock != null)
        {
        List<FunctionBlock> lstBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks();
        if (lstBlocks.Count > 0)
          {
          foreach (FunctionBlock block in lstBlocks)
            {
            if (block is Connector)
              {
              Connector connector = (Connector)block;
              connector.ResetAutoRoute();
              }
            }
          ComplexFunctionBlock = m_complexFunctionBlock;
          m_complexFunctionBlock.SelectBlocks(lstBlocks);
          RerouteAllConnectors();
          }
        }
      }
    #endregion // Ordering Routines

    #region Support Routines for complex function blocks
    /// <summary>
    /// Moves the selected blocks into a new complex block at this level. Boundary blocks and
    /// connectors in the selection are left out. Connectors with both ends inside go with the
    /// selection. Connectors crossing the border are split: the inside part ends at a new complex
    /// input or output block, and the outside part ends at the new block's matching pin.
    /// </summary>
    public void CollapseSelectedBlocksIntoComplexBlock()
      {
      if (m_complexFunctionBlock != null)
        {
        List<FunctionBlock> lstBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks();
        List<FunctionBlock> lstRuntimeOnly = new List<FunctionBlock>();
        // A copy is iterated because blocks are removed from lstBlocks inside the loop.
        List<FunctionBlock> lstToRuntimeOnly = new List<FunctionBlock>(lstBlocks);

        // The complex inputs/outputs and the connectors are never moved directly.
        foreach (FunctionBlock block in lstToRuntimeOnly)
          {
          if (block is ComplexValueInput || block is ComplexReferenceInput || block is ComplexValueOutput || block is ComplexReferenceOutput || block is Connector)
            {
            lstBlocks.Remove(block);
            }
          }

        Dictionary<string, FunctionBlock> dictBlocksWithinSelectedAreaByName = new Dictionary<string, FunctionBlock>();
        foreach (FunctionBlock block in lstBlocks)
          {
          // Dictionary.Add throws on a repeated key, so the selected blocks need unique names.
          dictBlocksWithinSelectedAreaByName.Add(block.Name, block) ;
          }

        // Connectors with both ends inside the selection move along with the selection.
        foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
          {
          if (block is Connector)
            {
            Connector connector = block as Connector;
            FunctionBlock ep1 = null;
            FunctionBlock ep2 = null;
            if (connector.Endpoint1 != null)
              {
              ep1 = connector.Endpoint1.FunctionBlock ;
              }
            if (connector.Endpoint2 != null)
              {
              ep2 = connector.Endpoint2.FunctionBlock ;
              }
            // A connector with a loose end is never taken along, even if its other end is inside.
            if ((ep1 != null) && (ep2 != null))
              {
              if ((dictBlocksWithinSelectedAreaByName.ContainsKey(ep1.Name) == true) && (dictBlocksWithinSelectedAreaByName.ContainsKey(ep2.Name) == true))
                {
                lstBlocks.Add(connector);
                }
              }
            }
          }

        // Rebuilt so it also contains the connectors just added. The split below tests names
        // against this full inside set.
        dictBlocksWithinSelectedAreaByName.Clear();
        foreach (FunctionBlock block in lstBlocks)
          {
          dictBlocksWithinSelectedAreaByName.Add(block.Name, block);
          }

        // So here's the list of everything *not* going to the complex function block.
        foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
          {
          // Everything not moving stays at this level, including the connectors that cross the
          // border.
          if (dictBlocksWithinSelectedAreaByName.ContainsKey(block.Name) == false)
            {
            lstRuntimeOnly.Add(block);
            }
          }

        if (lstBlocks.Count > 0)
          {
          // Now we need to build a complex function block from the inner set.
          ComplexFunctionBlock complexFunctionBlock = new ComplexFunctionBlock();
          // The new block gets the same scale as the page it sits on.
          complexFunctionBlock.BlockScale = m_complexFunctionBlock.BlockScale ;

          // Center the complex block on the bounding rectangle of the selection
          Rect myRect = CalculateBoundingRect(lstBlocks);
          // Centres the new block on the selection. A bounding rectangle at X 100 with width 300
          // and a block width of 60 gives X = 100 + (300 − 60)/2 = 220.
          complexFunctionBlock.X = myRect.X + (myRect.Width - complexFunctionBlock.Width) / 2.0;
          complexFunctionBlock.Y = myRect.Y + (myRect.Height - complexFunctionBlock.Height) / 2.0;

          // Named uniquely because no name was set.
          m_complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, complexFunctionBlock, NamingStrategy.AlwaysGenerateUniqueName, false);

          // Connectors crossing the border of the selection get a complex input or
          // output block on the inside.
          foreach (FunctionBlock block in lstRuntimeOnly)
            {
            // Connectors with both ends inside were moved into lstBlocks, so at most one end of
            // each connector here lies inside the selection.
            if (block is Connector)
              {
              Connector connector = block as Connector;
              if (connector.Endpoint1 != null)
                {
                if (dictBlocksWithinSelectedAreaByName.ContainsKey(connector.Endpoint1.FunctionBlock.Name) == true)
                  {
                  // An inside value source: a new inner connector runs from it to a new
                  // ComplexValueOutput. The outer connector then starts at that block's
                  // ComplexOutputPin, and its consumer is assigned that pin.
                  if (connector.Endpoint1.PinType == PinType.ValueSupplier)
                    {
                    ComplexValueOutput complexBlock = new ComplexValueOutput();
                    // Placed to the right of the source by its own width plus four grids. With
                    // Right 200, width 40 and grid 12 it sits at X 288.
                    complexBlock.X = connector.Endpoint1.FunctionBlock.Right + (complexBlock.Width + GridSize * 4.0);
                    Point pt = connector.Endpoint1.FunctionBlock.GetAbsoluteOutputPinPosition(connector.Endpoint1);
                    complexBlock.Y = pt.Y - complexBlock.Height / 2.0;

                    Connector newConnector = new Connector();
                    newConnector.Endpoint1 = connector.Endpoint1;
                    newConnector.Endpoint2 = complexBlock.Input;
                    if (connector.Endpoint2 != null)
                      {
                      connector.Endpoint2.Assignment = complexBlock.ComplexOutputPin ;
                      }

                    complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, complexBlock, NamingStrategy.AlwaysGenerateUniqueName);
                    complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, newConnector, NamingStrategy.AlwaysGenerateUniqueName);

                    // The output block's input records the original source as its assignment, just
                    // as a directly connected value input would.
                    complexBlock.Input.Assignment = connector.Endpoint1;

                    // Repointed last: earlier lines still needed the original Endpoint1 as the
                    // inner connector's source.
                    connector.Endpoint1 = complexBlock.ComplexOutputPin ;
                    }
                  else
                    {
                    // We have a reference supplier being consumed by a connector
                    ComplexReferenceOutput refOutput = new ComplexReferenceOutput();
                    // Placed four grids right of the source block, vertically centred on the
                    // source pin.
                    refOutput.X = connector.Endpoint1.FunctionBlock.Right + GridSize * 4.0;
                    Point pt = connector.Endpoint1.FunctionBlock.GetAbsoluteOutputPinPosition(connector.Endpoint1);
                    refOutput.Y = pt.Y - refOutput.Height / 2.0;

                    Connector newConnector = new Connector();
                    newConnector.Endpoint1 = connector.Endpoint1;
                    newConnector.Endpoint2 = refOutput.Input;

                    // For references the assignment runs from supplier to consumer. The new
                    // block's outer pin is assigned the outside consumer, and the inside source is
                    // assigned the block's input.
                    refOutput.ComplexOutputPin.Assignment =  connector.Endpoint2;

                    complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, refOutput, NamingStrategy.AlwaysGenerateUniqueName);
                    complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, newConnector, NamingStrategy.AlwaysGenerateUniqueName);

                    connector.Endpoint1.Assignment = refOutput.Input ;

                    connector.Endpoint1 = refOutput.ComplexOutputPin ;
                    }
                  }
                }
              if (connector.Endpoint2 != null)
                {
                // Connected from *this* to blocks in the complex block
                if (dictBlocksWithinSelectedAreaByName.ContainsKey(connector.Endpoint2.FunctionBlock.Name) == true)
                  {
                  // An inside value consumer: a new ComplexValueInput to the left feeds it through
                  // a new inner connector. The outer connector now ends at the block's
                  // ComplexInputPin, which is assigned the outside source.
                  if (connector.Endpoint2.PinType == PinType.ValueConsumer)
                    {
                    ComplexValueInput complexBlock = new ComplexValueInput();
                    // Placed left of the consumer by its own width plus five grids. With X 400,
                    // width 40 and grid 12 it sits at X 300.
                    complexBlock.X = connector.Endpoint2.FunctionBlock.X - (complexBlock.Width + GridSize * 5.0);
                    Point pt = connector.Endpoint2.FunctionBlock.GetAbsoluteInputPinPosition(connector.Endpoint2);
                    complexBlock.Y = pt.Y - complexBlock.Height / 2.0;

                    Connector newConnector = new Connector();
                    newConnector.Endpoint1 = complexBlock.Output;
                    newConnector.Endpoint2 = connector.Endpoint2;
                    // The consumer now takes its value from the new block's Output rather than
                    // from the outside source.
                    connector.Endpoint2.Assignment = complexBlock.Output;

                    complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, complexBlock, NamingStrategy.AlwaysGenerateUniqueName);
                    complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, newConnector, NamingStrategy.AlwaysGenerateUniqueName);

                    connector.Endpoint2 = complexBlock.ComplexInputPin;
                    complexBlock.ComplexInputPin.Assignment = connector.Endpoint1;
                    }
                  else
                    {
                    // target end is reference consumer
                    ComplexReferenceInput refInput = new ComplexReferenceInput();
                    refInput.X = connector.Endpoint2.FunctionBlock.X - (refInput.Width + GridSize * 5.0);
                    Point pt = connector.Endpoint2.FunctionBlock.GetAbsoluteInputPinPosition(connector.Endpoint2);
                    refInput.Y = pt.Y - refInput.Height / 2.0;

                    Connector newConnector = new Connector();
                    newConnector.Endpoint1 = refInput.Output;
                    newConnector.Endpoint2 = connector.Endpoint2;

                    if (connector.Endpoint1 != null)
                      {
                      connector.Endpoint1.Assignment = refInput.ComplexInputPin;
                      }

                    complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, refInput, NamingStrategy.AlwaysGenerateUniqueName);
                    complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, newConnector, NamingStrategy.AlwaysGenerateUniqueName);

                    refInput.Output.Assignment = connector.Endpoint2;
                    connector.Endpoint2 = refInput.ComplexInputPin;
                    }
                  }
                }
              }
            }

          foreach (FunctionBlock block in lstBlocks)
            {
            // Moved blocks keep their names inside the new complex block.
            complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, block, NamingStrategy.UseNameGiven, false) ;
            }
          foreach (FunctionBlock block in lstBlocks)
            {
            // Removed from this level only after they have been added to the new block.
            m_complexFunctionBlock.DeleteFunctionBlock(MainWindow.Window.CurrentProgram, block, false, false, false);
            }
          // Draws the new block, then reroutes connectors around it and selects it, so the user
          // sees the collapsed result as one selected block.
          UpdateFunctionBlockAppearance(complexFunctionBlock);
          OnNonConnectorMoved(complexFunctionBlock);
          m_complexFunctionBlock.SelectBlock(complexFunctionBlock);
          UpdateTiles();
          RerouteAllConnectors();
          }
        }
      }

    /// <summary>
    /// Shrinks the visuals of the listed blocks about a common point over 0.4 s, replaying in
    /// reverse when bAutoReverse is set. The scale is the smaller ratio of the current block's size
    /// to the list's bounding rectangle: for a 400×200 rectangle and a 100×80 block, min(0.25, 0.4)
    /// = 0.25.
    /// </summary>
    protected void AnimateCollapse(List<FunctionBlock> list, bool bAutoReverse)
      {
      if (m_complexFunctionBlock != null)
        {
        if (list.Count > 0)
          {
          Rect rect = CalculateBoundingRect(list);
          double x1 = rect.X;
          double y1 = rect.Y;
          double x2 = rect.Right;
          double y2 = rect.Bottom;

          Point pt = CanvasToPage(new Point((x1 + x2) / 2.0, (y1 + y2) / 2.0));
          double dWidthScale = m_complexFunctionBlock.Width / (x2 - x1);
          double dHeightScale = m_complexFunctionBlock.Height / (y2 - y1);
          double dMinScale = Math.Min(dWidthScale, dHeightScale);

          DoubleAnimation da = new DoubleAnimation() ;
          DoubleAnimation da2 = new DoubleAnimation() ;
          Storyboard storyboard = new Storyboard() ;

          int iSize = list.Count;
          for (int i = 0; i < iSize; i++)
            {
            FunctionBlock block = list[i];

            FunctionBlockVisual visual = GetFunctionBlockVisual(block);

            // Each visual keeps its existing translation as the first child, so the animated scale
            // applies on top of its position.
            TransformGroup trans = new TransformGroup();
            trans.Children.Add(visual.Transform);

            ScaleTransform scale = new ScaleTransform(1.0, 1.0, pt.X, pt.Y);
            trans.Children.Add(scale);

            da = new DoubleAnimation(1.0, dMinScale, TimeSpan.FromSeconds(0.4));
            da.AutoReverse = bAutoReverse;
            visual.Transform = trans;
            // X and Y animate separately with the same target, which keeps the aspect ratio.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, da);

            da2 = new DoubleAnimation(1.0, dMinScale, TimeSpan.FromSeconds(0.4));
            da2.AutoReverse = bAutoReverse;
            visual.Transform = trans;
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, da2);
            }
          }
        }
      }

    /// <summary>
    /// Replaces the single selected complex block by its contents. Boundary blocks disappear,
    /// connectors through them are joined up again from the remembered assignments, and the former
    /// inner blocks end up selected. Zero or several selected complex blocks show a message and
    /// change nothing.
    /// </summary>
    public void ExpandComplexBlock()
      {
      if (m_complexFunctionBlock != null)
        {
        #region Is the complex function block selected?  How many complex blocks are selected?
        List<FunctionBlock> lstBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks();

        bool bComplexFunctionSelected = false;
        ComplexFunctionBlock cfbToExpand = null;
        bool bMultipleComplexFunctionSelected = false;

        foreach (FunctionBlock fb in lstBlocks)
          {
          if (fb is ComplexFunctionBlock)
            {
            if (cfbToExpand == null) // Don't have one yet
              {
              cfbToExpand = fb as ComplexFunctionBlock;
              }
            else // There are more than one!!
              {
              bMultipleComplexFunctionSelected = true;
              break;
              }
            }
          }
        if (bMultipleComplexFunctionSelected == true)
          {
          MessageBox.Show("Cannot expand more than one Complex Function Block at a time.\n\nPlease select a single Complex Function Block before expanding.", "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Hand);
          return;
          }
        else
          {
          if (cfbToExpand == null)
            {
            MessageBox.Show("A Complex Function Block has not been selected.\n\nPlease select a single Complex Function Block before expanding.", "EZ Block Builder", MessageBoxButton.OK, MessageBoxImage.Hand);
            return;
            }
          else
            {
            bComplexFunctionSelected = true;
            }
          }
        #endregion

        if (bComplexFunctionSelected == true)
          {
          #region Store a collection of pins consumed by the complex block
          Dictionary<string, Pin> dictOutputPinNameMap = new Dictionary<string, Pin>();
          Dictionary<string, Pin> dictInputPinNameMap = new Dictionary<string, Pin>();

          // Collects the complex block's own pins so that outer connectors ending at its value
          // inputs or starting at its reference inputs can be deleted once the block is gone.
          List<Pin> lstPins = cfbToExpand.GetPinList(true);
          foreach (Pin pin in lstPins)
            {
            if (pin.PinType == PinType.ValueConsumer)
              {
              // Value-consumer pins of the complex block go into dictOutputPinNameMap and
              // reference-consumer pins into dictInputPinNameMap. Connectors ending at the first
              // kind or starting at the second are deleted later.
              dictOutputPinNameMap.Add(pin.FullyQualifiedName, pin);
              }
            else
            if (pin.PinType == PinType.ReferenceConsumer)
              {
              dictInputPinNameMap.Add(pin.FullyQualifiedName, pin);
              }
            }
          #endregion

          #region Store various computed pin values
          // What the blocks inside the complex block get from the outside world,
          // keyed by the names of the pins inside.
          Dictionary<string, Pin> dictComplexBlockInputValueMap = new Dictionary<string, Pin>();
          Dictionary<string, Pin> dictComplexBlockOutputReferenceMap = new Dictionary<string, Pin>();

          // What the outside world gets from the blocks inside the complex block,
          // keyed by the names of the pins on the complex block.
          Dictionary<string, Pin> dictComplexBlockOutputValueMap = new Dictionary<string, Pin>();
          Dictionary<string, Pin> dictComplexBlockInputReferenceMap = new Dictionary<string, Pin>();

          // The inner pins of the complex output value and input reference blocks
          Dictionary<string, Pin> dictComplexOutputValueBlockInputMap = new Dictionary<string, Pin>();
          Dictionary<string, Pin> dictComplexInputReferenceBlockOutputMap = new Dictionary<string, Pin>();

          // Uninitialized block map
          Dictionary<string, Pin> dictUninitializedInputValueBlockOutputs = new Dictionary<string, Pin>();
          // Inner pins of boundary blocks with no outside assignment. Connectors touching them are
          // dropped, since there is nothing outside to join them to.
          Dictionary<string, Pin> dictUnitializedOutputReferenceBlockOutputs = new Dictionary<string, Pin>();
          #endregion Store various computed pin values

          #region Build set of magic blocks
          foreach (FunctionBlock block in cfbToExpand.FunctionBlocks)
            {
            if (block is ComplexValueInput)
              {
              ComplexValueInput cvi = block as ComplexValueInput;
              // Maps the inner Output of a value input block to the outside pin feeding it, which
              // may be null.
              dictComplexBlockInputValueMap.Add(cvi.Output.FullyQualifiedName, cvi.ComplexInputPin.Assignment);
              if (cvi.ComplexInputPin.Assignment == null)
                {
                dictUninitializedInputValueBlockOutputs.Add(cvi.Output.FullyQualifiedName, cvi.Output);
                }
              }
            else
            if (block is ComplexReferenceOutput)
              {
              ComplexReferenceOutput cro = block as ComplexReferenceOutput;
              // Maps the inner Input of a reference output block to the outside pin it is
              // assigned, which may be null.
              dictComplexBlockOutputReferenceMap.Add(cro.Input.FullyQualifiedName, cro.ComplexOutputPin.Assignment);
              if (cro.ComplexOutputPin.Assignment == null)
                {
                dictUnitializedOutputReferenceBlockOutputs.Add(cro.Input.FullyQualifiedName, cro.Input);
                }
              }
            else
            if (block is ComplexValueOutput)
              {
              ComplexValueOutput cvo = block as ComplexValueOutput;
              // The inner Input is recorded so connectors ending there can be dropped. The complex
              // block's output pin maps to the inner source feeding it.
              dictComplexOutputValueBlockInputMap.Add(cvo.Input.FullyQualifiedName, cvo.Input);
              dictComplexBlockOutputValueMap.Add(cvo.ComplexOutputPin.FullyQualifiedName, cvo.Input.Assignment);
              }
            else
            if (block is ComplexReferenceInput)
              {
              ComplexReferenceInput cri = block as ComplexReferenceInput;
              // The inner Output is recorded so connectors starting there can be dropped. The
              // complex block's input pin maps to the inner consumer that Output is assigned.
              dictComplexInputReferenceBlockOutputMap.Add(cri.Output.FullyQualifiedName, cri.Output);
              dictComplexBlockInputReferenceMap.Add(cri.ComplexInputPin.FullyQualifiedName, cri.Output.Assignment);
              }
            }
          #endregion Build set of magic blocks

          #region Build set of "normal" blocks
          // Build set of "internal" blocks to re-add to parent
          List<FunctionBlock> lstCfbInternals = new List<FunctionBlock>();

          bool bKeepIt = true;
          foreach (FunctionBlock fb in cfbToExpand.FunctionBlocks)
            {
            // Boundary blocks are not carried to the parent.
            if ((fb is ComplexValueInput) || (fb is ComplexReferenceInput) || (fb is ComplexValueOutput) || (fb is ComplexReferenceOutput))
              continue;

            bKeepIt = true;
            if (fb is Connector)
              {
              Connector connector = fb as Connector;

              // Connectors ending at the magic blocks are dropped.
              if ((connector.Endpoint2 != null) && (dictComplexOutputValueBlockInputMap.ContainsKey(connector.Endpoint2.FullyQualifiedName)))
                {
                // An inner connector ending at a value output block is dropped. The outer
                // connector from the complex block's pin is later repointed straight at the inner
                // source.
                bKeepIt = false;
                }
              else
              if ((connector.Endpoint1 != null) && (dictComplexInputReferenceBlockOutputMap.ContainsKey(connector.Endpoint1.FullyQualifiedName)))
                {
                // An inner connector starting at a reference input block is dropped. The outer
                // connector into the complex block is later repointed at the inner consumer.
                bKeepIt = false;
                }
              else
              if ((connector.Endpoint1 != null) && (dictUninitializedInputValueBlockOutputs.ContainsKey(connector.Endpoint1.FullyQualifiedName)))
                {
                // An input block with no outside source has nothing to join to, so its connectors
                // are dropped.
                bKeepIt = false;
                }
              else
              if ((connector.Endpoint2 != null) && (dictUnitializedOutputReferenceBlockOutputs.ContainsKey(connector.Endpoint2.FullyQualifiedName)))
                {
                // Same for a reference output block with no outside assignment.
                bKeepIt = false;
                }
              }

            if (bKeepIt == true)
              lstCfbInternals.Add(fb);
            }
          #endregion // Build set of "normal" blocks

          #region Move the blocks to this level
          // The blocks that were already at this level
          List<FunctionBlock> lstOuterBlocks = new List<FunctionBlock>();
          // Taken before the inner blocks arrive, so the outer relinking below touches only blocks
          // that were already here.
          foreach (FunctionBlock fb in m_complexFunctionBlock.FunctionBlocks)
            {
            if (fb != cfbToExpand)
              {
              lstOuterBlocks.Add(fb);
              }
            }

          foreach (FunctionBlock fb in lstCfbInternals)
            {
            // Inner names are kept where free at this level; otherwise new ones are chosen.
            m_complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, fb, NamingStrategy.UseNameGivenIfAvailable, false);
            }
          // The complex block itself is removed once its contents have been added here.
          m_complexFunctionBlock.DeleteFunctionBlock(MainWindow.Window.CurrentProgram, cfbToExpand, false, false);

          // Connectors attached to the pins of the expanded block are no longer needed.
          List<Connector> lstConnectorsToDelete = new List<Connector>();
          foreach (FunctionBlock fb in m_complexFunctionBlock.FunctionBlocks)
            {
            if (fb is Connector)
              {
              Connector connector = fb as Connector;
              // Connectors into the vanished block's value inputs, or out of its reference inputs,
              // are collected and deleted after the loop, so the collection is not changed while
              // it is enumerated.
              if ((connector.Endpoint2 != null) && (dictOutputPinNameMap.ContainsKey(connector.Endpoint2.FullyQualifiedName)))
                {
                lstConnectorsToDelete.Add(connector);
                }
              else
              if ((connector.Endpoint1 != null) && (dictInputPinNameMap.ContainsKey(connector.Endpoint1.FullyQualifiedName)))
                {
                lstConnectorsToDelete.Add(connector);
                }
              }
            }
          foreach (Connector connector in lstConnectorsToDelete)
            {
            m_complexFunctionBlock.DeleteFunctionBlock(MainWindow.Window.CurrentProgram, connector, false, false);
            }
          #endregion // Move the blocks to this level

          #region Relink the inner blocks
          foreach (FunctionBlock fb in lstCfbInternals)
            {
            if (fb is Connector)
              {
              Connector connector = fb as Connector;
              // A kept connector that started at a value input block now starts at the outside
              // source. Sources that were null were dropped above, so a real pin is always found
              // here.
              if ((connector.Endpoint1 != null) && (dictComplexBlockInputValueMap.ContainsKey(connector.Endpoint1.FullyQualifiedName) == true))
                {
                connector.Endpoint1 = dictComplexBlockInputValueMap[connector.Endpoint1.FullyQualifiedName];
                }
              else
              if ((connector.Endpoint2 != null) && (dictComplexBlockOutputReferenceMap.ContainsKey(connector.Endpoint2.FullyQualifiedName) == true))
                {
                // A kept connector that ended at a reference output block now ends at the outside
                // consumer.
                connector.Endpoint2 = dictComplexBlockOutputReferenceMap[connector.Endpoint2.FullyQualifiedName];
                }
              }
            else
              {
              // For ordinary blocks, any pin assigned to a boundary block's pin takes the outside
              // pin instead. For example, an inner input assigned to a value input block's Output
              // becomes assigned to the block feeding the complex block from outside.
              List<Pin> lstPinList = fb.GetPinList(true);
              foreach (Pin pin in lstPinList)
                {
                if (pin.Assignment != null)
                  {
                  if (dictComplexBlockInputValueMap.ContainsKey(pin.Assignment.FullyQualifiedName))
                    {
                    Pin tempPin = dictComplexBlockInputValueMap[pin.Assignment.FullyQualifiedName];
                    pin.Assignment = tempPin;
                    }
                  else
                  if (dictComplexBlockOutputReferenceMap.ContainsKey(pin.Assignment.FullyQualifiedName))
                    {
                    Pin tempPin = dictComplexBlockOutputReferenceMap[pin.Assignment.FullyQualifiedName];
                    pin.Assignment = tempPin;
                    }
                  }
                }
              }
            }
          #endregion // Relink the inner blocks

          #region Relink the outer blocks
          foreach (FunctionBlock fb in lstOuterBlocks)
            {
            if (fb is Connector)
              {
              Connector connector = fb as Connector;
              // An outer connector leaving one of the complex block's value outputs now starts at
              // the inner block that fed it. The keys are pin names on the complex block.
              if ((connector.Endpoint1 != null) && (dictComplexBlockOutputValueMap.ContainsKey(connector.Endpoint1.FullyQualifiedName) == true))
                {
                connector.Endpoint1 = dictComplexBlockOutputValueMap[connector.Endpoint1.FullyQualifiedName];
                }
              else
              if ((connector.Endpoint2 != null) && (dictComplexBlockInputReferenceMap.ContainsKey(connector.Endpoint2.FullyQualifiedName) == true))
                {
                // An outer connector into one of the complex block's reference inputs now ends at
                // the inner consumer.
                connector.Endpoint2 = dictComplexBlockInputReferenceMap[connector.Endpoint2.FullyQualifiedName];
                }
              }
            else
              {
              // Outer pins assigned to the complex block's pins are redirected in the same way as
              // the connectors.
              List<Pin> lstPinList = fb.GetPinList(true);
              foreach (Pin pin in lstPinList)
                {
                if (pin.Assignment != null)
                  {
                  if (dictComplexBlockOutputValueMap.ContainsKey(pin.Assignment.FullyQualifiedName))
                    {
                    Pin tempPin = dictComplexBlockOutputValueMap[pin.Assignment.FullyQualifiedName];
                    pin.Assignment = tempPin;
                    }
                  else
                  if (dictComplexBlockInputReferenceMap.ContainsKey(pin.Assignment.FullyQualifiedName))
                    {
                    Pin tempPin = dictComplexBlockInputReferenceMap[pin.Assignment.FullyQualifiedName];
                    pin.Assignment = tempPin;
                    }
                  }
                }
              }
            }
          #endregion // Relink the outer blocks

          // Reroutes and reattaches every connector on this level after the relinking.
          OnNonConnectorMoved(null);

          // Select the new set of blocks entirely
          List<FunctionBlock> lstBlocksToSelect = new List<FunctionBlock>();
          foreach (FunctionBlock block in lstCfbInternals)
            {
            // Only non-connectors are selected, so the expanded group can be dragged as one.
            if (!(block is Connector))
              {
              lstBlocksToSelect.Add(block);
              }
            }
          m_complexFunctionBlock.SelectBlocks(lstBlocksToSelect);

          UpdateTiles();
          RerouteAllConnectors();
          }
        }
      }

    /// <summary>
    /// Returns a new complex block holding deep copies of the selected blocks, with unique names
    /// among the copies, and leaves the page untouched. It returns null when no block is shown or
    /// nothing is selected. The result is not added anywhere; the caller decides what to do with
    /// it.
    /// </summary>
    public ComplexFunctionBlock CreateComplexFunctionBlockFromSelectedBlocks()
      {
      ComplexFunctionBlock cfbNew = null;
      if (m_complexFunctionBlock != null)
        {
        List<FunctionBlock> lstSelectedBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks();
        // Deep copy selected blocks into a new complex function block
        List<FunctionBlock> lstTempBlocks = new List<FunctionBlock>();
        if (lstSelectedBlocks.Count > 0)
          {
          FunctionBlock block = null;
          cfbNew = new ComplexFunctionBlock();
          cfbNew.BlockScale = m_complexFunctionBlock.BlockScale ;
          
          foreach (FunctionBlock fbOld in lstSelectedBlocks)
            {
            block = fbOld.CreateDeepCopy();
            lstTempBlocks.Add(block);
            }
          FunctionBlockDesigner.ComplexFunctionBlock.EnforceUniqueNames(lstTempBlocks, NamingStrategy.UseNameGivenIfAvailable);
          cfbNew.AddFunctionBlocks(lstTempBlocks);
          }
        }

      return cfbNew;
      }

    /// <summary>
    /// Insert the contents of <paramref name="cfb"/> into this complex function block.
    /// Allows a user to reuse code.
    /// </summary>
    /// <param name="cfb">The complex function block whose contents are inserted.</param>
    public void InsertExpandedComplexBlock(ComplexFunctionBlock cfb)
      {
      // Moves the blocks of cfb onto this page so their bounding rectangle is centred in the
      // current view. With a rectangle (100,100)–(300,200) and a view centre of (500,400), a block
      // at (100,100) goes to (400,350). Each block is then rescaled from cfb's BlockScale to the
      // page's.
      if (m_complexFunctionBlock != null)
        {
        if (cfb != null)
          {
          if (cfb.FunctionBlocks.Count > 0)
            {
            Rect rect = CalculateBoundingRect(cfb.FunctionBlocks);
            double x1 = rect.X;
            double y1 = rect.Y;
            double x2 = rect.Right;
            double y2 = rect.Bottom;
            Point p = new Point(ActualWidth / 2.0, ActualHeight / 2.0);
            Point pt = CanvasToPage(p);

            // Add all the blocks, centered in the current view
            List<FunctionBlock> lstAddedBlocks = new List<FunctionBlock>();
            for (int i = 0; i < cfb.FunctionBlocks.Count; i++)
              {
              FunctionBlock block = cfb.FunctionBlocks[i];
              // Periodic blocks take the next free index from the program's top-level complex
              // block.
              if (block is PeriodicFunctionBlock)
                {
                (block as PeriodicFunctionBlock).Index =
                  PeriodicFunctionBlock.GetNextAvailableIndex(MainWindow.Window.CurrentProgram.ComplexFunctionBlock);
                }

              block.X = pt.X - (x2 - x1) / 2.0 + (block.X - x1);
              block.Y = pt.Y - (y2 - y1) / 2.0 + (block.Y - y1);

              block.Scale(cfb.BlockScale, m_complexFunctionBlock.BlockScale);

              lstAddedBlocks.Add(block);
              // Added with generated unique names, so they cannot collide with blocks already on
              // the page.
              m_complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, block, NamingStrategy.AlwaysGenerateUniqueName);
              }
            this.ComplexFunctionBlock.SelectBlocks(lstAddedBlocks);
            // Saved because HandleAllConnectorEnds can leave the canvas showing cfb after visiting
            // nested blocks. Reassigning it afterwards also rebuilds all visuals.
            ComplexFunctionBlock cfbTemp = this.ComplexFunctionBlock;

            // And then we need to nail down the connectors.
            HandleAllConnectorEnds(cfb);

            this.ComplexFunctionBlock = cfbTemp;

            UpdateTiles();
            RerouteAllConnectors();
            }
          }
        }
      }

    /// <summary>
    /// For each connector in cfb, the two corners are turned into canvas pixels and the pins found
    /// there by hit testing become its ends. A nested complex block is shown on the canvas first,
    /// so the hit tests find its visuals; after the recursion the canvas shows cfb itself.
    /// </summary>
    public void HandleAllConnectorEnds(ComplexFunctionBlock cfb)
      {
      for (int i = 0; i < cfb.FunctionBlocks.Count; i++)
        {
        if (cfb.FunctionBlocks[i] is Connector)
          {
          Connector connector = cfb.FunctionBlocks[i] as Connector;

          Point pt1 = PageToCanvas(new Point(connector.X, connector.Y));
          Point pt2 = PageToCanvas(new Point(connector.Right, connector.Bottom));
          HandleConnectorEnds(connector, pt1, pt2);
          }
        else if (cfb.FunctionBlocks[i] is ComplexFunctionBlock)
          {
          ComplexFunctionBlock = (ComplexFunctionBlock)cfb.FunctionBlocks[i];
          HandleAllConnectorEnds(cfb.FunctionBlocks[i] as ComplexFunctionBlock);
          ComplexFunctionBlock = cfb;
          }
        }
      }

    /// <summary>
    /// Connectors are ignored. Blocks at (10,20)–(50,60) and (40,5)–(90,30) give Rect(10, 5, 80,
    /// 55). A list that is empty or holds only connectors returns Rect(0, 0, 100, 100).
    /// </summary>
    public Rect CalculateBoundingRect(List<FunctionBlock> list)
      {
      bool bFirstRecord = false;

      double left = 0.0;
      double top = 0.0;
      double right = 100.0;
      double bottom = 100.0;

      foreach (FunctionBlock block in list)
        {
        if (block is Connector)
          continue;

        if (bFirstRecord == false)
          {
          left = block.X;
          top = block.Y;
          right = block.Right;
          bottom = block.Bottom;
          bFirstRecord = true;
          }
        else
          {
          if (block.X < left)
            left = block.X;
          if (block.Y < top)
            top = block.Y;
          if (block.Right > right)
           right = block.Right;
          if (block.Bottom > bottom)
            bottom = block.Bottom;
          }
        }

      return new Rect(left, top, right - left, bottom - top);
      }

    /// <summary>
    /// Splits at ':' and replaces the part before the first colon with the Name of the block that
    /// dict maps it to. Only the second part is kept: with A mapped to a block named A1, "A:B" and
    /// "A:B:C" both become "A1:B". An unmatched first part returns the text unchanged.
    /// </summary>
    protected string GetCorrectedAddress(string strOriginalAddress, Dictionary<string, FunctionBlock> dict)
      {
      char[] delimiters = { ':' };

      string strNew = strOriginalAddress;
      string[] words = strOriginalAddress.Split(delimiters);
      if (dict.ContainsKey(words[0]) == true)
        {
        strNew = dict[words[0]].Name;
        if (words.Length > 1)
          {
          strNew = strNew + ":" + words[1];
          }
        }

      return strNew;
      }
    #endregion // Support Routines for complex function blocks

    #region Function Block Management Routines
    public void OnFunctionBlockAdded(FunctionBlock block)
      {
      // The pins flag is shared by all blocks; a page with no blocks yet keeps it only here.
      block.ShowPins = m_bShowPins ;
      // The visual is added both to the drawing page and to m_lstVisuals, so later lookups find
      // it.
      DrawingVisual dv = block.CreateFunctionBlockVisual();
      AddVisual(dv);

      if (!(block is Connector))
        {
        // Non-connectors become tiles in the Plane. These tiles are the obstacles that
        // Connector.Route steers around.
        System.Drawing.Rectangle rect = Tile.CreateTileRectangle(block.X, block.Y, block.Width, block.Height) ;
        m_plane.InsertTile(rect, block);
        }
      }

    public void OnFunctionBlockDeleted(FunctionBlock block)
      {
      // Deletions of blocks without a visual here are ignored. Otherwise the tiles are rebuilt and
      // routes recalculated without the removed block.
      FunctionBlockVisual visual = GetFunctionBlockVisual(block) ;
      if (visual != null)
        {
        RemoveVisual(visual);
        UpdateTiles();
        RerouteAllConnectors() ;
        }
      }

    /// <summary>
    /// Deletes each selected block through the model, then clears the selection so nothing refers
    /// to the removed blocks.
    /// </summary>
    public void DeleteSelected()
      {
      if (m_complexFunctionBlock != null)
        {
        List<FunctionBlock> lstBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks() ;
        if (lstBlocks.Count > 0)
          {
          foreach (FunctionBlock block in lstBlocks)
            {
            m_complexFunctionBlock.DeleteFunctionBlock(MainWindow.Window.CurrentProgram, block) ;
            }
          m_complexFunctionBlock.SelectBlock(null) ;
          }
        }
      }
    #endregion // Function Block Management Routines

    #region Drag and Drop
    protected override void OnDragEnter(DragEventArgs e)
      {
      // This makes sure OnDragOver fires after the drag action is initiated.
      m_ptDragOver = new Point(-100000.0, -100000.0);

      base.OnDragEnter(e);

      bool bAcceptableType = false;
      FunctionBlock block = null;
      foreach (Type type in s_dragDropAcceptableTypes)
        {
        if (e.Data.GetDataPresent(type))
          {
          if (type == typeof(FunctionBlockVisualPair))
            {
            // A work-area drag carries the block with its visual, a grip-point drag carries the
            // grip's connector, and any other format is the block itself.
            block = ((FunctionBlockVisualPair)e.Data.GetData(type)).FunctionBlock;
            }
          else
          if (type == typeof(GripPointVisual))
            {
            block = ((GripPointVisual)e.Data.GetData(type)).Connector;
            }
          else
            {
            block = ((FunctionBlock)e.Data.GetData(type));
            }
          bAcceptableType = true;
          break;
          }
        }

      if (bAcceptableType == true)
        {
        // Any preview from a previous drag is removed first, so only one exists.
        RemoveTrackingVisual();
        if (m_dragSource == DragSourceEnum.Toolbox)
          {
          // Toolbox blocks are resized to the page scale before the preview is built; only the
          // height is scaled here. For example, height 48 at BlockScale 1.5 becomes 72.
          block.Height *= this.ComplexFunctionBlock.BlockScale;
          m_trackingVisual = block.CreateFunctionBlockVisual();
          }
        else
          {
          if (m_bDraggingMultiSelect)
            {
            List<FunctionBlock> lst = m_complexFunctionBlock.GetSelectedFunctionBlocks();
            // When several selected blocks are dragged, the preview covers all of them.
            m_trackingVisual = block.CreateFunctionBlockVisual(lst);
            }
          else
            {
            m_trackingVisual = block.CreateFunctionBlockVisual();
            }
          }

        Point pt = e.GetPosition(this);
        Point pt2 = CanvasToPage(pt);
        if (m_dragSource == DragSourceEnum.Toolbox || m_dragSource == DragSourceEnum.Outside)
          {
          // New blocks are held by their centre.
          m_dTrackingOffsetX = block.Width / 2.0;
          m_dTrackingOffsetY = block.Height / 2.0;
          }
        else
          {
          // Offset the tracking visual to account for where we picked up the block.
          pt2 = CanvasToPage(m_ptMouseLeftButtonDown);
          // Mouse down at page (130,90) on a block at (100,80) gives an offset of (30,10), so the
          // block keeps its position under the cursor.
          m_dTrackingOffsetX = pt2.X - block.X;
          m_dTrackingOffsetY = pt2.Y - block.Y;
          }
        m_trackingVisual.Opacity = 0.5;
        // The preview lives in page coordinates because the drawing page transform already handles
        // zoom and pan.
        m_trackingVisual.Transform = new TranslateTransform(pt2.X - m_dTrackingOffsetX, pt2.Y - m_dTrackingOffsetY);
        AddVisual(m_trackingVisual);
        }
      }

    protected override void OnDragOver(DragEventArgs e)
      {
      base.OnDragOver(e) ;

      Point pt = e.GetPosition(this);
      // We don't care when the mouse hasn't moved (this is how we discriminate against
      // "phantom" DragOver calls)
      if (pt != m_ptDragOver)
        {
        // The new position is stored before any work, so repeated calls at the same point do
        // nothing.
        m_ptDragOver = pt;

        // Only care about these types
        bool bAcceptableType = false;
        foreach (Type type in s_dragDropAcceptableTypes)
          {
          if (e.Data.GetDataPresent(type))
            {
            bAcceptableType = true;
            break;
            }
          }

        if (bAcceptableType == true)
          {
          // Every effect the source offers is accepted for the listed types.
          e.Effects = e.AllowedEffects;

          // Where is the mouse cursor on the page?
          Point ptPage = CanvasToPage(pt);
          if (m_trackingVisual != null)
            {
            double x = ptPage.X - m_dTrackingOffsetX;
            double y = ptPage.Y - m_dTrackingOffsetY;
            // The preview snaps to the grid, so it shows exactly where OnDrop will place the
            // block.
            x = ConvertToSnapped(x) ;
            y = ConvertToSnapped(y) ;

            // Stays true unless the drag is of a connector's second end or a grip point. In those
            // cases the preview's transform is left as it is.
            bool bIsConnector = true;
            m_trackingVisual.FunctionBlock.UpdateTrackingVisual(m_trackingVisual, x, y);

            if (m_trackingVisual.FunctionBlock is Connector)
              {
              Connector connector = m_trackingVisual.FunctionBlock as Connector;
              if (connector.DraggingEndpoint2 == true)
                {
                bIsConnector = false;
                }
              else
              if (connector.DraggingEndpoint1 == true)
                {
                // While the first end of a connector is dragged, the block owning an output pin
                // under the cursor is re-rendered.
                m_htResult = VisualTreeHelper.HitTest(this, pt);
                if (m_htResult != null)
                  {
                  Type type = m_htResult.VisualHit.GetType();
                  if (type == typeof(OutputPinVisual))
                    {
                    OutputPinVisual opv = (OutputPinVisual)m_htResult.VisualHit ;
                    UpdateFunctionBlockAppearance(opv.Pin.FunctionBlock) ;
                    }
                  }
                }
              else
              if (connector.DraggingGripPoint == true)
                {
                bIsConnector = false;
                }
              }
            if (bIsConnector)
              m_trackingVisual.Transform = new TranslateTransform(x, y);
            }
          }
        else
          {
          // Marked handled so the event goes no further.
          e.Effects = DragDropEffects.None;
          e.Handled = true;
          }
        }
      }

    protected override void OnDrop(DragEventArgs e)
      {
      base.OnDrop(e) ;
      // Reset so the next drag's first DragOver is processed.
      m_ptDragOver = new Point(-100000.0, -100000.0);

      FunctionBlock block = null ;
      FunctionBlockVisualPair pair = null ;

      // The preview is removed before the model changes, so it never remains next to the real
      // block.
      RemoveTrackingVisual();

      foreach (Type type in s_dragDropAcceptableTypes)
        {
        if (e.Data.GetDataPresent(type))
          {
          if (type == typeof(FunctionBlockVisualPair))
            {
            pair = (FunctionBlockVisualPair)e.Data.GetData(type);
            }
          else
            {
            block = (FunctionBlock)e.Data.GetData(type);
            }
          break;
          }
        }

      // Nothing is placed while the main window reports invalid property settings, but tiles and
      // routes are still refreshed below.
      if (((pair != null) || (block != null)) && (MainWindow.Window.PropertySettingsAreValid() == true))
        {
        if (MainWindow.Window.CurrentProgram != null)
          MainWindow.Window.CurrentProgram.Modified = true;

        Point p = e.GetPosition(this);

        // The drag did not start and stop at the same location.
        if (p != m_ptMouseLeftButtonDown)
          {
          // Set only for a grip-point drop. It suppresses both the block move and the
          // OnConnectorMoved call further down.
          bool bFixUpConnectors = false;

          Point pt = CanvasToPage(p);
          double x = pt.X - m_dTrackingOffsetX;
          double y = pt.Y - m_dTrackingOffsetY;
          // The same snapping as in OnDragOver, so the block lands where the preview was.
          x = ConvertToSnapped(x);
          y = ConvertToSnapped(y);

          if (pair != null)
            {
            bool bIsConnector = false;
            block = pair.FunctionBlock;

            // Movement of the dragged block, applied unchanged to the other selected blocks. A
            // block at (100,80) dropped at a snapped (124,80) gives (24,0), so every other
            // selected block moves 24 to the right.
            double dLeft = x - block.X;
            double dTop = y - block.Y;

            if (block is Connector)
              {
              Connector connector = block as Connector;
              // Dragging an end of an existing connector discards its manual route and resizes it
              // instead of moving it.
              if ((connector.DraggingEndpoint1 == true) || (connector.DraggingEndpoint2 == true))
                {
                connector.ResetAutoRoute();
                // Resize the Connector
                bIsConnector = true;
                if (connector.DraggingEndpoint2 == true)
                  {
                  // The start stays put and the end moves. A connector at (100,100) with size
                  // 50×0, end moved by (24,12), becomes 74×12.
                  connector.Width += dLeft;
                  connector.Height += dTop;
                  }
                else
                  {
                  // The start moves to the drop point and the size shrinks by the same amount, so
                  // the far end stays fixed.
                  pair.Visual.Transform = new TranslateTransform(x, y);
                  connector.X = x;
                  connector.Y = y;
                  connector.Width -= dLeft;
                  connector.Height -= dTop;
                  }
                Point pt1 = PageToCanvas(new Point(connector.X, connector.Y));
                Point pt2 = PageToCanvas(new Point(connector.Right, connector.Bottom));
                // Both corners are hit tested again so the ends attach to the pins under them, or
                // detach.
                HandleConnectorEnds(connector, pt1, pt2);
                }
              if (connector.DraggingGripPoint)
                {
                bFixUpConnectors = true;
                connector.DraggingGripPoint = false ;
                // The manual line placement from the dragged grip point is kept, and the connector
                // is redrawn without the drag state.
                connector.CommitManualLinePlacement();
                UpdateFunctionBlockAppearance(connector);
                connector.GripPointBeingDragged = null;
                }
              }

            // We're moving an existing block.
            if ((bIsConnector == false) && (bFixUpConnectors == false))
              {
              // A plain move: the block and its visual take the snapped drop point.
              pair.Visual.Transform = new TranslateTransform(x, y);
              block.X = x;
              block.Y = y;
              foreach (FunctionBlock fb in pair.Visual.AdditionalBlocks)
                {
                fb.X += dLeft;
                fb.Y += dTop;
                FunctionBlockVisual fbv = GetFunctionBlockVisual(fb);
                // Each additional selected block's visual follows its new position.
                fbv.Transform = new TranslateTransform(fb.X, fb.Y);
                }
              }
            }
          else
            {
            // A new block from the toolbox, from outside, or a new connector started at a pin.
            m_bIsDragDropTarget = true;
            if (block is Connector)
              {
              Connector connector = block as Connector;
              if (connector.DraggingEndpoint2 == true)
                {
                // A connector started at an output pin keeps its start, and its size reaches the
                // drop point.
                block.Width = x - block.X;
                block.Height = y - block.Y;
                connector.DraggingEndpoint2 = false;
                }
              else if (connector.DraggingEndpoint1 == true)
                {
                // A connector started at an input pin keeps its far end. With X 200, width 0 and a
                // drop at x 140, the width becomes 60 and X becomes 140.
                block.Width = block.Right - x;
                block.Height = block.Bottom - y;
                block.X = x;
                block.Y = y;
                }
              else
                {
                block.X = x;
                block.Y = y;
                }
              }
            else
              {
              block.X = x;
              block.Y = y;
              }
            // Adding through the model raises FunctionBlockAdded, whose handler creates the visual
            // and tile.
            m_complexFunctionBlock.AddFunctionBlock(MainWindow.Window.CurrentProgram, block, NamingStrategy.AlwaysGenerateUniqueName);
            }


          // Make sure everything gets rerouted if it has to be.
          if (block != null)
            {
            Point pt1 = PageToCanvas(new Point(block.X, block.Y));
            Point pt2 = PageToCanvas(new Point(block.Right, block.Bottom));

            if (!(block is Connector))
              {
              // A moved non-connector can change the routes of every connector, so all are
              // rerouted.
              OnNonConnectorMoved(block);
              }
            else if ((block is Connector) && (bFixUpConnectors == false))
              {
              Connector connector = (Connector)block;

              // The connector's ends are attached by hit testing at its corners and then routed.
              OnConnectorMoved(connector, pt1, pt2);

              FunctionBlock complexBlock = m_complexFunctionBlock.GetFirstSelectedNonConnector();
              if (complexBlock != null)
                {
                // When a non-connector is also selected, all connectors are rerouted once more.
                OnNonConnectorMoved(complexBlock);
                }
              }
            // Gives the block its own chance to react to being dropped on this canvas.
            block.OnDrop(this) ;
            if (m_dragSource == DragSourceEnum.Toolbox)
              {
              // A block just taken from the toolbox becomes the selection.
              m_complexFunctionBlock.SelectBlock(block);
              }
            }
          }
        // Runs even when the drop was at the mouse-down point, so visuals and routes always match
        // the model after a drop.
        UpdateTiles();
        RerouteAllConnectors();
        }
      }

    /// <summary>
    /// Routes every connector once, then reattaches each connector's ends by hit testing and routes
    /// it again. Exceptions in the second pass are written to the console instead of escaping; the
    /// first pass is not guarded.
    /// </summary>
    protected void OnNonConnectorMoved(FunctionBlock block)
      {
      foreach (FunctionBlock fb in m_complexFunctionBlock.FunctionBlocks)
        {
        // Need to route *all* our connectors since they might change based upon
        // the new output of a routed output pin.
        if (fb is Connector)
          {
          Connector connector = (Connector)fb;
          connector.Route(m_plane, false);
          FunctionBlockVisual visual = GetFunctionBlockVisual(connector);
          visual.Transform = new TranslateTransform(connector.X, connector.Y);
          UpdateFunctionBlockAppearance(connector);
          }
        }
      try
        {
        foreach (FunctionBlock fb in m_complexFunctionBlock.FunctionBlocks)
          {
          if (fb is Connector)
            {
            Connector connector = (Connector)fb;
            Point pt1 = PageToCanvas(new Point(connector.X, connector.Y));
            Point pt2 = PageToCanvas(new Point(connector.Right, connector.Bottom));
            HandleConnectorEnds(connector, pt1, pt2);
            connector.Route(m_plane, false);
            FunctionBlockVisual visual = GetFunctionBlockVisual(connector);
            visual.Transform = new TranslateTransform(connector.X, connector.Y);
            UpdateFunctionBlockAppearance(connector);
            }
          }
        }
      catch (Exception ex)
        {
        Console.WriteLine(string.Format("Error while moving non-connector: {0}", ex.ToString()));
        }
      }

    /// <summary>
    /// Attaches the connector's ends at the given canvas corners, routes it, moves its visual and
    /// redraws it.
    /// </summary>
    protected void OnConnectorMoved(Connector connector, Point pt1, Point pt2)
      {
      HandleConnectorEnds(connector, pt1, pt2);
      connector.Route(m_plane, false);
      FunctionBlockVisual visual = GetFunctionBlockVisual(connector);
      visual.Transform = new TranslateTransform(connector.X, connector.Y);
      UpdateFunctionBlockAppearance(connector);
      }

    /// <summary>
    /// Hit tests at ptCanvas for the start end, which must be an output pin, and then at ptCanvas2
    /// for the far end, which must be an input pin. Pin assignments and connector ends are set or
    /// cleared accordingly. The error text is shown in the status bar and returned; it is empty on
    /// success.
    /// </summary>
    public string HandleConnectorEnds(Connector connector, Point ptCanvas, Point ptCanvas2)
      {
      string strError = string.Empty;

      // bFirstEnd is set around the hit tests since the hit test routine stops
      // running when the first thing found is... found.
      bool bFirstEnd = true;

      // Runs for each visual under the point, front to back. Connector and block-body visuals let
      // the search continue; a pin or any other visual ends it.
      HitTestResultCallback callback = delegate(HitTestResult result)
        {
        HitTestResultBehavior behavior = HitTestResultBehavior.Continue;

        Type type = result.VisualHit.GetType();
        if (type == typeof(Connector))
          {
          }
        else if (type == typeof(InputPinVisual))
          {
          // Connector end2 is an input pin visual.
          if (bFirstEnd == false)
            {
            // Input pins matter only on the second pass, at the connector's far end.
            InputPinVisual inputVisual = (InputPinVisual)result.VisualHit;
            Pin inputPin = inputVisual.Pin;

            if ((inputPin.FunctionBlock != null) && (inputPin.FunctionBlock.Parent != null))
              {
              Point pt = inputPin.FunctionBlock.GetAbsoluteInputPinPosition(inputPin);

              Pin opposingVisual = connector.Endpoint1;

              string strError1 = string.Empty;
              string strError2 = string.Empty;
              // && binds tighter than ||. The end attaches when the start pin exists and either
              // pin can consume the other, or when the connector has no start pin at all.
              if ((opposingVisual != null) && 
                  (opposingVisual.CanConsumeNEW(inputPin, out strError1) || inputPin.CanConsumeNEW(opposingVisual, out strError2))
                  ||
                  (connector.Endpoint1 == null)
                  )
                {
                connector.Endpoint2 = inputPin;

                // Holds the input pin itself. Below it is compared with other connectors' far
                // ends.
                Pin prevInputAssignment = inputPin;
                // For a reference supplier, the start pin is assigned this pin, so the reference
                // flows from here.
                if (inputPin.HasPinMask(PinType.ReferenceSupplier) == true)
                  {
                  if (opposingVisual != null)
                    {
                    opposingVisual.Assignment = connector.Endpoint2;
                    }
                  }
                else if (inputPin.Label.Length > 0)
                  {
                  // A labelled value input is assigned the connector's start pin. An unlabelled
                  // pin gets no assignment.
                  inputPin.Assignment = connector.Endpoint1;
                  }

                // We've got an endpoint 2 so we may have to delete connectors here.
                if (inputPin.HasPinMask(PinType.ValueConsumer))
                  {
                  // Delete every other connector ending at the same input pin.
                  if (inputPin.Assignment != null)
                    {
                    // A value input has one source. Every other connector ending at this pin is
                    // deleted, and the assignment saved before the deletions is written back
                    // afterwards, so the pin keeps this connector's source.
                    Pin tempAssignment = inputPin.Assignment;
                    List<Connector> lstToDelete = new List<Connector>();
                    foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
                      {
                      if (block is Connector)
                        {
                        Connector tempConnector = block as Connector;
                        if ((tempConnector != connector) && (tempConnector.Endpoint2 == prevInputAssignment))
                          {
                          lstToDelete.Add(tempConnector);
                          }
                        }
                      }
                    foreach (Connector tempConnector in lstToDelete)
                      {
                      m_complexFunctionBlock.DeleteFunctionBlock(MainWindow.Window.CurrentProgram, tempConnector);
                      }
                    inputPin.Assignment = tempAssignment;
                    }
                  }
                }
              else
                {
                // The first pin's reason is used when only it has one, or when the second reason
                // is the generic incompatibility text. Otherwise the second reason is used if
                // present, else the generic text.
                bool bFirst = !String.IsNullOrEmpty(strError1);
                bool bSecond = !String.IsNullOrEmpty(strError2);

                if ((bFirst && !bSecond) ||
                    (bSecond && (strError2 == "The selected pin is incompatible with the targeted pin.")))
                  {
                  strError = strError1;
                  }
                else if (bSecond)
                  {
                  strError = strError2;
                  }
                else
                  {
                  strError = "The selected pin is incompatible with the targeted pin.";
                  }

                // The far end is detached and pulled back one default grid from the pin. With the
                // pin at (300,150) and the connector at (100,100), the size becomes 188×38.
                connector.Endpoint2 = null;
                connector.Width = pt.X - connector.X - c_dDefaultGridSize;
                connector.Height = pt.Y - connector.Y - c_dDefaultGridSize;
                }
              }
            }
          else
            {
            // Reported when the pin has no block or that block has no parent.
            strError = "The selected pin is incompatible with the targeted pin.";
            }

          // The search ends at the first input pin found.
          behavior = HitTestResultBehavior.Stop;
          }
        else if (type == typeof(OutputPinVisual))
          {
          if (bFirstEnd == true)
            {
            // Output pins matter only on the first pass, at the connector's start.
            OutputPinVisual outputVisual = (OutputPinVisual)result.VisualHit;

            Pin outputPin = outputVisual.Pin;
            Pin oldOutputPin = outputPin;

            Point pt = outputPin.FunctionBlock.GetAbsoluteOutputPinPosition(outputPin);
            bool bContinue = true;
            if (connector.Endpoint2 != null)
              {
              Pin oppPin = connector.Endpoint2;
              string strError1 = string.Empty;
              string strError2 = string.Empty;
              // When a far end already exists and neither pin can consume the other, both ends are
              // cleared and the connector is parked next to the pin. A pin at (200,100) gives X
              // 212, Y 112 and size −24×−24.
              if ((oppPin == null)
                  ||
                  (!oppPin.CanConsumeNEW(outputPin, out strError1) && !outputPin.CanConsumeNEW(oppPin, out strError2))
                  )
                {
                bContinue = false;
                connector.Endpoint1 = null;
                connector.Endpoint2 = null;
                connector.X = pt.X + c_dDefaultGridSize;
                connector.Y = pt.Y + c_dDefaultGridSize;
                connector.Width = pt.X - connector.X - c_dDefaultGridSize;
                connector.Height = pt.Y - connector.Y - c_dDefaultGridSize;

                bool bFirst = !String.IsNullOrEmpty(strError1);
                bool bSecond = !String.IsNullOrEmpty(strError2);

                // Here the first pin's reason takes priority, then the second's, then the generic
                // text.
                if (bFirst == true)
                  {
                  strError = strError1;
                  }
                else if (bSecond == true)
                  {
                  strError = strError2;
                  }
                else
                  {
                  strError = "The selected pin is incompatible with the targeted pin.";
                  }
                }
              }

            if (bContinue == true)
              {
              // The start attaches to this pin. A reference-consumer output already assigned keeps
              // only this connector: the others starting at it are deleted.
              connector.Endpoint1 = outputPin;
              if (outputPin.HasPinMask(PinType.ReferenceConsumer))
                {
                if (outputPin.Assignment != null)
                  {
                  List<Connector> lstToDelete = new List<Connector>();
                  foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
                    {
                    if (block is Connector)
                      {
                      Connector tempConnector = block as Connector;
                      if ((tempConnector != connector) && (tempConnector.Endpoint1 == oldOutputPin))
                        {
                        lstToDelete.Add(tempConnector);
                        }
                      }
                    }
                  foreach (Connector tempConnector in lstToDelete)
                    {
                    m_complexFunctionBlock.DeleteFunctionBlock(MainWindow.Window.CurrentProgram, tempConnector);
                    }
                  }
                }
              }
            }
          else
            {
            strError = "The selected pin is incompatible with the targeted pin.";
            }
          behavior = HitTestResultBehavior.Stop;
          }
        else if (type == typeof(FunctionBlockVisual))
          {
          // Keep looking through function block bodies.
          }
        else
          {
          // Empty page or any other visual: the end being tested is detached. On the far end, the
          // old input pin's assignment is cleared as well.
          behavior = HitTestResultBehavior.Stop;
          if (bFirstEnd == false)
            {
            Pin oldValue = connector.Endpoint2;
            connector.Endpoint2 = null ;
            if (oldValue != null)
              {
              oldValue.Assignment = null;
              }
            }
          else
            {
            connector.Endpoint1 = null ;
            }
          }
        return behavior;
        };

      Connector c = connector;

      // Remembered so that an input pin left behind by a moved or removed far end has its
      // assignment cleared after both passes.
      Pin originalEndpoint2 = c.Endpoint2;

      VisualTreeHelper.HitTest(this, null, callback, new PointHitTestParameters(ptCanvas));

      // Switches the callback to far-end handling for the second hit test.
      bFirstEnd = false;
      // The first pass's error is saved because the second pass may overwrite strError.
      string strError1 = strError;

      VisualTreeHelper.HitTest(this, null, callback, new PointHitTestParameters(ptCanvas2));

      // The error from the first end takes precedence.
      if (!String.IsNullOrEmpty(strError1) == true)
        {
        strError = strError1;
        }

      // We might be disconnecting an input pin.  In that case, we should reset its value.
      if (c.Endpoint2 != originalEndpoint2)
        {
        // The pin the connector used to end at no longer has this connector as its source.
        if (originalEndpoint2 != null)
          originalEndpoint2.Assignment = null;
        }

      // Written on every call, so an empty string clears an earlier message.
      MainWindow.Window.StatusText.Text = strError;

      return strError;
      }
    #endregion // Drag and drop

    #region More Event Handlers
    protected override void OnDragLeave(DragEventArgs e)
      {
      base.OnDragLeave(e);
      // Forgets the drag origin and removes the preview; a later return of the drag starts again
      // in OnDragEnter.
      m_dragSource = DragSourceEnum.Outside;
      RemoveTrackingVisual();
      m_ptDragOver = new Point(-100000.0, -100000.0);
      }

    protected override void OnMouseLeave(MouseEventArgs e)
      {
      base.OnMouseLeave(e);
      // Hides any block tip once the cursor is off the canvas.
      MainWindow.HideTip();
      }

    /// <summary>
    /// Returns the frontmost connector under pt, unless a connector further back is selected and
    /// that front one is not; the selected one wins then. Returns null when no connector is under
    /// pt.
    /// </summary>
    protected Connector GetTopSelectedOrTopmostConnector(Point pt)
      {
      Connector connectorReturn = null;
      HitTestResultCallback callback = delegate(HitTestResult result)
        {
        HitTestResultBehavior behavior = HitTestResultBehavior.Continue;

        Type type = result.VisualHit.GetType();
        if (type == typeof(FunctionBlockVisual))
          {
          FunctionBlockVisual visual = (FunctionBlockVisual)result.VisualHit;
          FunctionBlock block = visual.FunctionBlock;
          if (block is Connector)
            {
            Connector connector = block as Connector ;
            if (connectorReturn == null)
              {
              connectorReturn = connector;
              }
            else
              {
              if ((m_complexFunctionBlock.IsSelected(connectorReturn) == false) && (m_complexFunctionBlock.IsSelected(connector) == true))
                {
                connectorReturn = connector;
                }
              }
            }
          }
        return behavior;
        };

        VisualTreeHelper.HitTest(this, null, callback, new PointHitTestParameters(pt));

      return connectorReturn;
      }
      
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
      {
      MainWindow.HideTip();

      // Ignored while the page is being panned with the middle button.
      if ((m_complexFunctionBlock != null) && (m_bDraggingPage == false))
        {
        m_bIsDragDropTarget = false;
        m_bClickedOnBackground = false;

        // Stored in canvas pixels. Drag offsets, box selection and resizing all measure from this
        // point.
        m_ptMouseLeftButtonDown = e.GetPosition(this);

        Point pt = CanvasToPage(m_ptMouseLeftButtonDown);

        // Check if we're hitting anything
        m_htResult = VisualTreeHelper.HitTest(this, m_ptMouseLeftButtonDown);
        if (m_htResult != null)
          {
          Type type = m_htResult.VisualHit.GetType();

          if (type == typeof(FunctionBlockVisual))
            {
            FunctionBlockVisual visual = (FunctionBlockVisual)m_htResult.VisualHit;
            FunctionBlock block = visual.FunctionBlock;

            if (block is Connector)
              {
              Connector connector = block as Connector ;
              // Both end flags are cleared on every press, so a previous drag's state cannot carry
              // over.
              connector.DraggingEndpoint1 = false;
              connector.DraggingEndpoint2 = false;
              // An end can be grabbed only while a single block is selected. The press has to be
              // within 1.4 grids (16.8 units) of a corner: with the start at (100,100), a press at
              // (110,95) grabs the first end.
              if (m_complexFunctionBlock.GetSelectedFunctionBlockCount() == 1)
                {
                if ((Math.Abs(pt.X - block.X) < 1.4 * c_dDefaultGridSize) && (Math.Abs(pt.Y - block.Y) < 1.4 * c_dDefaultGridSize))
                  {
                  connector.DraggingEndpoint1 = true ;
                  }
                else
                  if ((Math.Abs(pt.X - block.Right) < 1.4 * c_dDefaultGridSize) && (Math.Abs(pt.Y - block.Bottom) < 1.4 * c_dDefaultGridSize))
                    {
                    connector.DraggingEndpoint2 = true ;
                    }
                }
              }
            // pt is in page units, matching the block geometry that GetSizingPosition compares
            // against.
            SizingDirection dir = GetSizingPosition(pt, block);
            if ((block.IsResizeable == true) && (dir != SizingDirection.None))
              {
              // Starts a resize that OnMouseMove carries out. Capturing the mouse keeps moves
              // arriving outside the canvas until OnMouseUp or Escape clears m_sizingBlock.
              m_sizingBlock = block;
              m_sizingDirection = dir;
              m_dOriginalSizingX = block.X;
              m_dOriginalSizingY = block.Y;
              m_dOriginalSizingWidth = block.Width;
              m_dOriginalSizingHeight = block.Height;
              Mouse.Capture(this);
              }
            // This attempts to drag-n-drop the block...
            else
              {
              // Starts the drag loop; DoDragDrop returns only after the drop or a cancel.
              DragDropBlock(visual, block);
              }
            }
          else if (type == typeof(OutputPinVisual))
            {
            OutputPinVisual pinVisual = (OutputPinVisual)m_htResult.VisualHit;
            Pin pin = pinVisual.Pin;

            Point pinAbsPosition = pin.FunctionBlock.GetAbsoluteOutputPinPosition(pin);
            FunctionBlock block = pin.FunctionBlock;

            // A pin on a block that is part of a multi-selection drags the whole group instead of
            // starting a connector.
            if ((m_complexFunctionBlock.IsSelected(block) == true) && (m_complexFunctionBlock.GetSelectedFunctionBlockCount() > 1))
              {
              FunctionBlockVisual visual = GetFunctionBlockVisual(block);
              DragDropBlock(visual, block);
              }
            else
              {
              // A press on an output pin starts a new zero-size connector at the block's right
              // edge, level with the pin, with its start fixed and its far end dragged. It is not
              // added to the model until OnDrop.
              m_complexFunctionBlock.SelectBlock(null);

              Connector connector = new Connector();
              connector.Parent = m_complexFunctionBlock;
              m_complexFunctionBlock.SelectBlock(connector);
              connector.Endpoint1 = pin;
              connector.DraggingEndpoint2 = true;
              connector.X = pin.FunctionBlock.Right;
              pinAbsPosition = pin.FunctionBlock.GetAbsoluteOutputPinPosition(pin);
              connector.Y = pinAbsPosition.Y;
              connector.Width = 0;
              connector.Height = 0;

              m_bIsDragDropTarget = true;
              m_dragSource = DragSourceEnum.WorkArea;
              // Sent as a plain Connector, so OnDragEnter and OnDrop treat it as a new block
              // rather than a moved one.
              DataObject dataObject = new DataObject(typeof(Connector), connector);

              DragDropEffects effect;
              try
                {
                // Blocks until the drop or a cancel. The finally block restores Outside even if
                // the drag throws.
                effect = DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Move);
                }
              finally
                {
                m_dragSource = DragSourceEnum.Outside;
                }
              }
            }
          else if (type == typeof(InputPinVisual))
            {
            // Input-pin counterpart: the connector starts at the block's left edge with its far
            // end fixed on the pin and its start dragged.
            InputPinVisual pinVisual = (InputPinVisual)m_htResult.VisualHit;
            Pin pin = pinVisual.Pin;

            Point pinAbsPosition = pin.FunctionBlock.GetAbsoluteOutputPinPosition(pin);
            FunctionBlock block = pin.FunctionBlock;

            if ((m_complexFunctionBlock.IsSelected(block) == true) && (m_complexFunctionBlock.GetSelectedFunctionBlockCount() > 1))
              {
              FunctionBlockVisual visual = GetFunctionBlockVisual(block);
              DragDropBlock(visual, block);
              }
            else
              {
              m_complexFunctionBlock.SelectBlock(null);

              Connector connector = new Connector();
              connector.Parent = m_complexFunctionBlock;
              m_complexFunctionBlock.SelectBlock(connector);
              connector.Endpoint2 = pin;
              connector.DraggingEndpoint1 = true;
              connector.X = pin.FunctionBlock.X;
              pinAbsPosition = pin.FunctionBlock.GetAbsoluteInputPinPosition(pin);
              connector.Y = pinAbsPosition.Y;
              connector.Width = 0;
              connector.Height = 0;
              m_bIsDragDropTarget = true;
              m_dragSource = DragSourceEnum.WorkArea;
              DataObject dataObject = new DataObject(typeof(Connector), connector);

              DragDropEffects effect;
              try
                {
                effect = DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Move);
                }
              finally
                {
                m_dragSource = DragSourceEnum.Outside;
                }
              }
            }
          else if (type == typeof(GripPointVisual))
            {
            GripPointVisual gripPointVisual = ((GripPointVisual)m_htResult.VisualHit);
            Connector connector = gripPointVisual.Connector;
            // Flags the grip drag on the connector, so OnDrop commits the manual line placement
            // instead of moving the connector.
            connector.DraggingGripPoint = true;
            connector.GripPointBeingDragged = gripPointVisual;
            FunctionBlockVisual visual = GetFunctionBlockVisual(connector);

            DragDropBlock(visual, connector);
            }
          else if ((type == typeof(DrawingPage)) || (type == typeof(PageCanvas)))
            {
            // Remembered for OnMouseUp, which clears the selection after a plain click on empty
            // space.
            m_bClickedOnBackground = true;
            }
          }
        }
      base.OnMouseLeftButtonDown(e);
      }

    /// <summary>
    /// Puts every other selected block into the visual's AdditionalBlocks so OnDrop moves them by
    /// the same amount. m_bDraggingMultiSelect tells OnDragEnter to build a group preview. Both
    /// flags are reset when the blocking drag ends.
    /// </summary>
    private void DragDropBlock(FunctionBlockVisual visual, FunctionBlock block)
      {
      m_bIsDragDropTarget = true;
      m_dragSource = DragSourceEnum.WorkArea;

      List<FunctionBlock> lstBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks();
      visual.AdditionalBlocks.Clear();
      foreach (FunctionBlock tempBlock in lstBlocks)
        {
        if (tempBlock != block)
          {
          visual.AdditionalBlocks.Add(tempBlock);
          }
        }
      if (visual.AdditionalBlocks.Count > 0)
        {
        m_bDraggingMultiSelect = true;
        }
      else
        {
        m_bDraggingMultiSelect = false;
        }

      FunctionBlockVisualPair pair = new FunctionBlockVisualPair(block, visual);
      DataObject dragData = new DataObject(typeof(FunctionBlockVisualPair), pair);

      DragDropEffects effect;
      try
        {
        effect = DragDrop.DoDragDrop(this, dragData, DragDropEffects.Move);
        }
      finally
        {
        m_dragSource = DragSourceEnum.Outside;
        m_bDraggingMultiSelect = false;
        }
      }
      
    protected override void OnMouseDown(MouseButtonEventArgs e)
      {
      MainWindow.HideTip();
      if (m_complexFunctionBlock != null)
        {
        Point pt = e.GetPosition(this);
        // Hit test in canvas pixels, shared by every button below.
        HitTestResult result = VisualTreeHelper.HitTest(this, pt);

        switch (e.ChangedButton)
          {
          case MouseButton.Left:
            this.Focus();
            if ((result != null) && (m_bDraggingPage == false))
              {
              if (MainWindow.Window.PropertySettingsAreValid() == true)
                {
                FunctionBlock block = null;
                Type type = result.VisualHit.GetType();
                if (type == typeof(FunctionBlockVisual))
                  {
                  FunctionBlockVisual visual = (FunctionBlockVisual)result.VisualHit;
                  block = visual.FunctionBlock;
                  }
                else if ((type == typeof(PageCanvas)) || (type == typeof(DrawingPage)))
                  {
                  // A press on empty space prepares a box selection.
                  BeginMultiSelect();
                  }

                if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
                  {
                  // Ctrl toggles whether the pressed block is selected.
                  if (m_complexFunctionBlock.IsSelected(block) == true)
                    {
                    m_complexFunctionBlock.RemoveBlockFromSelection(block);
                    }
                  else
                    {
                    m_complexFunctionBlock.AddBlockToSelection(block);
                    }
                  }
                else
                  {
                  // A plain press selects the block only if it is not already selected, so
                  // pressing one block of a group keeps the rest of the selection for dragging.
                  if ((block != null) && (m_complexFunctionBlock.IsSelected(block) == false))
                    {
                    m_complexFunctionBlock.SelectBlock(block);
                    }
                  }
                }
              }
            break;
          case MouseButton.Middle:
            this.Focus();
            m_bDraggingPage = false;
            if (result != null)
              {
              // Panning starts only over a hit visual. The press point and current LookAt are
              // saved, and capturing the mouse keeps moves arriving until release.
              m_bDraggingPage = true;
              Cursor = Cursors.Hand;
              m_ptMouseMiddleButtonDown = pt;
              m_dMiddleButtonDownLookAtX = m_complexFunctionBlock.LookAtX;
              m_dMiddleButtonDownLookAtY = m_complexFunctionBlock.LookAtY;
              Mouse.Capture(this);
              }
            break;
          case MouseButton.Right:
            this.Focus();
            if ((result != null) && (m_bDraggingPage == false))
              {
              // select object
              if (MainWindow.Window.PropertySettingsAreValid() == true)
                {
                FunctionBlock block = null;
                Type type = result.VisualHit.GetType();
                if (type == typeof(FunctionBlockVisual))
                  {
                  FunctionBlockVisual visual = (FunctionBlockVisual)result.VisualHit;
                  block = visual.FunctionBlock;

                  // Right-clicking never deselects: with Ctrl the block is added; without it, an
                  // unselected block replaces the selection. A right-click on empty space clears
                  // it.
                  if (Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftCtrl))
                    {
                    if (m_complexFunctionBlock.IsSelected(block) == false)
                      m_complexFunctionBlock.AddBlockToSelection(block);
                    }
                  else
                    {
                    if (m_complexFunctionBlock.IsSelected(block) == false)
                      m_complexFunctionBlock.SelectBlock(block);
                    }
                  }
                else
                  {
                  m_complexFunctionBlock.SelectBlock(null) ;
                  }
                }
              }
            break;
          }
        }
      }
    #endregion // Event Handlers

    #region OnMouseMove Support Routines
    /// <summary>
    /// Bands are 3 page units wide inside each edge. Left wins over right and top over bottom. For
    /// a block spanning X 100–160 and Y 50–90, (101,89) gives DownLeft and (130,70) gives None.
    /// </summary>
    protected SizingDirection GetSizingPosition(Point pt, FunctionBlock block)
      {
      SizingDirection dir = SizingDirection.None;
      bool bLeft = false;
      bool bRight = false;
      bool bTop = false;
      bool bBottom = false;
      if (pt.X < block.X + 3)
        {
        bLeft = true;
        }
      else
        {
        if (pt.X > block.Right - 3)
          {
          bRight = true;
          }
        }

      if (pt.Y < block.Y + 3)
        {
        bTop = true;
        }
      else
        {
        if (pt.Y > block.Bottom - 3)
          {
          bBottom = true;
          }
        }

      if (bLeft == true)
        {
        if (bTop == true)
          dir = SizingDirection.UpLeft;
        else if (bBottom == true)
          dir = SizingDirection.DownLeft;
        else
          dir = SizingDirection.Left;
        }
      else if (bRight == true)
        {
        if (bTop == true)
          dir = SizingDirection.UpRight;
        else if (bBottom == true)
          dir = SizingDirection.DownRight;
        else
          dir = SizingDirection.Right;
        }
      else if (bBottom == true)
        {
        dir = SizingDirection.Down;
        }
      else if (bTop == true)
        {
        dir = SizingDirection.Up;
        }
        return dir;
      }

    /// <summary>
    /// Diagonal directions that share an axis pair get the same cursor. None gets the move cursor.
    /// </summary>
    protected void SetResizingCursor(SizingDirection sizingDirection)
      {
      switch (sizingDirection)
        {
        case SizingDirection.Up:
        case SizingDirection.Down:
          Cursor = Cursors.SizeNS;
          break;
        case SizingDirection.Left:
        case SizingDirection.Right:
          Cursor = Cursors.SizeWE;
          break;
        case SizingDirection.UpLeft:
        case SizingDirection.DownRight:
          Cursor = Cursors.SizeNWSE;
          break;
        case SizingDirection.UpRight:
        case SizingDirection.DownLeft:
          Cursor = Cursors.SizeNESW;
          break;
        default:
          Cursor = Cursors.SizeAll;
          break;
        }
      }

    /// <summary>
    /// The bottom edge stays fixed and the top follows the mouse, keeping at least one default grid
    /// of height before snapping. With Y 100, height 60 and dValue −30, the top goes to 70, snaps
    /// to 72, and the height becomes 88.
    /// </summary>
    private void ResizeBlockUp(double dValue)
      {
      double dNewTop = m_dOriginalSizingY + dValue ;
      if (m_dOriginalSizingY + m_dOriginalSizingHeight - dNewTop < c_dDefaultGridSize)
        dNewTop = (m_dOriginalSizingY + m_dOriginalSizingHeight) - c_dDefaultGridSize ;

      dNewTop = ConvertToSnapped(dNewTop);
      m_sizingBlock.Y = (dNewTop);
      m_sizingBlock.Height = (m_dOriginalSizingY + m_dOriginalSizingHeight) - dNewTop;

      FunctionBlockVisual visual = GetFunctionBlockVisual(m_sizingBlock);
      // Needed because moving the top edge changes Y; the visual's translation has to follow.
      if (visual != null)
        visual.Transform = new TranslateTransform(m_sizingBlock.X, m_sizingBlock.Y);
      }

    /// <summary>
    /// The top stays fixed; the new bottom is snapped in page units. With Y 100, height 60 and
    /// dValue 10: 170 snaps to 168, giving height 68. A drag up past one grid of height is held at
    /// one grid.
    /// </summary>
    private void ResizeBlockDown(double dValue)
      {
      double dNewBottom = m_dOriginalSizingHeight + dValue;

      if (dNewBottom < c_dDefaultGridSize)
        dNewBottom = c_dDefaultGridSize;

      dNewBottom = ConvertToSnapped(m_dOriginalSizingY + dNewBottom);

      m_sizingBlock.Height = (dNewBottom - m_dOriginalSizingY);
      }

    /// <summary>
    /// Horizontal counterpart of ResizeBlockUp: the right edge stays fixed and the left edge and
    /// visual follow the mouse.
    /// </summary>
    private void ResizeBlockLeft(double dValue)
      {
      double dNewLeft = m_dOriginalSizingX + dValue;
      if (m_dOriginalSizingX + m_dOriginalSizingWidth - dNewLeft < c_dDefaultGridSize)
        dNewLeft = (m_dOriginalSizingX + m_dOriginalSizingWidth) - c_dDefaultGridSize;

      dNewLeft = ConvertToSnapped(dNewLeft);
      m_sizingBlock.X = (dNewLeft);
      m_sizingBlock.Width = (m_dOriginalSizingX + m_dOriginalSizingWidth) - dNewLeft;

      FunctionBlockVisual visual = GetFunctionBlockVisual(m_sizingBlock);
      if (visual != null)
        visual.Transform = new TranslateTransform(m_sizingBlock.X, m_sizingBlock.Y);
      }

    /// <summary>
    /// Horizontal counterpart of ResizeBlockDown: the left edge stays fixed and the right edge is
    /// snapped.
    /// </summary>
    private void ResizeBlockRight(double dValue)
      {
      double dNewRight = m_dOriginalSizingWidth + dValue;

      if (dNewRight < c_dDefaultGridSize)
        dNewRight = c_dDefaultGridSize;

      dNewRight = ConvertToSnapped(m_dOriginalSizingX + dNewRight);

      m_sizingBlock.Width = (dNewRight - m_dOriginalSizingX);
      }
    #endregion // OnMouseMove Routines

    #region On Mouse Event Routines

    protected override void OnMouseMove(MouseEventArgs e)
      {
      base.OnMouseMove(e);
      bool bFB = false;
      if (m_complexFunctionBlock != null)
        {
        Point pt = e.GetPosition(this);
        Point ptPage = CanvasToPage(pt);
        // Box selection takes priority over resizing and hovering while the left button is held.
        // The first such move turns the pending selection into a started one.
        if ((m_bMultiSelectStartPending == true || m_bMultiSelectStarted == true) &&
          (e.LeftButton == MouseButtonState.Pressed))
          {
          if (m_bMultiSelectStartPending == true)
            {
            m_bMultiSelectStarted = true;
            m_bMultiSelectStartPending = false;
            }
          UpdateSelectionVisual(pt);
          }
        else if (m_sizingBlock != null)
          {
          // Mouse travel in page units since the press. Each resize works from the original
          // geometry plus this total.
          Point ptOriginal = CanvasToPage(m_ptMouseLeftButtonDown);
          Vector vDiff = ptPage - ptOriginal;
          switch (m_sizingDirection)
            {
            case SizingDirection.Up:
              ResizeBlockUp(vDiff.Y);
              break;
            case SizingDirection.Down:
              ResizeBlockDown(vDiff.Y);
              break;
            case SizingDirection.Left:
              ResizeBlockLeft(vDiff.X);
              break;
            case SizingDirection.Right:
              ResizeBlockRight(vDiff.X);
              break;
            case SizingDirection.UpLeft:
              ResizeBlockUp(vDiff.Y);
              ResizeBlockLeft(vDiff.X);
              break;
            case SizingDirection.DownRight:
              ResizeBlockDown(vDiff.Y);
              ResizeBlockRight(vDiff.X);
              break;
            case SizingDirection.UpRight:
              ResizeBlockUp(vDiff.Y);
              ResizeBlockRight(vDiff.X);
              break;
            case SizingDirection.DownLeft:
              ResizeBlockDown(vDiff.Y);
              ResizeBlockLeft(vDiff.X);
              break;
            }
          UpdateFunctionBlockAppearance(m_sizingBlock);
          }
        else
          {
          HitTestResult result = VisualTreeHelper.HitTest(this, pt);
          if (result != null)
            {
            Type type = result.VisualHit.GetType();
            if ((type == typeof(FunctionBlockVisual)) && (m_bDraggingPage == false))
              {
              FunctionBlock block = null;
              FunctionBlockVisual visual = (FunctionBlockVisual)result.VisualHit;
              block = visual.FunctionBlock;
              if (block is Connector)
                {
                Connector connector = block as Connector;
                // The cross cursor shows that a connector end can be grabbed here. It uses the
                // same 16.8-unit radius and single-selection rule as OnMouseLeftButtonDown.
                if ((((Math.Abs(ptPage.X - connector.X) < 1.4 * c_dDefaultGridSize)
                    && (Math.Abs(ptPage.Y - connector.Y) < 1.4 * c_dDefaultGridSize))
                    || ((Math.Abs(ptPage.X - connector.Right) < 1.4 * c_dDefaultGridSize)
                    && (Math.Abs(ptPage.Y - connector.Bottom) < 1.4 * c_dDefaultGridSize)))
                    && (m_complexFunctionBlock.IsSelected(block) == false || m_complexFunctionBlock.GetSelectedFunctionBlockCount() <= 1))
                  {
                  Cursor = Cursors.Cross;
                  }
                else
                  {
                  Cursor = Cursors.SizeAll;
                  }
                }
              else
                {
                if (block.IsResizeable)
                  {
                  SizingDirection dir = GetSizingPosition(ptPage, block);
                  SetResizingCursor(dir);
                  }
                else
                  Cursor = Cursors.SizeAll;
                }
              // Only a block body shows the tip. bFB stops the tip from being hidden below.
              MainWindow.ShowTip(block);
              bFB = true;
              }
            else if (((type == typeof(InputPinVisual)) || (type == typeof(OutputPinVisual))) && (m_bDraggingPage == false))
              {
              FunctionBlock block = null;
              if (type == typeof(InputPinVisual))
                {
                InputPinVisual inputVisual = (InputPinVisual)result.VisualHit;
                block = inputVisual.FunctionBlock;
                }
              else
                {
                OutputPinVisual outputVisual = (OutputPinVisual)result.VisualHit;
                block = outputVisual.FunctionBlock;
                }
              // The pen cursor means a press here would start a new connector; a pin on a block in
              // a multi-selection shows the move cursor instead.
              if (m_complexFunctionBlock.GetSelectedFunctionBlockCount() <= 1 || m_complexFunctionBlock.IsSelected(block) == false)
                {
                Cursor = Cursors.Pen;
                }
              else
                {
                Cursor = Cursors.SizeAll;
                }
              }
            else if ((type == typeof(GripPointVisual)) && (m_bDraggingPage == false))
              {
              GripPointVisual gripPointVisual = (GripPointVisual)result.VisualHit;
              Cursor = gripPointVisual.Cursor;
              }
            else if (Mouse.MiddleButton == MouseButtonState.Pressed && (m_bDraggingPage == true))
              {
              Cursor = Cursors.Hand;
              }
            else
              {
              Cursor = Cursors.Arrow;
              }
            }
          if (Mouse.MiddleButton == MouseButtonState.Pressed)
            {
            if (m_bDraggingPage == true)
              {
              Cursor = Cursors.Hand;

              // The difference is the pixel travel divided by zoom, whatever LookAt currently is.
              // At zoom 2, moving the mouse 40 pixels right gives dx = −20, so the page follows
              // the mouse.
              Point org = CanvasToPage(m_ptMouseMiddleButtonDown);
              double dx = org.X - ptPage.X;
              double dy = org.Y - ptPage.Y;
              m_complexFunctionBlock.LookAtX = m_dMiddleButtonDownLookAtX + dx;
              m_complexFunctionBlock.LookAtY = m_dMiddleButtonDownLookAtY + dy;
              UpdateDrawingTransform();
              }
            }

          if (bFB == false)
            {
            MainWindow.HideTip();
            }
          }
        }
      }

    protected override void OnMouseUp(MouseButtonEventArgs e)
      {
      base.OnMouseUp(e);
      if (m_complexFunctionBlock != null)
        {
        m_bDraggingPage = false;
        // A click that never moved leaves no box selection pending.
        m_bMultiSelectStartPending = false;
        // Ending a resize rebuilds tiles and routes around the block's new size.
        if (m_sizingBlock != null)
          {
          m_sizingBlock = null;
          UpdateTiles();
          RerouteAllConnectors();
          }
        // A started box selection is finished with the release point.
        if ((e.ChangedButton == MouseButton.Left) && (m_bMultiSelectStarted == true))
          {
          EndMultiSelect(e.GetPosition(this));
          }
        else if ((e.ChangedButton == MouseButton.Left) && (m_bClickedOnBackground == true))
          {
          // Only registered when we click on the background, NOT the drawing page.
          m_complexFunctionBlock.SelectBlock(null);
          }
        // Every release ends panning, pending selection and capture, so no mode carries over to
        // the next press.
        Cursor = Cursors.Arrow;
        Mouse.Capture(null);
        }
      }

    /// <summary>
    /// Zooms by 1.12 per wheel notch, keeping the page point under the cursor fixed. With LookAtX
    /// 500, the cursor at page X 600 and zoom 1 → 1.12, LookAtX becomes (500−600)/1.12 + 600 ≈
    /// 510.7. ZoomIn(12) and ZoomOut(12) then apply the same 1.12 factor. The wheel does nothing
    /// while the middle button is held.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
      {
      base.OnMouseWheel(e);
      if (m_complexFunctionBlock != null)
        {
        if (Mouse.MiddleButton == MouseButtonState.Released)
          {
          Point pt = e.GetPosition(this);
          Point ptPage = CanvasToPage(pt);
          double dPxZoomFactor = m_complexFunctionBlock.LookAtX;
          double dPyZoomFactor = m_complexFunctionBlock.LookAtY;
          double dOldZoomFactor = m_complexFunctionBlock.ZoomFactor;
          double dSizeZoomFactor = 1.0;
          if (e.Delta > 0)
            {
            dSizeZoomFactor = dOldZoomFactor * 1.12;
            if (dSizeZoomFactor > c_dMaxZoomFactor)
              dSizeZoomFactor = c_dMaxZoomFactor;
            m_complexFunctionBlock.LookAtX = (dPxZoomFactor - ptPage.X) * dOldZoomFactor / dSizeZoomFactor + ptPage.X;
            m_complexFunctionBlock.LookAtY = (dPyZoomFactor - ptPage.Y) * dOldZoomFactor / dSizeZoomFactor + ptPage.Y;
            ZoomIn(c_dDefaultGridSize);
            }
          else if (e.Delta < 0)
            {
            // The clamped factor is used for the LookAt correction, so the point under the cursor
            // stays put at the zoom limits as well.
            dSizeZoomFactor = (dOldZoomFactor * 1.0) / 1.12;
            if (dSizeZoomFactor < c_dMinZoomFactor)
              dSizeZoomFactor = c_dMinZoomFactor;
            m_complexFunctionBlock.LookAtX = (dPxZoomFactor - ptPage.X) * dOldZoomFactor / dSizeZoomFactor + ptPage.X;
            m_complexFunctionBlock.LookAtY = (dPyZoomFactor - ptPage.Y) * dOldZoomFactor / dSizeZoomFactor + ptPage.Y;
            ZoomOut(c_dDefaultGridSize);
            }
          }
        }
      }

    /// <summary>
    /// Losing capture, for example to another window, ends panning and restores the arrow.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
      {
      base.OnLostMouseCapture(e);
      m_bDraggingPage = false;
      Cursor = Cursors.Arrow;
      }

    /// <summary>
    /// Double-clicking a block whose type is exactly ComplexFunctionBlock opens it on this canvas.
    /// Double-clicking anything other than a block visual cancels a box selection and fits the
    /// page.
    /// </summary>
    public void OnDoubleClick(object sender, MouseEventArgs e)
      {
      if (m_complexFunctionBlock != null)
        {
        m_htResult = VisualTreeHelper.HitTest(this, e.GetPosition(this));
        m_bClickedOnBackground = false;
        if (m_htResult != null)
          {
          Type type = m_htResult.VisualHit.GetType();

          if (type == typeof(FunctionBlockVisual))
            {
            FunctionBlockVisual visual = (FunctionBlockVisual)m_htResult.VisualHit;
            FunctionBlock block = visual.FunctionBlock;

            Type complexType = block.GetType();
            if (complexType == typeof(ComplexFunctionBlock))
              {
              this.ComplexFunctionBlock = (ComplexFunctionBlock)block;
              }
            }
          else if (type != typeof(FunctionBlockVisual))
            {
            CancelMultiSelect();
            ZoomPage();
            }
          }
        }
      }

    /// <summary>
    /// Escape cancels box selection and resizing and refreshes tiles and routes. C selects the one
    /// selected ordinary block together with every connector attached to it; text boxes and
    /// connectors do not count towards that one.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
      {
      base.OnKeyDown(e);
      if (e.Key == Key.Escape)
        {
        CancelMultiSelect();
        m_sizingBlock = null;
        UpdateTiles();
        RerouteAllConnectors();
        Mouse.Capture(null);
        }
      else if (e.Key == Key.C)
        {
        if (m_complexFunctionBlock != null)
          {
          List<FunctionBlock> lstBlocks = m_complexFunctionBlock.GetSelectedFunctionBlocks();
          List<FunctionBlock> lst = new List<FunctionBlock>();
          foreach (FunctionBlock block in lstBlocks)
            {
            if ((block is Connector == false) && (block is TextBoxBlock == false))
              {
              lst.Add(block);
              }
            }
          if (lst.Count == 1)
            {
            List<FunctionBlock> lst2 = new List<FunctionBlock>();
            lst2.Add(lst[0]);

            List<Connector> lstConnectors = m_complexFunctionBlock.GetConnectorsConnectedToFunctionBlock(lst[0]);

            foreach (Connector c in lstConnectors)
              {
              lst2.Add(c);
              }

            m_complexFunctionBlock.SelectBlocks(lst2);
            }
          }
        }
      }
    #endregion // On Mouse Event Routines

    #region DrawingVisual management
    /// <summary>
    /// The visual goes into the list even before a page exists, but onto the page only when one is
    /// present.
    /// </summary>
    protected void AddVisual(DrawingVisual visual)
      {
      m_lstVisuals.Add(visual);
      if (m_drawingPage != null)
        {
        m_drawingPage.Children.Add(visual);
        }
      }

    protected void RemoveVisual(DrawingVisual visual)
      {
      m_lstVisuals.Remove(visual);
      if (m_drawingPage != null)
        {
        if (visual != null)
          m_drawingPage.Children.Remove(visual);
        }
      }

    /// <summary>
    /// Index into m_lstVisuals in insertion order, which includes previews and the selection
    /// rectangle.
    /// </summary>
    public DrawingVisual GetChildVisual(int i)
      {
      return m_lstVisuals[i];
      }

    /// <summary>
    /// Linear search matching the exact FunctionBlockVisual type. Returns null for a null block or
    /// one without a visual on this canvas.
    /// </summary>
    public FunctionBlockVisual GetFunctionBlockVisual(FunctionBlock block)
      {
      FunctionBlockVisual retVisual = null;
      if (block != null)
        {
        foreach (DrawingVisual dv in m_lstVisuals)
          {
          if (dv.GetType() == typeof(FunctionBlockVisual))
            {
            FunctionBlockVisual fbv = (FunctionBlockVisual)dv;
            if (fbv.FunctionBlock != null)
              {
              if (fbv.FunctionBlock == block)
                {
                retVisual = fbv;
                break;
                }
              }
            }
          }
        }

      return retVisual;
      }
    #endregion // DrawingVisual management

    #region System.Windows.Media.Visual routines
    protected override int VisualChildrenCount
      {
      // The DrawingPage is the only visual child, and only once a block is assigned.
      get { return (m_drawingPage == null) ? 0 : 1; }
      }

    protected override Visual GetVisualChild(int index)
      {
      // Returns the page for any index, since there is at most one child.
      return m_drawingPage;
      }
    #endregion // System.Windows.Media.Visual routines

    #region Tracking virtual visual
    protected void RemoveTrackingVisual()
      {
      if (m_trackingVisual != null)
        {
        RemoveVisual(m_trackingVisual);
        m_trackingVisual = null;
        }
      }
      #endregion // Tracking Virtual Visual

    #region Function Block Visual Management
    /// <summary>
    /// Re-renders the block's visual, passing 1 when the block is selected and 0 otherwise. If
    /// rendering changed the block's width, the tiles and routes are rebuilt to match.
    /// </summary>
    public void UpdateFunctionBlockAppearance(FunctionBlock block)
      {
      if (block != null)
        {
        FunctionBlockVisual visual = GetFunctionBlockVisual(block);
        if (visual != null)
          {
          visual.Children.Clear();
          using (DrawingContext dc = visual.RenderOpen())
            {
            double oldWidth = block.Width;

            if (m_complexFunctionBlock.IsSelected(block) == true)
              {
              block.Render(visual, dc, 1, 0, 0);
              }
            else
              {
              block.Render(visual, dc, 0, 0, 0);
              }

            // Recalculate the tiles if the size of the block changed.
            if (block.Width != oldWidth)
              {
              UpdateTiles();
              RerouteAllConnectors();
              }
            }
          }
        }
      }

    public void UpdateAllFunctionBlockAppearances()
      {
      if (m_complexFunctionBlock != null)
        {
        foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
          {
          UpdateFunctionBlockAppearance(block);
          }
        }
      }

    /// <summary>
    /// Needs a block to have been assigned; there is no page before that.
    /// </summary>
    public void UpdatePageSize()
      {
      m_drawingPage.UpdateSize();
      }

    /// <summary>
    /// Moves every visual to its block's position and rebuilds the Plane from the block's contents.
    /// Every block needs a visual here, since the visual is used without a null check. The page
    /// size is refreshed only while tiles are shown.
    /// </summary>
    public void UpdateTiles()
      {
      if (m_complexFunctionBlock != null)
        {
        foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
          {
          DrawingVisual visual = GetFunctionBlockVisual(block);
          visual.Transform = new TranslateTransform(block.X, block.Y);
          }
        m_plane.Populate(m_complexFunctionBlock);
        if (this.DrawingPage.ShowTiles)
          {
          m_drawingPage.UpdateSize();
          }
        }
      }

    /// <summary>
    /// Clears the Plane's segment lists and routes every connector so it records its segments. Then
    /// a hop is noted at each crossing of a horizontal and a vertical segment, and finally each
    /// connector's path is regenerated and redrawn.
    /// </summary>
    public void RerouteAllConnectors()
      {
      m_plane.VSegmentCollections.Clear();
      m_plane.HSegmentCollections.Clear();

      // Route every connector so the plane collects all the line segments.
      foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
        {
        if (block is Connector)
          {
          Connector connector = (Connector)block;
          connector.Route(m_plane, true);
          FunctionBlockVisual visual = GetFunctionBlockVisual(connector);
          visual.Transform = new TranslateTransform(connector.X, connector.Y);
          }
        }

      // Record a hop wherever a horizontal segment crosses a vertical one.
      foreach (HSegmentCollection hCollection in m_plane.HSegmentCollections)
        {
        int y = hCollection.y;
        foreach (HSegment hSegment in hCollection.HSegments)
          {
          // Comparisons are strict. A segment at y 50 from X 10 to 100 gets a hop at x 40 from a
          // vertical spanning 20–80, but not from one ending exactly at 50 or lying at x 10.
          if (hSegment.X2 > hSegment.X1)
            {
            foreach (VSegmentCollection vCollection in m_plane.VSegmentCollections)
              {
              int x = vCollection.x;
              if ((x > hSegment.X1) && (x < hSegment.X2))
                {
                foreach (VSegment vSegment in vCollection.VSegments)
                  {
                  int top = Math.Min(vSegment.Y1, vSegment.Y2);
                  int bottom = Math.Max(vSegment.Y1, vSegment.Y2);
                  if ((y > top) && (y < bottom))
                    {
                    hSegment.listHops.Add(x);
                    }
                  }
                }
              }
            }
          else
            {
            // Right to left segments collect their hops in reverse order.
            for (int i = m_plane.VSegmentCollections.Count - 1; i >= 0; i--)
              {
              VSegmentCollection vCollection = m_plane.VSegmentCollections[i];
              int x = vCollection.x;
              if ((x > hSegment.X2) && (x < hSegment.X1))
                {
                foreach (VSegment vSegment in vCollection.VSegments)
                  {
                  int top = Math.Min(vSegment.Y1, vSegment.Y2);
                  int bottom = Math.Max(vSegment.Y1, vSegment.Y2);
                  if ((y > top) && (y < bottom))
                    {
                    hSegment.listHops.Add(x);
                    }
                  }
                }
              }
            }
          }
        }

      foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
        {
        if (block is Connector)
          {
          Connector connector = (Connector)block;
          // Paths are regenerated only after every hop has been collected, because a connector's
          // hops come from all the other connectors.
          connector.GeneratePathGeometry(0.0, 0.0, true);
          UpdateFunctionBlockAppearance(connector);
          }
        }
      }
    #endregion // Function Block Visual Management


    /// <summary>
    /// The getter needs an assigned block. The setter neither clamps nor raises ZoomChanged;
    /// callers that need listeners told raise the event themselves.
    /// </summary>
    public double ZoomFactor
      {
      get { return m_complexFunctionBlock.ZoomFactor ; }
      set 
        {
        if (m_complexFunctionBlock != null)
          {
          m_complexFunctionBlock.ZoomFactor = value ;
          UpdateDrawingTransform() ;
          }
        }
      }

    /// <summary>
    /// Rounds to the nearest grid line when snapping is on. With a 12-unit grid, 17 → (17+6)/12 → 1
    /// → 12 and 19 → 2 → 24. With snapping off the value is returned unchanged.
    /// </summary>
    protected double ConvertToSnapped(double dValue)
      {
      if (m_bSnapToGrid == true)
        {
        int n = (int)((dValue + m_dGridSize / 2.0) / m_dGridSize);
        dValue = n * m_dGridSize;
        }
      return dValue;
      }

    public double GridSize
      {
      get { return m_dGridSize ; }
      // Overwritten whenever a new complex block is assigned.
      set { m_dGridSize = value ; }
      }

    public bool ShowGrid
      {
      get { return m_bShowGrid ; }
      set 
        { 
        // The page is redrawn only when the value actually changes.
        if (value != m_bShowGrid)
          {
          m_bShowGrid = value ;
          if (m_complexFunctionBlock != null)
            {
            m_drawingPage.UpdateSize();
            }
          }
        }
      }

    public bool SnapToGrid
      {
      get { return m_bSnapToGrid ; }
      set { m_bSnapToGrid = value ; }
      }

    public bool ShowPageBreaks
      {
      get { return m_bShowPageBreaks ; }
      set 
        { 
        // Redraws the page on every set, changed or not.
        m_bShowPageBreaks = value ;
        if (m_complexFunctionBlock != null)
          {
          m_drawingPage.UpdateSize();
          }
        }
      }

    public bool ShowPins
      {
      get { return m_bShowPins ; }
      set 
        { 
        // Stored for blocks added later, and pushed onto every current non-connector, which is
        // then redrawn.
        m_bShowPins = value ;
        if (m_complexFunctionBlock != null)
          {
          foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
            {
            if (!(block is Connector))
              {
              block.ShowPins = m_bShowPins ;
              UpdateFunctionBlockAppearance(block) ;
              }
            }
          }
        }
      }

    public bool ShowBlockDetails
      {
      get { return m_bShowBlockDetails ; }
      set 
        { 
        // Only stores the flag and redraws the current non-connectors.
        m_bShowBlockDetails = value ;
        if (m_complexFunctionBlock != null)
          {
          foreach (FunctionBlock block in m_complexFunctionBlock.FunctionBlocks)
            {
            if (!(block is Connector))
              {
              UpdateFunctionBlockAppearance(block) ;
              }
            }
          }
        }
      }

    /// <summary>
    /// Replaces the rubber-band visual on every move. It is drawn in page units because the drawing
    /// page transform maps it to the screen, and Rect built from two corners handles any drag
    /// direction.
    /// </summary>
    protected void UpdateSelectionVisual(Point pt)
      {
      Point ptPage1 = CanvasToPage(m_ptMouseLeftButtonDown);
      Point ptPage2 = CanvasToPage(pt);
      if (m_selectionVisual != null)
        {
        RemoveVisual(m_selectionVisual);
        m_selectionVisual = null;
        }
      m_selectionVisual = new DrawingVisual();
      // Update the selection visual
      using (DrawingContext dc = m_selectionVisual.RenderOpen())
        {
        dc.DrawRectangle(null, m_penSelection, new Rect(ptPage1, ptPage2));
        }

      AddVisual(m_selectionVisual);
      }

    #region Data
    protected List<Tile> m_lstTiles = new List<Tile>();
    protected List<FunctionBlock> m_lstVerticallySortedBlocks = new List<FunctionBlock>();
    protected List<FunctionBlock> m_lstHorizontallySortedBlocks = new List<FunctionBlock>();
    /// <summary>
    /// Tiles for routing: filled when blocks are added or Populate runs, cleared when a new complex
    /// block is assigned.
    /// </summary>
    protected Plane m_plane = new Plane();

    /// <summary>
    /// Non-null only during a resize; OnMouseMove resizes this block while it is set.
    /// </summary>
    protected FunctionBlock m_sizingBlock = null;

    private ComplexFunctionBlock m_complexFunctionBlock = null;
    #endregion // Data

    #region Defaults
    private double m_dGridSize = c_dDefaultGridSize;

    private bool m_bShowGrid = true;
    private bool m_bSnapToGrid = true;
    private bool m_bShowPageBreaks = false;

    private bool m_bShowPins = true;
    private bool m_bShowBlockDetails = true;
    #endregion // Defaults

    /// <summary>
    /// True only while panning with the middle button. Left- and right-button handling and hover
    /// cursors are suppressed meanwhile.
    /// </summary>
    private bool m_bDraggingPage = false;
    /// <summary>
    /// Set by a press on empty space. The first move with the left button held turns it into
    /// m_bMultiSelectStarted; a release clears it.
    /// </summary>
    private bool m_bMultiSelectStartPending = false;
    private bool m_bMultiSelectStarted = false;
    /// <summary>
    /// Set by a left press on empty space and read on release to clear the selection.
    /// </summary>
    private bool m_bClickedOnBackground = false;

    /// <summary>
    /// True while more than one selected block is being dragged from the work area.
    /// </summary>
    private bool m_bDraggingMultiSelect = false;

    // We use these to save the current center position of the view in case we
    // are panning using the middle mouse button.
    private double m_dMiddleButtonDownLookAtX = 0;
    private double m_dMiddleButtonDownLookAtY = 0;
    }
  }
