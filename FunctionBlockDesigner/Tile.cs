/*
 * Tile models one axis-aligned rectangle of a plane and holds the per-tile data that a connector
 * router writes while it searches across tiles. Each tile has eight neighbour links, which are set
 * from outside. The GetTiles* methods walk those links along one side of the tile. The GetTile*
 * and Is* methods filter those walks by a coordinate or by identity. UpdateRoutingInfo is given
 * the tile reached before this one, or null at the start, and derives a routing point and source,
 * target and total distances from it; it tags the tile with the pass number so later calls in the
 * same pass only keep lower totals.
 */
namespace FunctionBlockDesigner
{
    using System.Collections.Generic;
	using System;
	using System.Windows.Controls;
	using System.Drawing;
	
	public class Tile
	{
		public const int TileUnitsPerDPI = 1;
		/// <summary>
		/// Counter behind Name, shared by all tiles: each constructor takes its current value and
		/// raises it by one, until ResetTileNumbering sets it back to zero.
		/// </summary>
		protected static int s_iTileStart = 0;
		protected string m_strName;
		/// <summary>
		/// Neighbour links, assigned through the properties below; pairs of them bound the walk
		/// over each side: LeftTop to RightTop above, LeftBottom to RightBottom below, TopRight to
		/// BottomRight on the right, TopLeft to BottomLeft on the left.
		/// </summary>
		protected Tile m_tileTopLeft;
		protected Tile m_tileLeftTop;
		protected Tile m_tileTopRight;
		protected Tile m_tileRightTop;
		protected Tile m_tileBottomLeft;
		protected Tile m_tileLeftBottom;
		protected Tile m_tileBottomRight;
		protected Tile m_tileRightBottom;
		/// <summary>
		/// Starts true and changes only through the IsSpaceTile setter.
		/// </summary>
		protected bool m_bIsSpaceTile = true;
		protected int m_iX = 0;
		protected int m_iY = 0;
		protected int m_iWidth = 1;
		protected int m_iHeight = 1;
		protected FunctionBlock m_block = null;
		protected int m_iSourceDistance = 0;
		protected int m_iTargetDistance;
		/// <summary>
		/// A value of -1 means no source distance has been recorded yet; both the SourceDistance
		/// setter and UpdateRoutingInfo treat any negative value as unset.
		/// </summary>
		protected int m_iLowestSourceDistance = -1;
		protected int m_iTotalDistance = 0;
		protected Point m_pt = new Point();
		protected Connector m_connector = null;
		/// <summary>
		/// Starts at -1 so that the first UpdateRoutingInfo call with any other pass number takes
		/// the new-pass branches.
		/// </summary>
		protected int m_iRoutingPass = -1;
		public static bool s_bSuspendDebugChecks = false;
		public string Name
		{ get { return m_strName; } }
		public bool IsSpaceTile
		{ get { return m_bIsSpaceTile; } set { m_bIsSpaceTile = value; } }
		public int X
		{ get { return m_iX; } set { m_iX = value; } }
		public int Y
		{ get { return m_iY; } set { m_iY = value; } }
		public int Width
		{ get { return m_iWidth; } set { m_iWidth = value; } }
		public int Height
		{ get { return m_iHeight; } set { m_iHeight = value; } }
		/// <summary>
		/// Right and Bottom are exclusive edges: a tile at X=10 with Width 5 covers columns 10 to
		/// 14, and Right is 15.
		/// </summary>
		public int Right
		{ get { return m_iX + m_iWidth; } }
		public int Bottom
		{ get { return m_iY + m_iHeight; } }
		public FunctionBlock FunctionBlock
		{ get { return m_block; } set { m_block = value; } }
		public Tile TopLeft
		{ get { return m_tileTopLeft; } set { m_tileTopLeft = value; } }
		public Tile LeftTop
		{ get { return m_tileLeftTop; } set { m_tileLeftTop = value; } }
		public Tile TopRight
		{ get { return m_tileTopRight; } set { m_tileTopRight = value; } }
		public Tile RightTop
		{ get { return m_tileRightTop; } set { m_tileRightTop = value; } }
		public Tile BottomLeft
		{ get { return m_tileBottomLeft; } set { m_tileBottomLeft = value; } }
		public Tile LeftBottom
		{ get { return m_tileLeftBottom; } set { m_tileLeftBottom = value; } }
		public Tile BottomRight
		{ get { return m_tileBottomRight; } set { m_tileBottomRight = value; } }
		public Tile RightBottom
		{ get { return m_tileRightBottom; } set { m_tileRightBottom = value; } }
		/// <summary>
		/// Setting this also lowers LowestSourceDistance when it is unset or larger; unlike
		/// UpdateRoutingInfo, the setter never resets it for a new pass.
		/// </summary>
		public int SourceDistance
		{ get { return m_iSourceDistance; } set { m_iSourceDistance = value; if (m_iLowestSourceDistance < 0 || m_iSourceDistance < m_iLowestSourceDistance) m_iLowestSourceDistance = m_iSourceDistance; } }
		public int TargetDistance
		{ get { return m_iTargetDistance; } }
		public int LowestSourceDistance
		{ get { return m_iLowestSourceDistance; } }
		public int TotalDistance
		{ get { return m_iTotalDistance; } set { m_iTotalDistance = value; } }
		public Point RoutingPoint
		{ get { return m_pt; } set { m_pt = value; } }
		public Connector Connector
		{ get { return m_connector; } }
		public int RoutingPass
		{ get { return m_iRoutingPass; } }
		
