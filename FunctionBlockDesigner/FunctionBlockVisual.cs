/*
 * A drawing visual that holds the function block it draws, along with a separate list of further
 * blocks kept with that visual.
 */
using System.Windows;
using System.Windows.Media;

namespace FunctionBlockDesigner
{
    public class FunctionBlockVisual : DrawingVisual
    {
        protected FunctionBlock m_block;


        public FunctionBlock FunctionBlock
        {
            get { return m_block; }
            set { m_block = value; }
        }

        public System.Type type = typeof(FunctionBlockVisual);

        public System.Collections.Generic.List<FunctionBlock> AdditionalBlocks = new System.Collections.Generic.List<FunctionBlock>();

        public FunctionBlockVisual(FunctionBlock block)
        {
            m_block = block;
        }

        /// <summary>
        /// Copies the given list but leaves out the primary block itself; a null list leaves
        /// AdditionalBlocks empty.
        /// </summary>
        public FunctionBlockVisual(FunctionBlock block, System.Collections.Generic.List<FunctionBlock> list)
        {
            m_block = block;
            AdditionalBlocks.Clear();
            if (list != null)
            {
                foreach (var item in list)
                {
                    if (item != block)
                    {
                        AdditionalBlocks.Add(item);
                    }
                }
            }
        }
    }
}
