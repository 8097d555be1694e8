/*
 * Models a Select block with three inputs (R1, R2 and the selector S) and one output, each a Pin
 * tied to an array slot by its ArrayAssignment attribute. The constructor creates the pins and
 * calls Initialize. In debugging, UpdateLockedPins packs the locked pins into a SelectDat with
 * flag bits and sends it to the device, and UpdateDebugValues applies a SelectDat read back to the
 * pins. Equality and hashing use the base block plus the three input pins. The block is stored two
 * ways: by element name in XML and by order in the binary archive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using X_Series_Comm;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    public class SelectFunctionBlock : FunctionBlock, IOutput
    {
        public override string ImageResourcePath
        {
            get { return "images\\Select.gif"; }
        }

        public const byte DebugArray = 105; // outputs only

        #region Public Properties

        [ArrayAssignment(30)]
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin R1
        {
            get { return m_R1; }
            set { m_R1 = value; }
        }

        [ArrayAssignment(31)]
        [FBConfigurableProperty(SortOrder = 2)]
        public Pin R2
        {
            get { return m_R2; }
            set { m_R2 = value; }
        }

        [ArrayAssignment(29)]
        [FBConfigurableProperty(SortOrder = 3)]
        public Pin Select
        {
            get { return m_Select; }
            set { m_Select = value; }
        }

        [ArrayAssignment(32)]
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin Output
        {
            get { return m_Output; }
            set { m_Output = value; }
        }

        #endregion

        #region Private Fields

        private Pin m_R1;
        private Pin m_R2;
        private Pin m_Select;
        private Pin m_Output;

        #endregion

        public SelectFunctionBlock()
        {
            this.m_strLongNamePrefix = "Sel";
            this.m_strType = "Select";
            this.Name = "Block";
            this.m_color = Colors.GreenYellow;

            // Inputs consume values and the output supplies one; the labels "R1", "R2" and "S"
            // name the pins, and the output has none.
            this.m_R1 = new Pin(this, PinType.ValueConsumer, "R1");
            this.m_R2 = new Pin(this, PinType.ValueConsumer, "R2");
            this.m_Select = new Pin(this, PinType.ValueConsumer, "S");
            this.m_Output = new Pin(this, PinType.ValueSupplier);
            this.Initialize();
        }

        /// <summary>
        /// SortOrder -9999 places Name ahead of the block's other configurable properties.
        /// </summary>
        [FBConfigurableProperty(SortOrder = -9999)]
        [ArrayAssignment(28)]
        public override string Name
        {
            get
            {
                return this.m_strName;
            }
            set
            {
                // Trimmed before EnsureUniqueName, so " Block " and "Block" resolve to the same
                // candidate.
                this.m_strName = this.EnsureUniqueName(value.Trim());
            }
        }

        /// <summary>
        /// Each locked pin sets its flag bit and copies its locked value into the matching
        /// SelectDat slot; unlocked slots keep what GetStruct returned. For example, with R2 and
        /// Output locked, Flags is LOCKREG2 | LOCKOUTPUT.
        /// </summary>
        public override void UpdateLockedPins()
        {
            OperDatFlags flags = 0;
            SelectDat select = GetStruct<SelectDat>();

            if (R1.IsLocked)
            {
                flags |= OperDatFlags.LOCKREG1;
                select.Inputs[0] = R1.LockedValue;
            }
            if (R2.IsLocked)
            {
                flags |= OperDatFlags.LOCKREG2;
                select.Inputs[1] = R2.LockedValue;
            }
            if (Select.IsLocked)
            {
                flags |= OperDatFlags.LOCKSELECT;
                select.Select = Select.LockedValue;
            }
            if (Output.IsLocked)
            {
                flags |= OperDatFlags.LOCKOUTPUT;
                select.Output = Output.LockedValue;
            }

            select.Flags = (byte)flags;
            // The address reuses R1's application, instance and register but uses this block's
            // debug array number.
            XSeriesAddress addr = new XSeriesAddress(R1.Address.AppID, R1.Address.Instance,
                GetDebugArrayNumber(this), R1.Address.Register);

            Communications.UpdateDebugPinValue<SelectDat>(addr, select);
        }

        public override void UpdateDebugValues(object oDebugStruct)
        {
            // Structures of any other type are ignored.
            if (oDebugStruct is SelectDat)
            {
                SelectDat sd = (SelectDat)oDebugStruct;
                // Each pin receives its value and the flag bit that tells whether it is locked.
                UpdateDebugPin(R1, sd.Inputs[0], sd.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R2, sd.Inputs[1], sd.Flags, OperDatFlags.LOCKREG2);
                UpdateDebugPin(Select, sd.Select, sd.Flags, OperDatFlags.LOCKSELECT);
                UpdateDebugPin(Output, sd.Output, sd.Flags, OperDatFlags.LOCKOUTPUT);
            }
        }

        /// <summary>
        /// The order is Select, R1, R2, which differs from the order of the properties.
        /// </summary>
        public System.Collections.Generic.List<Pin> GetInputsAsOrderedList()
        {
            List<Pin> result = new List<Pin>();
            result.Add(Select);
            result.Add(R1);
            result.Add(R2);
            return result;
        }

        public override string HelpString()
        {
            return "Select block";
        }

        /// <summary>
        /// The hash combines the base hash with the three inputs' string forms; Output is left out,
        /// as it is in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            string hashValue =
                string.Format("{0}{1}{2}{3}", base.GetHashCode(), R1.ToStringNullSafe(), R2.ToStringNullSafe(),
                Select.ToStringNullSafe());
            return hashValue.GetHashCode();
        }

        /// <summary>
        /// Returns false for null or any other type; otherwise the base must be equal and R1, R2
        /// and Select must each compare equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            bool bEquals = false;

            if (obj is SelectFunctionBlock)
            {
                bEquals = base.Equals(obj);
                if (bEquals)
                {
                    SelectFunctionBlock meth = obj as SelectFunctionBlock;

                    if (this.R1.Equals(meth.R1) &&
                        this.R2.Equals(meth.R2) &&
                        this.Select.Equals(meth.Select))
                    {
                        bEquals = true;
                    }
                    else
                    {
                        bEquals = false;
                    }

                }

            }

            return bEquals;
        }

        /// <param name="ar">The XmlArchive being used for serialization</param>
        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<SelectFunctionBlock>(strInstance, this);
        }

        /// <summary>
        /// Select is written under "S", the same label as its pin. Output is not written; on load
        /// it goes through CorrectPinInstanceValue.
        /// </summary>
        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);

                // Serialize specific body elements here
                ar.Write("R1", this.m_R1);
                ar.Write("R2", this.m_R2);
                ar.Write("S", this.m_Select);
            }
            else // loading
            {
                base.SerializeBody(ar);

                // Serialize specific body elements here
                ar.Read("R1", ref this.m_R1);
                // Each pin read back is pointed to this block, so it refers to its owner.
                this.m_R1.FunctionBlock = this;
                ar.Read("R2", ref this.m_R2);
                this.m_R2.FunctionBlock = this;
                ar.Read("S", ref this.m_Select);
                this.m_Select.FunctionBlock = this;
                CorrectPinInstanceValue(ar, this.m_Output);
            }
        }

        public override void Serialize(TorbeFen.Archive ar)
        {
            base.Serialize(ar);

            if (ar.IsStoring)
            {
                ar.Write(this.m_R1);
                ar.Write(this.m_R2);
                ar.Write(this.m_Select);
            }
            else
            {
                ar.Read(ref this.m_R1);
                ar.Read(ref this.m_R2);
                ar.Read(ref this.m_Select);

                this.m_R1.FunctionBlock = this;
                this.m_R2.FunctionBlock = this;
                this.m_Select.FunctionBlock = this;
            }
        }
    }
}
