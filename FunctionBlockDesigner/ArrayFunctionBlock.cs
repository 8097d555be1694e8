/*
 * Models a designer block that applies one array operation (sum, mean, square-root mean, min or
 * max) to sixteen consumer pins, R1 to R16, and delivers the result on one supplier pin, Output.
 * The constructor creates every pin and then runs Initialize and UpdatePinState. When debugging,
 * UpdateLockedPins packs the locked pin values into an ArrayDat with lock flag bits and sends it.
 * UpdateDebugValues unpacks a polled ArrayDat back onto the pins. Among the block's own members,
 * validation, equality, hashing and both serialization formats use only R1, Operation and Size; R2
 * to R16 are not persisted.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using TorbeFen;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Block with sixteen inputs, of which R1 is the only input pin that is configured, validated,
    /// compared or saved; the other fifteen exist only for debug values and locking.
    /// </summary>
    public class ArrayFunctionBlock : FunctionBlock, IOutput
    {
        public const byte DebugArray = 104;

        Pin m_R1;
        Pin m_Output;
        Pin m_R2;
        Pin m_R3;
        Pin m_R4;
        Pin m_R5;
        Pin m_R6;
        Pin m_R7;
        Pin m_R8;
        Pin m_R9;
        Pin m_R10;
        Pin m_R11;
        Pin m_R12;
        Pin m_R13;
        Pin m_R14;
        Pin m_R15;
        Pin m_R16;

        /// <summary>
        /// Serialization casts these values to and from int, so the stored numbers must not change.
        /// The Description text is what the block draws in its detail view.
        /// </summary>
        public enum ArrayOperation
        {
            [Description("None")]
            None    = 0x00,

            [Description("Sum")]
            Sum     = 70,

            [Description("Mean")]
            Mean    = 71,

            [Description("Sqrt Mean")]
            Sqrt_Mean = 72,

            [Description("Min")]
            Min     = 73,

            [Description("Max")]
            Max     = 74
        }

        public override string ImageResourcePath
        {
            get
            {
                return "images\\Array.gif";
            }
        }

        #region Pins

        //bottom
        [ArrayAssignment(FuncBlockProperties.Register1)]
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin R1
        {
            get { return m_R1; }
            set { m_R1 = value; }
        }

        /// <summary>
        /// Unlike R1 and Output, R2 to R16 carry no configuration or assignment attributes, so they
        /// do not appear as editable properties.
        /// </summary>
        public Pin R2
        {
            get { return m_R2; }
            set { m_R2 = value; }
        }
        public Pin R3
        {
            get { return m_R3; }
            set { m_R3 = value; }
        }
        public Pin R4
        {
            get { return m_R4; }
            set { m_R4 = value; }
        }

        public Pin R5
        {
            get { return m_R5; }
            set { m_R5 = value; }
        }

        public Pin R6
        {
            get { return m_R6; }
            set { m_R6 = value; }
        }

        public Pin R7
        {
            get { return m_R7; }
            set { m_R7 = value; }
        }

        public Pin R8
        {
            get { return m_R8; }
            set { m_R8 = value; }
        }

        public Pin R9
        {
            get { return m_R9; }
            set { m_R9 = value; }
        }

        public Pin R10
        {
            get { return m_R10; }
            set { m_R10 = value; }
        }

        public Pin R11
        {
            get { return m_R11; }
            set { m_R11 = value; }
        }

        public Pin R12
        {
            get { return m_R12; }
            set { m_R12 = value; }
        }

        public Pin R13
        {
            get { return m_R13; }
            set { m_R13 = value; }
        }

        public Pin R14
        {
            get { return m_R14; }
            set { m_R14 = value; }
        }

        public Pin R15
        {
            get { return m_R15; }
            set { m_R15 = value; }
        }

        public Pin R16
        {
            get { return m_R16; }
            set { m_R16 = value; }
        }

        //right
        [FBConfigurableProperty(SortOrder = 1)]
        [ArrayAssignment(FuncBlockProperties.Output)]
        public Pin Output
        {
            get { return m_Output; }
            set { m_Output = value; }
        }
        #endregion


        /// <summary>
        /// The value is trimmed before it is made unique, so a null value throws here and
        /// surrounding whitespace never reaches the stored name.
        /// </summary>
        [FBConfigurableProperty(SortOrder = -9999)]
        [ArrayAssignment(FuncBlockProperties.Name)]
        public override string Name
        {
            get { return m_strName; }
            set { m_strName = EnsureUniqueName(value.Trim()); }
        }

        /// <summary>
        /// The setter calls UpdatePinState so pin state follows the operation. Code that writes
        /// m_eAFBOperation directly, as deserialization does, must call UpdatePinState itself.
        /// </summary>
        [ArrayAssignment(FuncBlockProperties.Type)]
        [FBConfigurableProperty(SortOrder = 2)]
        public ArrayOperation Operation
        {
            get { return m_eAFBOperation; }
            set { m_eAFBOperation = value; UpdatePinState(); }
        }

        /// <summary>
        /// The setter has no range check and does not refresh pins; Size only affects the drawn
        /// text, equality, hashing and saved data.
        /// </summary>
        [FBConfigurableProperty(SortOrder = 1)]
        [ArrayAssignment(FuncBlockProperties.Size)]
        public Int16 Size
        {
            get { return m_sSize; }
            set { m_sSize = value; }
        }

        ArrayOperation m_eAFBOperation = ArrayOperation.None;
        Int16 m_sSize = 0;
        /// <summary>
        /// A single list is reused across calls to GetLockableInputs, so a list returned earlier is
        /// cleared and refilled by the next call.
        /// </summary>
        List<Pin> m_lstLockableInputs = new List<Pin>();

        /// <summary>
        /// Name is set through its property so EnsureUniqueName applies. All pins must exist before
        /// Initialize and UpdatePinState run, which is why those two calls come last.
        /// </summary>
        public ArrayFunctionBlock() : base()
        {
            m_strLongNamePrefix = "Ary";
            m_strType = "Array";
            Name = "Block";
            m_color = Colors.Wheat;

            m_R1 = new Pin(this, PinType.ValueConsumer, "R1");
            // The output pin is created without a label, unlike the inputs.
            m_Output = new Pin(this, PinType.ValueSupplier);

            m_R2 = new Pin(this, PinType.ValueConsumer, "R2");
            m_R3 = new Pin(this, PinType.ValueConsumer, "R3");
            m_R4 = new Pin(this, PinType.ValueConsumer, "R4");
            m_R5 = new Pin(this, PinType.ValueConsumer, "R5");
            m_R6 = new Pin(this, PinType.ValueConsumer, "R6");
            m_R7 = new Pin(this, PinType.ValueConsumer, "R7");
            m_R8 = new Pin(this, PinType.ValueConsumer, "R8");
            m_R9 = new Pin(this, PinType.ValueConsumer, "R9");
            m_R10 = new Pin(this, PinType.ValueConsumer, "R10");
            m_R11 = new Pin(this, PinType.ValueConsumer, "R11");
            m_R12 = new Pin(this, PinType.ValueConsumer, "R12");
            m_R13 = new Pin(this, PinType.ValueConsumer, "R13");
            m_R14 = new Pin(this, PinType.ValueConsumer, "R14");
            m_R15 = new Pin(this, PinType.ValueConsumer, "R15");
            m_R16 = new Pin(this, PinType.ValueConsumer, "R16");

            Initialize();
            UpdatePinState();
        }

        /// <summary>
        /// The lock state of R1 alone governs all sixteen inputs. When R1 is locked, the locked
        /// values of R2 to R16 are copied whether or not those pins are locked themselves. For
        /// example, with R1 locked and Output free, Flags becomes LOCKREG1 alone and Output keeps
        /// whatever value the struct already held.
        /// </summary>
        public override void UpdateLockedPins()
        {
            OperDatFlags iLOCK = (OperDatFlags)0;
            ArrayDat Dat = GetStruct<ArrayDat>();

            if (R1.IsLocked)
            {
                iLOCK |= OperDatFlags.LOCKREG1;
                Dat.Inputs[0] = R1.LockedValue;
                Dat.Inputs[1] = R2.LockedValue;
                Dat.Inputs[2] = R3.LockedValue;
                Dat.Inputs[3] = R4.LockedValue;
                Dat.Inputs[4] = R5.LockedValue;
                Dat.Inputs[5] = R6.LockedValue;
                Dat.Inputs[6] = R7.LockedValue;
                Dat.Inputs[7] = R8.LockedValue;
                Dat.Inputs[8] = R9.LockedValue;
                Dat.Inputs[9] = R10.LockedValue;
                Dat.Inputs[10] = R11.LockedValue;
                Dat.Inputs[11] = R12.LockedValue;
                Dat.Inputs[12] = R13.LockedValue;
                Dat.Inputs[13] = R14.LockedValue;
                Dat.Inputs[14] = R15.LockedValue;
                Dat.Inputs[15] = R16.LockedValue;
            }
            if (Output.IsLocked)
            {
                iLOCK |= OperDatFlags.LOCKOUTPUT;
                Dat.Output = Output.LockedValue;
            }

            Dat.Flags = (byte)iLOCK;
            // The address reuses the app, instance and register of R1, with the middle component
            // replaced by the number from GetDebugArrayNumber.
            var addr = new X_Series_Comm.XSeriesAddress(R1.Address.AppID, R1.Address.Instance, GetDebugArrayNumber(this), R1.Address.Register);
            Communications.UpdateDebugPinValue<ArrayDat>(addr, Dat);
        }

        /// <summary>
        /// A struct of any other type is ignored. Every input is checked against LOCKREG1, matching
        /// the single bit that UpdateLockedPins writes for all sixteen inputs.
        /// </summary>
        public override void UpdateDebugValues(object oDebugStruct)
        {
            if (oDebugStruct is ArrayDat)
            {
                ArrayDat Dat = (ArrayDat)oDebugStruct;

                UpdateDebugPin(R1, Dat.Inputs[0], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R2, Dat.Inputs[1], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R3, Dat.Inputs[2], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R4, Dat.Inputs[3], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R5, Dat.Inputs[4], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R6, Dat.Inputs[5], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R7, Dat.Inputs[6], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R8, Dat.Inputs[7], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R9, Dat.Inputs[8], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R10, Dat.Inputs[9], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R11, Dat.Inputs[10], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R12, Dat.Inputs[11], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R13, Dat.Inputs[12], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R14, Dat.Inputs[13], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R15, Dat.Inputs[14], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R16, Dat.Inputs[15], Dat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(Output, Dat.Output, Dat.Flags, OperDatFlags.LOCKOUTPUT);

            }
        }

        /// <summary>
        /// For this block's own pins, inputs other than R1 return false and R1 and the output
        /// return true. Pins that belong to another block always return true.
        /// </summary>
        public override bool UpdatePinValueOnDebugPoll(Pin pin)
        {
            if (pin.FunctionBlock == this)
            {
                if (pin.IsInputPin() && !pin.Equals(R1))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// bRefresh is not used, and the returned list is the shared field, always holding R1 to
        /// R16 in order.
        /// </summary>
        public override List<Pin> GetLockableInputs(bool bRefresh)
        {
            m_lstLockableInputs.Clear();
            m_lstLockableInputs.Add(R1);
            m_lstLockableInputs.Add(R2);
            m_lstLockableInputs.Add(R3);
            m_lstLockableInputs.Add(R4);
            m_lstLockableInputs.Add(R5);
            m_lstLockableInputs.Add(R6);
            m_lstLockableInputs.Add(R7);
            m_lstLockableInputs.Add(R8);
            m_lstLockableInputs.Add(R9);
            m_lstLockableInputs.Add(R10);
            m_lstLockableInputs.Add(R11);
            m_lstLockableInputs.Add(R12);
            m_lstLockableInputs.Add(R13);
            m_lstLockableInputs.Add(R14);
            m_lstLockableInputs.Add(R15);
            m_lstLockableInputs.Add(R16);

            return m_lstLockableInputs;
        }

        /// <summary>
        /// A new list is built here, so the caller gets a copy of the shared lockable-input
        /// contents, followed by the outputs.
        /// </summary>
        public override List<Pin> GetWatchPinList(bool bRefresh)
        {
            List<Pin> lstWatchPins = new List<Pin>();

            lstWatchPins.AddRange(GetLockableInputs(bRefresh));
            lstWatchPins.AddRange(GetOutputs(bRefresh));

            return lstWatchPins;
        }

        /// <summary>
        /// Nothing is drawn unless block details are shown. The base content is drawn first. Then
        /// two lines, the operation description and the size, are centred in m_dWidth; for example,
        /// a width of 120 and a text width of 50 place the text 35 units from the left, 70 scaled
        /// units down.
        /// </summary>
        internal override void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            if (MainWindow.Window.ShowBlockDetails)
            {
                double dBlockScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

                base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

                FormattedText ftOutputText = FunctionBlock.FormatText(string.Format("{0}\n" + "Size: {1}",
                                                                                    this.m_eAFBOperation.Description(),
                                                                                    this.m_sSize));

                double dTextWidth = ftOutputText.Width;

                dc.DrawText(ftOutputText, new Point(dOffsetX + (m_dWidth - dTextWidth) / 2, dOffsetY + 70 * dBlockScale));
            }
        }

        /// <summary>
        /// Only R1 is checked. With an operation chosen and R1 not fully configured, a required-pin
        /// item is added. With the operation None, an item is added in every case, carrying
        /// bPinRequired false and a message that depends on whether R1 is assigned. With an
        /// operation chosen and R1 configured, the list is empty.
        /// </summary>
        public override List<ValidationItem> ValidateFunctionBlock()
        {
            List<ValidationItem> lstIssues = new List<ValidationItem>();

            bool bOpsUsed = (this.Operation != ArrayOperation.None);

            bool bPinRequired;
            bool bPinAssigned;

            // Rx Pin index
            bPinRequired = bOpsUsed;
            bPinAssigned = R1.IsFullyConfiguredNEW();

            if (bPinRequired && !bPinAssigned)
            {
                lstIssues.Add(new ValidationItem(this, R1, bPinRequired, "Pin assignment required."));
            }

            if (!bPinRequired)
            {
                string strRequiredDetails = string.Empty;

                if (bPinAssigned)
                {
                    strRequiredDetails = "Pin is assigned but not required.";
                }
                else
                {
                    strRequiredDetails = "Pin is not required.";
                }

                lstIssues.Add(new ValidationItem(this, R1, bPinRequired, strRequiredDetails));
            }

            return lstIssues;
        }

        public override string HelpString()
        {
            return "Array block";
        }

        /// <summary>
        /// The base hash, R1, Operation and Size are concatenated into one string and that string
        /// is hashed, so it covers the same fields Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            string sValues =
                string.Format("{0}{1}{2}{3}",
                                base.GetHashCode().ToString(),
                                R1.ToStringNullSafe(),
                                this.Operation.ToStringNullSafe(),
                                this.Size);

            return sValues.GetHashCode();
        }

        /// <summary>
        /// True only when base.Equals holds and R1, Operation and Size all match; R2 to R16 and
        /// Output are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool bResult = false;

            if (obj is ArrayFunctionBlock)
            {
                bResult = base.Equals(obj);

                if (bResult)
                {
                    ArrayFunctionBlock comparitor = obj as ArrayFunctionBlock;

                    if (this.R1.Equals(comparitor.R1)
                        && this.Operation == comparitor.Operation
                        && this.Size == comparitor.Size)
                    {
                        bResult = true;
                    }
                    else
                    {
                        bResult = false;
                    }
                }
            }

            return bResult;
        }
        
        #region Serialization

        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<ArrayFunctionBlock>(strInstance, this);
        }

        /// <summary>
        /// In XML the operation is stored as its int value.
        /// </summary>
        public override void SerializeBody(XmlArchive ar)
        {
            if(ar.IsStoring)
            {
                base.SerializeBody(ar);

                ar.Write("R1", m_R1);
                ar.Write("Operation", (int)this.m_eAFBOperation);
                ar.Write("Size", m_sSize);
            }
            else
            {
                int instance = 0;

                base.SerializeBody(ar);

                // After reading, R1 is a new instance, so its owner is set back to this block.
                ar.Read("R1", ref m_R1);
                m_R1.FunctionBlock = this;

                // If the Operation entry cannot be read, the current operation is kept instead of
                // being reset.
                this.m_eAFBOperation = ar.Read("Operation", ref instance) ?
                    (ArrayOperation)instance : m_eAFBOperation;

                ar.Read("Size", ref m_sSize);

                // Output is not written to the XML, so its instance value is corrected from the
                // archive here. UpdatePinState runs last because the fields above were assigned
                // directly.
                CorrectPinInstanceValue(ar, this.m_Output); 
                UpdatePinState();
            }
        }

        /// <summary>
        /// Binary order after the base data is Size as Int16, Operation as Int32, then R1. Reading
        /// must follow the same order, or every later value shifts.
        /// </summary>
        public override void Serialize(Archive ar)
        {
            base.Serialize(ar);

            if (ar.IsStoring)
            {
                ar.Write(this.m_sSize);
                ar.Write((int)this.m_eAFBOperation);
                ar.Write((ISerialize)this.m_R1);
            }
            else
            {
                this.m_sSize = ar.ReadInt16();
                int val = ar.ReadInt32();
                this.m_eAFBOperation = (ArrayOperation)val;
                ar.Read(ref this.m_R1);
                // As in the XML path, the pin that was read must be reattached to this block, and
                // the pin state is recomputed because the operation field was set directly.
                this.m_R1.FunctionBlock = this;

                UpdatePinState();
            }
        }
        #endregion
    }
}
