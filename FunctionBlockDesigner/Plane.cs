/*
 * Keeps a map of rectangular tiles that covers a fixed coordinate square, where block tiles mark
 * function blocks and space tiles fill the gaps between them, and each tile links to its
 * neighbours on every side. It also keeps sorted lists of connector segments, grouped by column
 * and by row, which are used to find routing conflicts. Populate rebuilds the map from a
 * ComplexFunctionBlock: it resets to one big space tile, then inserts a tile for each
 * non-connector block. InsertTile cuts the space tiles under a block with SplitVertically, rewires
 * the links of every tile it touches, and re-joins stacked space tiles with MergeTilesVertically.
 * FindTile walks the links to the tile holding a point, and the rectangle query and InsertTile
 * build on it. When Connector.UseAdvancedRouting is off, InsertTile does nothing, so the map stays
 * a single space tile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace FunctionBlockDesigner
{
  public class Plane
  {
    /// <summary>
    /// The plane spans from c_iLargeNegative up to, but not including, c_iLargePositive on both
    /// axes: Clear gives the starting tile an extent of 40000 - (-20000) = 60000, so it covers
    /// -20000 to 39999.
    /// </summary>
    public const int c_iLargeNegative = -20000;
    public const int c_iLargePositive = 40000;

    /// <summary>
    /// Last tile returned by FindTile; Clear resets it to null. FindTile itself always starts from
    /// Tiles[0], not from this value.
    /// </summary>
    public Tile HintTile;
    /// <summary>
    /// Every live tile, block and space alike. Tiles are added when created and removed when merged
    /// away or fully covered by a new block. FindTile starts its walk at index 0, so the list must
    /// not be empty.
    /// </summary>
    public List<Tile> Tiles = new List<Tile>();

    /// <summary>
    /// InsertVSegment and InsertHSegment keep these lists sorted by ascending coordinate, with one
    /// collection per distinct integer x or y.
    /// </summary>
    public List<VSegmentCollection> VSegmentCollections = new List<VSegmentCollection>();
    public List<HSegmentCollection> HSegmentCollections = new List<HSegmentCollection>();

    /// <summary>
    /// Starts with the single plane-wide space tile, so FindTile has a tile to begin from.
    /// </summary>
    public Plane() { Clear(); }

    /// <summary>
    /// The casts change nothing here, since System.Drawing.Point already holds int coordinates.
    /// </summary>
    public Tile FindTile(Point pt)
    {
      return FindTile((int)pt.X, (int)pt.Y);
    }
    /// <summary>
    /// Walks neighbour links from Tiles[0]. It first moves vertically, following LeftTop while the
    /// point is above the tile or LeftBottom while it is at or below Bottom. It then moves
    /// horizontally through TopLeft or TopRight, and repeats until the tile contains the point.
    /// Tile edges are half-open, so a point at x == Right belongs to the next tile. The point must
    /// lie inside the plane's extent, because the walk follows links without testing them for null.
    /// </summary>
    public Tile FindTile(int iX, int iY)
    {
      Tile tile = Tiles[0];

      // A horizontal move can land on a tile that no longer contains the point vertically, which
      // is why the outer loop repeats both moves.
      while (!(iX >= tile.X && iX < tile.Right && iY >= tile.Y && iY < tile.Bottom))
      {
        if (iY < tile.Y) // Is calculated y less than this tile's y
        {
          // If so contunally select the upper tile until the calculated y is greater than or equal to the upper tile's y

          while (iY < tile.Y)
          {
            tile = tile.LeftTop;
          }

        }
        else if (!(iY < tile.Bottom)) // Else does calculated y lie below this tile?
        {
          // If so continually select the lower tile until the calculated y is less than the lower tiles bottom

          while (!(iY < tile.Bottom))
          {
            tile = tile.LeftBottom;
          }
        }

        if (iX < tile.X) // If iX is left of the current tile's starting point
        {
          while (iX < tile.X)
          {
            tile = tile.TopLeft;
          }
        }
        else if (!(iX < tile.Right)) // If iX is at or beyond the tile's end point
        {
          while (!(iX < tile.Right))
          {
            tile = tile.TopRight;
          }
        }

      }

      // Records the result for callers; the search itself never reads HintTile.
      HintTile = tile;
      return tile;
    }

    /// <summary>
    /// Scans the rectangle row by row from its top-left corner and returns the first block tile
    /// overlapping it, or null if only space tiles lie inside. Within a row it jumps to the tile
    /// holding the current tile's Right edge. At the end of a row it drops to the tile below and
    /// steps right until that tile overlaps rect.X again. InsertTile inserts a block only when this
    /// returns null.
    /// </summary>
    public Tile FindFirstNonSpaceTileInRect(Rectangle rect)
    {
      Tile tile = FindTile((int)rect.X, (int)rect.Y);

      while (tile != null &&
             tile.Y < rect.Y + rect.Height)
      {
        if (!tile.IsSpaceTile)
        {
          return tile;
        }
        else
        {
          // Equality counts as the end of the row, because the rectangle's right edge is
          // exclusive: for a rect at X 100 with width 50, moving right stops once a tile's Right
          // reaches 150.
          if (tile.Right < rect.X + rect.Width)
          {
            // Math.Max keeps the probe inside the rectangle when the current tile starts above it.
            tile = FindTile(tile.Right, Math.Max(tile.Y, rect.Y));
          }
          else
          {
            // LeftBottom is null on the plane's bottom row, and a null tile ends the scan.
            tile = tile.LeftBottom;
            if (tile != null

                )
            {
              while (!(tile.Right > rect.X))
              {
                tile = tile.TopRight;
              }
            }
          }
        }
      }
      // The loop can exit on a tile that starts at or below the rectangle's bottom, which lies
      // outside it, so that tile is turned into null.
      if (tile != null &&
          tile.Y >= rect.Bottom) tile = null;

      return tile;
    }

    /// <summary>
    /// Marked Conditional("DEBUG"), so calls to it are compiled only when the DEBUG symbol is
    /// defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    public void ValidateTile(Tile tile)
    {
      if (tile.LeftTop == null)
      {
      }
      else
      {
      }

      if (tile.RightTop == null)
      {
      }
      else
      {
      }

      if (tile.LeftBottom == null)
      {
      }
      else
      {
      }

      if (tile.RightBottom == null)
      {
      }
      else
      {
      }

      if (tile.TopLeft == null)
      {
      }
      else
      {
      }

      if (tile.BottomLeft == null)
      {
      }
      else
      {
      }

      if (tile.TopRight == null)
      {
      }
      else
      {
      }

      if (tile.BottomRight == null)
      {
      }
      else
      {
      }
    }

    /// <summary>
    /// Drops every tile and segment and starts over with one space tile over the whole coordinate
    /// range. Tile numbering is not reset here; Populate does that itself.
    /// </summary>
    public void Clear()
    {
      int extent = c_iLargePositive - c_iLargeNegative;

      Tiles.Clear();

      ClearHSegmentCollections();
      ClearVSegmentCollections();

      Tile tile = new Tile(c_iLargeNegative, c_iLargeNegative, extent, extent);

      tile.IsSpaceTile = true;

      Tiles.Add(tile);

      // Without this reset, HintTile would still point at a tile that is no longer in the plane.
      HintTile = null;
    }

    /// <summary>
    /// Rebuilds the plane for a block diagram by inserting one block tile per function block and
    /// skipping Connector objects, so only blocks become obstacles. With a null cfb, the plane is
    /// cleared only when advanced routing is off; otherwise it is left as it was.
    /// </summary>
    public void Populate(ComplexFunctionBlock cfb)
    {
      if (!Connector.UseAdvancedRouting) Clear();

      if (cfb != null)
      {
        Tile.ResetTileNumbering();
        Clear();

        FunctionBlock fb;

        int iCount = cfb.FunctionBlocks.Count;

        for (int i = 0; i < iCount; i++)
        {
          fb = cfb.FunctionBlocks[i]; // blocks are rectangles with position and height/width - tiles are simply rectangles inserted onto canvas

          if (!(fb is Connector))
          {
            // InsertTile drops a block whose rectangle overlaps a block already placed. As a
            // result, list order decides which of two overlapping blocks gets a tile: the earlier
            // one wins.
            InsertTile(Tile.CreateTileRectangle(fb.X, fb.Y, fb.Width, fb.Height), fb);
          }
        }

      }
    } // End method Populate(ComplexFunctionBlock cfb)

    /// <summary>
    /// Adds a block tile for rect only if the whole area is still space; otherwise nothing changes.
    /// It first cuts the space tiles at rect's top and bottom rows, so that the tiles under rect
    /// start and end exactly on those rows. It then walks those tiles from top to bottom,
    /// shrinking, splitting or removing each one so that newTile takes the part inside rect, and
    /// grows newTile's Height as it goes. Each pass re-points the neighbours' links at the tiles
    /// that now border them.
    /// </summary>
    public void InsertTile(Rectangle rect, FunctionBlock block) // Plane.InsertTile()
    {
      Validate();

      // This check comes before anything has changed, so with advanced routing off the call is a
      // no-op.
      if (!Connector.UseAdvancedRouting) return;

      foreach (Tile tile in Tiles)
      {

        if (!tile.IsSpaceTile)
        {
          if (rect.X >= tile.X && rect.X < tile.Right)
          {
          }
        }
      }

      Tile newTile = new Tile((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);

      Tile leftComponentTile = null;

      newTile.FunctionBlock = block;

      newTile.IsSpaceTile = false;

      // Any block tile already inside rect means an overlap. The null branch below is the only
      // path that inserts anything.
      Tile tileToSplit = FindFirstNonSpaceTileInRect(rect);

      if (tileToSplit == null)
      {
        Tile leftTile = FindTile((int)rect.X, (int)rect.Y);
        Tile rightTile = FindTile((int)(rect.Right - 1), (int)rect.Y);

        // When the rectangle's top falls inside a space tile, that tile is cut at rect.Y so the
        // lower piece starts exactly where the new tile starts. For example, a tile spanning Y
        // 0..200 with rect.Y 80 becomes 0..80 and 80..200.
        if (rect.Y != leftTile.Y)
        {
          Tile leftBottomTile = SplitVertically(leftTile, (int)rect.Y);

          Validate();
          

          Tile.s_bSuspendDebugChecks = true;
          // leftTile is now the upper piece and lies directly above the whole new tile, so it
          // serves as both top links.
          newTile.LeftTop = leftTile;
          newTile.RightTop = leftTile;
          Tile.s_bSuspendDebugChecks = false;
        }
        else
        {
          Tile.s_bSuspendDebugChecks = true;
          // The top is already aligned, so the links come from the tiles above leftTile at the new
          // tile's left column and at its last column, Right - 1, since Right itself is outside
          // the tile.
          newTile.LeftTop = leftTile.GetTileAbove((int)newTile.X);
          newTile.RightTop = leftTile.GetTileAbove((int)(newTile.Right - 1));
          Tile.s_bSuspendDebugChecks = false;
        }

        Tile leftBottom = FindTile((int)rect.X, (int)(rect.Bottom - 1));
        Tile rightBottom = FindTile((int)(rect.Right - 1), (int)(rect.Bottom - 1));

        // The same cut is made at the bottom, so the last covered space tile ends exactly at
        // rect.Bottom.
        if (rect.Bottom != leftBottom.Bottom)
        {
          Tile rightBottomTile = SplitVertically(leftBottom, (int)rect.Bottom);
          Validate();
        }

        // The cuts may have replaced the corner tiles found earlier, so all four are looked up
        // again.
        leftTile = FindTile((int)rect.X, (int)rect.Y);
        rightTile = FindTile((int)(rect.Right - 1), (int)rect.Y);

        leftBottom = FindTile((int)rect.X, (int)(rect.Bottom - 1));
        rightBottom = FindTile((int)(rect.Right - 1), (int)(rect.Bottom - 1));

        Tile origLeftBottom = leftBottom;
        // lastObstructionTile is the space tile holding the bottom-left corner; the walk stops
        // after processing it.
        Tile lastObstructionTile = origLeftBottom;

        // Sets a starting height: the full rect if one tile covers it from top to bottom,
        // otherwise just the first tile's share. Each pass of the loop sets the height again.
        if (leftBottom == leftTile)
        {
          newTile.Height = rect.Height;
        }
        else
        {
          newTile.Height = leftTile.Bottom - newTile.Y;
        }

        Tile currObstructionTile = leftTile;

        // Walk the tiles covered by the new tile from top to bottom,
        // splitting each one around the new tile.

        bool firstTrav = true;
        // Each pass handles one space tile. Every branch sets origLeftBottom to the tile below the
        // current one, which the next pass takes.
        while( firstTrav )
        {
          // The right edge, the side links and the neighbour lists are captured before the tile is
          // resized, because resizing changes what they would return.
          int iCurrObstructionRight = currObstructionTile.Right;
          Tile origRightTop = currObstructionTile.TopRight;
          Tile origRightBottom = currObstructionTile.BottomRight;
          List<Tile> tilesToRight = currObstructionTile.GetTilesToRight();
          List<Tile> tilesAbove = currObstructionTile.GetTilesAbove();
          List<Tile> tilesBelow = currObstructionTile.GetTilesBelow();
          List<Tile> tilesToLeft = currObstructionTile.GetTilesToLeft();

          Tile.s_bSuspendDebugChecks = true;
          newTile.LeftBottom = currObstructionTile.GetTileBelow((int)newTile.X);
          newTile.RightBottom = currObstructionTile.GetTileBelow((int)(newTile.Right - 1));
          Tile.s_bSuspendDebugChecks = false;
          // The height grows pass by pass: for a rect at Y 100 with height 50 over tiles 100..120
          // and 120..150, it becomes 20, then 50.
          newTile.Height = currObstructionTile.Bottom - newTile.Y;

          leftBottom = FindTile((int)(newTile.X), (int)(newTile.Bottom - 1));
          rightBottom = FindTile((int)(newTile.Right - 1), (int)(newTile.Bottom - 1));

          // There are four cases, by where rect's left and right edges fall in the current tile:
          // both strictly inside, only the left inside, only the right inside, or neither.
          if (rect.X > currObstructionTile.X)
          {
            if (rect.Right < currObstructionTile.Right)
            {
              // Three-way split: the current tile keeps the part left of rect, newTile takes the
              // middle, and leftComponentTile takes the part from rect.Right to the old right
              // edge. For example, a tile at X 0 with width 300 and a rect at X 100 with width 50
              // yield widths 100, 50 and 150.
              leftComponentTile = new Tile((int)(rect.Right), (int)(currObstructionTile.Y), (int)(iCurrObstructionRight - rect.Right), (int)(currObstructionTile.Height));
              Tile.s_bSuspendDebugChecks = true;
              leftComponentTile.TopRight = origRightTop;
              leftComponentTile.BottomRight = origRightBottom;
              leftComponentTile.TopLeft = newTile;
              leftComponentTile.BottomLeft = newTile;
              leftComponentTile.RightTop = currObstructionTile.RightTop;
              leftComponentTile.RightBottom = currObstructionTile.RightBottom;

              // The remainder's upper-left link is found by starting at the tile above its right
              // end and following BottomLeft leftward until a tile reaches back to
              // leftComponentTile.X. The lower-left link is found the same way from below.
              Tile tile = leftComponentTile.RightTop;
              while (tile.X > leftComponentTile.X)
              {
                tile = tile.BottomLeft;
              }
              leftComponentTile.LeftTop = tile;

              tile = leftComponentTile.RightBottom;
              while (tile.X > leftComponentTile.X)
              {
                tile = tile.TopLeft;
              }
              leftComponentTile.LeftBottom = tile;

              // The tile is narrowed only after leftComponentTile has been built, which is why
              // iCurrObstructionRight was saved first.
              currObstructionTile.Width = rect.X - currObstructionTile.X;
              Tile.s_bSuspendDebugChecks = false;

              Tile.s_bSuspendDebugChecks = true;

              // Only the first pass sets newTile's top links; later passes only extend its bottom.
              if (currObstructionTile == leftTile)
              {
                newTile.TopLeft = currObstructionTile;
                newTile.TopRight = leftComponentTile;
              }

              newTile.BottomLeft = currObstructionTile;
              newTile.BottomRight = leftComponentTile;

              // Bottom links are taken from the tiles under the current one: the tile spanning
              // newTile.X becomes LeftBottom, and the last overlapping tile in list order becomes
              // RightBottom.
              foreach (Tile t in tilesBelow)
              {
                if (newTile.X >= t.X &&
                    newTile.X < t.Right)
                {
                  newTile.LeftBottom = t;
                }

                if (newTile.Right > t.X &&
                    newTile.X < t.Right)
                {
                  newTile.RightBottom = t;
                }
              }

              Tile.s_bSuspendDebugChecks = false;

              Tile.s_bSuspendDebugChecks = true;

              // Right-hand neighbours that linked to the current tile now border the remainder
              // instead.
              foreach (Tile a in tilesToRight)
              {
                if (a.TopLeft == currObstructionTile)
                {
                  a.TopLeft = leftComponentTile;
                }

                if (a.BottomLeft == currObstructionTile)
                {
                  a.BottomLeft = leftComponentTile;
                }
              }

              Tile.s_bSuspendDebugChecks = false;
              Tile.s_bSuspendDebugChecks = true;

              // Tiles above are re-pointed to whichever piece, the remainder or newTile, now lies
              // under the corner they link from, tested by that corner's x position.
              foreach (Tile a in tilesAbove)
              {
                Tile tt = a;

                if (tt.RightBottom == currObstructionTile &&
                    tt.Right > leftComponentTile.X &&
                    tt.Right <= leftComponentTile.Right)
                {
                  tt.RightBottom = leftComponentTile;
                }
                else if (tt.RightBottom == currObstructionTile &&
                         tt.Right > newTile.X &&
                         tt.Right <= newTile.Right)
                {
                  tt.RightBottom = newTile;
                }

                if (tt.LeftBottom == currObstructionTile &&
                    tt.X >= leftComponentTile.X &&
                    tt.X <= leftComponentTile.Right)
                {
                  tt.LeftBottom = leftComponentTile;
                }
                else if (tt.LeftBottom == currObstructionTile &&
                         tt.X >= newTile.X &&
                         tt.X <= newTile.Right)
                {
                  tt.LeftBottom = newTile;
                }
              }

              Tile.s_bSuspendDebugChecks = false;
              Tile.s_bSuspendDebugChecks = true;

              // The tests run in order, remainder first and then newTile, so a link already moved
              // to the remainder no longer equals currObstructionTile and is not matched again by
              // the newTile tests.
              foreach (Tile b in tilesBelow)
              {
                Tile t = b;

                if (t.RightTop == currObstructionTile &&
                    t.Right > leftComponentTile.X)
                {
                  t.RightTop = leftComponentTile;
                }

                if (t.LeftTop == currObstructionTile &&
                    t.X >= leftComponentTile.X)
                {
                  t.LeftTop = leftComponentTile;
                }

                if (t.RightTop == currObstructionTile &&
                    t.Right > newTile.X)
                {
                  t.RightTop = newTile;
                }

                if (t.LeftTop == currObstructionTile &&
                    t.X >= newTile.X)
                {
                  t.LeftTop = newTile;
                }
              }

              Tile.s_bSuspendDebugChecks = false;
              Tile.s_bSuspendDebugChecks = true;
              // The current tile's right side now touches only newTile, along its whole height.
              currObstructionTile.TopRight = newTile;
              currObstructionTile.BottomRight = newTile;

              // Its right-end links to the rows below and above are recomputed by walking right
              // from the left-end links until a tile reaches the narrowed Right, stopping early if
              // TopRight or BottomRight is null.
              tile = currObstructionTile.LeftBottom;
              while (tile.Right < currObstructionTile.Right)
              {
                if (tile.TopRight != null)
                {
                  tile = tile.TopRight;
                  continue;
                }

                break;
              }

              currObstructionTile.RightBottom = tile;

              tile = currObstructionTile.LeftTop;
              while (tile.Right < currObstructionTile.Right)
              {
                if (tile.BottomRight != null)
                {
                  tile = tile.BottomRight;
                  continue;
                }

                break;
              }
              currObstructionTile.RightTop = tile;
              Tile.s_bSuspendDebugChecks = false;

              // The remainder is always a new tile. newTile is added on the first pass only, so it
              // appears in Tiles once.
              Tiles.Add(leftComponentTile);

              if (currObstructionTile == leftTile)
              {
                Tiles.Add(newTile);
              }

              // Narrowing may leave the current tile and the remainder exactly as wide as a space
              // tile above or below them. MergeTilesVertically joins such pairs, and if the upper
              // merge succeeds, the combined tile is then tried against the tile beneath it.
              tile = currObstructionTile.LeftTop;

              if (tile != null && MergeTilesVertically(tile, currObstructionTile))
              {
                if (tile.LeftBottom != null) MergeTilesVertically(tile, tile.LeftBottom);
              }
              else
              {
                if (currObstructionTile.LeftBottom != null) MergeTilesVertically(currObstructionTile, currObstructionTile.LeftBottom);
              }

              tile = leftComponentTile.LeftTop;

              if (tile != null && MergeTilesVertically(tile, leftComponentTile))
              {
                if (tile.LeftBottom != null) MergeTilesVertically(tile, tile.LeftBottom);
              }
              else
              {
                if (leftComponentTile.LeftBottom != null) MergeTilesVertically(leftComponentTile, leftComponentTile.LeftBottom);
              }

              origLeftBottom = newTile.RightBottom;
            }
            else
            {
              // Left edge inside, right edge at or past the tile's Right: there is no remainder
              // tile. The current tile keeps the part left of rect and newTile takes its right
              // side, inheriting the right-hand links. The next tile is read before any link
              // changes.
              origLeftBottom = currObstructionTile.RightBottom;

              Tile.s_bSuspendDebugChecks = true;

              if (currObstructionTile == leftTile)
              {
                newTile.TopRight = currObstructionTile.TopRight;
                newTile.TopLeft = currObstructionTile;
              }

              newTile.BottomRight = currObstructionTile.BottomRight;
              newTile.BottomLeft = currObstructionTile;

              currObstructionTile.TopRight = newTile;
              currObstructionTile.BottomRight = newTile;

              currObstructionTile.Width = rect.X - currObstructionTile.X;

              // Make sure right hand pointers are still valid

              Tile t;

              // Once the tile is narrowed, each right-end link becomes the first tile above (or
              // below) whose span contains the new Right. For example, a new Right of 100 matches
              // a tile spanning 60..100 but not one starting at 100.
              foreach (Tile a in tilesAbove)
              {
                t = a;
                if (currObstructionTile.Right > t.X &&
                    currObstructionTile.Right <= t.Right)
                {
                  currObstructionTile.RightTop = t;
                  break;
                }
              }

              foreach (Tile a in tilesBelow)
              {
                t = a;
                if (currObstructionTile.Right > t.X &&
                    currObstructionTile.Right <= t.Right)
                {
                  currObstructionTile.RightBottom = t;
                  break;
                }
              }

              // Links from above and below whose corner now lies over newTile's span, and
              // right-hand links whose top or bottom falls within its rows, are moved from the
              // current tile to newTile.
              foreach (Tile a in tilesAbove)
              {
                t = a;
                if (t.RightBottom == currObstructionTile &&
                    t.Right > newTile.X &&
                    t.Right <= newTile.Right)
                {
                  t.RightBottom = newTile;
                }

                if (t.LeftBottom == currObstructionTile &&
                    t.X >= newTile.X &&
                    t.X < newTile.Right)
                {
                  t.LeftBottom = newTile;
                }
              }

              foreach (Tile a in tilesBelow)
              {
                t = a;
                if (t.RightTop == currObstructionTile &&
                    t.Right > newTile.X &&
                    t.Right <= newTile.Right)
                {
                  t.RightTop = newTile;
                }

                if (t.LeftTop == currObstructionTile &&
                    t.X >= newTile.X &&
                    t.X < newTile.Right)
                {
                  t.LeftTop = newTile;
                }
              }

              foreach (Tile a in tilesToRight)
              {
                t = a;
                if (t.TopLeft == currObstructionTile &&
                    t.Y >= newTile.Y &&
                    t.Y < newTile.Bottom)
                {
                  t.TopLeft = newTile;
                }

                if (t.BottomLeft == currObstructionTile &&
                    t.Bottom > newTile.Y &&
                    t.Bottom <= newTile.Bottom)
                {
                  t.BottomLeft = newTile;
                }
              }

              Tile.s_bSuspendDebugChecks = false;

              if (currObstructionTile == leftTile)
              {
                Tiles.Add(newTile);
              }
            }
          }
          else
          {
            // Left edge at or before the tile's X, right edge inside: the current tile is shifted
            // to become the part right of rect, and newTile takes over its left-hand links.
            if (rect.Right < currObstructionTile.Right)
            {
              Tile.s_bSuspendDebugChecks = true;

              // The next tile is read before X changes, because LeftBottom is recomputed below.
              origLeftBottom = currObstructionTile.LeftBottom;

              int iRight = currObstructionTile.Right;

              currObstructionTile.X = rect.Right;
              currObstructionTile.Width = iRight - (int)rect.Right;

              if (currObstructionTile == leftTile)
              {
                newTile.TopLeft = currObstructionTile.TopLeft;
                newTile.TopRight = currObstructionTile;
              }

              newTile.BottomLeft = currObstructionTile.BottomLeft;
              newTile.BottomRight = currObstructionTile;

              currObstructionTile.TopLeft = newTile;
              currObstructionTile.BottomLeft = newTile;

              Tile tile = currObstructionTile.RightTop;

              // The shifted tile's left-end links are found the same way as for the remainder in
              // the three-way split.
              while (tile.X > currObstructionTile.X)
              {
                tile = tile.BottomLeft;
              }

              currObstructionTile.LeftTop = tile;

              tile = currObstructionTile.RightBottom;

              while (tile.X > currObstructionTile.X)
              {
                tile = tile.TopLeft;
              }

              currObstructionTile.LeftBottom = tile;

              newTile.Height = currObstructionTile.LeftBottom.Y - newTile.Y;

              Tile t;

              foreach (Tile a in tilesAbove)
              {
                t = a;
                if (t.RightBottom == currObstructionTile &&
                    t.Right > newTile.X &&
                    t.Right <= newTile.Right)
                {
                  t.RightBottom = newTile;
                }

                if (t.LeftBottom == currObstructionTile &&
                    t.X >= newTile.X &&
                    t.X < newTile.Right)
                {
                  t.LeftBottom = newTile;
                }
              }

              foreach (Tile a in tilesBelow)
              {
                t = a;
                if (t.RightTop == currObstructionTile &&
                    t.Right > newTile.X &&
                    t.Right <= newTile.Right)
                {
                  t.RightTop = newTile;
                }

                if (t.LeftTop == currObstructionTile &&
                    t.X >= newTile.X &&
                    t.X < newTile.Right)
                {
                  t.LeftTop = newTile;
                }
              }

              // Left-hand neighbours whose top or bottom falls within newTile's rows now link to
              // newTile.
              foreach (Tile a in tilesToLeft)
              {
                t = a;
                if (t.TopRight == currObstructionTile &&
                    t.Y >= newTile.Y &&
                    t.Y < newTile.Bottom)
                {
                  t.TopRight = newTile;
                }

                if (t.BottomRight == currObstructionTile &&
                    t.Bottom > newTile.Y &&
                    t.Bottom <= newTile.Bottom)
                {
                  t.BottomRight = newTile;
                }
              }

              Tile.s_bSuspendDebugChecks = false;

              if (currObstructionTile == leftTile)
              {
                Tiles.Add(newTile);
              }
            } // if (rect.Right < currObstructionTile.Right)
            else
            {
              // Rect covers the tile's full width, so newTile takes over every link and the tile
              // is dropped from Tiles.
              Tile.s_bSuspendDebugChecks = true;

              if (currObstructionTile == leftTile)
              {
                // Top and side links are looked up on the first pass only, probing at newTile's
                // first and last column and row. Right - 1 and Bottom - 1 are used because those
                // edges are exclusive.
                newTile.LeftTop = currObstructionTile.GetTileAbove((int)newTile.X);
                newTile.RightTop = currObstructionTile.GetTileAbove((int)(newTile.Right - 1));
                newTile.TopLeft = currObstructionTile.GetTileToLeft((int)newTile.Y);
                newTile.TopRight = currObstructionTile.GetTileToRight((int)newTile.Y);
              }

              newTile.BottomLeft = currObstructionTile.GetTileToLeft((int)(newTile.Bottom - 1));
              newTile.BottomRight = currObstructionTile.GetTileToRight((int)(newTile.Bottom - 1));
              newTile.LeftBottom = currObstructionTile.GetTileBelow((int)newTile.X);
              newTile.RightBottom = currObstructionTile.GetTileBelow((int)(newTile.Right - 1));

              Tile t;

              foreach (Tile a in tilesAbove)
              {
                t = a;
                if (t.RightBottom == currObstructionTile &&
                    t.Right > newTile.X &&
                    t.Right <= newTile.Right)
                {
                  t.RightBottom = newTile;
                }

                if (t.LeftBottom == currObstructionTile &&
                    t.X >= newTile.X &&
                    t.X < newTile.Right)
                {
                  t.LeftBottom = newTile;
                }
              }

              foreach (Tile a in tilesBelow)
              {
                t = a;
                if (t.RightTop == currObstructionTile &&
                    t.Right > newTile.X &&
                    t.Right <= newTile.Right)
                {
                  t.RightTop = newTile;
                }

                if (t.LeftTop == currObstructionTile &&
                    t.X >= newTile.X &&
                    t.X < newTile.Right)
                {
                  t.LeftTop = newTile;
                }
              }

              foreach (Tile a in tilesToLeft)
              {
                t = a;
                if (t.TopRight == currObstructionTile &&
                    t.Y >= newTile.Y &&
                    t.Y < newTile.Bottom)
                {
                  t.TopRight = newTile;
                }

                if (t.BottomRight == currObstructionTile &&
                    t.Bottom > newTile.Y &&
                    t.Bottom <= newTile.Bottom)
                {
                  t.BottomRight = newTile;
                }
              }

              foreach (Tile a in tilesToRight)
              {
                t = a;
                if (t.TopLeft == currObstructionTile &&
                    t.Y >= newTile.Y &&
                    t.Y < newTile.Bottom)
                {
                  t.TopLeft = newTile;
                }

                if (t.BottomLeft == currObstructionTile &&
                    t.Bottom > newTile.Y &&
                    t.Bottom <= newTile.Bottom)
                {
                  t.BottomLeft = newTile;
                }
              }

              Tile.s_bSuspendDebugChecks = false;

              if (currObstructionTile == leftTile)
              {
                Tiles.Add(newTile);
              }

              // The next tile is read before the current one is taken out of Tiles.
              origLeftBottom = currObstructionTile.RightBottom;
              Tiles.Remove(currObstructionTile);
            }
          }

          // The check runs before advancing, so the pass on the bottom-left corner's tile is the
          // last one.
          if (currObstructionTile == lastObstructionTile) firstTrav = false;
          currObstructionTile = origLeftBottom;
        }
      }

      Validate();
    } // End function Plane.InsertTile()

    protected void DumpData()
    {
    }

    protected void Validate()
    {
      foreach (Tile t in Tiles)
      {
      }
    }

    /// <summary>
    /// Cuts a tile at row iY into an upper part, which is the original object with Height reduced
    /// to iY - Y, and a new lower tile from iY to the old Bottom. For example, Y 0 with height 100
    /// cut at 40 gives heights 40 and 60. InsertTile only passes an iY strictly inside the tile.
    /// The neighbour lists are gathered before the height changes, because they depend on it.
    /// </summary>
    protected Tile SplitVertically(Tile tileToSplit, int iY)
    {
      Tile newTile = new Tile(
        tileToSplit.X,
        iY,
        tileToSplit.Width,
        tileToSplit.Bottom - iY
      );
      // The side neighbours at row iY become the lower tile's top side links.
      Tile leftTile = tileToSplit.GetTileToLeft(iY);
      Tile rightTile = tileToSplit.GetTileToRight(iY);

      List<Tile> leftTiles = tileToSplit.GetTilesToLeft();
      List<Tile> rightTiles = tileToSplit.GetTilesToRight();
      List<Tile> belowTiles = tileToSplit.GetTilesBelow();

      tileToSplit.Height = iY - tileToSplit.Y;

      newTile.LeftTop = tileToSplit;
      newTile.RightTop = tileToSplit;
      newTile.LeftBottom = tileToSplit.LeftBottom;
      newTile.RightBottom = tileToSplit.RightBottom;
      newTile.TopLeft = leftTile;
      newTile.BottomLeft = tileToSplit.BottomLeft;
      newTile.TopRight = rightTile;
      newTile.BottomRight = tileToSplit.BottomRight;

      // Left neighbours whose top or bottom falls within the lower piece now link to it.
      // tileToSplit.BottomLeft ends up as the last tile in list order that starts above the cut.
      foreach (Tile tile in leftTiles)
      {
        if (tile.Y >= newTile.Y && tile.Y < newTile.Bottom)
        {
          tile.TopRight = newTile;
        }
        if (tile.Bottom > newTile.Y && tile.Bottom <= newTile.Bottom)
        {
          tile.BottomRight = newTile;
        }
        if (tileToSplit.Bottom > tile.Y)
        {
          tileToSplit.BottomLeft = tile;
        }
      }

      foreach (Tile tile in rightTiles)
      {
        if (tile.Y >= newTile.Y && tile.Y < newTile.Bottom)
        {
          tile.TopLeft = newTile;
        }
        if (tile.Bottom > newTile.Y && tile.Bottom <= newTile.Bottom)
        {
          tile.BottomLeft = newTile;
        }
        if (tileToSplit.Bottom > tile.Y)
        {
          tileToSplit.BottomRight = tile;
        }
      }

      // Tiles below pointed up at the whole tile; they now border only the lower piece.
      foreach (Tile tile in belowTiles)
      {
        if (tile.LeftTop == tileToSplit)
        {
          tile.LeftTop = newTile;
        }

        if (tile.RightTop == tileToSplit)
        {
          tile.RightTop = newTile;
        }
      }

      // The lower piece spans the full width, so it serves as both of the upper piece's bottom
      // links.
      tileToSplit.LeftBottom = newTile;
      tileToSplit.RightBottom = newTile;

      Tiles.Add(newTile);

      return newTile;
    } // End function Plane.SplitVertically( Tile tileToSplit, int iY )

    /// <summary>
    /// Joins a space tile with the space tile directly beneath it when both have the same X and
    /// Width and the lower tile's top links both name the upper one. The upper tile grows to the
    /// lower tile's Bottom and takes its bottom and lower side links. Neighbours of the lower tile
    /// are re-pointed, and the lower tile leaves Tiles. Returns true only when a merge happened;
    /// block tiles are never merged.
    /// </summary>
    protected bool MergeTilesVertically(Tile tileUpper, Tile tileLower)
    {
      bool bRetVal = false;

      Tile.s_bSuspendDebugChecks = true;

      double iX = tileUpper.X;

      if (Math.Abs(tileLower.Y - tileUpper.Bottom) < 0.01)
      {
        iX = tileLower.X;
      }

      if (tileUpper.Name == "Tile 4")
      {
        iX = 5;
      }

      if (tileLower.LeftTop == tileUpper &&
          tileLower.RightTop == tileUpper &&
          tileUpper.X == tileLower.X &&
          tileUpper.Width == tileLower.Width)
      {
        if (tileUpper.IsSpaceTile && tileLower.IsSpaceTile)
        {
          // The neighbour lists are read from the lower tile before anything changes.
          List<Tile> tilesBelow = tileLower.GetTilesBelow();
          List<Tile> tilesToRight = tileLower.GetTilesToRight();
          List<Tile> tilesToLeft = tileLower.GetTilesToLeft();

          tileUpper.Height = tileLower.Bottom - tileUpper.Y;
          tileUpper.LeftBottom = tileLower.LeftBottom;
          tileUpper.RightBottom = tileLower.RightBottom;
          tileUpper.BottomLeft = tileLower.BottomLeft;
          tileUpper.BottomRight = tileLower.BottomRight;

          foreach (Tile t in tilesBelow)
          {
            if (t != tileUpper)
            {
              if (t.LeftTop == tileLower) t.LeftTop = tileUpper;
              if (t.RightTop == tileLower) t.RightTop = tileUpper;
            }
          }

          foreach (Tile t in tilesToRight)
          {
            if (t != tileUpper)
            {
              if (t.TopLeft == tileLower) t.TopLeft = tileUpper;
              if (t.BottomLeft == tileLower) t.BottomLeft = tileUpper;
            }
          }

          foreach (Tile t in tilesToLeft)
          {
            if (t != tileUpper)
            {
              if (t.TopRight == tileLower) t.TopRight = tileUpper;
              if (t.BottomRight == tileLower) t.BottomRight = tileUpper;
            }
          }

          Tiles.Remove(tileLower);

          bRetVal = true;
        }
      }

      Tile.s_bSuspendDebugChecks = false;

      return bRetVal;
    }

    public void DeleteTile(Tile tile)
    {

    }

    #region Collectors

    public void ClearVSegmentCollections()
    {
      VSegmentCollections.Clear();
    }

    public void ClearHSegmentCollections()
    {
      HSegmentCollections.Clear();
    }

    /// <summary>
    /// Adds a vertical segment to the collection for its integer X, creating that collection at its
    /// sorted position if none exists. For example, with collections at x 10 and 30, a segment at
    /// 20 gets a new collection inserted at index 1. Segments are appended without checking for
    /// duplicates.
    /// </summary>
    public void InsertVSegment(VSegment segment)
    {
      VSegmentCollection collection = FindVSegmentCollection(segment.X);
      if (collection == null)
      {
        collection = new VSegmentCollection();
        collection.x = segment.X;
        int i = 0;
        while (i < VSegmentCollections.Count && VSegmentCollections[i].x < segment.X) i++;
        VSegmentCollections.Insert(i, collection);
      }
      collection.VSegments.Add(segment);
    }
    
    /// <summary>
    /// Horizontal counterpart of InsertVSegment, keyed and sorted by integer Y.
    /// </summary>
    public void InsertHSegment(HSegment segment)
    {
      HSegmentCollection collection = FindHSegmentCollection(segment.Y);
      if (collection == null)
      {
        collection = new HSegmentCollection();
        collection.y = segment.Y;
        int i = 0;
        while (i < HSegmentCollections.Count && HSegmentCollections[i].y < segment.Y) i++;
        HSegmentCollections.Insert(i, collection);
      }
      collection.HSegments.Add(segment);
    }
    
    /// <summary>
    /// Linear search for an exact x; returns null when no collection matches.
    /// </summary>
    public VSegmentCollection FindVSegmentCollection(int x)
    {
      VSegmentCollection collection = null;
      foreach (VSegmentCollection candidate in VSegmentCollections)
      {
        if (candidate.x == x)
        {
          collection = candidate;
          break;
        }
      }
      return collection;
    }
    
    /// <summary>
    /// Linear search for an exact y; returns null when no collection matches.
    /// </summary>
    public HSegmentCollection FindHSegmentCollection(int y)
    {
      HSegmentCollection collection = null;
      foreach (HSegmentCollection candidate in HSegmentCollections)
      {
        if (candidate.y == y)
        {
          collection = candidate;
          break;
        }
      }
      return collection;
    }

    #region Helper methods

    /// <summary>
    /// Returns each vertical-segment column lying strictly between the X bounds that has a segment
    /// overlapping the Y range, ignoring segments owned by any connector in
    /// listConnectorsWithSharedEndpoints. The bounds may be given in either order. Results come out
    /// in ascending x because VSegmentCollections is kept sorted, and each x appears at most once.
    /// </summary>
    public List<int> GetConflictingXPositions(
      int iMinX,
      int iMaxX,
      int iMinY,
      int iMaxY,
      List<Connector> listConnectorsWithSharedEndpoints)
    {
      List<int> conflictXPositions = new List<int>();
      int iTemp;
      if (iMinX > iMaxX)
      {
        iTemp = iMaxX;
        iMaxX = iMinX;
        iMinX = iTemp;
      }
      if (iMinY > iMaxY)
      {
        iTemp = iMaxY;
        iMaxY = iMinY;
        iMinY = iTemp;
      }

      for (int i = 0; i < VSegmentCollections.Count; i++)
      {
        int x = VSegmentCollections[i].x;
        // The bounds are exclusive here: a column exactly on iMinX or iMaxX never conflicts,
        // unlike the inclusive row test in GetConflictingYPositions.
        if (x > iMinX && x < iMaxX)
        {
          int iVSegmentMinY;
          int iVSegmentMaxY;
          bool bFoundSharedConnector;
          foreach (VSegment vSegment in VSegmentCollections[i].VSegments)
          {
            iVSegmentMinY = Math.Min(vSegment.Y1, vSegment.Y2);
            iVSegmentMaxY = Math.Max(vSegment.Y1, vSegment.Y2);

            // Overlap means sharing more than an endpoint: an identical non-empty span, or an
            // endpoint of either span strictly inside the other. For a query of Y 10..50, a
            // segment at 50..80 only touches and passes, while 40..80 conflicts because 40 lies
            // inside.
            if ((iVSegmentMinY == iMinY && iVSegmentMaxY == iMaxY && iMinY < iMaxY) ||
                (iVSegmentMinY > iMinY && iVSegmentMinY < iMaxY) ||
                (iVSegmentMaxY > iMinY && iVSegmentMaxY < iMaxY) ||
                (iMinY > iVSegmentMinY && iMinY < iVSegmentMaxY) ||
                (iMaxY > iVSegmentMinY && iMaxY < iVSegmentMaxY))
            {
              bFoundSharedConnector = false;
              foreach (Connector connector in listConnectorsWithSharedEndpoints)
              {
                if (vSegment.Connector == connector)
                {
                  bFoundSharedConnector = true;
                  break;
                }
              }
              if (!bFoundSharedConnector)
              {
                conflictXPositions.Add(x);
                // One conflicting segment is enough to report this x, so the rest of the column is
                // skipped.
                break;
              }
            }
          }
        }
      }
      return conflictXPositions;
    }

    /// <summary>
    /// Row version of GetConflictingXPositions: reports each horizontal-segment row y within the Y
    /// bounds whose segments overlap the X range in more than an endpoint. Segments of
    /// shared-endpoint connectors are skipped, and results come out in ascending y.
    /// </summary>
    public List<int> GetConflictingYPositions(
      int iMinX,
      int iMaxX,
      int iMinY,
      int iMaxY,
      List<Connector> listConnectorsWithSharedEndpoints)
    {
      List<int> conflictYPositions = new List<int>();
      int iTemp;
      if (iMinX > iMaxX)
      {
        iTemp = iMaxX;
        iMaxX = iMinX;
        iMinX = iTemp;
      }
      if (iMinY > iMaxY)
      {
        iTemp = iMaxY;
        iMaxY = iMinY;
        iMinY = iTemp;
      }

      for (int i = 0; i < HSegmentCollections.Count; i++)
      {
        int y = HSegmentCollections[i].y;
        // It's important that the test here is "y >= iMin && y <= iMax" and not "y > iMin && y < iMax";
        // In other words, the edges of the query area were intended to be inclusive.
        if (y >= iMinY && y <= iMaxY)
        {
          int iHSegmentMinX;
          int iHSegmentMaxX;
          bool bFoundSharedConnector;
          foreach (HSegment hSegment in HSegmentCollections[i].HSegments)
          {
            iHSegmentMinX = Math.Min(hSegment.X1, hSegment.X2);
            iHSegmentMaxX = Math.Max(hSegment.X1, hSegment.X2);

            // Applies the same overlap rule as the column version, here to X spans.
            if ((iHSegmentMinX == iMinX && iHSegmentMaxX == iMaxX && iMinX < iMaxX) ||
                (iHSegmentMinX > iMinX && iHSegmentMinX < iMaxX) ||
                (iHSegmentMaxX > iMinX && iHSegmentMaxX < iMaxX) ||
                (iMinX > iHSegmentMinX && iMinX < iHSegmentMaxX) ||
                (iMaxX > iHSegmentMinX && iMaxX < iHSegmentMaxX))
            {
              bFoundSharedConnector = false;
              foreach (Connector connector in listConnectorsWithSharedEndpoints)
              {
                if (hSegment.Connector == connector)
                {
                  bFoundSharedConnector = true;
                  break;
                }
              }
              if (!bFoundSharedConnector)
              {
                conflictYPositions.Add(y);
                break;
              }
            }
          }
        }
      }
      return conflictYPositions;
    }

    #endregion Helper methods

    #endregion Collectors

    protected static int s_iInsertedTile = 0;
  } // End class Plane

  /// <summary>
  /// Holds a horizontal span from MinX to MaxX, a list of tiles and a direction flag. Width is MaxX
  /// - MinX, e.g. 40 - 10 = 30, and is negative if MaxX is below MinX.
  /// </summary>
  public class TileRun
  {
    public int MinX = 0;
    public int MaxX = 0;

    public int Width
    {
      get
      {
        return MaxX - MinX;
      }
    }
    public List<Tile> Tiles = new List<Tile>();

    public bool Ascending = true;

  } // End class TileRun

  /// <summary>
  /// Base for routed segments. Connector is the owner that the conflict queries compare with their
  /// shared-endpoint list.
  /// </summary>
  public class Segment
  {
    public Connector Connector;
  } // End class Segment

  public class VSegment : Segment
  {
    public int X;
    public int Y1;
    public int Y2;

    public double dX;
    public double dY1;
    public double dY2;

    /// <summary>
    /// Keeps the exact double coordinates alongside int copies; the int copies key the collections
    /// and drive the conflict tests. The cast truncates toward zero, so 12.7 becomes 12 and -3.5
    /// becomes -3, and x values of 12.2 and 12.9 share one collection.
    /// </summary>
    public VSegment(double x, double y1, double y2, Connector connector)
    {
      dX = x;
      dY1 = y1;
      dY2 = y2;

      X = (int)(x);
      Y1 = (int)(y1);
      Y2 = (int)(y2);

      this.Connector = connector;
    }
  } // End class VSegment

  public class HSegment : Segment
  {
    public int Y;
    public int X1;
    public int X2;

    public double dY;
    public double dX1;
    public double dX2;

    public List<int> listHops = new List<int>();

    /// <summary>
    /// Same scheme as VSegment: Y, X1 and X2 are truncated toward zero to give the integer row key
    /// and span.
    /// </summary>
    public HSegment(double y, double x1, double x2, Connector connector)
    {
      dY = y;
      dX1 = x1;
      dX2 = x2;

      Y = (int)(y);
      X1 = (int)(x1);
      X2 = (int)(x2);

      this.Connector = connector;
    }
  } // End class HSegment

  /// <summary>
  /// All vertical segments whose truncated X equals x; Plane keeps these ordered by x.
  /// </summary>
  public class VSegmentCollection
  {
    public int x;
    public List<VSegment> VSegments = new List<VSegment>();
  }

  /// <summary>
  /// All horizontal segments whose truncated Y equals y; Plane keeps these ordered by y.
  /// </summary>
  public class HSegmentCollection
  {
    public int y;
    public List<HSegment> HSegments = new List<HSegment>();
  }
}
