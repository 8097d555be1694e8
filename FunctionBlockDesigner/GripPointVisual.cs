using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Drag handle for one connector corner or edge; it draws nothing itself and only keeps the
    /// connector, position, cursor and location.
    /// </summary>
    public class GripPointVisual : DrawingVisual
    {
        #region GripLocation enum
        public enum GripLocation
        {
            /// <summary>
            /// NS and EW are edge grips that move along one axis; the rest are corners.
            /// </summary>
            NW, NE, SE, SW, NS, EW
        }
        #endregion

        #region Fields and Properties
        private Connector m_connector;
        private Point m_pt;
        private Cursor m_cursor;
        private GripLocation m_location;

        public Point Point { get { return m_pt; } }

        public Connector Connector { get { return m_connector; } }

        /// <summary>
        /// Cursor to display when mouse is hovering "over" the grip
        /// </summary>
        public Cursor Cursor
        {
            get { return m_cursor; }
            set { m_cursor = value; }
        }

        /// <summary>
        /// Corner or edge of the connector that this grip is associated with
        /// </summary>
        public GripLocation Location
        {
            get { return m_location; }
            set { m_location = value; }
        }
        #endregion

        #region Construction
        /// <summary>
        /// Cursor and Location are not set here, so callers must assign them after construction.
        /// </summary>
        public GripPointVisual(Connector connector, Point pt)
            : base()
        {
            this.m_connector = connector;
            this.m_pt = pt;
        }

        #endregion Construction

    }
}