		public Tile()
		{
			// Names follow creation order as decimal strings: "0", "1", "2" after a reset.
			m_strName = string.Format("{0}", s_iTileStart++);
		}
		
		public Tile(int iX, int iY, int iWidth, int iHeight)
			: this()
		{
			m_iX = iX;
			m_iY = iY;
			m_iWidth = iWidth;
			m_iHeight = iHeight;
		}
		
		public Tile(Rectangle rect)
			: this()
		{
			m_iX = rect.X;
			m_iY = rect.Y;
			m_iWidth = rect.Width;
			m_iHeight = rect.Height;
		}
		
		/// <summary>
		/// Starts at LeftTop and follows each tile's BottomRight link until it reaches RightTop,
		/// adding every tile on the way. A null LeftTop gives an empty list. Otherwise the chain of
		/// links has to lead to RightTop for the loop to end. The other three GetTiles* methods use
		/// the same pattern with their own pair of links.
		/// </summary>
		public List<Tile> GetTilesAbove()
		{
			List<Tile> listTiles = new List<Tile>() ;
			
			if (m_tileLeftTop != null)
			{
				Tile tile = m_tileLeftTop;
				listTiles.Add(tile);
				while (tile != m_tileRightTop)
				{
					tile = tile.m_tileBottomRight;
					listTiles.Add(tile);
				}
			}
			
			return listTiles;
		}
		
		public List<Tile> GetTilesBelow()
		{
			List<Tile> listTiles = new List<Tile>() ;
			
			if (m_tileLeftBottom != null)
			{
				Tile tile = m_tileLeftBottom;
				listTiles.Add(tile);
				while (tile != m_tileRightBottom)
				{
					tile = tile.m_tileTopRight;
					listTiles.Add(tile);
				}
			}
			
			return listTiles;
		}
		
		public List<Tile> GetTilesToRight()
		{
			List<Tile> listTiles = new List<Tile>() ;
			
			if (m_tileTopRight != null)
			{
				Tile tile = m_tileTopRight;
				listTiles.Add(tile);
				while (tile != m_tileBottomRight)
				{
					tile = tile.m_tileLeftBottom;
					listTiles.Add(tile);
				}
			}
			
			return listTiles;
		}
		
		public List<Tile> GetTilesToLeft()
		{
			List<Tile> listTiles = new List<Tile>() ;
			
			if (m_tileTopLeft != null)
			{
				Tile tile = m_tileTopLeft;
				listTiles.Add(tile);
				while (tile != m_tileBottomLeft)
				{
					tile = tile.m_tileRightBottom;
					listTiles.Add(tile);
				}
			}
			
			return listTiles;
		}
		
