using System;

using FunctionBlockDesigner.Extensions;
using System.Collections;
using System.Collections.Generic;

namespace FunctionBlockDesigner.BlockCalculator
{
    /// <summary>
    /// Simple list based priority queue that keeps the master list sorted by totaldistance
    /// Used by wiring algorithm
    /// </summary>
    internal class PriorityQueue
    {
        /// <summary>
        /// Sort list with total distance lowest numer first
        /// </summary>
        protected class TileInfoComparer : IComparer<Tile>
        {
            /// <summary>
            /// Orders by total distance, then by source distance; tiles equal on both compare as 0.
            /// </summary>
            public int Compare(Tile tile1, Tile tile2)
            {
                int retVal = 0;
                if (tile1.TotalDistance < tile2.TotalDistance)
                    retVal = -1;
                else if (tile1.TotalDistance > tile2.TotalDistance)
                    retVal = 1;
                else if (tile1.SourceDistance < tile2.SourceDistance)
                    return -1;
                else if (tile1.SourceDistance > tile2.SourceDistance)
                    return 1;

                return retVal;
            }
        }

        /// <summary>
        /// Add tile to priority queue
        /// </summary>
        /// <param name="tile"></param>
        public void Insert(Tile tile)
        {
            // When no earlier position is found, the tile goes at the end.
            int insert = -1;

            // A tile already in the list is skipped in the search but still added at the end, so
            // duplicates can appear.
            if (!m_listTiles.Contains(tile))
            {
                for (int n = 0; n < m_listTiles.Count; n++)
                {
                    if (tile.TotalDistance < m_listTiles[n].TotalDistance)
                    {
                        insert = n;
                        break;
                    }
                    else if (tile.TotalDistance == m_listTiles[n].TotalDistance)
                    {
                        // On equal total distance the tile goes before any entry whose target
                        // distance is greater or equal, so the tile closer to the target comes out
                        // first.
                        if (tile.TargetDistance <= m_listTiles[n].TargetDistance)
                        {
                            insert = n;
                            break;
                        }
                    }
                }
            }

            if (insert >= 0)
                m_listTiles.Insert(insert, tile);
            else
                m_listTiles.Add(tile);
        }


        /// <summary>
        /// Remove and return smallest total distance
        /// </summary>
        /// <returns></returns>
        public Tile RemoveTop()
        {
            // An empty queue returns null, not an exception.
            Tile tile = null;

            if (m_listTiles.Count > 0)
            {
                tile = m_listTiles[0];
                m_listTiles.RemoveAt(0);
            }

            return tile;
        }

        /// <summary>
        /// Clear list of all entries
        /// </summary>
        public void Clear()
        {
            m_listTiles.Clear();
        }

        /// <summary>
        /// Number of entries
        /// </summary>
        public int Count
        { get { return m_listTiles.Count; } }

        /// <summary>
        /// The comparer is never used by Insert, which does its own ordering.
        /// </summary>
        protected static TileInfoComparer s_comparer = new TileInfoComparer();
        protected List<Tile> m_listTiles = new List<Tile>();
    }
}
