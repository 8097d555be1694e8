/*
 * Routes and draws an orthogonal wire from an output pin (m_pin1) to an input pin (m_pin2). Route
 * runs either Route1 or Route2. Route1 is a best-first tile search, and GenerateRoutingRuns and
 * GenerateRoutingPoints turn its path into bends. Route2 is a fixed three- or five-leg shape, and
 * Route1 also falls back to it. Both fill m_lstPoints, which holds bends relative to (m_dX, m_dY),
 * and m_segments, which holds absolute legs that GeneratePathGeometry draws with arcs at hops. A
 * grip drag in UpdateTrackingVisual queues edits that CommitManualLinePlacement applies; this
 * makes the route manual until the two ends move relative to each other. After loading,
 * ResolveEndpoints turns saved endpoint names back into pins.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using TorbeFen;
using FunctionBlockDesigner.Extensions;
using FunctionBlockDesigner.BlockCalculator;

namespace FunctionBlockDesigner
{
	/// <summary>
	/// The wire's block bounds run from its start (m_dX, m_dY) to its end (m_dX + m_dWidth, m_dY +
	/// m_dHeight). The width and height are negative when the end lies left of or above the start.
	/// </summary>
	public class Connector : FunctionBlock
	{
		const double	c_XSize = 3;
		/// <summary>
		/// Standard clearance for wire legs. It sets the first leg out of a pin in Route2, the cap
		/// on hop steps in GenerateRoutingPoints, and the offset placed after the last conflict in
		/// the FindAppropriate methods.
		/// </summary>
		const double	c_dPadding = 12;
		/// <summary>
		/// Smallest gap Route2 accepts. The end must be more than 6 right of the start for the
		/// short route, and a horizontal leg must keep 6 clear of a block's top and bottom edges.
		/// </summary>
		const double	c_dMinSpacing = 6;

		public const double NearEndTolerance =							16.799999999999997;
		public const double UnconnectedOffset = c_dPadding;

		/// <summary>
		/// Both highlight brushes are reassigned by every Connector constructor, so all connectors
		/// share the brushes of the most recently created one.
		/// </summary>
		protected  static Brush				s_brushEndHighlight;
		protected static Brush				s_brushEndHighlightConnected;
		protected static Pen				s_penBlack = new Pen( Brushes.Black, 1 );

		protected Pen						m_pen;
		protected SolidColorBrush			m_brush;

		protected static Pen				s_penLineHighlight;
		protected static Pen				s_penTransparent =				new Pen( new SolidColorBrush( Color.FromArgb( 0, 0, 255, 0 ) ), 4 );
		protected static Pen				s_penTracking =					new Pen( Brushes.Green, 3 );

		protected static Pen				s_penManualLinePlacement =		new Pen( Brushes.Blue, 1.5 );

		static protected SolidColorBrush	s_brushConnected =				new SolidColorBrush( Color.FromArgb( 0xFF, 0x00, 0xFF, 0x00 ) );
		static protected SolidColorBrush	s_brushDisconnected =			new SolidColorBrush( Color.FromArgb( 0xFF, 0xFF, 0x00, 0x00 ) );
		/// <summary>
		/// Red pen for the small X that Render draws at each end that has no pin.
		/// </summary>
		static protected Pen				s_penUnconnected =				new Pen( Brushes.Red, 1.5 );

		/// <summary>
		/// Endpoint names as read by either serializer, either a block name or block name:pin
		/// label. ResolveEndpoints turns them into m_pin1 and m_pin2, and an empty string means no
		/// pin.
		/// </summary>
		protected string					m_strEndPoint1 = "";
		protected string					m_strEndPoint2 = "";
		/// <summary>
		/// m_pin1 is always looked up as an output pin and m_pin2 as an input pin, so a wire runs
		/// from an output to an input.
		/// </summary>
		protected Pin						m_pin1 = null;
		protected Pin						m_pin2 = null;

		/// <summary>
		/// Stamp for the current Route1 search. Tiles updated with this value count as reached by
		/// the present search, so marks from earlier searches need no clearing. Route1 advances it
		/// after each layout pass.
		/// </summary>
		protected static int				s_iRoutingPass = 0;
		private static bool					s_bCalcRuns = true;

		/// <summary>
		/// Shared by every connector. Route reads it to choose between Route1 and Route2.
		/// </summary>
		protected static bool				s_bUseAdvancedRouting = true;

		/// <summary>
		/// On/off dash lengths, in multiples of the pen width, for the four named styles built
		/// below. GetDashStyleString recognises a style only through these shared instances.
		/// </summary>
		static double[]						s_adDashLengths = { 8, 4 };
		static double[]						s_adDotLengths = { 2, 3 };
		static double[]						s_adDashDotLengths = { 2, 4, 8, 4 };
		static double[]						s_adDashDotDotLengths = { 2, 4, 2, 4, 8, 4 };

		public static DashStyle s_dashStyleDash =						new DashStyle( s_adDashLengths, 0 );
		public static DashStyle s_dashStyleDot =						new DashStyle( s_adDotLengths, 0 );
		public static DashStyle s_dashStyleDashDot =					new DashStyle( s_adDashDotLengths, 0 );
		public static DashStyle s_dashStyleDashDotDot =					new DashStyle( s_adDashDotDotLengths, 0 );

		/// <summary>
		/// True while the shape comes from routing. It is set false when a manual edit is committed
		/// or manual points are loaded. It is set true again by ResetAutoRoute, which Route1 calls
		/// when the end moves relative to the start.
		/// </summary>
		protected bool						m_bAutoRouted =					true;
		/// <summary>
		/// Bend points relative to (m_dX, m_dY). The first is (0, 0) and the last is (m_dWidth,
		/// m_dHeight). Render builds grips from them and both serializers save them for manual
		/// wires.
		/// </summary>
		protected List<Point>				m_lstPoints =					new List<Point>();
		/// <summary>
		/// Midpoints of long legs as computed by the last Render. UpdateTrackingVisual matches the
		/// dragged grip's Point against them by exact equality.
		/// </summary>
		protected List<Point>				m_lstMidPointGrips =			new List<Point>();
		protected List<string>				m_lstPointsAsStrings =			new List<string>();

		/// <summary>
		/// Legs in path order and in absolute whole-number coordinates. GeneratePathGeometry draws
		/// a line to the end of each, so each must begin where the previous one ended.
		/// </summary>
		private List<Segment>				m_segments =					new List<Segment>();
		/// <summary>
		/// Cached geometry that Render uses when no offset is given. It is rebuilt after every
		/// routing or commit.
		/// </summary>
		private PathGeometry				m_pathGeometry =				null;

		/// <summary>
		/// At most one of the three drag flags is set through the properties below. Setting one to
		/// true clears the other two.
		/// </summary>
		protected bool						m_bDraggingEndpoint1 =			false;
		protected bool						m_bDraggingEndpoint2 =			false;
		protected bool						m_bDraggingGripPoint =			false;
		/// <summary>
		/// The grip under the mouse. Its Point is compared with m_lstPoints and m_lstMidPointGrips
		/// to find which bend or leg is being dragged.
		/// </summary>
		protected GripPointVisual			m_gripPointBeingDragged =		null;

		// Wire properties ------------------------------------
		private DashStyle m_dashStyle = DashStyles.Solid;
		private Color m_colorLine = Colors.Black;
		// End:  Wire properties ------------------------------

		private ManualPlacementInfo			m_manualPlacementInfo =			new ManualPlacementInfo();


		/// <summary>
		/// Gives the highlight pen and the manual placement preview pen the Dash style, which their
		/// field initializers cannot set.
		/// </summary>
		static Connector()
		{
			s_penLineHighlight = new Pen( new SolidColorBrush( Color.FromArgb( 0xFF, 0xFF, 0x00, 0xFF ) ), 3 );
			s_penLineHighlight.DashStyle = DashStyles.Dash;
			s_penManualLinePlacement.DashStyle = DashStyles.Dash;
		}


		[ FBConfigurableProperty( SortOrder = -9999 ) ]
		public override string Name
		{
			get
			{
				return m_strName;
			}
			set
			{
				// The value is stored trimmed, so leading and trailing spaces never reach
				// m_strName.
				m_strName = value.Trim();
			}
		}


		public override string ImageResourcePath
		{
			get
			{
				return @"images\Connector.gif";
			}
		}


		/// <summary>
		/// Builds the name that both serializers write and ResolveEndpoints later resolves. The
		/// result is the block name, plus ':' and the trimmed pin label when the label is not
		/// blank, or an empty string with no pin. For example, a pin labelled ' IN1 ' on block
		/// 'Add' gives 'Add:IN1'.
		/// </summary>
		protected string Endpoint1AsString
		{
			get
			{
				string strEndpoint = string.Empty;
				if ( m_pin1 != null )
				{
					strEndpoint = m_pin1.FunctionBlock.Name;
					string strPin = m_pin1.Label.Trim();
					if ( strPin.Length > 0 )
					{
						strEndpoint += ":" + strPin;
					}
				}
				return strEndpoint;
			}
		}


		/// <summary>
		/// Same form as Endpoint1AsString, for the input-side pin.
		/// </summary>
		protected string Endpoint2AsString
		{
			get
			{
				string strEndpoint = string.Empty;
				if ( m_pin2 != null )
				{
					strEndpoint = m_pin2.FunctionBlock.Name;
					string strPin = m_pin2.Label.Trim();
					if ( strPin.Length > 0 )
					{
						strEndpoint += ":" + strPin;
					}
				}
				return strEndpoint;

			}
		}


		public Pin Endpoint1
		{
			get
			{
				return m_pin1;
			}
			// Only stores the pin; the wire's position and shape change at the next Route.
			set
			{
				m_pin1 = value;
			}
		}


		public Pin Endpoint2
		{
			get
			{
				return m_pin2;
			}
			set
			{
				m_pin2 = value;
			}


		}


		public static bool UseAdvancedRouting
		{
			get
			{
				return s_bUseAdvancedRouting;
			}
			set
			{
				s_bUseAdvancedRouting = value;
			}
		}


		/// <summary>
		/// Setting true clears DraggingEndpoint2 and DraggingGripPoint; setting false changes only
		/// this flag.
		/// </summary>
		public bool DraggingEndpoint1
		{
			get
			{
				return m_bDraggingEndpoint1;
			}
			set
			{
				m_bDraggingEndpoint1 = value;
				if ( value )
				{
					m_bDraggingEndpoint2 = false;
					m_bDraggingGripPoint = false;
				}
			}
		}


		public bool DraggingEndpoint2
		{
			get
			{
				return m_bDraggingEndpoint2;
			}
			set
			{
				m_bDraggingEndpoint2 = value;
				if ( value )
				{
					m_bDraggingEndpoint1 = false;
					m_bDraggingGripPoint = false;
				}
			}
		}


		public bool DraggingGripPoint
		{
			get
			{
				return m_bDraggingGripPoint;
			}
			set
			{
				m_bDraggingGripPoint = value;

				if ( value )
				{
					m_bDraggingEndpoint1 = false;
					m_bDraggingEndpoint2 = false;
				}
			}
		}


		public GripPointVisual GripPointBeingDragged
		{
			get
			{
				return m_gripPointBeingDragged;
			}
			set
			{
				m_gripPointBeingDragged = value;
			}
		}


		/// <summary>
		/// Route1 advances the stamp after each layout pass, so this holds the value the next
		/// search will use rather than the last one used.
		/// </summary>
		public static int MostRecentRoutingPass
		{
			get
			{
				return s_iRoutingPass;
			}
		}


		/// <summary>
		/// Read-only here. It changes through CommitManualLinePlacement, ResetAutoRoute and the
		/// serializers.
		/// </summary>
		public bool AutoRouted
		{
			get
			{
				return m_bAutoRouted;
			}
		}


		// Connector properties /////////////////
		#region Connector properties

		[FBConfigurableProperty( SortOrder = 2, Description = "Dash style" )]
		public DashStyle DashStyle
		{
			get
			{
				return m_dashStyle;
			}
			set
			{
				// Applies the style to the current pen at once. ColorLine replaces the pen and
				// copies m_dashStyle onto the new one, so setting colour and style in either order
				// keeps them in step.
				m_dashStyle = value;
				m_pen.DashStyle = m_dashStyle;
			}
		}


		[FBConfigurableProperty( SortOrder = 1, Description = "Line color" )]
		public Color ColorLine
		{
			get
			{
				return m_colorLine;
			}
			set
			{
				// Creates a new brush and a new 1-wide pen rather than changing the old ones, then
				// reapplies the stored dash style.
				m_colorLine = value;
				m_brush = new SolidColorBrush( m_colorLine );
				m_pen = new Pen( m_brush, 1 );
				m_pen.DashStyle = m_dashStyle;
			}
		}
		#endregion  Connector properties

		public Connector()
		{
			m_strType = "Connector";
			Name = m_strType;
			m_color = Colors.Orange;

			s_brushEndHighlight = new SolidColorBrush( Color.FromArgb( 0xFF, 0x00, 0xFF, 0x00 ) );
			s_brushEndHighlightConnected = new SolidColorBrush( Color.FromArgb( 0xFF, 0xFF, 0x00, 0x00 ) );

			m_brush = new SolidColorBrush( m_colorLine );
			m_pen = new Pen( m_brush, 1 );
			
			// Starts from a default four-point Z shape built from the inherited width and height.
			// m_segments is still empty here, so the geometry built below holds only its start
			// point until the wire is routed or committed.
			double x = m_dWidth;
			double y = m_dHeight;
			m_lstPoints.Add( new Point( 0, 0 ) );
			m_lstPoints.Add( new Point( x / 2, 0 ) );
			m_lstPoints.Add( new Point( x / 2, y ) );
			m_lstPoints.Add( new Point( x, y ) );
			m_pathGeometry = GeneratePathGeometry( 0, 0, false );


			Initialize();
		}


		/// <summary>
		/// Reports false for every connector.
		/// </summary>
		public override bool IsUploadedToDevice()
		{
			return false;
		}


		public override void OnDrop( PageCanvas canvas )
		{
			// A drop ends a grip drag; the endpoint drag flags are left as they are.
			base.OnDrop( canvas );
			if ( m_bDraggingGripPoint )
				m_bDraggingGripPoint = false;
		}


		public override void UpdateDebugInfo()
		{
		}


		/// <summary>
		/// Lays out a fixed shape without searching. When the end is more than c_dMinSpacing right
		/// of the start it uses three legs (right, vertical, right); otherwise it uses five legs
		/// that loop back. Each leg goes into m_lstPoints, m_segments and the plane. bUpdateLayout
		/// is not read. Example: start (100,50) and end (200,80) give points (0,0), (12,0),
		/// (12,30), (100,30). The segments are y=50 from 100 to 112, x=112 from 50 to 80, and y=80
		/// from 112 to 200.
		/// </summary>
		public void Route2( Plane plane, bool bUpdateLayout )
		{
			FunctionBlock block1 = null;
			FunctionBlock block2 = null;
			HSegment hSegment;
			VSegment vSegment;
			Point point1 = new Point( m_dX, m_dY );
			// point2 starts at the previous absolute end. Without m_pin2 the free end therefore
			// stays where it was while the start follows pin1.
			Point point2 = new Point( m_dX + m_dWidth, m_dY + m_dHeight );
			int index = 0;
			PageCanvas canvas = MainWindow.Window.CurrentProgramControl.Canvas;
			m_lstPoints.Clear();

			m_segments.Clear();
			// Start of the final horizontal leg. Each branch below moves it to the foot of its
			// last vertical leg.
			System.Drawing.Point startPt = new System.Drawing.Point( (int) m_dX, (int) m_dY );

			if ( m_pin1 != null )
			{
				block1 = m_pin1.FunctionBlock;
				if ( m_pin1 != null )
				{
					point1 = block1.GetAbsoluteOutputPinPosition( m_pin1 );
					if ( m_dX != point1.X || m_dY != point1.Y )
					{
						m_dX = point1.X;
						m_dY = point1.Y;
					}
				}
			}
			m_dWidth = point2.X - m_dX;
			m_dHeight = point2.Y - m_dY;

			if ( m_pin2 != null )
			{
				block2 = m_pin2.FunctionBlock;
				// Used below to move the loop-back column further left for higher input pin
				// indices.
				index = block2.GetInputPinIndex( m_pin2 );
				point2 = block2.GetAbsoluteInputPinPosition( m_pin2 );
				if ( ( m_dX + m_dWidth != point2.X ) || ( m_dY + m_dHeight != point2.Y ) )
				{
					m_dWidth = point2.X - m_dX;
					m_dHeight = point2.Y - m_dY;
				}
			}

			m_lstPoints.Add( new Point( 0, 0 ) );
			// The short route needs more than 6 units of forward room; otherwise the wire must
			// loop back.
			if ( ( point1.X + c_dMinSpacing ) < point2.X )
			{
				// The first leg is 12, or half the gap when that is smaller; a gap of 16 gives a
				// leg of 8.
				double xtemp = Math.Min( c_dPadding, ( point2.X - point1.X ) / 2 );
				m_lstPoints.Add( new Point( xtemp, 0 ) );
				hSegment = new HSegment( (int) m_dY, (int) m_dX, (int) ( xtemp + m_dX ), this );
				plane.InsertHSegment( hSegment );
				m_segments.Add( hSegment );

				m_lstPoints.Add( new Point( xtemp, m_dHeight ) );
				vSegment = new VSegment( (int) ( xtemp + m_dX ), (int) m_dY, (int) ( m_dHeight + m_dY ), this );
				plane.InsertVSegment( vSegment );
				m_segments.Add( vSegment );

				startPt = new System.Drawing.Point( (int) ( xtemp + m_dX ), (int) ( m_dHeight + m_dY ) );
			}
			else
			{
				// The loop-back leg defaults to halfway between the two pin heights, relative to
				// the start. The checks below lift it when it would run through a block.
				double ytemp = ( point2.Y - point1.Y ) / 2;
				double paddingX1 = c_dPadding; // 12;
				// Return column relative to the start: 12 left of the end for input pin index 0,
				// 24 for index 1, and so on. For example, start X 200, end X 100 and index 1 give
				// 100 - 200 - 24 = -124.
				double xtemp3 = ( point2.X - point1.X - c_dPadding * ( 1 + index ) );
				double ytemp4 = point2.Y - point1.Y;
				double ytemp2;

				int iRuleViolation = 0;

				// If the leg's absolute height falls between 6 above a block's top and 6 below its
				// bottom, the leg moves to 12 above that block's top.
				if ( block1 != null )
				{
					ytemp2 = point1.Y + ytemp;
					if ( ytemp2 > ( block1.Y - c_dMinSpacing ) && ytemp2 < ( block1.Bottom + c_dMinSpacing ) )
					{
						ytemp = ( block1.Y - c_dPadding ) - point1.Y;
						iRuleViolation = 1;
					}
				}

				if ( block2 != null )
				{
					ytemp2 = point1.Y + ytemp;
					if ( ytemp2 > ( block2.Y - c_dMinSpacing ) && ytemp2 < ( block2.Bottom + c_dMinSpacing ) )
					{
						ytemp = ( block2.Y - c_dPadding ) - point1.Y;
						iRuleViolation = 2;
					}
				}

				// block1 is checked again because lifting the leg above block2 can place it inside
				// block1's band.
				if ( block1 != null )
				{
					ytemp2 = point1.Y + ytemp;
					if ( ytemp2 > ( block1.Y - c_dMinSpacing ) && ytemp2 < ( block1.Bottom + c_dMinSpacing ) )
					{
						ytemp = ( block1.Y - c_dPadding ) - point1.Y;
						iRuleViolation = 1;
					}
				}

				if ( iRuleViolation == 1 )
				{
					// After a lift over block1, if the end lies below block1 and the return column
					// is right of block1's left edge, the column moves to 12 left of block1.
					ytemp2 = point1.X + xtemp3;
					if ( ytemp2 > block1.X )
					{
						if ( point2.Y > block1.Bottom )
						{
							xtemp3 = ( block1.X - c_dPadding ) - point1.X;
						}
					}
				}
				else if ( iRuleViolation == 2 )
				{
					// After a lift over block2, if the start lies below block2 and the first
					// column is left of block2's right edge, the column moves to 12 right of
					// block2.
					ytemp2 = point1.X + paddingX1;
					if ( ytemp2 < block2.Right )
					{
						if ( point1.Y > block2.Bottom )
						{
							paddingX1 = block2.Right + c_dPadding - point1.X;
						}
					}
				}


				// Four legs are added here: out to paddingX1, vertical to the loop height, back to
				// the return column, and down to the end height. The final horizontal leg follows
				// the branch.
				m_lstPoints.Add( new Point( paddingX1, 0 ) );
				hSegment = new HSegment( (int) m_dY, (int) m_dX, (int) ( paddingX1 + m_dX ), this );
				plane.InsertHSegment( hSegment );
				m_segments.Add( hSegment );

				m_lstPoints.Add( new Point( paddingX1, ytemp ) );
				vSegment = new VSegment( (int) ( paddingX1 + m_dX ), (int) m_dY, (int) ( ytemp + m_dY ), this );
				plane.InsertVSegment( vSegment );
				m_segments.Add( vSegment );

				m_lstPoints.Add( new Point( xtemp3, ytemp ) );
				hSegment = new HSegment( (int) ( ytemp + this.m_dY ), (int) ( paddingX1 + m_dX ), (int) ( xtemp3 + m_dX ), this );
				plane.InsertHSegment( hSegment );
				m_segments.Add( hSegment );

				m_lstPoints.Add( new Point( xtemp3, ytemp4 ) );
				vSegment = new VSegment( (int) ( xtemp3 + m_dX ), (int) ( ytemp + m_dY ), (int) ( ytemp4 + m_dY ), this );
				plane.InsertVSegment( vSegment );
				m_segments.Add( vSegment );

				startPt = new System.Drawing.Point( (int) ( xtemp3 + m_dX ), (int) ( ytemp4 + m_dY ) );
			}
			m_lstPoints.Add( new Point( m_dWidth, m_dHeight ) );
			m_pathGeometry = GeneratePathGeometry( 0, 0, false );

			hSegment = new HSegment( startPt.Y, startPt.X, (int) ( m_dWidth + m_dX ), this );
			plane.InsertHSegment( hSegment );
			m_segments.Add( hSegment );
		} // end Connector - Route2 ////////////////////////////////////////


		/// <summary>
		/// Updates the absolute start and end from the pins. When bUpdateLayout is true it either
		/// searches the plane's tiles for a path (auto-routed) or rebuilds the legs from the stored
		/// manual points. The search spreads from the start tile through space tiles, then walks
		/// back from the end tile toward lower recorded distances. If the end tile is never
		/// reached, Route2 is used instead. bUpdateLayout false only moves the ends.
		/// </summary>
		public void Route1( Plane plane, bool bUpdateLayout )
		{
			FunctionBlock block1 = null;
			FunctionBlock block2 = null;

			Point point1 = new Point( m_dX, m_dY );
			// As in Route2, point2 holds the previous absolute end until m_pin2 supplies a new
			// one.
			Point point2 = new Point( m_dX + m_dWidth, m_dY + m_dHeight );

			double dOldWidth = m_dWidth;
			double dOldHeight = m_dHeight;

			PageCanvas canvas = MainWindow.Window.CurrentProgramControl.Canvas;

			if ( m_pin1 != null )
			{
				block1 = m_pin1.FunctionBlock;

				point1 = block1.GetAbsoluteOutputPinPosition( m_pin1 );

				if ( ( m_dX != point1.X ) || ( m_dY != point1.Y ) )
				{
					m_dX = point1.X;
					m_dY = point1.Y;
				}
			}

			m_dWidth = point2.X - m_dX;
			m_dHeight = point2.Y - m_dY;

			if ( m_pin2 != null )
			{
				block2 = m_pin2.FunctionBlock;
				point2 = block2.GetAbsoluteInputPinPosition( m_pin2 );

				if ( ( m_dX + m_dWidth != point2.X ) || ( m_dY + m_dHeight != point2.Y ) )
				{
					m_dWidth = point2.X - m_dX;
					m_dHeight = point2.Y - m_dY;
				}
			}

			// A change in the end's offset from the start returns a manual wire to automatic
			// routing. Moving both ends by the same amount keeps manual bends, since they are
			// stored relative to the start.
			if ( ( m_dWidth != dOldWidth ) || ( m_dHeight != dOldHeight ) )
			{
				ResetAutoRoute();
			}

			if ( bUpdateLayout )
			{
				if ( m_bAutoRouted )
				{
					// GenerateRoutingPoints adds its own (0, 0) too, so a successful search leaves
					// two (0, 0) entries at the front. Route2 clears the list again on the
					// fallback path.
					m_lstPoints.Clear();
					m_lstPoints.Add( new Point( 0, 0 ) );

					PriorityQueue pq = new PriorityQueue();
					List<Tile> listNeighbors = new List<Tile>();

					if ( m_pin2 != null )
					{
						// GetAbsoluteInputPinPosition automatically interpolates 'x' by -1
						point2.X -= 1;
					}

					// The tiles holding the two pin points are the search's start and goal.
					Tile sourceTile =	plane.FindTile( Tile.CreateTilePoint( point1 ) );
					Tile destTile =		plane.FindTile( Tile.CreateTilePoint( point2 ) );

					Tile prevTile = null;

					System.Drawing.Point ptStart = Tile.CreateTilePoint( point1 );
					System.Drawing.Point ptEnd = Tile.CreateTilePoint( point2 );
					bool bReachedDestTile = false;

					Tile currentTile = sourceTile;
					// The source tile is updated with no parent tile. The later walk back reads
					// RoutingPass, Connector and TotalDistance, which it expects these updates to
					// have set.
					currentTile.UpdateRoutingInfo( null, ptStart, ptEnd, this, s_iRoutingPass );

					// Best-first expansion. Each step takes the next tile from the priority queue
					// and updates every space neighbour above and below it. Only neighbours not
					// yet stamped with this pass are queued, so no tile is queued twice in one
					// search. The loop ends once the end tile is updated, or when RemoveTop yields
					// null.
					while ( ( currentTile != null ) && ( bReachedDestTile == false ) )
					{
						if ( currentTile != destTile )
						{
							listNeighbors = currentTile.GetTilesBelow();
							listNeighbors.AddRange( currentTile.GetTilesAbove() );

							foreach ( var nTile in listNeighbors )
							{
								var neighbor = nTile;

								bool doInsert = false;

								if ( neighbor.IsSpaceTile )
								{
									// The check comes before UpdateRoutingInfo because that call
									// is passed the current pass. After it, the tile would look
									// already reached and would not be queued.
									if ( neighbor.RoutingPass != Connector.s_iRoutingPass )
										doInsert = true;

									neighbor.UpdateRoutingInfo( currentTile, ptStart, ptEnd, this, Connector.s_iRoutingPass );

									if ( neighbor == destTile )
									{
										bReachedDestTile = true;
										break;
									}
									
									if ( doInsert )
										pq.Insert( neighbor );
								}
							}
						}
						else
						{
							bReachedDestTile = true;
						}

						if ( bReachedDestTile == false )
						{
							currentTile = (Tile) pq.RemoveTop();
						}

						if ( currentTile == null )
						{
							break;
						}
					}

					// The walk runs from the end tile back to the source, adding each chosen tile
					// to listAllPath.
					if ( bReachedDestTile )
					{
						currentTile = destTile;
						prevTile = null;
						List<Tile> listAllPath = new List<Tile>();
						List<Tile> listCandidates = new List<Tile>();

						listAllPath.Add( destTile );

						while ( currentTile != sourceTile )
						{
							// if ( ptEnd.Y >= ptStart.Y ) then search going up.
							// if ( ptEnd.Y <= ptStart.Y ) then search going down.
							if ( point2.Y >= point1.Y )
							{
								// Neighbours are listed above-first when the end is at or below
								// the start, else below-first. This order decides ties in the
								// loops that follow.
								listNeighbors = currentTile.GetTilesAbove();
								listNeighbors.AddRange( currentTile.GetTilesBelow() );
							}
							else
							{
								listNeighbors = currentTile.GetTilesBelow();
								listNeighbors.AddRange( currentTile.GetTilesAbove() );
							}

							// Starting value for the lowest distance; it stays at 1000000 if no
							// neighbour qualifies.
							double totalDistance = 1000000;

							// First find the total distance of the tiles at or around the current tile's Y that belong to us currently...
							bool bFoundDistance = false;
							// Finds the lowest TotalDistance among neighbours stamped this pass
							// for this connector. Tiles already on the path and the tile just left
							// are skipped.
							foreach ( var nTile in listNeighbors )
							{
								var neighbor = nTile;
								if ( neighbor.IsSpaceTile && ( neighbor.RoutingPass == Connector.s_iRoutingPass ) )
								{
									if ( (object) neighbor.Connector == (object) this )
									{
										if ( !listAllPath.Contains( neighbor ) )
										{
											if ( !bFoundDistance && ( neighbor != prevTile ) )
											{
												totalDistance = neighbor.TotalDistance;
												bFoundDistance = true;
											}
											else if ( ( neighbor.TotalDistance < totalDistance ) && ( neighbor != prevTile ) )
											{
												totalDistance = neighbor.TotalDistance;
											}


										}
									}
								}

							}

							// Now find those tiles with that distance, or else the source tile!
							listCandidates.Clear();
							// Collects every neighbour at that lowest distance. Meeting the source
							// tile adds it and stops the scan, though candidates met before it
							// stay in the list.
							foreach ( var nTile in listNeighbors )
							{
								var neighbor = nTile;

								if ( neighbor == sourceTile )
								{
									listCandidates.Add( neighbor );
									break;
								}

								if ( neighbor.IsSpaceTile && ( neighbor.RoutingPass == Connector.s_iRoutingPass ) )
								{
									if ( (object) neighbor.Connector == (object) this )
									{
										if ( ( neighbor.TotalDistance == totalDistance ) && ( neighbor != prevTile ) )
										{
											listCandidates.Add( neighbor );
										}
									}
								}
							}



							int i = 0;
							int iMinSourceDistance = int.MaxValue;
							int iMinSourceDistanceIndex = 0;

							// The first candidate wins unless a later one, not yet on the path,
							// has a strictly lower LowestSourceDistance. With values 7, 5, 5 the
							// second candidate is chosen.
							if ( listCandidates.Count > 1 )
							{
								foreach ( var neighbor in listCandidates )
								{
									// choose the path closest to the source, or if all within the same node reach distance, just choose the first one
									if ( i == 0 )
									{
										iMinSourceDistance = neighbor.LowestSourceDistance;
									}
									else
									{
										if ( ( neighbor.LowestSourceDistance < iMinSourceDistance ) && ( !listAllPath.Contains( neighbor ) ) )
										{
											iMinSourceDistance = neighbor.LowestSourceDistance;
											iMinSourceDistanceIndex = i;
										}
									}
									i++;
								}
							}

							// With no candidate at all the walk jumps to the source, which ends
							// the loop.
							if ( listCandidates.Count > 0 )
								currentTile = listCandidates[ iMinSourceDistanceIndex ];
							else
								currentTile = sourceTile;

							// Revisiting a tile would start a cycle, so the walk jumps straight to
							// the source and finishes.
							if ( listAllPath.Contains( currentTile ) )
							{
								currentTile = sourceTile;
							}

							listAllPath.Add( currentTile );
							prevTile = currentTile;

						}

						// Reversed so the path runs from the start tile to the end tile, as
						// GenerateRoutingPoints expects.
						listAllPath.Reverse();
						GenerateRoutingPoints( listAllPath, new Point( point1.X, point1.Y ), new Point( point2.X, point2.Y ) );
					}
					else
					{
						// The end tile could not be reached through space tiles, so the fixed
						// shape is used.
						Route2( plane, bUpdateLayout );
					}
				}
				else
				{
					// A manual wire keeps its points. Committing with no pending edits merges
					// collinear points and rebuilds m_segments and the geometry from them.
					CommitManualLinePlacement();
				}

				m_pathGeometry = GeneratePathGeometry( 0, 0, false );

				// Advancing the stamp makes every tile's marks from this search stale for the next
				// one.
				s_iRoutingPass++;

				// The stamp restarts at 0 well before int.MaxValue, so the increment never
				// overflows.
				if ( s_iRoutingPass > int.MaxValue - 100 )
					s_iRoutingPass = 0;

			} // end if()
		}



		public void Route( Plane plane, bool bUpdateLayout )
		{
			if ( s_bUseAdvancedRouting )
			{
				Route1( plane, bUpdateLayout );
			}
			else
			{
				Route2( plane, bUpdateLayout );
			}
		}

		/// <summary>
		/// Splits the tile path into runs of consecutive tiles whose X ranges overlap and that move
		/// one way vertically; each run later gets one vertical leg inside its shared X range. A
		/// run ends where the vertical direction reverses, where its overlap width crosses 18
		/// either way, or where the next tile does not overlap. The tile at such a break also
		/// starts the next run, since i is not advanced. Ascending true means Y decreases along the
		/// run.
		/// </summary>
		private List<TileRun> GenerateRoutingRuns( List<Tile> listTiles, Point ptStart, Point ptEnd )
		{
			List<TileRun> listRuns = new List<TileRun>();

			if ( s_bCalcRuns )
			{
				Tile tileFirst = null;
				Tile tileSecond = null;

				int iMinX = int.MaxValue;
				int iMaxX = int.MinValue;
				bool bNewRun = false;
				TileRun run = null;

				int i = 0;

				bool bPrime = true;

				while ( i < listTiles.Count )
				{
					bNewRun = false;

					tileFirst = listTiles[ i ];

					// bPrime opens a new run whose range is the current tile's own X range.
					if ( bPrime )
					{
						run = new TileRun();
						listRuns.Add( run );
						run.Tiles.Add( tileFirst );
						run.MinX = tileFirst.X;
						run.MaxX = tileFirst.Right;

						iMinX = tileFirst.X;
						iMaxX = tileFirst.Right;
					}

					// The last tile has no successor to compare, so it ends the loop.
					if ( i == listTiles.Count - 1 )
					{
						break;
					}

					tileSecond = listTiles[ i + 1 ];

					// Narrows the shared range to the overlap of the run and the next tile. A run
					// of 100..160 and a next tile of 120..150 give 120..150.
					if ( tileSecond.Right < run.MaxX )
						iMaxX = tileSecond.Right;

					if ( tileSecond.X > run.MinX )
						iMinX = tileSecond.X;

					// The first pair of tiles fixes the run's direction: a lower next tile (larger
					// Y) means not ascending.
					if ( run.Tiles.Count == 1 )
					{
						if ( tileSecond.Y > tileFirst.Y )
						{
							run.Ascending = false;
						}
						else
						{
							run.Ascending = true;
						}
					}
					else
					{
						// The next step goes the opposite way to the run, so the run closes here.
						if ( ( tileSecond.Y > tileFirst.Y ) == run.Ascending )
						{
							bNewRun = true;
							bPrime = true;
						}
					}

					if ( !bNewRun )
					{
						// Runs stay either all narrower than 18 or all at least 18 wide, so a run
						// of more than one tile closes when the overlap would cross that line.
						if ( ( ( ( run.Width < 18 ) && ( ( iMaxX - iMinX ) >= 18 ) ) || ( ( run.Width >= 18 ) && ( ( iMaxX - iMinX ) < 18 ) ) ) && ( run.Tiles.Count > 1 ) )
						{
							bPrime = true;
						}
						else
						{
							// The next tile joins only if the overlap has positive width; the
							// run's range then shrinks to that overlap.
							if ( ( iMaxX - iMinX ) > 0 )
							{
								run.Tiles.Add( tileSecond );
								run.MinX = iMinX;
								run.MaxX = iMaxX;
								i++;
								bPrime = false;
							}
							else
							{
								bPrime = true;
							}
						}
					}

				} // end while()
			}

			// A lone tile has no pair to set its direction, so the direction comes from the pin
			// heights: an end at or below the start gives not ascending.
			if ( ( listRuns.Count == 1 ) && ( listRuns[ 0 ].Tiles.Count == 1 ) )
			{
				if ( ptEnd.Y >= ptStart.Y )
					listRuns[ 0 ].Ascending = false;
				else
					listRuns[ 0 ].Ascending = true;
			}

			return listRuns;
		}

		/// <summary>
		/// Picks an X for a vertical leg between iMinX and iMaxX. It steps right from iMinX by
		/// iPadX until it finds a value that no conflict equals exactly. If the steps reach iMaxX,
		/// it falls back to the widest gap, with gaps taken between list neighbours in list order.
		/// With no conflicts the fallback is the range midpoint.
		/// </summary>
		private int FindAppropriateXMovingRight( int iMinX, int iMaxX, int iPadX, List<int> listConflicts )
		{
			int i = 0;

			bool bOk = false;
			bool bConflict = false;
			i = iMinX + iPadX;

			while ( i < iMaxX )
			{
				bConflict = false;
				foreach ( var con in listConflicts )
				{
					var conflict = con;

					if ( i == conflict )
					{
						bConflict = true;
						break;
					}
				}

				if ( bConflict )
					i += iPadX;
				else
				{
					bOk = true;
					break;
				}
			}

			if ( !bOk )
			{
				int iIndex;
				int iMaxGap;

				iIndex = -1;
				iMaxGap = 0;

				// The gap before the first conflict leaves iIndex at -1; a wider gap between
				// conflicts j-1 and j sets iIndex to j-1.
				for ( int j = 0; j < listConflicts.Count; j++ )
				{
					var conflict = listConflicts[ j ];

					if ( j == 0 )
						iMaxGap = conflict - iMinX;
					else
					{
						if ( ( conflict - listConflicts[ j - 1 ] ) > iMaxGap )
						{
							iMaxGap = ( conflict - listConflicts[ j - 1 ] );
							iIndex = j - 1;
						}
					}
				}

				if ( listConflicts.Count > 0 )
				{
					if ( ( iMaxX - listConflicts[ listConflicts.Count - 1 ] ) > iMaxGap )
					{
						iMaxGap = iMaxX - listConflicts[ listConflicts.Count - 1 ];
						iIndex = listConflicts.Count - 1;
					}
				}
				

				// Example: range 100..130, step 12, conflicts 112 and 124. 112 and 124 clash and
				// 136 is past the limit. The gaps are 12, 12 and 6, so the first gap wins and the
				// result is (100 + 112) / 2 = 106.
				if ( iIndex == -1 )
				{
					if ( listConflicts.Count > 0 )
						i = ( iMinX + listConflicts[ 0 ] ) / 2;
					else
						i = ( iMinX + iMaxX ) / 2;
				}
				else
				{
					// When the gap after the last conflict is widest, the leg goes 12 past that
					// conflict if the gap is at least 24, else midway to iMaxX.
					if ( iIndex == ( listConflicts.Count - 1 ) )
					{
						if ( iMaxGap >= ( 2 * c_dPadding ) )
						{
							i = listConflicts[ listConflicts.Count - 1 ] + (int) c_dPadding;
						}
						else
						{
							i = ( listConflicts[ listConflicts.Count - 1 ] + iMaxX ) / 2;
						}
					}
					else
					{
						i = ( listConflicts[ iIndex + 1 ] + listConflicts[ iIndex ] ) / 2;
					}
				}
			}

			return i;
		}

		/// <summary>
		/// Mirror of FindAppropriateXMovingRight. It steps left from iMaxX - iPadX while above
		/// iMinX, and on failure runs a gap fallback of the same form with the conflicts scanned
		/// from the last one back.
		/// </summary>
		private int FindAppropriateXMovingLeft( int iMinX, int iMaxX, int iPadX, List<int> listConflicts )
		{
			int i = 0;

			bool bOk = false;
			bool bConflict = false;
			i = iMaxX - iPadX;

			while ( i > iMinX )
			{
				bConflict = false;
				foreach ( var con in listConflicts )
				{
					var conflict = con;

					if ( i == conflict )
					{
						bConflict = true;
						break;
					}
				}

				if ( bConflict )
				{
					i -= iPadX;
				}
				else
				{
					bOk = true;
					break;
				}
			}

			if ( !bOk )
			{
				int iIndex;
				int iMaxGap;

				iIndex = -1;
				iMaxGap = 0;

				for ( int j = listConflicts.Count - 1; j >= 0; j-- )
				{
					var conflict = listConflicts[ j ];

					// Scanning backwards, the first-gap value is assigned last and replaces the
					// widest gap found so far before the comparison with the gap after the last
					// conflict.
					if ( j == 0 )
						iMaxGap = conflict - iMinX;
					else
					{
						if ( ( conflict - listConflicts[ j - 1 ] ) > iMaxGap )
						{
							iMaxGap = ( conflict - listConflicts[ j - 1 ] );
							iIndex = j - 1;
						}
					}
				}

				if ( listConflicts.Count > 0 )
				{
					if ( ( iMaxX - listConflicts[ listConflicts.Count - 1 ] ) > iMaxGap )
					{
						iMaxGap = iMaxX - listConflicts[ listConflicts.Count - 1 ];
						iIndex = listConflicts.Count - 1;
					}
				}
				

				if ( iIndex == -1 )
				{
					if ( listConflicts.Count > 0 )
						i = ( iMinX + listConflicts[ 0 ] ) / 2;
					else
						i = ( iMinX + iMaxX ) / 2;
				}
				else
				{
					if ( iIndex == ( listConflicts.Count - 1 ) )
					{
						if ( iMaxGap >= ( 2 * c_dPadding ) )
						{
							i = listConflicts[ listConflicts.Count - 1 ] + (int) c_dPadding;
						}
						else
						{
							i = ( listConflicts[ listConflicts.Count - 1 ] + iMaxX ) / 2;
						}
					}
					else
					{
						i = ( listConflicts[ iIndex + 1 ] + listConflicts[ iIndex ] ) / 2;
					}
				}
			}

			return i;
		}

		/// <summary>
		/// Vertical counterpart of FindAppropriateXMovingLeft. It picks a height for a horizontal
		/// leg by stepping up from iMaxY - iPadY within a tile's height.
		/// </summary>
		private int FindAppropriateYMovingUp( int iMinY, int iMaxY, int iPadY, List<int> listConflicts )
		{
			int i = 0;

			bool bConflict = false;
			bool bOk = false;
			i = iMaxY - iPadY;

			while ( i > iMinY )
			{
				bConflict = false;
				foreach ( var con in listConflicts )
				{
					var conflict = con;

					if ( i == conflict )
					{
						bConflict = true;
						break;
					}
				}

				if ( bConflict )
				{
					i -= iPadY;
				}
				else
				{
					bOk = true;
					break;
				}
			}

			if ( !bOk )
			{
				int iIndex;
				int iMaxGap;

				iIndex = -1;
				iMaxGap = 0;

				for ( int j = listConflicts.Count - 1; j >= 0; j-- )
				{
					var conflict = listConflicts[ j ];

					if ( j == 0 )
						iMaxGap = conflict - iMinY;
					else
					{
						if ( ( conflict - listConflicts[ j - 1 ] ) > iMaxGap )
						{
							iMaxGap = ( conflict - listConflicts[ j - 1 ] );
							iIndex = j - 1;
						}
					}
				}

				if ( listConflicts.Count > 0 )
				{
					if ( ( iMaxY - listConflicts[ listConflicts.Count - 1 ] ) > iMaxGap )
					{
						iMaxGap = iMaxY - listConflicts[ listConflicts.Count - 1 ];
						iIndex = listConflicts.Count - 1;
					}
				}
				

				if ( iIndex == -1 )
				{
					if ( listConflicts.Count > 0 )
						i = ( iMinY + listConflicts[ 0 ] ) / 2;
					else
						i = ( iMinY + iMaxY ) / 2;
				}
				else
				{
					if ( iIndex == ( listConflicts.Count - 1 ) )
					{
						if ( iMaxGap >= ( 2 * c_dPadding ) )
						{
							i = listConflicts[ listConflicts.Count - 1 ] + (int) c_dPadding;
						}
						else
						{
							i = ( listConflicts[ listConflicts.Count - 1 ] + iMaxY ) / 2;
						}
					}
					else
					{
						i = ( listConflicts[ iIndex + 1 ] + listConflicts[ iIndex ] ) / 2;
					}
				}
			}

			return i;
		}

		/// <summary>
		/// Vertical counterpart of FindAppropriateXMovingRight. It steps down from iMinY + iPadY
		/// until a height equals no conflict.
		/// </summary>
		private int FindAppropriateYMovingDown( int iMinY, int iMaxY, int iPadY, List<int> listConflicts )
		{
			int i = 0;

			bool bConflict = false;
			bool bOk = false;
			i = iMinY + iPadY;

			while ( i < iMaxY )
			{
				bConflict = false;
				foreach ( var con in listConflicts )
				{
					var conflict = con;

					if ( i == conflict )
					{
						bConflict = true;
						break;
					}
				}

				if ( bConflict )
				{
					i += iPadY;
				}
				else
				{
					bOk = true;
					break;
				}
			}

			if ( !bOk )
			{
				int iIndex;
				int iMaxGap;

				iIndex = -1;
				iMaxGap = 0;

				for ( int j = 0; j < listConflicts.Count; j++ )
				{
					var conflict = listConflicts[ j ];

					if ( j == 0 )
						iMaxGap = conflict - iMinY;
					else
					{
						if ( ( conflict - listConflicts[ j - 1 ] ) > iMaxGap )
						{
							iMaxGap = ( conflict - listConflicts[ j - 1 ] );
							iIndex = j - 1;
						}
					}
				}

				if ( listConflicts.Count > 0 )
				{
					if ( ( iMaxY - listConflicts[ listConflicts.Count - 1 ] ) > iMaxGap )
					{
						iMaxGap = iMaxY - listConflicts[ listConflicts.Count - 1 ];
						iIndex = listConflicts.Count - 1;
					}
				}
				

				if ( iIndex == -1 )
				{
					if ( listConflicts.Count > 0 )
						i = ( iMinY + listConflicts[ 0 ] ) / 2;
					else
						i = ( iMinY + iMaxY ) / 2;
				}
				else
				{
					if ( iIndex == ( listConflicts.Count - 1 ) )
					{
						if ( iMaxGap >= ( 2 * c_dPadding ) )
						{
							i = listConflicts[ listConflicts.Count - 1 ] + (int) c_dPadding;
						}
						else
						{
							i = ( listConflicts[ listConflicts.Count - 1 ] + iMaxY ) / 2;
						}
					}
					else
					{
						i = ( listConflicts[ iIndex + 1 ] + listConflicts[ iIndex ] ) / 2;
					}
				}
			}

			return i;
		}

		/// <summary>
		/// Turns the tile path into bends. For each run it picks an X for the run's vertical leg,
		/// avoiding X values the plane reports as conflicts, and a height at which to leave the
		/// run. It then appends a horizontal leg to that X and a vertical leg to that height. The
		/// first and last runs may add a three-leg jog near a pin. Points are local; segments are
		/// absolute and inserted into the plane.
		/// </summary>
		private void GenerateRoutingPoints( List<Tile> listTiles, Point ptStart, Point ptEnd )
		{
			int iNextXPos;
			int iNextYPos;

			HSegment hSegment = null;
			VSegment vSegment = null;
			Plane plane = MainWindow.Window.CurrentProgramControl.Canvas.Plane;

			List<TileRun> listRuns = GenerateRoutingRuns( listTiles, ptStart, ptEnd );
			double scale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

			m_segments.Clear();

			m_lstPoints.Add( new Point( 0, 0 ) );
			System.Drawing.Point prevPt = new System.Drawing.Point( (int) m_dX, (int) m_dY );

			for ( int i = 0; i < listRuns.Count; i++ )
			{
				TileRun run = listRuns[ i ];

				// Collects other connectors leaving the same output pin or entering the same input
				// pin and passes them to the plane's conflict queries. A connector sharing both
				// pins is added twice.
				List<Connector> listConnectors = new List<Connector>();
				foreach ( var fb in Parent.FunctionBlocks )
				{
					if ( fb is Connector )
					{
						Connector connector = fb as Connector;
						if ( connector != this )
						{
							if ( connector.Endpoint1 != null )
							{
								if ( connector.Endpoint1 == this.Endpoint1 )
									listConnectors.Add( connector );
							}

							if ( connector.Endpoint2 != null )
							{
								if ( connector.Endpoint2 == this.Endpoint2 )
									listConnectors.Add( connector );
							}
						}
					}
				}

				Tile lastTile = run.Tiles[ run.Tiles.Count - 1 ];

				int iHorizHopWidth = 0;

				// At scale 1, a run 30 wide steps 12 at a time, one 20 wide steps 10, and one 1
				// wide steps 1 after the floor below.
				if ( run.Width > (int)( 2 * c_dPadding * scale ) )
					iHorizHopWidth = (int) ( c_dPadding * scale );
				else
					iHorizHopWidth = run.Width / 2;

				if ( iHorizHopWidth < 1 )
					iHorizHopWidth = 1;

				int iVertHopHeight = 0;

				// Same rule for vertical steps, based on the height of the run's last tile.
				if ( lastTile.Height > (int)( 2 * c_dPadding * scale ) )
					iVertHopHeight = (int) ( c_dPadding * scale );
				else
					iVertHopHeight = lastTile.Height / 2;

				if ( iVertHopHeight < 1 )
					iVertHopHeight = 1;

				int iMinX = run.MinX;
				int iMaxX = run.MaxX;

				// On the first run, the leg stays at or right of the start pin's X when the pin
				// lies inside the run's range.
				if ( ( i == 0 ) && ( run.MinX < (int) ( ptStart.X ) ) && ( (int) ( ptStart.X ) < run.MaxX ) )
				{
					iMinX = (int) ( ptStart.X );
				}

				int YPosNear = 0;
				int YPosFar = 0;
				// The band of heights checked for X conflicts covers the vertical leg this run
				// will draw. For the last run it spans from the previous point to the end pin,
				// widened by 2 scaled units.
				if ( i == listRuns.Count - 1 ) // last run
				{
					// -2 because sometimes the ptEnd.Y is at an odd +/- 1 pixel from where it should be in vertical alignment; this is a hack to give "slack" to go 2 pixels closer
					
					if ( run.Ascending )
					{
						YPosNear = (int) ( prevPt.Y - 2 * scale );
						YPosFar = (int) ( ptEnd.Y + 2 * scale );
					}
					else
					{
						YPosNear = (int) ( prevPt.Y - 2 * scale );
						YPosFar = (int) ( ptEnd.Y + 2 * scale );
					}
				}
				else
				{
					if ( run.Ascending )
					{
						// An ascending run climbs to its last tile's top, so the band runs from
						// there to 4 scaled units below the previous point.
						YPosNear = Math.Min( prevPt.Y, lastTile.Y );
						YPosFar = Math.Max( prevPt.Y + (int) ( 4 * scale ), lastTile.Y );
					}
					else
					{
						// A descending run drops to its last tile's bottom, so the band starts 4
						// scaled units above the previous point.
						YPosNear = Math.Min( prevPt.Y - (int) ( 4 * scale ), lastTile.Bottom );
						YPosFar = Math.Max( prevPt.Y, lastTile.Bottom );
					}
				}


				List<int> listConflicts = plane.GetConflictingXPositions( iMinX, iMaxX, YPosNear, YPosFar, listConnectors );

				int iMinXTemp = run.MinX;
				int iMaxXTemp = run.MaxX;

				// Calc nextXPos as close to prevPt.X as we can..
				if ( Math.Abs( prevPt.X - iMinX ) < Math.Abs( prevPt.X - iMaxX ) )
				{
					iNextXPos = FindAppropriateXMovingRight( iMinX, iMaxX, iHorizHopWidth, listConflicts );
				}
				else
				{
					iNextXPos = FindAppropriateXMovingLeft( iMinX, iMaxX, iHorizHopWidth, listConflicts );
				}

				if ( i < ( listRuns.Count - 1 ) )
				{
					// Increase our list of conflicting X values so the next trip in Y won't cross next run's
					if ( listRuns[ i + 1 ].MinX < iMinXTemp )
						iMinXTemp = listRuns[ i + 1 ].MinX;

					if ( listRuns[ i + 1 ].MaxX > iMaxXTemp )
						iMaxXTemp = listRuns[ i + 1 ].MaxX;
				}
				else
				{
					// if We're the last one, we can pass through our own current path.
					iMinXTemp = iNextXPos;
				}

				List<int> listConflictsY;
				// Heights already taken between the start pin and the chosen X inside the first
				// tile. They decide whether the wire can leave at the pin's own height.
				listConflictsY = plane.GetConflictingYPositions( (int) ( ptStart.X ), iNextXPos, run.Tiles[ 0 ].Y, run.Tiles[ 0 ].Bottom, listConnectors );

				List<int> listConflictsYTemp;
				// Heights taken across this run and the next inside the last tile. On the last run
				// the range starts at the chosen X instead.
				listConflictsYTemp = plane.GetConflictingYPositions( iMinXTemp, iMaxXTemp, lastTile.Y, lastTile.Bottom, listConnectors );

				bool bTweakIt = false;
				bool bTweakIt2 = false;

				Tile adjacentTile = null;
				if ( i == 0 )
				{
					// The first run tries to leave at the pin's own height.
					iNextYPos = (int) ptStart.Y;

					if ( iNextYPos == run.Tiles[ 0 ].Y )
					{
						adjacentTile = run.Tiles[ 0 ].LeftTop;

						// A pin on the tile's top edge, with open space to the upper left ending
						// more than 6 scaled units before the chosen X, makes the wire drop to a
						// free height inside the tile instead.
						if ( adjacentTile.IsSpaceTile && ( adjacentTile.Right < ( iNextXPos - (int) ( 6 * scale ) ) ) )
						{
							iNextYPos = FindAppropriateYMovingDown( run.Tiles[ 0 ].Y, run.Tiles[ 0 ].Bottom, iVertHopHeight, listConflictsYTemp );
							bTweakIt = true;
						}
					}

					bool bConflict = false;
					foreach ( var yy in listConflictsY )
					{
						var y = yy;

						if ( y == iNextYPos )
						{
							bConflict = true;
							break;
						}
					}

					// The pin's height is taken, so a free height is sought toward the run's
					// direction, bounded by the pin and the tile edge.
					if ( bConflict )
					{
						if ( run.Ascending )
						{
							iNextYPos = FindAppropriateYMovingUp( run.Tiles[ 0 ].Y, (int) ptStart.Y, iVertHopHeight, listConflictsY );
							bTweakIt = true;
						}
						else
						{
							iNextYPos = FindAppropriateYMovingDown( (int) ptStart.Y, run.Tiles[ 0 ].Bottom, iVertHopHeight, listConflictsY );
							bTweakIt = true;
						}
					}

					if ( bTweakIt )
					{
						int iTempRightBound = run.MaxX;
						if ( adjacentTile != null )
						{
							if ( adjacentTile.Right < iTempRightBound )
								iTempRightBound = adjacentTile.Right;
						}

						int iTempXPos = FindAppropriateXMovingRight( (int) ptStart.X, iTempRightBound, iHorizHopWidth, listConflicts );
						// The jog's vertical part is placed 4 scaled units right of the
						// connector's start.
						iTempXPos = (int) ( m_dX + ( 4 * scale ) );

						// The jog adds three legs: right to that X at the pin height, vertical to
						// the new height, then right to the run's chosen X.
						m_lstPoints.Add( new Point( iTempXPos - (int) m_dX, prevPt.Y - (int) m_dY ) );
						hSegment = new HSegment( prevPt.Y, prevPt.X, iTempXPos, this );
						plane.InsertHSegment( hSegment );
						m_segments.Add( hSegment );

						m_lstPoints.Add( new Point( iTempXPos - (int) m_dX, iNextYPos - (int) m_dY ) );
						vSegment = new VSegment( iTempXPos, prevPt.Y, iNextYPos, this );
						plane.InsertVSegment( vSegment );
						m_segments.Add( vSegment );

						m_lstPoints.Add( new Point( iNextXPos - (int) m_dX, iNextYPos - (int) m_dY ) );
						hSegment = new HSegment( iNextYPos, iTempXPos, iNextXPos, this );
						plane.InsertHSegment( hSegment );
						m_segments.Add( hSegment );

						prevPt = new System.Drawing.Point( iNextXPos, iNextYPos );
					}

				}

				if ( i == listRuns.Count - 1 )	// last run
				{
					// The last run aims to arrive at the end pin's height.
					iNextYPos = (int) ptEnd.Y;

					if ( iNextYPos == lastTile.Y )
					{
						adjacentTile = lastTile.RightTop;

						// Mirror of the start check. A pin on the top edge with open space to the
						// upper right beginning after a point 6 scaled units left of the chosen X
						// makes the wire come in at a lower free height, followed by a jog.
						if ( adjacentTile.IsSpaceTile && ( adjacentTile.X > (int) ( iNextXPos - 6 * scale ) ) )
						{
							iNextYPos = FindAppropriateYMovingDown( lastTile.Y, lastTile.Bottom, iVertHopHeight, listConflictsYTemp );
							bTweakIt2 = true;
						}
					}

					bool bConflict = false;
					foreach ( var yy in listConflictsYTemp )
					{
						int y = yy;

						if ( y == iNextYPos )
						{
							bConflict = true;
							break;
						}
					}

					if ( bConflict )
					{
						if ( run.Ascending )
						{
							iNextYPos = FindAppropriateYMovingUp( lastTile.Y, lastTile.Bottom, iVertHopHeight, listConflictsYTemp );
							bTweakIt2 = true;
						}
						else
						{
							iNextYPos = FindAppropriateYMovingDown( lastTile.Y, lastTile.Bottom, iVertHopHeight, listConflictsYTemp );
							bTweakIt2 = true;
						}
					}
				}
				else
				{
					// Middle runs leave at a free height inside the last tile, found upward or
					// downward to match the run.
					if ( run.Ascending )
					{
						iNextYPos = FindAppropriateYMovingUp( lastTile.Y, lastTile.Bottom, iVertHopHeight, listConflictsYTemp );
					}
					else
					{
						iNextYPos = FindAppropriateYMovingDown( lastTile.Y, lastTile.Bottom, iVertHopHeight, listConflictsYTemp );
					}
				}

				// When the height changes, a horizontal leg reaches the chosen X and a vertical
				// leg the new height. Otherwise no points are added, and on the first run X resets
				// to the start so the next leg begins at the pin.
				if ( iNextYPos != prevPt.Y )
				{
					m_lstPoints.Add( new Point( iNextXPos - (int) m_dX, prevPt.Y - (int) m_dY ) );
					hSegment = new HSegment( prevPt.Y, prevPt.X, iNextXPos, this );
					plane.InsertHSegment( hSegment );
					m_segments.Add( hSegment );

					m_lstPoints.Add( new Point( iNextXPos - (int) m_dX, iNextYPos - (int) m_dY ) );
					vSegment = new VSegment( iNextXPos, prevPt.Y, iNextYPos, this );
					plane.InsertVSegment( vSegment );
					m_segments.Add( vSegment );
				}
				else
				{
					if ( i == 0 )
					{
						iNextXPos = (int) m_dX;
					}
				}


				if ( i == listRuns.Count - 1 )
				{
					if ( !bTweakIt2 )
					{
						// No jog is needed, so one horizontal leg joins the chosen X to the end
						// pin.
						m_lstPoints.Add( new Point( m_dWidth, m_dHeight ) );
						hSegment = new HSegment( (int) ( m_dY + m_dHeight ), iNextXPos, (int) ( m_dX + m_dWidth ), this );
						plane.InsertHSegment( hSegment );
						m_segments.Add( hSegment );
					}
					else
					{
						int iTempXPos = FindAppropriateXMovingLeft( iNextXPos, lastTile.Right, iHorizHopWidth, listConflicts );
						// The end jog's vertical part sits 4 scaled units left of the last tile's
						// right edge and drops to the end pin's height before the final horizontal
						// leg.
						iTempXPos = lastTile.Right - (int) ( 4 * scale );

						m_lstPoints.Add( new Point( iTempXPos - (int) m_dX, iNextYPos - (int) m_dY ) );
						hSegment = new HSegment( iNextYPos, iNextXPos, iTempXPos, this );
						plane.InsertHSegment( hSegment );
						m_segments.Add( hSegment );

						m_lstPoints.Add( new Point( iTempXPos - (int) m_dX, m_dHeight ) );
						vSegment = new VSegment( iTempXPos, iNextYPos, (int) ( m_dY + m_dHeight ), this );
						plane.InsertVSegment( vSegment );
						m_segments.Add( vSegment );

						m_lstPoints.Add( new Point( m_dWidth, m_dHeight ) );
						hSegment = new HSegment( (int) ( m_dY + m_dHeight ), iTempXPos, (int) ( m_dX + m_dWidth ), this );
						plane.InsertHSegment( hSegment );
						m_segments.Add( hSegment );
					}
				}

				// The next run's legs start from this run's chosen X and height.
				prevPt = new System.Drawing.Point( iNextXPos, iNextYPos );
			}
		}

		// All point and size units are already adjusted for current block zoom level
		// to be relative to the parent canvas area
		public PathGeometry GeneratePathGeometry( double dOffsetX, double dOffsetY, bool bSave )
		{
			// Builds one figure starting at (dOffsetX, dOffsetY) and draws a line to the end of
			// each segment in m_segments in order. Segment start points are read only to clamp
			// hops. On horizontal segments each hop in listHops becomes a half circle of radius 5
			// * scale, and hops close together are merged into one wider arc.
			PathGeometry pathGeometry = new PathGeometry();

			double scale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
			// Half the width of one hop arc.
			double dHopAdjust =		5 * scale;

			Vector v = new Vector( 0, 0 );

			v.X = dOffsetX;
			v.Y = dOffsetY;

			PathFigure pathFigure = new PathFigure();
			pathFigure.StartPoint = new Point( dOffsetX, dOffsetY );

			foreach ( Segment seg in m_segments )
			{
				if ( seg is HSegment )
				{
					HSegment hSegment = seg as HSegment;
					LineSegment lineSeg = null;

					if ( hSegment.listHops.Count < 1 )
					{
						Point pt0 = new Point( hSegment.dX2 - m_dX, hSegment.dY - m_dY );
						pt0 += v;

						pathFigure.Segments.Add( new LineSegment( pt0, true ) );
					}
					else
					{
						double x1 = hSegment.dX1;
						double x2 = 0;
						double x3 = 0;
						double x4 = 0;
						int i = 0;

						// Example at scale 1, going right: hops at 100 and 106 give x2 = 95 and x3
						// = 105. 106 is below 110, so they merge and x3 becomes 111, drawing one
						// arc from 95 to 111 with radius 8.
						if ( hSegment.dX2 >= hSegment.dX1 )
						{
							for ( ; i < hSegment.listHops.Count; i++ )
							{
								x1 = hSegment.listHops[ i ];
								x2 = x1 - dHopAdjust;
								x3 = x1 + dHopAdjust;

								while ( ( i + 1 < hSegment.listHops.Count ) && ( hSegment.listHops[ i + 1 ] < ( x3 + dHopAdjust ) ) )
								{
									i++;
									x1 = hSegment.listHops[ i ];
									x3 = x1 + dHopAdjust;
								}

								// The arc is clamped to the segment's ends so it never runs past a
								// corner.
								if ( x2 < hSegment.dX1 )
									x2 = hSegment.dX1;

								if ( x3 > hSegment.dX2 )
									x3 = hSegment.dX2;

								x2 -= m_dX;
								x3 -= m_dX;

								x4 = hSegment.dY - m_dY;

								lineSeg = new LineSegment( new Point( x2, x4 ) + v, true );
								pathFigure.Segments.Add( lineSeg );

								// The radius is half the chord, so the arc is an exact half circle
								// over the straight part it replaces.
								double xRadFactor = (double)( Math.Abs( x3 - x2 ) ) / 2;

								Point pt0 = new Point( x3, x4 ) + v;

								pathFigure.Segments.Add( new ArcSegment
									(
										pt0,
										new Size( xRadFactor, xRadFactor ),
										0,
										false,
										SweepDirection.Clockwise,
										true
									)
								);
							}

							Point pt1 = new Point( hSegment.dX2 - m_dX, x4 ) + v;
							lineSeg = new LineSegment( pt1, true );
							pathFigure.Segments.Add( lineSeg );
						}
						else
						{
							// Right-to-left mirror: offsets are reversed and the sweep runs
							// counterclockwise, so the hump lies on the same side as for
							// left-to-right segments.
							for ( ; i < hSegment.listHops.Count; i++ )
							{
								x1 = hSegment.listHops[ i ];
								x2 = x1 + dHopAdjust;
								x3 = x1 - dHopAdjust;

								while ( ( i + 1 < hSegment.listHops.Count ) && ( hSegment.listHops[ i + 1 ] > ( x3 - dHopAdjust ) ) )
								{
									i++;
									x1 = hSegment.listHops[ i ];
									x3 = x1 - dHopAdjust;
								}

								if ( x2 > hSegment.dX1 )
									x2 = hSegment.dX1;

								if ( x3 < hSegment.dX2 )
									x3 = hSegment.dX2;

								double xRadFactor = (double)( Math.Abs( x3 - x2 ) ) / 2;

								x2 -= m_dX;
								x3 -= m_dX;

								x4 = (int) ( hSegment.dY - m_dY );

								Point pt1 = new Point( x2, x4 ) + v;
								lineSeg = new LineSegment( pt1, true );
								pathFigure.Segments.Add( lineSeg );


								Point pt0 = new Point( x3, x4 ) + v;
								pathFigure.Segments.Add( new ArcSegment
									(
										pt0,
										new Size( xRadFactor, xRadFactor ),
										0,
										false,
										SweepDirection.Counterclockwise,
										true
									)
								);
							}

							Point pt2 = new Point( hSegment.dX2 - m_dX, x4 ) + v;
							lineSeg = new LineSegment( pt2, true );
							pathFigure.Segments.Add( lineSeg );
						}
					}
				}
				else if ( seg is VSegment )
				{
					VSegment vSegment = seg as VSegment;

					Point pt0 = new Point( vSegment.dX - m_dX, vSegment.dY2 - m_dY );
					pt0 += v;

					pathFigure.Segments.Add( new LineSegment( pt0, true ) );
				}
			}

		 
			pathGeometry.Figures.Add( pathFigure );

			// Only a save request replaces the cached geometry; offset previews leave it alone.
			if ( bSave )
				m_pathGeometry = pathGeometry;

			return pathGeometry;
		}



		/// <summary>
		/// Draws the wire, a red X at each unattached end and, when highlighted, a dashed overlay.
		/// When this is the only selected block it also adds grip visuals to visual: diamonds at
		/// bends and squares at the middle of legs longer than 21. A non-zero offset regenerates
		/// the geometry at that shift instead of using the cached copy.
		/// </summary>
		internal override void Render( FunctionBlockVisual visual, DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY )
		{
			if ( visual != null )
			{
				double scale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
				double scale2 = scale;
				if ( scale < 1.0 )
				{
					// Grips shrink less than the zoom below 1: scale 0.5 gives 0.5 + 0.5 / 5 =
					// 0.6.
					scale2 = scale + ( 1.0 - scale ) / 5;
				}

				double dWidthWithScale = m_dWidth;
				double dHeightWithScale = m_dHeight;

				PathGeometry pathGeometry = m_pathGeometry;

				if ( dOffsetX != 0 || dOffsetY != 0 )
				{
					pathGeometry = GeneratePathGeometry( dOffsetX, dOffsetY, false );
				}

				// Substitute transparent pen for pen when calculating invisible region used for picking the block with the mouse
				dc.DrawGeometry( null, s_penTransparent, pathGeometry );
				dc.DrawGeometry( null, m_pen, pathGeometry );

				if ( Endpoint1 == null )
				{
					// Each X is 6 units across in unscaled units and centred on the free end.
					dc.DrawLine( s_penUnconnected, new Point( dOffsetX - 3, dOffsetY - 3 ), new Point( dOffsetX + 3, dOffsetY + 3 ) );
					dc.DrawLine( s_penUnconnected, new Point( dOffsetX - 3, dOffsetY + 3 ), new Point( dOffsetX + 3, dOffsetY - 3 ) );
				}

				if ( Endpoint2 == null )
				{
					dc.DrawLine( s_penUnconnected, new Point( dOffsetX + m_dWidth - 3, dOffsetY + m_dHeight - 3 ), new Point( dOffsetX + m_dWidth + 3, dOffsetY + m_dHeight + 3 ) );
					dc.DrawLine( s_penUnconnected, new Point( dOffsetX + m_dWidth - 3, dOffsetY + m_dHeight + 3 ), new Point( dOffsetX + m_dWidth + 3, dOffsetY + m_dHeight - 3 ) );
				}

				if ( iHighlight > 0 )
				{
					// One square serves both grip kinds: rotated 45 degrees it makes the bend
					// diamonds, and unrotated it makes the midpoint squares.
					Rect rect = new Rect( new Point( -3 * scale2, -3 * scale2 ), new Point( 3 * scale2, 3 * scale2 ) );

					Geometry geometry =	new RectangleGeometry( rect, 0, 0, new RotateTransform( 45 ) );

					dc.DrawGeometry( null, s_penLineHighlight, pathGeometry );
					// The wire is drawn again so it shows solid on top of the dashed highlight.
					dc.DrawGeometry( null, m_pen, pathGeometry );

					// Draw grip points around geometry if this is the only block selected
					if ( MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlockCount() == 1 )
					{
						int iIndex = m_lstPoints.Count - 1;

						double dX, dY;
						// Bend grips cover points 2 through Count - 2. The neighbours on both
						// sides decide the cursor and the GripLocation from the way the path
						// turns.
						for ( int i = 2; i < iIndex; i++ )
						{
							dX = m_lstPoints[ i ].X;
							dY = m_lstPoints[ i ].Y;

							GripPointVisual gripPointVisual = new GripPointVisual( this, m_lstPoints[ i ] );
							gripPointVisual.Transform = new TranslateTransform( dOffsetX + m_lstPoints[ i ].X, dOffsetY + m_lstPoints[ i ].Y );

							if ( ( m_lstPoints[ i - 1 ].Y == m_lstPoints[ i ].Y ) )     // else (m_lstPoints[i].X == m_lstPoints[i-1].X)
							{
								if ( m_lstPoints[ i ].X > m_lstPoints[ i - 1 ].X )
								{
									if ( m_lstPoints[ i + 1 ].Y > m_lstPoints[ i ].Y )
									{
										gripPointVisual.Cursor = Cursors.SizeNESW;
										gripPointVisual.Location = GripPointVisual.GripLocation.NE;
									}
									else
									{
										gripPointVisual.Cursor = Cursors.SizeNWSE;
										gripPointVisual.Location = GripPointVisual.GripLocation.SE;
									}
								}
								else
								{
									if ( m_lstPoints[ i + 1 ].Y > m_lstPoints[ i ].Y )
									{
										gripPointVisual.Cursor = Cursors.SizeNWSE;
										gripPointVisual.Location = GripPointVisual.GripLocation.NW;
									}
									else
									{
										gripPointVisual.Cursor = Cursors.SizeNESW;
										gripPointVisual.Location = GripPointVisual.GripLocation.SW;
									}
								}
							}
							else
							{
								if ( m_lstPoints[ i ].Y > m_lstPoints[ i - 1 ].Y )
								{
									if ( m_lstPoints[ i + 1 ].X > m_lstPoints[ i ].X )
									{
										gripPointVisual.Cursor = Cursors.SizeNESW;
										gripPointVisual.Location = GripPointVisual.GripLocation.SW;
									}
									else
									{
										gripPointVisual.Cursor = Cursors.SizeNWSE;
										gripPointVisual.Location = GripPointVisual.GripLocation.SE;
									}
								}
								else
								{
									if ( m_lstPoints[ i + 1 ].X > m_lstPoints[ i ].X )
									{
										gripPointVisual.Cursor = Cursors.SizeNWSE;
										gripPointVisual.Location = GripPointVisual.GripLocation.NW;
									}
									else
									{
										gripPointVisual.Cursor = Cursors.SizeNESW;
										gripPointVisual.Location = GripPointVisual.GripLocation.NE;
									}
								}
							}

							using ( DrawingContext gripDC = gripPointVisual.RenderOpen() )
							{
								gripDC.DrawGeometry( Brushes.GreenYellow, s_penBlack, geometry );
							}

							visual.Children.Add( gripPointVisual );
						} // end for()

						double dLastXCoord = m_lstPoints[ 1 ].X;
						double dLastYCoord = m_lstPoints[ 1 ].Y;

						m_lstMidPointGrips.Clear();

						// Legs are measured from point 1 onwards. Each leg longer than 21 along
						// its main axis gets a grip at its middle, and that position is also kept
						// in m_lstMidPointGrips so a drag can be matched to it.
						for ( int i = 1; i < iIndex + 1; i++ )
						{
							dX = m_lstPoints[ i ].X;
							dY = m_lstPoints[ i ].Y;

							double dXDelta = Math.Abs( dX - dLastXCoord );
							double dYDelta = Math.Abs( dY - dLastYCoord );

							double dDelta;

							if ( dXDelta > dYDelta )
							{
								dDelta = dXDelta;
							}
							else
							{
								dDelta = dYDelta;
							}

							if ( dDelta > 21 )
							{
								Point pt = new Point( ( dX + dLastXCoord ) * 0.5, ( dY + dLastYCoord ) * 0.5 );
								m_lstMidPointGrips.Add( pt );

								GripPointVisual gripPointVisual = new GripPointVisual( this, new Point( ( dX + dLastXCoord ) * 0.5, ( dY + dLastYCoord ) * 0.5 ) );
								gripPointVisual.Transform = new TranslateTransform( dOffsetX + pt.X, dOffsetY + pt.Y );

								// A mostly horizontal leg gets a north-south cursor because
								// dragging it moves it up or down; a vertical leg gets east-west.
								if ( Math.Abs( m_lstPoints[ i - 1 ].Y - m_lstPoints[ i ].Y ) < Math.Abs( m_lstPoints[ i - 1 ].X - m_lstPoints[ i ].X ) )
								{
									gripPointVisual.Cursor = Cursors.SizeNS;
									gripPointVisual.Location = GripPointVisual.GripLocation.NS;
								}
								else
								{
									gripPointVisual.Cursor = Cursors.SizeWE;
									gripPointVisual.Location = GripPointVisual.GripLocation.EW;
								}

								using ( DrawingContext gripDC = gripPointVisual.RenderOpen() )
								{
									gripDC.DrawRectangle( Brushes.GreenYellow, s_penBlack, rect );
								}

								visual.Children.Add( gripPointVisual );
							}

							dLastXCoord = dX;
							dLastYCoord = dY;
						} // end for()
					} // end if()
				} // end if(iHightlight > 0);
			} // end if()
		} // end Render()


		/// <summary>
		/// Draws the drag preview. An endpoint drag shows a straight line. A grip drag works out
		/// how the bends must change, stores the edits in m_manualPlacementInfo for
		/// CommitManualLinePlacement, and previews the changed legs with the dashed blue pen. Any
		/// other drag goes to the base class.
		/// </summary>
		internal override FunctionBlockVisual UpdateTrackingVisual( FunctionBlockVisual visual, double dX, double dY )
		{
			if ( m_bDraggingEndpoint1 || m_bDraggingEndpoint2 )
			{
				using ( DrawingContext dc = visual.RenderOpen() )
				{
					if ( m_bDraggingEndpoint1 )
					{
						dc.DrawLine( s_penTracking, new Point( 0, 0 ), new Point( Right - dX, Bottom - dY ) );
					}
					else
					{
						dc.DrawLine( s_penTracking, new Point( 0, 0 ), new Point( ( Right - X ) + dX - X, ( Bottom - Y ) + dY - Y ) );
					}
				}

				return visual;
			}
			else if ( m_bDraggingGripPoint )
			{
				// Only the edits for the latest drag position stay pending.
				m_manualPlacementInfo.lstInsert.Clear();
				m_manualPlacementInfo.lstMove.Clear();

				Point ptPrev = new Point();
				Point ptNext = new Point();
				Point ptNextInsert = new Point();
				// The dragged grip's new position, in the wire's local coordinates.
				Point ptHitPoint = new Point( m_gripPointBeingDragged.Point.X + dX - X, m_gripPointBeingDragged.Point.Y + dY - Y );

				bool bIsInnerPoint = false;
				bool bIsMidPoint = false;
				int indexInnerPoint = -1;
				int indexMidPoint = -1;
				int indexPrev = -1;
				int indexNext = -1;
				// A dragged bend is matched by exact equality with points 1 through Count - 2.
				// Otherwise the grip is looked up among the midpoint grips from the last Render.
				for ( int i = 1; i < ( m_lstPoints.Count - 1 ); i++ )
				{
					if ( m_gripPointBeingDragged.Point == m_lstPoints[ i ] )
					{
						bIsInnerPoint = true;
						indexInnerPoint = i;
						break;
					}
				}

				if ( !bIsInnerPoint )
				{
					for ( int i = 0; i < m_lstMidPointGrips.Count; i++ )
					{
						if ( m_gripPointBeingDragged.Point == m_lstMidPointGrips[ i ] )
						{
							bIsMidPoint = true;
							indexMidPoint = i;
							break;
						}
					}

					ptNextInsert = m_lstMidPointGrips[ indexMidPoint ];

					Point ptCurr;
					Point ptSegmentEnd;

					// Finds the leg holding the midpoint. For a mostly vertical leg, its X must be
					// within 0.5 and its Y strictly between the leg's ends; for a horizontal leg
					// the roles swap. indexPrev and indexNext become that leg's end indices.
					for ( int i = 1; i < m_lstPoints.Count; i++ )
					{
						ptCurr = m_lstPoints[ i - 1 ];
						ptSegmentEnd = m_lstPoints[ i ];

						if ( Math.Abs( ptSegmentEnd.Y - ptCurr.Y ) > Math.Abs( ptSegmentEnd.X - ptCurr.X ) )
						{
							if ( Math.Abs( ptSegmentEnd.X - ptNextInsert.X ) < 0.5 )
							{
								if ( ( ( ptNextInsert.Y > ptCurr.Y ) && ( ptNextInsert.Y < ptSegmentEnd.Y ) ) || ( ( ptNextInsert.Y < ptCurr.Y ) && ( ptNextInsert.Y > ptSegmentEnd.Y ) ) )
								{
									indexPrev = i - 1;
									indexNext = i;
									break;
								}
							}
						}
						else
						{
							if ( Math.Abs( ptSegmentEnd.Y - ptNextInsert.Y ) < 0.5 )
							{
								if ( ( ( ptNextInsert.X > ptCurr.X ) && ( ptNextInsert.X < ptSegmentEnd.X ) ) || ( ( ptNextInsert.X < ptCurr.X ) && ( ptNextInsert.X > ptSegmentEnd.X ) ) )
								{
									indexPrev = i - 1;
									indexNext = i;
									break;
								}
							}
						}
					}
				}

				if ( bIsInnerPoint )
				{
					m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexInnerPoint, ptHitPoint ) );

					// A neighbour beyond index 2 slides along the leg it shares with the bend, so
					// that leg stays axis-aligned: a horizontal leg takes the new Y, a vertical
					// leg the new X.
					if ( indexInnerPoint > 2 )
					{
						ptPrev = m_lstPoints[ indexInnerPoint - 1 ];
						if ( Math.Abs( ptPrev.X - m_gripPointBeingDragged.Point.X ) > Math.Abs( ptPrev.Y - m_gripPointBeingDragged.Point.Y ) )
						{
							m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexInnerPoint - 1, new Point( ptPrev.X, ptHitPoint.Y ) ) );
						}
						else
						{
							m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexInnerPoint - 1, new Point( ptHitPoint.X, ptPrev.Y ) ) );
						}
					}
					else
					{
						// Near the start the previous point is not moved. Instead two points at
						// the middle X of the previous leg, one at the old height and one at the
						// new, add a vertical step. Both are inserted at the same index,
						// ptNextInsert first, so after commit the order is ptPrev, ptNextInsert,
						// then the dragged bend.
						ptPrev = new Point( ( m_lstPoints[ indexInnerPoint - 1 ].X + m_lstPoints[ indexInnerPoint ].X ) * 0.5, m_lstPoints[ indexInnerPoint ].Y );
						ptNextInsert = new Point( ( m_lstPoints[ indexInnerPoint - 1 ].X + m_lstPoints[ indexInnerPoint ].X ) * 0.5, ptHitPoint.Y );
						m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexInnerPoint + 1, new Point( ptHitPoint.X, m_lstPoints[ indexInnerPoint + 1 ].Y ) ) );
						m_manualPlacementInfo.lstInsert.Add( new IndexedPoint( indexInnerPoint, ptNextInsert ) );
						m_manualPlacementInfo.lstInsert.Add( new IndexedPoint( indexInnerPoint, ptPrev ) );
					}

					if ( indexInnerPoint < ( m_lstPoints.Count - 2 ) )
					{
						ptNext = m_lstPoints[ indexInnerPoint + 1 ];
						if ( Math.Abs( ptNext.X - m_gripPointBeingDragged.Point.X ) > Math.Abs( ptNext.Y - m_gripPointBeingDragged.Point.Y ) )
						{
							m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexInnerPoint + 1, new Point( ptNext.X, ptHitPoint.Y ) ) );
						}
						else
						{
							m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexInnerPoint + 1, new Point( ptHitPoint.X, ptNext.Y ) ) );
						}
					}
					else
					{
						// Near the end the same step is built on the next leg. After commit the
						// order is the dragged bend, ptNextInsert, then ptNext.
						ptNext = new Point( ( m_lstPoints[ indexInnerPoint ].X + m_lstPoints[ indexInnerPoint + 1 ].X ) * 0.5, m_lstPoints[ indexInnerPoint ].Y );
						ptNextInsert = new Point( ( m_lstPoints[ indexInnerPoint ].X + m_lstPoints[ indexInnerPoint + 1 ].X ) * 0.5, ptHitPoint.Y );
						m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexInnerPoint - 1, new Point( ptHitPoint.X, m_lstPoints[ indexInnerPoint - 1 ].Y ) ) );
						m_manualPlacementInfo.lstInsert.Add( new IndexedPoint( indexInnerPoint + 1, ptNext ) );
						m_manualPlacementInfo.lstInsert.Add( new IndexedPoint( indexInnerPoint + 1, ptNextInsert ) );
					}
				}
				else if ( bIsMidPoint )
				{
					// Dragging a midpoint moves the whole leg: each end slides along its other
					// leg. Next to the ends of the wire, two inserted points form a new step
					// instead.
					if ( indexMidPoint < ( m_lstMidPointGrips.Count - 1 ) || indexNext < ( m_lstPoints.Count - 1 ) )
					{
						ptNext = m_lstPoints[ indexPrev + 1 ];
						if ( Math.Abs( ptNext.X - m_gripPointBeingDragged.Point.X ) > Math.Abs( ptNext.Y - m_gripPointBeingDragged.Point.Y ) )
						{
							m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexNext, new Point( ptNext.X, ptHitPoint.Y ) ) );
						}
						else
						{
							m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexNext, new Point( ptHitPoint.X, ptNext.Y ) ) );
						}
					}
					else
					{
						ptNext = new Point( ( m_lstMidPointGrips[ indexMidPoint ].X + m_lstPoints[ m_lstPoints.Count - 1 ].X ) * 0.5, m_lstMidPointGrips[ indexMidPoint ].Y );
						ptNextInsert = new Point( ( m_lstMidPointGrips[ indexMidPoint ].X + m_lstPoints[ m_lstPoints.Count - 1 ].X ) * 0.5, ptHitPoint.Y );
						m_manualPlacementInfo.lstInsert.Add( new IndexedPoint( indexNext, ptNext ) );
						m_manualPlacementInfo.lstInsert.Add( new IndexedPoint( indexNext, ptNextInsert ) );
					}

					if ( indexMidPoint > 0 || indexPrev > 1 )
					{
						ptPrev = m_lstPoints[ indexPrev ];
						if ( Math.Abs( ptPrev.X - m_gripPointBeingDragged.Point.X ) > Math.Abs( ptPrev.Y - m_gripPointBeingDragged.Point.Y ) )
						{
							m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexPrev, new Point( ptPrev.X, ptHitPoint.Y ) ) );
						}
						else
						{
							m_manualPlacementInfo.lstMove.Add( new IndexedPoint( indexPrev, new Point( ptHitPoint.X, ptPrev.Y ) ) );
						}
					}
					else
					{
						ptPrev = new Point( ( m_lstPoints[ 1 ].X + m_lstMidPointGrips[ indexMidPoint ].X ) * 0.5, m_lstPoints[ 1 ].Y );
						ptNextInsert = new Point( ( m_lstPoints[ 1 ].X + m_lstMidPointGrips[ indexMidPoint ].X ) * 0.5, ptHitPoint.Y );
						m_manualPlacementInfo.lstInsert.Add( new IndexedPoint( indexNext, ptNextInsert ) );
						m_manualPlacementInfo.lstInsert.Add( new IndexedPoint( indexNext, ptPrev ) );
					}
				}

				if ( bIsInnerPoint )
				{
					using ( DrawingContext dc = visual.RenderOpen() )
					{
						// The preview draws the legs on each side of the bend as L shapes joining
						// the neighbours to the hit point.
						if ( ptPrev.Y == m_gripPointBeingDragged.Point.Y )
						{
							dc.DrawLine( s_penManualLinePlacement, new Point( ptPrev.X, ptHitPoint.Y ), ptHitPoint );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptPrev.X, ptHitPoint.Y ), ptPrev );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptHitPoint.X, ptNext.Y ), ptHitPoint );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptHitPoint.X, ptNext.Y ), ptNext );
						}
						else
						{
							dc.DrawLine( s_penManualLinePlacement, new Point( ptHitPoint.X, ptPrev.Y ), ptHitPoint );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptHitPoint.X, ptPrev.Y ), ptPrev );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptNext.X, ptHitPoint.Y ), ptHitPoint );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptNext.X, ptHitPoint.Y ), ptNext );
						}
					}
				}
				else if ( bIsMidPoint )
				{
					using ( DrawingContext dc = visual.RenderOpen() )
					{
						// For a leg dragged up or down, the preview draws the leg at its new
						// height with short uprights back to its old ends; otherwise the leg is
						// drawn at its new X.
						if ( Math.Abs( ptPrev.Y - m_gripPointBeingDragged.Point.Y ) < 0.5 )
						{
							dc.DrawLine( s_penManualLinePlacement, ptPrev, new Point( ptPrev.X, ptHitPoint.Y ) );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptPrev.X, ptHitPoint.Y ), new Point( ptNext.X, ptHitPoint.Y ) );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptNext.X, ptHitPoint.Y ), ptNext );
						}
						else
						{
							dc.DrawLine( s_penManualLinePlacement, ptPrev, new Point( ptHitPoint.X, ptPrev.Y ) );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptHitPoint.X, ptPrev.Y ), new Point( ptHitPoint.X, ptNext.Y ) );
							dc.DrawLine( s_penManualLinePlacement, new Point( ptHitPoint.X, ptNext.Y ), ptNext );
						}
					}
				}


				return visual;
			}
			else
			{
				return base.UpdateTrackingVisual( visual, dX, dY );
			}
		}


		/// <summary>
		/// Scales the local bend points by the zoom ratio; going from 1.0 to 1.5 turns (12, 30)
		/// into (18, 45). The inherited geometry is scaled by base.Scale.
		/// </summary>
		internal override void Scale( double dOldScale, double dNewScale )
		{
			base.Scale( dOldScale, dNewScale );

			double dScaleFactor = dNewScale / dOldScale;

			for ( int i = 0; i < m_lstPoints.Count; i++ )
			{
				m_lstPoints[ i ] = new Point( m_lstPoints[ i ].X * dScaleFactor, m_lstPoints[ i ].Y * dScaleFactor );
			}
		} // end Scale()


		/// <summary>
		/// Applies pending edits, all moves first and then all inserts, so move indices refer to
		/// the list before any insert; either kind marks the wire manual. It then merges collinear
		/// points, rebuilds m_segments from point 1 on in absolute coordinates without inserting
		/// them into the plane, and regenerates the geometry.
		/// </summary>
		public void CommitManualLinePlacement()
		{
			if ( m_manualPlacementInfo != null )
			{
				if ( m_manualPlacementInfo.lstMove != null && m_manualPlacementInfo.lstMove.Count > 0 )
				{
					foreach ( IndexedPoint p in m_manualPlacementInfo.lstMove )
					{
						m_lstPoints[ p.index ] = p.pt;
					}

					m_bAutoRouted = false;

					m_manualPlacementInfo.lstMove.Clear();
				}

				if ( m_manualPlacementInfo.lstInsert != null && m_manualPlacementInfo.lstInsert.Count > 0 )
				{
					foreach ( IndexedPoint p in m_manualPlacementInfo.lstInsert )
					{
						m_lstPoints.Insert( p.index, p.pt );
					}

					m_bAutoRouted = false;

					m_manualPlacementInfo.lstInsert.Clear();
				}

				int i;
				do
				{
					i = -1;

					// Finds the first point from index 2 whose neighbours on both sides share its
					// X, or its Y, within 1 unit. The outer loop repeats until no such point is
					// left.
					for ( int j = 2; j < ( m_lstPoints.Count - 1 ); j++ )
					{
						if ( Math.Abs( m_lstPoints[ j ].X - m_lstPoints[ j - 1 ].X ) < 1.0 && Math.Abs( m_lstPoints[ j + 1 ].X - m_lstPoints[ j ].X ) < 1.0 )
						{
							i = j;
							break;
						}
						else if ( Math.Abs( m_lstPoints[ j ].Y - m_lstPoints[ j - 1 ].Y ) < 1.0 && Math.Abs( m_lstPoints[ j + 1 ].Y - m_lstPoints[ j ].Y ) < 1.0 )
						{
							i = j;
							break;
						}
					}

					if ( i >= 0 )
					{
						// The next point is snapped onto the previous point's line along the
						// longer axis before the middle point is removed. For example, (12,0),
						// (12,20), (12.4,40) become (12,0), (12,40).
						if ( Math.Abs( m_lstPoints[ i + 1 ].X - m_lstPoints[ i - 1 ].X ) > Math.Abs( m_lstPoints[ i + 1 ].Y - m_lstPoints[ i - 1 ].Y ) )
						{
							m_lstPoints[ i + 1 ] = new Point( m_lstPoints[ i + 1 ].X, m_lstPoints[ i - 1 ].Y );
						}
						else
						{
							m_lstPoints[ i + 1 ] = new Point( m_lstPoints[ i - 1 ].X, m_lstPoints[ i + 1 ].Y );
						}

						m_lstPoints.RemoveAt( i );
					}
				}
				while ( i >= 0 );

				m_segments.Clear();
				for ( int j = 1; j < ( m_lstPoints.Count - 1 ); j++ )
				{
					// Each leg becomes an HSegment when its X change exceeds its Y change,
					// otherwise a VSegment. X and Y add the block's absolute position.
					if ( Math.Abs( m_lstPoints[ j + 1 ].X - m_lstPoints[ j ].X ) > Math.Abs( m_lstPoints[ j + 1 ].Y - m_lstPoints[ j ].Y ) )
					{
						HSegment hSegment = new HSegment( (int) ( m_lstPoints[ j ].Y + Y ), (int) ( m_lstPoints[ j ].X + X ), (int) ( m_lstPoints[ j + 1 ].X + X ), this );
						m_segments.Add( hSegment );
					}
					else
					{
						VSegment vSegment = new VSegment( (int) ( m_lstPoints[ j ].X + X ), (int) ( m_lstPoints[ j ].Y + Y ), (int) ( m_lstPoints[ j + 1 ].Y + Y ), this );
						m_segments.Add( vSegment );
					}
				}

				m_pathGeometry = GeneratePathGeometry( 0, 0, false );
			}
		}

		/// <summary>
		/// Only marks the wire for automatic routing; the points change at the next Route1 layout
		/// pass.
		/// </summary>
		public void ResetAutoRoute()
		{
			m_bAutoRouted = true;
		}


		/// <summary>
		/// Turns endpoint names read by a serializer into pins through the parent block: an output
		/// pin for the start and an input pin for the end. An empty name clears the pin. Parent
		/// must be set whenever either name is non-empty.
		/// </summary>
		public void ResolveEndpoints()
		{
			ComplexFunctionBlock parentFunctionBlock = Parent;

			if ( m_strEndPoint1.Length == 0 )
			{
				m_pin1 = null;
			}
			else
			{
				m_pin1 = parentFunctionBlock.GetOutputPin( m_strEndPoint1 );
			}

			if ( m_strEndPoint2.Length == 0 )
			{
				m_pin2 = null;
			}
			else
			{
				m_pin2 = parentFunctionBlock.GetInputPin( m_strEndPoint2 );
			}

		} // end ResolveEndpoints()


		/// <summary>
		/// Returns one item per unattached end, so a connector with both pins yields an empty list.
		/// </summary>
		public override List<ValidationItem> ValidateFunctionBlock()
		{
			List<ValidationItem> listValidationItems = new List<ValidationItem>();

			ValidationItem item;
			if ( m_pin1 == null )
			{
				item = new ValidationItem( this, null, true, "Left side of connector is unattached." );
				listValidationItems.Add( item );
			}

			if ( m_pin2 == null )
			{
				item = new ValidationItem( this, null, true, "Right side of connector is unattached." );
				listValidationItems.Add( item );
			}

			return listValidationItems;
		}


		public override string HelpString()
		{
			return "Connector";
		}


		public override void SerializeAll( XmlArchive ar, string strInstance )
		{
			ar.SerializeClass<Connector>( strInstance, this );
		}


		/// <summary>
		/// XML form. Writing stores the endpoint names, colour, dash style name and 'Auto' or
		/// 'Manual'. For manual wires the points follow as one comma-separated list of x, y pairs
		/// divided by the block scale and by 96. Reading multiplies by
		/// FunctionBlock.SerializeInBlockScaleFactor and 96. With equal scales a point round-trips:
		/// x = 192 at scale 2 is written as 1 and read back as 192.
		/// </summary>
		public override void SerializeBody( XmlArchive ar )
		{
			if ( ar.IsStoring )
			{
				base.SerializeBody( ar );

				// Without a parent the points are written at scale 1.
				double serializeInBlockScaleFactor = 1.0;
				if ( m_parent != null )
					serializeInBlockScaleFactor = m_parent.BlockScale;

				ar.Write( "Endpoint1", Endpoint1AsString );
				ar.Write( "Endpoint2", Endpoint2AsString );

				ar.Write( "Color", m_colorLine.ToStringNullSafe() );
				ar.Write( "DashStyle", GetDashStyleString() );

				ar.Write( "Routing", m_bAutoRouted ? "Auto" : "Manual" );
				if ( !m_bAutoRouted )
				{
					StringBuilder sb = new StringBuilder();
					for ( int i = 0; i < m_lstPoints.Count; i++ )
					{
						Point p = m_lstPoints[ i ];
						if ( i > 0 )
						{
							sb.Append( ", " );
						}

						double dX = m_dX / serializeInBlockScaleFactor / 96;

						// The invariant culture keeps '.' as the decimal point whatever the user's
						// locale, matching the invariant parse on load.
						sb.Append( string.Format( CultureInfo.InvariantCulture, "{0}, {1}", p.X / serializeInBlockScaleFactor / 96, p.Y / serializeInBlockScaleFactor / 96 ) );
					}

					string strPoints = sb.ToString();

					if ( m_lstPoints.Count > 0 )
						ar.Write( "Points", strPoints );
				}
			} // end ar.IsStoring
			else
			{
				base.SerializeBody( ar );

				double serializeInBlockScaleFactor = FunctionBlock.SerializeInBlockScaleFactor;

				string strColor = string.Empty;
				string strRouting = string.Empty;

				ar.Read( "Endpoint1", ref m_strEndPoint1 );
				ar.Read( "Endpoint2", ref m_strEndPoint2 );

				ar.Read( "Color", ref strColor );
				try
				{
					// An unreadable colour string gives a black line instead of failing the load.
					ColorLine = (Color) ColorConverter.ConvertFromString( strColor );
				}
				catch
				{
					ColorLine = Colors.Black;
				}

				// strColor is reused here to carry the dash style name.
				ar.Read( "DashStyle", ref strColor );
				AssignDashStyleFromString( strColor );

				ar.Read( "Routing", ref strRouting );
				if ( strRouting == "Manual" )
				{
					string strPoints = string.Empty;
					ar.Read( "Points", ref strPoints );

					// Split(',') also splits the ', ' between pairs, and Double.Parse accepts the
					// leading spaces that remain. An odd trailing value is ignored because only
					// iLength / 2 whole pairs are read.
					string[] astrPoints = strPoints.Split( ',' );
					int iLength = astrPoints.Length;

					double x, y;
					Point point;
					List<Point> lstWorkingPoints = new List<Point>();

					// Points are parsed into a working list first, so a bad number leaves
					// m_lstPoints unchanged and the wire falls back to automatic routing.
					try
					{
						for ( int i = 0; i < iLength / 2; i++ )
						{
							x = Double.Parse( astrPoints[ 2 * i ], CultureInfo.InvariantCulture );
							y = Double.Parse( astrPoints[ 2 * i + 1 ], CultureInfo.InvariantCulture );
							x *= serializeInBlockScaleFactor * 96;
							y *= serializeInBlockScaleFactor * 96;
							point = new Point( x, y );
							lstWorkingPoints.Add( point );
						} // end for()

						m_lstPoints.Clear();
						foreach ( Point pt in lstWorkingPoints )
						{
							m_lstPoints.Add( pt );
						}

						m_bAutoRouted = false;
					} // end try
					catch ( Exception )
					{
						m_bAutoRouted = true;
					} // end catch
				}
				else
				{
					m_bAutoRouted = true;
				} // end else
			} // end else (ar.IsStoring)
		}


		/// <summary>
		/// Binary form: endpoint names, colour as A, R, G, B bytes, dash style name and the auto
		/// flag. Manual wires add the point count and the raw X, Y doubles with no scale
		/// conversion. The read branch must consume the values in exactly this order.
		/// </summary>
		public override void Serialize( Archive ar )
		{
			base.Serialize( ar );

			if ( ar.IsStoring )
			{
				ar.Write( Endpoint1AsString );
				ar.Write( Endpoint2AsString );

				ar.Write( m_colorLine.A );
				ar.Write( m_colorLine.R );
				ar.Write( m_colorLine.G );
				ar.Write( m_colorLine.B );
				ar.Write( GetDashStyleString() );

				ar.Write( m_bAutoRouted );
				
				if ( !m_bAutoRouted )
				{
					ar.Write( m_lstPoints.Count );
					foreach ( Point pt in m_lstPoints )
					{
						ar.Write( pt.X );
						ar.Write( pt.Y );
					}
				}
			}
			else
			{
				m_strEndPoint1 = ar.ReadString();
				m_strEndPoint2 = ar.ReadString();

				byte a = ar.ReadByte();
				byte r = ar.ReadByte();
				byte g = ar.ReadByte();
				byte b = ar.ReadByte();

				ColorLine = Color.FromArgb( a, r, g, b );

				string strDashStyle = ar.ReadString();
				AssignDashStyleFromString( strDashStyle );

				m_bAutoRouted = ar.ReadBool();

				if ( !m_bAutoRouted )
				{
					double x, y;
					int iLength = ar.ReadInt32();
					// Manual points replace the list outright; an auto-routed wire keeps its
					// current points until routed.
					m_lstPoints = new List<Point>();

					for ( int i = 0; i < iLength; i++ )
					{
						x = ar.ReadDouble();
						y = ar.ReadDouble();

						Point point = new Point( x, y );
						m_lstPoints.Add( point );
					}
				}
			}
		} // end Serialize()


		// This class is not happy unless there is an assigned DashStyle,
		// so these functions all concern themselves with assigning and returning a valid DashStyle
		private void AssignDashStyleFromString( string strDashStyle )
		{
			// Unknown or empty names give a solid line.
			if ( strDashStyle == "Dash" )
			{
				DashStyle = Connector.s_dashStyleDash;
			}
			else if ( strDashStyle == "DashDot" )
			{
				DashStyle = Connector.s_dashStyleDashDot;
			}
			else if ( strDashStyle == "DashDotDot" )
			{
				DashStyle = Connector.s_dashStyleDashDotDot;
			}
			else if ( strDashStyle == "Dot" )
			{
				DashStyle = Connector.s_dashStyleDot;
			}
			else
			{
				DashStyle = DashStyles.Solid;
			}
		} // end AssignDashStyleFromString()

		private string GetDashStyleString()
		{
			// Compares by reference with the four shared static styles, so any other DashStyle
			// instance, even one with the same dashes, is written as 'Solid'.
			if ( m_dashStyle == Connector.s_dashStyleDash )
			{
				return "Dash";
			}
			else if ( m_dashStyle == Connector.s_dashStyleDashDot )
			{
				return "DashDot";
			}
			else if ( m_dashStyle == Connector.s_dashStyleDashDotDot )
			{
				return "DashDotDot";
			}
			else if ( m_dashStyle == Connector.s_dashStyleDot )
			{
				return "Dot";
			}
			else
			{
				return "Solid";
			}
		} // end GetDashStyleString();


		/// <summary>
		/// Pairs an index in m_lstPoints with a point. For a move, the point replaces the one at
		/// that index; for an insert, it goes in before it.
		/// </summary>
		public class IndexedPoint
		{
			public int		index;
			public Point	pt;

			public IndexedPoint( int i, Point ptPoint )
			{
				index = i;
				pt = ptPoint;
			}
		}


		/// <summary>
		/// Edits from the latest grip-drag preview. CommitManualLinePlacement applies lstMove
		/// before lstInsert and then empties both.
		/// </summary>
		public class ManualPlacementInfo
		{
			public List<IndexedPoint> lstMove = new List<IndexedPoint>();
			public List<IndexedPoint> lstInsert = new List<IndexedPoint>();

			public ManualPlacementInfo()
			{
			}
		}
	} // end class Connector
} // end namespace
