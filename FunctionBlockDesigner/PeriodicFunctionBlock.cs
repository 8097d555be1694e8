/*
 * Defines a function block that applies a chosen register operation on an interval, a time value
 * or a trigger, and handles its pins, a program-wide index, debug values, validation, drawing and
 * two archive formats. Index changes go through the Index setter, which pushes any colliding
 * blocks up through PeriodicInsertedAtIndex and then renumbers every periodic block's Register in
 * index order through SynchronizeRegisterValues. Switching Operation into or out of R1_R2_Out
 * flips R2 between value and reference pin and removes its connector before UpdatePinState runs.
 * Loading from either archive re-binds each pin to this block and reapplies R2's pin type from the
 * stored operation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using FunctionBlockDesigner.Extensions;
using System.Windows;
using System.Windows.Media;

namespace FunctionBlockDesigner
{
    public class PeriodicFunctionBlock : FunctionBlock, IOutput
    {
        #region BlockEquals
        /// <summary>
        /// Builds one string from the base hash, the four pins, Type and Operation, then appends
        /// only the field that matters for the schedule type, and hashes that string.
        /// </summary>
        public override int GetHashCode()
        {
            string s = string.Format("{0}{1}{2}{3}{4}{5}", 
                base.GetHashCode(), R1.ToStringNullSafe(), R2.ToStringNullSafe(), Output.ToStringNullSafe(), 
                Type.ToStringNullSafe(), Operation.ToStringNullSafe());
            // Example: an Interval or Time block with a 5-second interval appends the TimeSpan
            // text; a Triggered block appends the Trigger pin text instead, and its Interval is
            // ignored.
            if (PFBType == PeriodicType.Interval || PFBType == PeriodicType.Time)
            {
                s += Interval.ToStringNullSafe();
            }
            else if(PFBType == PeriodicType.Triggered)
            {
                s += Trigger.ToStringNullSafe();
            }

            return s.GetHashCode();
        }

        /// <summary>
        /// Only another PeriodicFunctionBlock that passes the base comparison can be equal. It must
        /// then match on all pins, PFBType and Operation, and the type decides one extra check:
        /// interval seconds for Interval or Time, the Trigger pin for Triggered.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool bRetval = false;
            if (obj is PeriodicFunctionBlock)
            {
                bRetval = base.Equals(obj);

                // Passed base test, do our own now
                if (bRetval)
                {
                    PeriodicFunctionBlock otherF = obj as PeriodicFunctionBlock;
                    // R1, R2 and Output are dereferenced here, so a block whose pin is null throws
                    // instead of returning false.
                    if (R1.Equals(otherF.R1) && R2.Equals(otherF.R2) && Output.Equals(otherF.Output) &&
                        PFBType == otherF.PFBType && Operation == otherF.Operation)
                    {
                        if (PFBType == PeriodicType.Interval || PFBType == PeriodicType.Time)
                        {
                            // Comparing TotalSeconds treats intervals built differently, such as
                            // 60 seconds and 1 minute, as equal.
                            bRetval = Interval.TotalSeconds == otherF.Interval.TotalSeconds;
                        }    
                        else if (PFBType == PeriodicType.Triggered)
                        {
                            bRetval = Trigger.Equals(otherF.Trigger);
                        }
                        else
                        {
                            // No specific parameter was to be checked
                            bRetval = true;
                        }
                    }
                    else
                    {
                        bRetval = false;
                    }
                }
            }
            return bRetval;
        }
        #endregion // FBEquals

        #region Constants
        public const byte DebugArray = 103;
#endregion // Constants

        /// <summary>
        /// Selects what schedules the block: Interval and Time both use the Interval value, and
        /// Triggered uses the Trigger pin. Both serializers write these values as ints, so
        /// renumbering them changes how saved files load.
        /// </summary>
        public enum PeriodicType
        {
            [Description("Interval")]
            Interval = 0,

            [Description("Time")]
            Time = 1,
             
            [Description("Triggered")]
            Triggered = 2
        }
                

        /// <summary>
        /// List of Operations that are selectable from the Periodic Function Block
        /// </summary>
        public enum PeriodicOperation
        {
            #region Enum Operations
            /// <summary>
            /// Values are not sequential and are written to archives as ints, so existing numbers
            /// must stay fixed; the block draws m_ePFBOperation.Description() as its operation
            /// label.
            /// </summary>
            [Description("None")]
            None = 0,

            [Description("R1 -> Out")]
            R1_Out = 255,

            /// <summary>
            /// The only operation that turns R2 into a reference pin; see UpdateR2PinState and both
            /// load paths.
            /// </summary>
            [Description("R1 -> R2 -> Out")]
            R1_R2_Out = 254,

            [Description("R1 + R2")]
            R1_Plus_R2 = 1,

            [Description("R1 - R2")]
            R1_Minus_R2 = 2,

            [Description("R1 * R2")]
            R1_X_R2 = 3,

            [Description("R1 / R2")]
            R1_DivBy_R2 = 4,

            [Description("R1 % R2")]
            R1_Mod_R2 = 13,

            [Description("R1 ^ R2")]
            R1_Pow_R2 = 5,

            [Description("1 / R1")]
            DivBy_R1 = 12,

            [Description("SQRT(R1)")]
            SQRT_R1 = 6,

            [Description("ABS(R1)")]
            ABS_R1 = 10,

            [Description("R1 & R2")]
            R1_And_R2 = 20,

            [Description("R1 | R2")]
            R1_Or_R2 = 21,

            [Description("R1 ^| R2")]
            R1_PowOr_R2 = 22,

            [Description("R1 << R2")]
            R1_ShiftLeft_R2 = 24,

            [Description("R1 >> R2")]
            R1_ShiftRight_R2 = 25,

            [Description("~R1")]
            OnesCompliment_R1 = 23,

            [Description("!R1")]
            Not_R1 = 26,

            [Description("R1 EQ R2")]
            R1_EQ_R2 = 40,

            [Description("R1 NE R2")]
            R1_NE_R2 = 41,

            [Description("R1 GT R2")]
            R1_GT_R2 = 42,

            [Description("R1 GE R2")]
            R1_GE_R2 = 43,

            [Description("R1 LT R2")]
            R1_LT_R2 = 44,

            [Description("R1 LE R2")]
            R1_LE_R2 = 45,
            
            [Description("(R1 & R2) EQ 0")]
            R1_And_R2_EQ_0 = 30,

            [Description("(R1 & R2) NE 0")]
            R1_And_R2_NE_0 = 31,

            [Description("(R1 | R2) EQ 0")]
            R1_Or_R2_EQ_0 = 32,

            [Description("(R1 | R2) NE 0")]
            R1_Or_R2_NE_0 = 33,

            [Description("(R1 ^ R2) EQ 0")]
            R1_Pow_R2_EQ_0 = 34,

            [Description("(R1 ^ R2) NE 0")]
            R1_Pow_R2_NE_0 = 35,

            [Description("(R1 EQ 0) R2 -> Out")]
            R1_EQ_0_R2_Out = 46,

            [Description("(R1 NE 0) R2 -> Out")]
            R1_NE_0_R2_Out = 47,

            [Description("(R1 GT 0) R2 -> Out")]
            R1_GT_0_R2_Out = 48,

            [Description("(R1 LT 0) R2 -> Out")]
            R1_LT_0_R2_Out = 49,

            [Description("Sum(R1[R2]) -> Out")]
            Sum_R1_R2_Out = 70,

            [Description("Mean(R1[R2]) -> Out")]
            Mean_R1_R2_Out = 71,

            [Description("SqRtMean(R1[R2]) -> Out")]
            SqRtMean_R1_R2_Out = 72,

            [Description("Min(R1[R2]) -> Out")]
            Min_R1_R2_Out = 73,

            [Description("Max(R1[R2]) -> Out")]
            Max_R1_R2_Out = 74,

            [Description("Copy(R1[R2]) -> Out")]
            Copy_R1_R2_Out = 80,

            [Description("Move(R1[R2]) -> Out")]
            Move_R1_R2_Out = 81,
#endregion // Enum Operations
        };

        public override string ImageResourcePath
        {
            get { return "images\\Periodic.gif"; }
        }

        #region PinsInOrder
        /// <summary>
        /// The four pins are created in the constructor and replaced by the instances read during
        /// loading, after which each one is re-bound to this block.
        /// </summary>
        private Pin m_R1;

        [FBConfigurableProperty(SortOrder = 1)]
        [ArrayAssignment(4)]
        public Pin R1
        {
            get { return m_R1; }
            set { m_R1 = value; }
        }

        private Pin m_R2;

        [FBConfigurableProperty(SortOrder = 2)]
        [ArrayAssignment(5)]
        public Pin R2
        {
            get { return m_R2; }
            set { m_R2 = value; }
        }

        private Pin m_Trigger;

        [FBConfigurableProperty(SortOrder = 3)]
        [ArrayAssignment(0)]
        public Pin Trigger
        {
            get { return m_Trigger; }
            set { m_Trigger = value; }
        }

        private Pin m_Output;

        [ArrayAssignment(6)]
        [FBConfigurableProperty(Description = "Output", SortOrder = 1)]
        public Pin Output
        {
            get { return m_Output; }
            set { m_Output = value; }
        }
        #endregion // PinsInOrder

        [FBConfigurableProperty(SortOrder = -9999)]
        [ArrayAssignment(23)]
        public override string Name
        {
            get{ return m_strName; }
            // The name is trimmed before EnsureUniqueName sees it; a null value throws because
            // Trim is called on it.
            set { m_strName = EnsureUniqueName(value.Trim()); } // adding strip spaces
        }

        private PeriodicType m_ePFBType = PeriodicType.Interval;
        [FBConfigurableProperty(Description = "Type", SortOrder = 1)]
        [ArrayAssignment(1)]
        public PeriodicType PFBType
        {
            get { return m_ePFBType; }
            // Every assignment, even of the same value, recomputes pin state through
            // UpdatePinState.
            set {
                m_ePFBType = value;
                UpdatePinState();
            }
        }

        private PeriodicOperation m_ePFBOperation = PeriodicOperation.R1_Out;
        [FBConfigurableProperty(SortOrder = 3)]
        [ArrayAssignment(3)]
        public PeriodicOperation Operation
        {
            get { return m_ePFBOperation; }
            // The previous operation is captured first because UpdateR2PinState compares old with
            // new to decide whether R2 must switch pin type; UpdatePinState runs only after that
            // switch.
            set { 
                PeriodicOperation opOld = m_ePFBOperation;
                m_ePFBOperation = value;

                UpdateR2PinState(opOld);
                UpdatePinState();
            }
        }

        /// <summary>
        /// Defaults to zero; for Interval and Time types this value is compared in Equals, hashed,
        /// drawn and serialized.
        /// </summary>
        private TimeSpan m_tsInterval = new TimeSpan(0,0,0);
        [FBConfigurableProperty(SortOrder = 2)]
        [ArrayAssignment(2)] 
        public TimeSpan Interval
        {
            get { return m_tsInterval; }
            set { m_tsInterval = value; }
        }

        private short m_sIndex = 0;
        [FBConfigurableProperty(Description = "Index", SortOrder = 4)]
        public short Index
        {
            get { return m_sIndex; }
            // Negative values are ignored. Example: blocks A, B and C hold 0, 1 and 2, and A is
            // set to 1. B is pushed to 2, which pushes C to 3; A takes 1, and Registers become
            // A=0, B=1, C=2.
            set
            {
                if (value >= 0)
                {
                    // Reads the open program through MainWindow.Window, so setting Index with no
                    // open program throws; the constructor checks for this before assigning.
                    ComplexFunctionBlock theCfb = MainWindow.Window.CurrentProgram.ComplexFunctionBlock;
                    List<short> indices = GetListOfUsedIndices(theCfb);

                    // If this index is going to be used by another block, re-assign the indicies so that it will fit.
                    if (indices.Contains(value))
                    {
                        // This block is passed as the start of the chain so its own old index is
                        // never pushed.
                        PeriodicInsertedAtIndex(theCfb, theCfb, this, null, value);
                    }

                    // Set the Index
                    m_sIndex = value;

                    // Re-assign Register Values.
                    SynchronizeRegisterValues();
                }
            }
        }

        /// <summary>
        /// For every locked pin, sets its lock flag and copies its locked value into the debug
        /// descriptor, then sends the descriptor to an address built from R1's app, instance and
        /// register parts with this block's debug array number.
        /// </summary>
        public override void UpdateLockedPins()
        {
            // Starts from no flags, so any pin that is not locked goes out with its lock bit
            // cleared.
            OperDatFlags f = 0;
            PeriodDat Descriptor = GetStruct<PeriodDat>();

            if (R1.IsLocked)
            {
                f |= OperDatFlags.LOCKREG1;
                Descriptor.Reg1 = R1.LockedValue;
            }
            if (R2.IsLocked)
            {
                f |= OperDatFlags.LOCKREG2;
                Descriptor.Reg2 = R2.LockedValue;
            }
            if (Trigger.IsLocked)
            {
                f |= OperDatFlags.LOCKTRIGGER;
                Descriptor.Trigger = Trigger.LockedValue;
            }
            if (Output.IsLocked)
            {
                f |= OperDatFlags.LOCKOUTPUT;
                Descriptor.Output = Output.LockedValue;
            }
            // Narrowed to a byte, so only flag bits within the low eight bits are kept.
            Descriptor.Flags = (byte)f;

            X_Series_Comm.XSeriesAddress addressToUse = new X_Series_Comm.XSeriesAddress(
                R1.Address.AppID, R1.Address.Instance, GetDebugArrayNumber(this), R1.Address.Register);
            Communications.UpdateDebugPinValue<PeriodDat>(addressToUse, Descriptor); // Update
        }

        /// <summary>
        /// Ignores any object that is not a PeriodDat; otherwise it hands each register value and
        /// the shared flags to UpdateDebugPin, together with the bit that marks that pin locked.
        /// </summary>
        public override void UpdateDebugValues(object oDebugStruct)
        {
            if (oDebugStruct is PeriodDat)
            {
                PeriodDat Descriptor = (PeriodDat)oDebugStruct;
                base.UpdateDebugPin(R1, Descriptor.Reg1, Descriptor.Flags, OperDatFlags.LOCKREG1);
                base.UpdateDebugPin(R2, Descriptor.Reg2, Descriptor.Flags, OperDatFlags.LOCKREG2);
                base.UpdateDebugPin(Trigger, Descriptor.Trigger, Descriptor.Flags, OperDatFlags.LOCKTRIGGER);
                base.UpdateDebugPin(Output, Descriptor.Output, Descriptor.Flags, OperDatFlags.LOCKOUTPUT);
            }
        }

        #region IndexAssignment
        /// <summary>
        /// Find the indices of all Periodic Function Blocks from the ComplexFunctionBlock
        /// </summary>
        /// <param name="cfb"></param>
        /// <returns></returns>
        protected static List<short> GetListOfUsedIndices(ComplexFunctionBlock cfb)
        {
            // Recurses into nested ComplexFunctionBlocks, so indices are program-wide. Duplicates
            // are kept and the list is sorted ascending, so blocks holding 3, 0 and 3 give [0, 3,
            // 3]. An exception inside a nested block drops that whole subtree's indices.
            List<short> indices = new List<short>();

            foreach (FunctionBlock fb in cfb.FunctionBlocks)
            {
                if (fb is ComplexFunctionBlock)
                {
                    try
                    {
                        indices.AddRange(GetListOfUsedIndices((ComplexFunctionBlock)fb));
                    }
                    catch { } // Do nothing
                }
                else if (fb is PeriodicFunctionBlock)
                {
                    try
                    {
                        indices.Add((fb as PeriodicFunctionBlock).Index);
                    }
                    catch { } // Do nothing
                }
            }
            indices.Sort();
            return indices;
        }

        public static short GetNextAvailableIndex(ComplexFunctionBlock cfb)
        {
            // Returns the lowest unused non-negative index and fills gaps: used [0, 1, 3] gives 2,
            // and a program with no periodic blocks gives 0.
            short sRetval = 0;
            List<short> indices = GetListOfUsedIndices(cfb);

            // Check to see if any Indexes are used, if so then get the next available one
            if (indices.Count > 0)
            {
                while (indices.Contains(sRetval))
                {
                    sRetval++;
                }
            }

            return sRetval;
        }

        /// <summary>
        /// Finds all Periodic Function Blocks from the ComplexFunctionBlock
        /// </summary>
        /// <param name="cfb"></param>
        /// <returns></returns>
        protected static List<PeriodicFunctionBlock> GetPeriodicFunctionBlocks(ComplexFunctionBlock cfb)
        {
            // Uses the same recursive walk as GetListOfUsedIndices but collects the blocks
            // themselves, and returns an empty list for a null root.
            List<PeriodicFunctionBlock> PeriodicFuntionBlocks = new List<PeriodicFunctionBlock>();

            if (cfb != null)
            {
                foreach (FunctionBlock fb in cfb.FunctionBlocks)
                {
                    if (fb is ComplexFunctionBlock)
                    {
                        try
                        {
                            PeriodicFuntionBlocks.AddRange(GetPeriodicFunctionBlocks((ComplexFunctionBlock)fb));
                        }
                        catch { } // Do nothing
                    }
                    else if (fb is PeriodicFunctionBlock)
                    {
                        try
                        {
                            PeriodicFuntionBlocks.Add(fb as PeriodicFunctionBlock);
                        }
                        catch { } // Do nothing
                    }
                }
            }
            return PeriodicFuntionBlocks;
        }

        /// <summary>
        /// Searches ConplexFunctionBlock for Periodic Blocks that use the index specified, then increments
        /// their index by one to create an available index.
        /// </summary>
        /// <param name="pfb"></param>
        /// <param name="sIndex"></param>
        protected static void PeriodicInsertedAtIndex(ComplexFunctionBlock cfbInitial, ComplexFunctionBlock cfbCurrent, PeriodicFunctionBlock pfb, List<PeriodicFunctionBlock> lstPFBs, short sIndex)
        {
            // Add this one to the list
            List<PeriodicFunctionBlock> finishedList = new List<PeriodicFunctionBlock>();
            // finishedList is rebuilt on each call from the block that just claimed sIndex plus
            // the list handed down, so blocks already in the chain are not pushed off the index
            // they just took.
            finishedList.Add(pfb);

            // If there's a provided list, add all
            if ((lstPFBs != null) && (lstPFBs.Count > 0))
            {
                finishedList.AddRange(lstPFBs);
            }

            // Look for blocks that use the index.
            foreach (FunctionBlock fb in cfbCurrent.FunctionBlocks)
            {
                if (fb is ComplexFunctionBlock)
                {
                    try
                    {
                        // Nested blocks are searched for the same index with the same chain;
                        // cfbInitial is carried along so a pushed block's follow-up search
                        // restarts from the top-level program.
                        PeriodicInsertedAtIndex(cfbInitial, (ComplexFunctionBlock)fb, pfb, finishedList, sIndex); // Do recursive search on the complex functionBlock's function blocks
                    }
                    catch { } // Do nothing
                }
                else if (fb is PeriodicFunctionBlock)
                {
                    try
                    {
                        PeriodicFunctionBlock _pfb = fb as PeriodicFunctionBlock;
                        if (_pfb.m_sIndex == sIndex)
                        {
                            // Use next index to avoid chain reaction of searches.
                            if (!finishedList.Contains(_pfb))
                            {
                                // Writes the field directly, bypassing the Index setter, so no
                                // nested push or register sync happens here; the setter syncs once
                                // afterwards.
                                _pfb.m_sIndex++;
                                // The pushed block now claims index+1, and the search restarts
                                // from the root, so the move cascades: when 2 is claimed, holders
                                // of 2 and 3 move to 3 and 4.
                                PeriodicInsertedAtIndex(cfbInitial, cfbInitial, _pfb, finishedList, _pfb.m_sIndex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error re-assigning input values to Periodic Blocks: {0}", ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Resync all Periodic Block indices using the sorted indices as their register. 
        /// </summary>
        protected static void SynchronizeRegisterValues()
        {
            // Registers become dense 0..n-1 in ascending Index order, so gaps disappear: indices
            // 0, 2 and 5 get Registers 0, 1 and 2. LINQ orderby is stable, so blocks with equal
            // indices keep their tree order.
            List<PeriodicFunctionBlock> PeriodicFuntionBlocks = GetPeriodicFunctionBlocks(MainWindow.Window.CurrentProgram.ComplexFunctionBlock);

            if (PeriodicFuntionBlocks.Count > 0)
            {
                var lstPFBs = from pfb in PeriodicFuntionBlocks
                              orderby pfb.Index
                              select pfb;

                int i = 0;
                foreach (PeriodicFunctionBlock pfb in lstPFBs)
                {
                    pfb.Register = i;
                    ++i;
                }
            }
        }

        #endregion // IndexAssignment

        public PeriodicFunctionBlock()
            : base()
        {
            m_strLongNamePrefix = "Per";
            m_strType = "Periodic";
            // Assigned through the setter, so the default name is made unique by EnsureUniqueName.
            Name = "Block";

            // Background
            m_color = Color.FromArgb(255, 207, 203, 183);

            // Index
            if ((MainWindow.Window != null) && (MainWindow.Window.CurrentProgram != null) && (MainWindow.Window.CurrentProgram.ComplexFunctionBlock != null))
            {
                // Assigned only when a program is open, because the setter reads the current
                // program; otherwise the index stays 0.
                Index = GetNextAvailableIndex(MainWindow.Window.CurrentProgram.ComplexFunctionBlock);
            }
            

            m_R1 = new Pin(this, PinType.ValueConsumer, "R1");

            m_R2 = new Pin(this, PinType.ValueConsumer, "R2");

            m_Trigger = new Pin(this, PinType.ValueConsumer, "T");

            // Output is a reference pin with no label, unlike the three value inputs.
            m_Output = new Pin(this, PinType.ReferenceConsumer);

            // Initialize and UpdatePinState run only after all four pins exist.
            Initialize();
            UpdatePinState();

        }

        internal override void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            // Draws nothing when block details are hidden. Otherwise it draws the base content,
            // then the operation label centered 68 scaled units down, then the two-line schedule
            // label at the left.
            if (MainWindow.Window.ShowBlockDetails)
            {
                double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

                base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

                FormattedText formattedText = FormatText(m_ePFBOperation.Description());
                // The width cap is a fixed 94 and is not multiplied by dScale, unlike the
                // positions.
                formattedText.MaxTextWidth = 94;
                double dTextWidth = formattedText.Width;

                // Centers the label: a block width of 120 and a text width of 60 place it 30 units
                // right of dOffsetX.
                dc.DrawText(formattedText, new Point(
                (dOffsetX) + (m_dWidth - dTextWidth) / 2, dOffsetY + 68 * dScale));

                switch (m_ePFBType)
                {
                    case PeriodicType.Interval:
                        formattedText = FormatText(String.Format("Interval:\n{0}", m_tsInterval.ToStringFormattedForDisplay()));
                        break;

                    case PeriodicType.Time:
                        formattedText = FormatText(String.Format("Time:\n{0}", m_tsInterval.ToStringFormattedForDisplay()));
                        break;

                    case PeriodicType.Triggered:
                        formattedText = FormatText("Triggered");
                        break;

                    // Reached only for a PeriodicType value outside the three named ones, which a
                    // cast from an archive can produce.
                    default:
                        formattedText = FormatText("");
                        break;
                }

                dTextWidth = formattedText.Width;
                formattedText.MaxLineCount = 2;
                dc.DrawText(formattedText, new Point((dOffsetX) + 30 * dScale, dOffsetY + 25 * dScale));

            }
        }

        /// <summary>
        /// We re-sort the periodic pins, Trigger is first, rather than 2nd...
        /// When we have the Trigger and R1 + R2, only render ONE pin on the left
        /// </summary>
        /// <param name="uiZeroBasedPinLocation"></param>
        /// <returns></returns>
        protected override double GetInputPinYValue(int uiZeroBasedPinLocation)
        {
            // With exactly two visible inputs, position 1 is drawn at the slot base uses for
            // position 2, leaving the middle slot empty.
            if (m_lstInputs.Count == 2 && uiZeroBasedPinLocation == 1)
            {
                // We are at R1, and the other pin is the trigger...  
                // Rather than render at index two (R2), render at index 0 (Trigger)...
                return base.GetInputPinYValue(2);
            }
            
            return base.GetInputPinYValue(uiZeroBasedPinLocation);
        }


        public List<Pin> GetInputsAsOrderedList()
        {
            List<Pin> inputs = new List<Pin>();

            // The order is fixed as Trigger, R1, R2 whatever the type or operation; Output is not
            // included.
            inputs.Add(Trigger);
            inputs.Add(R1);
            inputs.Add(R2);

            return inputs;
        }

        /// <summary>
        /// When the operation changes, update the R2 input's state reflect any changes made
        /// </summary>
        /// <param name="oldOperation"></param>
        public void UpdateR2PinState(PeriodicOperation oldOperation)
        {
            // Acts only on a move into or out of R1_R2_Out. Moving in, R2 becomes a reference pin,
            // so the connector whose Endpoint2 is R2 is deleted. Moving out, the connector whose
            // Endpoint1 is R2 is deleted. Either way R2's assignment is cleared before Initialize
            // runs.
            if ((oldOperation != PeriodicOperation.R1_R2_Out) && 
                (m_ePFBOperation == PeriodicOperation.R1_R2_Out))
            {
                // We are changing to R1, R2 -> Out...  
                // R2 Needs to be come an input...

                // Remove all connectors attached to antecedent
                if (this.Parent != null)
                {
                    foreach (FunctionBlock aConnector in this.Parent.FunctionBlocks)
                    {
                        if (aConnector is Connector)
                        {
                            if (this.m_R2 == ((Connector)aConnector).Endpoint2)
                            {
                                Parent.DeleteFunctionBlock(AssignedProgram, aConnector);
                                // Stops after the first match, so only one connector is removed.
                                break;
                            }
                        }
                    }
                }

                m_R2.Assignment = null;
                m_R2.PinType = PinType.ReferenceConsumer;
                Initialize();
            }
            else if ((oldOperation == PeriodicOperation.R1_R2_Out) &&
                (m_ePFBOperation != PeriodicOperation.R1_R2_Out))
            {
                // Remove all connector attached to R2...
                // Change R2 to be a value pin
                if (this.Parent != null)
                {
                    foreach (FunctionBlock aConnector in this.Parent.FunctionBlocks)
                    {
                        if (aConnector is Connector)
                        {
                            if (this.m_R2 == ((Connector)aConnector).Endpoint1)
                            {
                                Parent.DeleteFunctionBlock(AssignedProgram, aConnector);
                                break;
                            }
                        }
                    }
                }

                m_R2.Assignment = null;
                m_R2.PinType = PinType.ValueConsumer;
                Initialize();
            }

            // Re-space tiles if there is a complexfunctionblock assigned
            try
            {
                // Layout errors, such as a missing window or canvas, are logged and swallowed, so
                // the operation change itself stands.
                MainWindow.Window.CurrentProgramControl.Canvas.UpdateTiles();
                MainWindow.Window.CurrentProgramControl.Canvas.RerouteAllConnectors();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception while attempting layout: {0}", ex);
            }
        }

        /// <summary>
        /// R1 is required for every operation except None, R2 only for two-operand operations,
        /// Trigger only for the Triggered type, and Output always. Example: SQRT_R1 on an Interval
        /// block requires R1 and Output only.
        /// </summary>
        public override List<ValidationItem> ValidateFunctionBlock()
        {
            List<ValidationItem> lstRetVal = new List<ValidationItem>();
            bool bTriggerRequired = (PeriodicType.Triggered == this.PFBType);
            bool bR1Required = (PeriodicOperation.None != this.Operation);
            bool bOutputRequired = true;
            bool bR2Required = false;
            // R1_R2_Out is not listed here, so it falls to default and requires R2, like every
            // other two-operand or array operation.
            switch (this.Operation)
            {
                case PeriodicOperation.None:
                case PeriodicOperation.ABS_R1:
                case PeriodicOperation.SQRT_R1:
                case PeriodicOperation.DivBy_R1:
                case PeriodicOperation.OnesCompliment_R1:
                case PeriodicOperation.Not_R1:
                case PeriodicOperation.R1_Out:
                    bR2Required = false;
                    break;

                default:
                    bR2Required = true;
                    break;
            }

            // Each pin's configuration is checked whether or not it is required; ValidateItem
            // combines the two flags into its findings.
            bool bR1TypeCorrect = this.R1.IsFullyConfiguredNEW();
            bool bR2TypeCorrect = this.R2.IsFullyConfiguredNEW();
            bool bTriggerTypeCorrect = this.Trigger.IsFullyConfiguredNEW();
            bool bOutputTypeCorrect = this.Output.IsFullyConfiguredNEW();

            lstRetVal.AddRange(ValidateItem(this, R1, bR1Required, bR1TypeCorrect));
            lstRetVal.AddRange(ValidateItem(this, R2, bR2Required, bR2TypeCorrect));
            lstRetVal.AddRange(ValidateItem(this, Trigger, bTriggerRequired, bTriggerTypeCorrect));
            
            if (bOutputRequired && !bOutputTypeCorrect)
            {
                ValidationItem item = new ValidationItem(this, Output, true, "Output pin assignment required.");
                lstRetVal.Add(item);
            }
            if (!bOutputRequired)
            {
                String strMissingOrAdditional = string.Empty;
                if (bOutputTypeCorrect)
                {
                    strMissingOrAdditional = "Output pin is assigned but not required.";
                }
                else
                {
                    strMissingOrAdditional = "Output pin is not required.";
                }

                ValidationItem item = new ValidationItem(this, Output, bOutputRequired, strMissingOrAdditional);
                lstRetVal.Add(item);
            }

            return lstRetVal;
        }

        public override string HelpString()
        {
            return "Periodic block";
        }

        #region serialization

        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<PeriodicFunctionBlock>(strInstance, this);
        }

        /// <summary>
        /// Storing and loading use the same element names. On load, the pins are re-bound to this
        /// block and Output's label is cleared.
        /// </summary>
        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);
                ar.Write("R1", m_R1);
                ar.Write("R2", m_R2);
                ar.Write("T", m_Trigger);
                ar.Write("Output", m_Output);
                ar.Write("Type", (int)m_ePFBType);
                ar.Write("Operation", (int)m_ePFBOperation);
                ar.Write("Interval", m_tsInterval);
                ar.Write("Index", (int)m_sIndex);
            }
            else
            {
                int iReadInt = 0;

                base.SerializeBody(ar);
                ar.Read("R1", ref m_R1);
                m_R1.FunctionBlock = this;
                ar.Read ("R2", ref m_R2);
                m_R2.FunctionBlock = this;
                ar.Read("T", ref m_Trigger);
                m_Trigger.FunctionBlock = this;
                ar.Read ("Output", ref m_Output);
                m_Output.Label = "";
                m_Output.FunctionBlock = this;
                // ar.Read reports whether the element was found; an absent Type or Operation
                // leaves the current value in place.
                m_ePFBType = (ar.Read("Type", ref iReadInt)) ? (PeriodicType)iReadInt : m_ePFBType;
                m_ePFBOperation = (ar.Read("Operation", ref iReadInt)) ? (PeriodicOperation)iReadInt : m_ePFBOperation;
                
                // R2's type is switched here only for R1_R2_Out; in every other case R2 keeps the
                // type it was loaded with.
                if (m_ePFBOperation == PeriodicOperation.R1_R2_Out)
                {
                    m_R2.PinType = PinType.ReferenceConsumer;
                    Initialize();
                }
                ar.Read("Interval", ref m_tsInterval);
                // Index is read straight into the field, bypassing the setter, so loading causes
                // no collision push or register renumbering.
                ar.Read("Index", ref m_sIndex);

                // Fix pins since we switch back and forth A LOT in their definition
                CorrectPinInstanceValue(ar, m_Output);
                // Only Output, plus R2 when it is a reference pin for R1_R2_Out, are passed to
                // CorrectPinInstanceValue.
                if (m_ePFBOperation == PeriodicOperation.R1_R2_Out)
                {
                    CorrectPinInstanceValue(ar, m_R2);
                }

                UpdatePinState();
            }
        }



        /// <summary>
        /// Field order must match exactly between the write and read branches. The interval is
        /// split into days, hours, minutes, seconds and milliseconds, so ticks below one
        /// millisecond are lost on a round trip.
        /// </summary>
        public override void Serialize(TorbeFen.Archive ar)
        {
            base.Serialize(ar);

            if (ar.IsStoring)
            {
                ar.Write(m_R1);
                ar.Write(m_R2);
                ar.Write(m_Trigger);
                ar.Write(m_Output);
                // Enums are written as ints and cast back on read without range checks, so an
                // unknown number yields an unnamed enum value.
                ar.Write((int)m_ePFBType);
                ar.Write((int)m_ePFBOperation);
                ar.Write(m_tsInterval.Days);
                ar.Write(m_tsInterval.Hours);
                ar.Write(m_tsInterval.Minutes);
                ar.Write(m_tsInterval.Seconds);
                ar.Write(m_tsInterval.Milliseconds);
                // Written as a short and read back with ReadInt16, while the XML path stores it as
                // an int.
                ar.Write(m_sIndex);
            }
            else
            {
                ar.Read(ref m_R1);
                ar.Read(ref m_R2);
                ar.Read(ref m_Trigger);
                ar.Read(ref m_Output);
                m_R1.FunctionBlock = this;
                m_R2.FunctionBlock = this;
                m_Trigger.FunctionBlock = this;
                m_Output.FunctionBlock = this;

                Int32 iType = ar.ReadInt32();
                m_ePFBType = (PeriodicType)iType;

                Int32 iOperation = ar.ReadInt32();
                m_ePFBOperation = (PeriodicOperation)iOperation;

                // R2's pin type is set explicitly in both cases, so it always matches the loaded
                // operation.
                if (m_ePFBOperation == PeriodicOperation.R1_R2_Out)
                {
                    m_R2.PinType = PinType.ReferenceConsumer;
                }
                else
                {
                    m_R2.PinType = PinType.ValueConsumer;
                }

                Int32 iDays = ar.ReadInt32();
                Int32 iHours = ar.ReadInt32();
                Int32 iMinutes= ar.ReadInt32();
                Int32 iSeconds = ar.ReadInt32();
                Int32 iMilliSeconds = ar.ReadInt32();

                m_tsInterval = new TimeSpan(iDays, iHours, iMinutes, iSeconds, iMilliSeconds);
                // Restored straight into the field without the setter, so loading triggers no
                // index push or register renumbering.
                m_sIndex = ar.ReadInt16();

                UpdatePinState();
            }
        }
        #endregion // serialization

    }
}
