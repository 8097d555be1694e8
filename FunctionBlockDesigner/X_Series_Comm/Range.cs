/*
 * Groups variables that share slot, array and type into one block of registers, running from the
 * lowest to the highest register seen with any gaps included, and keeps that block as a start and
 * a count in an XRegister. A range is built from its first variable, grown with AddVariable and
 * then sized with AllocateDataArray. After that, Reset and IncrementXRegister move the XRegister's
 * start through the block, and UpdateVariableValue copies a flagged value into a variable by its
 * offset from the lowest register. BuildKey forms the application-and-array key.
 */
using System.Diagnostics;
using FunctionBlockDesigner;
using LanroFen;

namespace X_Series_Comm
{
    class Range
    {
        protected ushort m_usLowestRegister;
        protected ushort m_usHighestRegister;
        protected XRegister m_XRegister;
        /// <summary>
        /// Both arrays are indexed by register minus the lowest register, with one entry for each
        /// register in the block.
        /// </summary>
        public bool[] m_abUpdatedFlags;
        public object[] m_aoValues;

        public XRegister XRegister
        {
            get { return m_XRegister; }
        }

        public Range(Variable variable)
        {
            m_XRegister.app = variable.Address.Slot;
            m_XRegister.arry = variable.Address.Array;
            m_XRegister.type = (byte)variable.Type;
            m_usLowestRegister = variable.Address.Register;
            m_usHighestRegister = m_usLowestRegister;
            UpdateXRegister();
        }

        public void AddVariable(Variable variable)
        {
            // A variable of another type is logged as an error and leaves the range unchanged;
            // slot and array are not compared here.
            if (m_XRegister.type != (byte)variable.Type)
            {
                string strMessage = string.Format("Variable {0} type is inconsistent with Range {1}.{2}",
                    variable.Name, m_XRegister.app, m_XRegister.arry);
                XSeriesComm.DebugLog(EventLogEntryType.Error, strMessage, true);
            }
            else
            {
                ushort usRegister = variable.Address.Register;
                if (usRegister < m_usLowestRegister)
                    m_usLowestRegister = usRegister;
                if (usRegister > m_usHighestRegister)
                    m_usHighestRegister = usRegister;
                UpdateXRegister();
            }
        }

        protected void UpdateXRegister()
        {
            m_XRegister.reg = m_usLowestRegister;
            // The count includes gaps: registers 5, 9 and 7 give reg 5 and nreg 5.
            m_XRegister.nreg = (ushort)(m_usHighestRegister - m_usLowestRegister + 1);
        }

        // Re-initialize to default values.
        public void Reset()
        {
            // Rewinds the start to the lowest register and clears every updated flag; the flags
            // array must already exist from AllocateDataArray.
            m_XRegister.reg = m_usLowestRegister;
            for (int i = 0; i < m_XRegister.nreg; i++)
            {
                m_abUpdatedFlags[i] = false;
            }
        }

        public void AllocateDataArray()
        {
            // The arrays are sized from the current nreg, so this belongs after the last
            // AddVariable call.
            m_abUpdatedFlags = new bool[m_XRegister.nreg];
            m_aoValues = new object[m_XRegister.nreg];
            for (int i = 0; i < m_XRegister.nreg; i++)
            {
                // Initialize default values to 0 based on type 
                switch (m_XRegister.type)
                {
                    case (byte)Variable.VariableType.Float:
                        m_aoValues[i] = 0.0f;
                        break;
                    case (byte)Variable.VariableType.Int:
                        m_aoValues[i] = 0;
                        break;
                    case (byte)Variable.VariableType.Short:
                        m_aoValues[i] = (short)0;
                        break;
                    case (byte)Variable.VariableType.Byte:
                        m_aoValues[i] = (byte)0;
                        break;
                    case (byte)Variable.VariableType.String:
                        m_aoValues[i] = string.Format("                                                                  ");
                        break;
                    case (byte)Variable.VariableType.Struct:
                        // Struct entries start as whatever FunctionBlock.GetFBType returns for the
                        // array number; types not listed here leave null.
                        m_aoValues[i] = FunctionBlock.GetFBType(m_XRegister.arry);
                        break;
                }
            }
        }

        public void UpdateVariableValue(Variable variable)
        {
            if (m_XRegister.type == (byte)variable.Type)
            {
                // Register 7 in a range starting at 5 reads index 2. A different type, an index
                // outside the block or an unset flag leaves variable.Value as it was.
                int iIndex = variable.Address.Register - m_usLowestRegister;
                if (iIndex >= 0 && iIndex < m_aoValues.Length)
                {
                    if (m_abUpdatedFlags[iIndex] == true)
                    {
                        variable.Value = m_aoValues[iIndex];
                    }
                }
            }
        }

        public void IncrementXRegister()
        {
            // Only the start register moves; nreg is unchanged, and Reset moves the start back.
            m_XRegister.reg++;
        }

        public static string BuildKey(byte byApplicationIndex, byte byArray)
        {
            // Application index 3 and array 12 give the key "3_12".
            return byApplicationIndex.ToString() + "_" + byArray.ToString();
        }
    }
}
