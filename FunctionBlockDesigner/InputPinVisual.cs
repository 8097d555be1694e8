/*
 * A drawing visual that records the function block, pin and index it stands for; all three are set
 * once in the constructor and exposed read-only, so code that finds this visual can recover them.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace FunctionBlockDesigner
{
    class InputPinVisual : DrawingVisual
    {
        public FunctionBlock FunctionBlock
        {
            get { return m_block; }
        }
        public Pin Pin
        {
            get { return m_pin; }
        }
        public int Index
        {
            get { return m_iIndex; }
        }

        protected FunctionBlock m_block;
        protected Pin m_pin;
        protected int m_iIndex;

        public InputPinVisual(FunctionBlock block, Pin pin, int index)
        {
            m_block = block;
            m_pin = pin;
            m_iIndex = index;
        }
    }
}