		/// <summary>
		/// Returns the first tile above whose half-open span [X, Right) contains iX, or null if
		/// none does. For example, with tiles above spanning 0 to 4 and 5 to 9, iX 5 picks the
		/// second tile.
		/// </summary>
		public Tile GetTileAbove(int iX)
		{
			Tile tile = null;
			
			if (!s_bSuspendDebugChecks )
			{
			}
			
			List<Tile> listTiles = GetTilesAbove();
			foreach (Tile t in listTiles)
			{
				if (iX >= t.X && iX < t.Right)
				{
					tile = t;
					break;
				}
			}
			
			return tile;
		}
		
		public Tile GetTileBelow(int iX)
		{
			Tile tile = null;
			
			if (!s_bSuspendDebugChecks )
			{
			}
			
			List<Tile> listTiles = GetTilesBelow();
			foreach (Tile t in listTiles)
			{
				if (iX >= t.X && iX < t.Right)
				{
					tile = t;
					break;
				}
			}
			
			return tile;
		}
		
		/// <summary>
		/// Same search as GetTileAbove, but over the tiles to the right, and it tests iY against
		/// [Y, Bottom).
		/// </summary>
		public Tile GetTileToRight(int iY)
		{
			Tile tile = null;
			
			if (!s_bSuspendDebugChecks )
			{
			}
			
			List<Tile> listTiles = GetTilesToRight();
			foreach (Tile t in listTiles)
			{
				if (iY >= t.Y && iY < t.Bottom)
				{
					tile = t;
					break;
				}
			}
			
			return tile;
		}
		
		public Tile GetTileToLeft(int iY)
		{
			Tile tile = null;
			
			if (!s_bSuspendDebugChecks )
			{
			}
			
			List<Tile> listTiles = GetTilesToLeft();
			foreach (Tile t in listTiles)
			{
				if (iY >= t.Y && iY < t.Bottom)
				{
					tile = t;
					break;
				}
			}
			
			return tile;
		}
		
		/// <summary>
		/// True when this tile is in the given tile's list of tiles above, compared by reference; a
		/// null argument throws when its list is requested.
		/// </summary>
		public bool IsAbove(Tile tile)
		{
			bool bAbove = false;
			
			List<Tile> listTiles = tile.GetTilesAbove();
			foreach (Tile t in listTiles)
			{
				if (t == this)
				{
					bAbove = true;
					break;
				}
			}
			
			if (!bAbove)
			{
				listTiles.Clear() ;
			}
			
			return bAbove;
		}
		
		public bool IsBelow(Tile tile)
		{
			bool bBelow = false;
			
			List<Tile> listTiles = tile.GetTilesBelow();
			foreach (Tile t in listTiles)
			{
				if (t == this)
				{
					bBelow = true;
					break;
				}
			}
			
			if (!bBelow)
			{
				listTiles.Clear() ;
			}
			
			return bBelow;
		}
		
		public bool IsToRight(Tile tile)
		{
			bool bToRight = false;
			
			List<Tile> listTiles = tile.GetTilesToRight();
			foreach (Tile t in listTiles)
			{
				if (t == this)
				{
					bToRight = true;
					break;
				}
			}
			
			if (!bToRight)
			{
				listTiles.Clear() ;
			}
			
			return bToRight;
		}
		
		public bool IsToLeft(Tile tile)
		{
			bool bToLeft = false;
			
			List<Tile> listTiles = tile.GetTilesToLeft();
			foreach (Tile t in listTiles)
			{
				if (t == this)
				{
					bToLeft = true;
					break;
				}
			}
			
			if (!bToLeft)
			{
				listTiles.Clear() ;
			}
			
			return bToLeft;
		}
		
		public override string ToString()
		{
			return m_strName;
		}
		
		public static void ResetTileNumbering()
		{
			s_iTileStart = 0;
		}
		
