/*
 * Pairs a public value of any type with an integer array assignment that only a constructor sets
 * and that is read-only afterwards.
 */
namespace FunctionBlockDesigner
{
    public class FunctionBlockProperty<T>
    {
        // Hardware segment assignment
        public int ArrayAssignment
        {
            get
            {
                return m_iArrayAssignment;
            }
        }
        /// <summary>
        /// Stays -1 when an instance is built through the protected parameterless constructor.
        /// </summary>
        private int m_iArrayAssignment = -1; 


        protected FunctionBlockProperty()
        {
        }

        public FunctionBlockProperty(int iArrayAssignment)
        {
            m_iArrayAssignment = iArrayAssignment;
        }

        // The property.
        public T Property;
    }
}
