/*
 * Holds one watched entry: a name, a numeric value and a lock state, all freely settable. The
 * two-argument constructor leaves IsLocked false.
 */
namespace FunctionBlockDesigner
{
    public class WatchItem
    {
        private string m_strItemName;
        private double m_dValue;
        private bool m_bIsLocked;

        public string ItemName { get { return m_strItemName; } set { m_strItemName = value; } }
        public double Value { get { return m_dValue; } set { m_dValue = value; } }
        public bool IsLocked { get { return m_bIsLocked; } set { m_bIsLocked = value; } }
    
        public WatchItem() { }

        public WatchItem( string strItemName, double dValue ) { m_strItemName = strItemName; m_dValue = dValue; }
    }
}