		/// <summary>
		/// Clamps the previous tile's routing point into this tile's cells. With X=10 and Width 5,
		/// xPrev 20 becomes 14, xPrev 3 becomes 10, and xPrev 12 stays 12; y is clamped the same
		/// way.
		/// </summary>
		private Point GetClosestPoint(Tile tilePrevious)
		{
			Point p = new Point() ;
			
			int x;
			int y;
			
			int xPrev = tilePrevious.RoutingPoint.X;
			int yPrev = tilePrevious.RoutingPoint.Y;
			
			// calculate 'x' as Xprev unless out of range
			if (xPrev <= m_iX)
				x = m_iX;
			else if (xPrev >= (Right))
				x = (Right - 1);
			else
				x = xPrev;
			
			// calculate 'y' as Yprev unless out of range
			if (yPrev <= m_iY)
				y = m_iY;
			else if (yPrev >= (Bottom))
				y = (Bottom - 1);
			else
				y = yPrev;
				
			p.X = x;
			p.Y = y;
			
			return p;
		}
		
		/// <summary>
		/// For example, take a previous point (4,7) with source distance 3, and this tile at X=10,
		/// Y=0, 5 by 5. The routing point becomes (10,4) and the source distance becomes 3+6+3=12.
		/// With target (20,4), the target distance is |10-19|+0=9, so the total distance is 21.
		/// </summary>
		internal void UpdateRoutingInfo(Tile tilePrevious, Point ptSource, Point ptTarget, Connector connector, int iRoutingPass)
		{		
			// With no previous tile, the routing point is one unit right of ptSource, and both
			// source distances restart at zero.
			if (tilePrevious == null)
			{
				m_pt = ptSource;
				m_pt.X += 1;
				m_iSourceDistance = 0;
				m_iLowestSourceDistance = 0;
			}
			else
			{
				// get closet 'routing point' from previous tile
				m_pt = GetClosestPoint(tilePrevious);
				
				// calculate 'source distance' to this tile
				m_iSourceDistance = tilePrevious.SourceDistance + Math.Abs(m_pt.X - tilePrevious.RoutingPoint.X) + Math.Abs(m_pt.Y - tilePrevious.RoutingPoint.Y);
				
				// The lowest value is replaced when it is unset, when it is beaten, or when this
				// is the first visit in a new pass.
				if (m_iLowestSourceDistance < 0 || m_iSourceDistance < m_iLowestSourceDistance || iRoutingPass != m_iRoutingPass)
				{
					m_iLowestSourceDistance = m_iSourceDistance;
				}
			}
			
			// calculate 'target distance' remaining to target tile
			m_iTargetDistance = Math.Abs(m_pt.X - (ptTarget.X - 1)) + Math.Abs(m_pt.Y - ptTarget.Y);
			
			// calculate 'total distance' from ptSource to ptTarget via this tile
			if (iRoutingPass != m_iRoutingPass)
			{
				// On a new pass the total distance is overwritten; within the same pass, the
				// branch below only lets it fall.
				m_iTotalDistance = m_iSourceDistance + m_iTargetDistance;
			}
			else
			{
				int iTotalDistance = m_iSourceDistance + m_iTargetDistance;
				if (iTotalDistance < m_iTotalDistance)
				{
					m_iTotalDistance = iTotalDistance;
				}
			}					
			
			m_connector = connector;
			// This must run after the pass comparisons above, because they rely on the value from
			// the previous call.
			m_iRoutingPass = iRoutingPass;
		}
		
		/// <summary>
		/// The casts truncate toward zero, so 3.7 becomes 3 and -2.5 becomes -2.
		/// </summary>
		public static Point CreateTilePoint(double dX, double dY)
		{
			Point point = new Point((int)dX, (int)dY);
			
			return point;
		}
		
		public static Point CreateTilePoint(System.Windows.Point pt)
		{
			Point point = new Point((int)pt.X, (int)pt.Y);
			
			return point;
		}

		/// <summary>
		/// Each field is truncated on its own, so a width of 4.9 becomes 4 whatever the value of X
		/// is.
		/// </summary>
		public static Rectangle CreateTileRectangle(double dX, double dY, double dWidth, double dHeight)
		{
			Rectangle rect = new Rectangle((int)dX, (int)dY, (int)dWidth, (int)dHeight);
			
			return rect;
		}

	}
}
