/*
 * Models one connection point of a function block. A PinType bit mask decides whether the pin
 * supplies or consumes a value or a reference. A consumer pin records the supplier it reads from
 * both as a Pin reference and as a full-name string used for saving. Before a connection is made,
 * CanConsumeNEW checks visibility, constant targets, circular references and type compatibility,
 * and ListConsumableBoundaryItemsNEW applies that check to every pin of a target block. Loading
 * fills only the assignment name, so ResolveAssignment has to run afterwards to turn it back into
 * a Pin. Locking a pin keeps the current program's locked-pin list in step under the debug list
 * lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using FunctionBlockDesigner.Extensions;
using TorbeFen;
using X_Series_Comm;

namespace FunctionBlockDesigner
{
    public class Pin : ISerialize, INotifyPropertyChanged
    {
        protected string m_strLabel = string.Empty;
        protected FunctionBlock m_parentFunctionBlock = null;
        protected PinType m_PinType = PinType.None;
        protected float? m_fValue = null;
        bool m_bIsLocked = false;
        protected float m_fLockedValue = 0.0f;
        /// <summary>
        /// Starts as a fresh address, so Address, Equals and GetHashCode have an object to work
        /// with before one is set or loaded.
        /// </summary>
        protected XSeriesAddress m_xsaAddress = new XSeriesAddress();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Full name of the assigned supplier pin, in the form Serialize writes. This is what
        /// survives loading, before ResolveAssignment turns it back into m_pinAssignment.
        /// </summary>
        protected string m_strAssignmentPinFullName = string.Empty;

        /// <summary>
        /// Resolved supplier pin for a consumer pin; it stays null until it is assigned or
        /// resolved.
        /// </summary>
        protected Pin m_pinAssignment = null;

        public string Label
        {
            get { return m_strLabel; }
            set { m_strLabel = value; }
        }

        /// <summary>
        /// Image path for the lock column, switching with IsLocked; the IsLocked setter also raises
        /// a change notice for this property so the icon refreshes.
        /// </summary>
        public string LockIcon
        {
            get
            {
                if (m_bIsLocked)
                    return "images\\Lock.gif";
                else return "images\\Empty.gif";
            }
        }

        public FunctionBlock FunctionBlock
        {
            get
            {
                return m_parentFunctionBlock;
            }
            // A null block is logged to the console but still stored.
            set
            {
                if (value == null)
                    System.Console.WriteLine("Null Block on Pin");

                m_parentFunctionBlock = value;
            }
        }

        public PinType PinType
        {
            get { return m_PinType; }
            set { m_PinType = value; }
        }

        /// <summary>
        /// Setting Value raises no PropertyChanged notice, unlike IsLocked, LockedValue and
        /// DebugValue.
        /// </summary>
        public float? Value
        {
            get { return m_fValue; }
            set { m_fValue = value; }
        }

        public bool IsLocked
        {
            get { return m_bIsLocked; }
            // Raises notices for IsLocked and LockIcon first. Then, only when a current program
            // with a locked-pin list exists, it adds or removes this pin so the list matches the
            // new state.
            set
            {
                m_bIsLocked = value;
                NotifyPropertyChanged("IsLocked");
                NotifyPropertyChanged("LockIcon");

                if (MainWindow.Window != null && MainWindow.Window.CurrentProgramControl != null
                    && MainWindow.Window.CurrentProgramControl.Program != null
                    && MainWindow.Window.CurrentProgramControl.Program.LockedPinList != null)
                {
                    // Contains goes through the Equals override, so any pin with the same label
                    // and address counts as already listed.
                    bool contains = MainWindow.Window.CurrentProgramControl.Program.LockedPinList.Contains(this);

                    //Added lock statement here to try to prevent an error that sometimes occurs when the debug engine is running and a pin's
                    //lock value is changed
                    bool lockTaken = false;
                    try
                    {
                        // The Enter overload with lockTaken lets the finally block release the
                        // monitor only when it was actually acquired.
                        System.Threading.Monitor.Enter(MainWindow.Window.CurrentProgramControl.Program.objDebugListLock, ref lockTaken);
                        if (m_bIsLocked && !contains)
                        {
                            MainWindow.Window.CurrentProgramControl.Program.LockedPinList.Add(this);
                            // The rebuild flag is raised only when the list really changed, here
                            // and in the removal branch below.
                            MainWindow.m_bRebuildDebugLists = true;
                        }
                        else if (!m_bIsLocked && contains)
                        {
                            MainWindow.Window.CurrentProgramControl.Program.LockedPinList.Remove(this);
                            MainWindow.m_bRebuildDebugLists = true;
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                            System.Threading.Monitor.Exit(MainWindow.Window.CurrentProgramControl.Program.objDebugListLock);
                    }
                }
            }
        }


        public float LockedValue
        {
            get { return m_fLockedValue; }
            // Raises its notice only when the new value differs from the stored one.
            set
            {
                if (m_fLockedValue != value)
                {
                    m_fLockedValue = value;
                    NotifyPropertyChanged("LockedValue");
                }
            }
        }

        public string FormattedValue
        {
            get
            {
                return m_fValue.ToStringNullSafe();
            }
        }

        /// <summary>
        /// Returns "Block:Label", or just the block name when the label is empty or is "Output"; it
        /// is empty when there is no block or the block has no name. For example, block Add1 with
        /// pin In1 gives "Add1:In1", and its Output pin gives "Add1".
        /// </summary>
        public string SerializeableName
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                if(FunctionBlock != null && !string.IsNullOrEmpty(FunctionBlock.Name))
                {
                    sb.Append(FunctionBlock.Name);
                    if(!string.IsNullOrEmpty(Label) && Label != "Output")
                    {
                        sb.AppendFormat(":{0}",Label);
                    }
                }
                return sb.ToString();
            }
        }
        /// <summary>
        /// Builds a dotted path from the label up through the parent chain and stops before the
        /// topmost ancestor. For example, pin In1 on block B, inside C, inside root D, pushes
        /// "In1", "B." and "C.", then stops at D and pops "C.B.In1".
        /// </summary>
        public string FullyQualifiedName
        {
            get
            {
                Stack<string> stack = new Stack<string>();
                string strFullyQualifiedName = "";

                stack.Push(m_strLabel);

                FunctionBlock parent = m_parentFunctionBlock;

                if (parent != null)
                {
                    while (parent != null)
                    {
                        // Only on the first pass, and only with an empty label, the block name
                        // gets no trailing dot, so the same chain gives "C.B".
                        if (stack.Count == 1 && m_strLabel.Length == 0)
                            stack.Push(parent.Name);
                        else
                            stack.Push(parent.Name + ".");

                        parent = parent.Parent;
                        // Breaking when the next parent has no parent of its own leaves that root
                        // out of the name; a block with no parent at all still appears.
                        if (parent == null || parent.Parent == null)
                            break;
                    }
                }

                StringBuilder builder = new StringBuilder();
                while (stack.Count > 0)
                {
                    builder.Append(stack.Pop());
                }

                strFullyQualifiedName = builder.ToString();
                return strFullyQualifiedName;
            }
        }

        #region action points

        #region validation
        protected bool IsAssigned()
        {
            return m_pinAssignment != null;
        }

        /// <summary>
        /// Only consumer pins hold an assignment, so only they are cleared. Both the saved name and
        /// the resolved reference are reset, so saving and a later resolve both see no assignment.
        /// </summary>
        public void ClearConsumerPinAssignment()
        {
            if (HasPinMask(PinType.ReferenceConsumer) || HasPinMask(PinType.ValueConsumer))
            {
                AssignmentOLD = string.Empty;
                Assignment = null;
            }
        }

        /// <summary>
        /// Two blocks count as visible to each other only when they share the same Parent,
        /// including both having no parent. A missing block on either side gives false.
        /// </summary>
        public bool IsVisible(FunctionBlock fb)
        {
            // You can only see siblings to your parent, not sibling X->levels 
            // up
            if (FunctionBlock == null || fb == null)
            {
                return false;
            }
            return fb.Parent == FunctionBlock.Parent;
        }

        /// <summary>
        /// True when every bit of pinType is set, so a pin carrying several flags matches each of
        /// them. PinType.None always matches, because it requires zero bits.
        /// </summary>
        public bool HasPinMask(PinType pinType)
        {
            return (m_PinType & pinType) == pinType;
        }

        /// <summary>
        /// Value consumers and reference suppliers count as inputs, while IsOutputPin counts value
        /// suppliers and reference consumers as outputs. A reference pin's direction is therefore
        /// the reverse of a value pin with the same role.
        /// </summary>
        public bool IsInputPin()
        {
            return HasPinMask(PinType.ValueConsumer) || HasPinMask(PinType.ReferenceSupplier);
        }

        public bool IsOutputPin()
        {
            return HasPinMask(PinType.ValueSupplier) || HasPinMask(PinType.ReferenceConsumer);
        }

        /// <summary>
        /// Uses exact equality, so a pin carrying ReferenceConsumer together with any other flag is
        /// not a periodic output.
        /// </summary>
        public bool IsPeriodicOutputPin()
        {
            return PinType == PinType.ReferenceConsumer;
        }

        /// <summary>
        /// XOR flips only the given bits: toggling a flag that is set clears it, and toggling one
        /// that is clear sets it.
        /// </summary>
        public void TogglePinType(PinType pinType)
        {
            m_PinType = m_PinType ^ pinType;
        }

        /// <summary>
        /// Maps each single consumer or supplier flag to its partner; any other value, including a
        /// combined mask, gives None.
        /// </summary>
        public static PinType GetCompatibleType(PinType pinType)
        {
            PinType result = PinType.None;

            switch (pinType)
            {
                case PinType.ReferenceConsumer:
                    result = PinType.ReferenceSupplier;
                    break;
                case PinType.ReferenceSupplier:
                    result = PinType.ReferenceConsumer;
                    break;
                case PinType.ValueConsumer:
                    result = PinType.ValueSupplier;
                    break;
                case PinType.ValueSupplier:
                    result = PinType.ValueConsumer;
                    break;
                default:
                    break;
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Returns whether this pin can consume pinTarget; if it cannot,
        /// strErrorMessage describes why.
        /// </summary>
        /// <param name="pinTarget"></param>
        /// <returns></returns>
        public bool CanConsumeNEW(Pin pinTarget, out string strErrorMessage)
        {
            strErrorMessage = string.Empty;

            if (pinTarget == null)
            {
                strErrorMessage = "No target pin was selected.";
                return false;
            }

            // When the target block is not visible, no branch runs and false is returned with an
            // empty error message.
            if (IsVisible(pinTarget.FunctionBlock))
            {
                // Constant targets are refused only when this pin writes out, that is, for an
                // output or periodic output pin.
                if (pinTarget.FunctionBlock is VariableFunctionBlock && (IsOutputPin() || IsPeriodicOutputPin()))
                {
                    VariableFunctionBlock varFbTarget = pinTarget.FunctionBlock as VariableFunctionBlock;
                    if (varFbTarget.Variable.IsConstant)
                    {
                        strErrorMessage = "The targeted block is defined as a constant.  Function blocks may not write their outputs to constant blocks.";
                        return false;
                    }
                }
                // Check if adjacent node has pin that points back to this pin's parent - prevent circular refs
                if (!IsCircularReferenceNEW(pinTarget.FunctionBlock))
                {
                    // Compatibility is one-way: this pin must be the consumer and the target the
                    // matching supplier, value to value or reference to reference.
                    if ((PinType & PinType.ValueConsumer) == PinType.ValueConsumer && (pinTarget.PinType & PinType.ValueSupplier) == PinType.ValueSupplier)
                        return true;
                    else if ((PinType & PinType.ReferenceConsumer) == PinType.ReferenceConsumer && (pinTarget.PinType & PinType.ReferenceSupplier) == PinType.ReferenceSupplier)
                        return true;

                    strErrorMessage = "The selected pin is incompatible with the targeted pin.";
                }
                else
                {
                    strErrorMessage = "Assigning this conection would cause a circular reference.";
                }
            }

            return false;
        }

        /// <summary>
        /// Convenience overload that discards the error text.
        /// </summary>
        public bool CanConsumeNEW(Pin pinTarget)
        {
            string strError;
            return CanConsumeNEW(pinTarget, out strError);
        }

        #region consumable boundary item list

        /// <summary>
        /// Wraps each pin of fbTarget that this pin can consume in a BoundaryItem, with the pin in
        /// ComplexPin and no Property. A null or unnamed target yields an empty list.
        /// </summary>
        public virtual List<BoundaryItem> ListConsumableBoundaryItemsNEW(FunctionBlock fbTarget)
        {
            List<BoundaryItem> lstConsumable = new List<BoundaryItem>();

            if (fbTarget != null && !string.IsNullOrEmpty(fbTarget.Name))
            {
                List<Pin> pins = fbTarget.GetPinList(false);
                foreach (Pin pin in pins)
                {
                    if (CanConsumeNEW(pin))
                    {
                        lstConsumable.Add(new BoundaryItem
                        {
                            Description = string.Empty,
                            FunctionBlockInstance = fbTarget,
                            Property = null,
                            ComplexPin = pin
                        });
                    }
                }
            }
            return lstConsumable;
        }

        #endregion

        /// <summary>
        /// A consumer pin is configured only once it holds a resolved assignment; supplier-only
        /// pins always count as configured. A pin whose assignment name was loaded but not yet
        /// resolved still counts as unconfigured.
        /// </summary>
        public bool IsFullyConfiguredNEW()
        {
            if ((HasPinMask(PinType.ValueConsumer) || HasPinMask(PinType.ReferenceConsumer)) && !IsAssigned())
                return false;

            return true;
        }

        /// <summary>
        /// Returns the block of the assigned supplier pin, or null when the pin is unassigned.
        /// </summary>
        public FunctionBlock GetAssignedFunctionBlockNEW()
        {
            if (IsAssigned())
                return this.Assignment.FunctionBlock;
            else
                return null;
        }

        /// <summary>
        /// Adds fbAssigned, then, depth first through each pin from GetInputs(true), the blocks
        /// those inputs are assigned to. A block already in the list stops the walk, which keeps a
        /// cycle from recursing forever. The listed complex, periodic, external, variable and
        /// boundary kinds are never added, so the walk never passes through them.
        /// </summary>
        protected void AddToCircularReferenceAssignmentTreeNEW(List<FunctionBlock> lstReferencedFBs, FunctionBlock fbAssigned)
        {
			if (fbAssigned != null && !lstReferencedFBs.Contains(fbAssigned) && !(fbAssigned is ComplexFunctionBlock)
				&& !(fbAssigned is PeriodicFunctionBlock) && !(fbAssigned is ExternalLocationFunctionBlock)
				&& !(fbAssigned is VariableFunctionBlock) && !(fbAssigned is ComplexReferenceInput)
				&& !(fbAssigned is ComplexReferenceOutput) && !(fbAssigned is ComplexValueInput) && !(fbAssigned is ComplexValueOutput))
            {
                lstReferencedFBs.Add(fbAssigned);

                // Pick each input pin for this FB, add any assignments to the list
                foreach (Pin pin in fbAssigned.GetInputs(true))
                {
                    // Each input pin follows its own assignment, because of the null argument, and
                    // adds to the same shared list.
                    lstReferencedFBs = pin.GetCircularReferenceAssignmentTreeNEW(lstReferencedFBs, null);
                }
            }
        }

        /// <summary>
        /// Returns the aggregate of fbInstance + all FBs assigned to all input pins of fbInstance.  
        /// This provides the list of all FBs "downstream" of the input to a FB/pin.
        /// </summary>
        /// <param name="lstReferencedFBs">If non-null the returned aggregate will also include this items</param>
        /// <param name="fbAssigned">Will result in lstReferencedFBs being returned UNLESS != null, in which case
        /// a tree traversal is triggered.</param>
        /// <returns></returns>
        protected List<FunctionBlock> GetCircularReferenceAssignmentTreeNEW(List<FunctionBlock> lstReferencedFBs, FunctionBlock fbAssigned)
        {
            // With no start block, the walk begins at this pin's own assignment, and only for a
            // consumer pin.
            if (fbAssigned == null)
            {
                if (IsAssigned() && (HasPinMask(PinType.ReferenceConsumer) || HasPinMask(PinType.ValueConsumer)))
                {
                    AddToCircularReferenceAssignmentTreeNEW(lstReferencedFBs, IsAssigned() ? this.Assignment.FunctionBlock : null);
                }
            }
            else
            {
                AddToCircularReferenceAssignmentTreeNEW(lstReferencedFBs, fbAssigned);
            }
            return lstReferencedFBs;
        }

        /// <summary>
        /// Walks from fb through everything its inputs are assigned to; the connection would close
        /// a loop if this pin's block turns up in that walk. For example, if block A wants to
        /// consume from B while an input of B is assigned from A, the walk from B reaches A and the
        /// result is true. Passing this pin's own block also gives true, unless that block is one
        /// of the skipped kinds, which are never found.
        /// </summary>
        public bool IsCircularReferenceNEW(FunctionBlock fb)
        {
            bool bIsCircRef = false;

            if (FunctionBlock != null)
            {
                List<FunctionBlock> lstAssignmentTree = new List<FunctionBlock>();
                lstAssignmentTree = GetCircularReferenceAssignmentTreeNEW(lstAssignmentTree, fb);

                if (lstAssignmentTree.Contains(FunctionBlock))
                {
                    bIsCircRef = true;
                }
            }

            return bIsCircRef;
        }

        /// <summary>
        /// Turns the loaded full name back into a Pin by looking it up on cfb with the partner
        /// supplier type, checking the value-consumer bit first. The result replaces the current
        /// assignment, even when it is null because nothing matched or the pin is not a consumer.
        /// </summary>
        public Pin ResolveAssignment(ComplexFunctionBlock cfb)
        {
            Pin pinResolved = null;

            if ((m_PinType & PinType.ValueConsumer) != 0)
            {
                string label = m_strAssignmentPinFullName;
                pinResolved = cfb.GetPin(m_strAssignmentPinFullName, PinType.ValueSupplier);
            }
            else if ((m_PinType & PinType.ReferenceConsumer) != 0)
            {
                pinResolved = cfb.GetPin(m_strAssignmentPinFullName, PinType.ReferenceSupplier);
            }

            m_pinAssignment = pinResolved;

            return pinResolved;
        }

        /// <summary>
        /// Built from the same label and address that Equals compares, so equal pins hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            // This might not be the greatest hash code func, but we do need them to be unique
            string pinString = string.Format(" {0}{1}", Label, Address.ToString());
            return pinString.GetHashCode();
        }

        /// <summary>
        /// Pins are equal when label and address match; the parent block is not compared, and list
        /// lookups such as LockedPinList.Contains rely on this.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool returnValue = false;

            if (obj is Pin)
            {
                Pin p = obj as Pin;
                if (Label == p.Label &&
                    Address.Equals(p.Address))
                {
                    returnValue = true;
                }
            }
            return returnValue;
        }

        #endregion

        public override string ToString()
        {
            return Label;
        }

        public string ToShortName()
        {
            return ToString();
        }

        /// <summary>
        /// Uses the same "Block:Label" form as SerializeableName, but keeps an "Output" label. This
        /// is the form Serialize writes for an assignment.
        /// </summary>
        public string ToFullName()
        {
            string result = "";
            if (FunctionBlock != null && !string.IsNullOrEmpty(FunctionBlock.Name))
            {
                if (!string.IsNullOrEmpty(ToShortName()))
                {
                    result = string.Format("{0}:{1}", FunctionBlock.Name, ToShortName());
                }
                else
                {
                    result = FunctionBlock.Name;
                }
            }
            return result;
        }

        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// The setter never stores null: a null value is replaced by a new address.
        /// </summary>
        public XSeriesAddress Address
        {
            get { return m_xsaAddress; }
            set
            {
                if (value != null)
                {
                    m_xsaAddress = value;
                }
                else
                {
                    m_xsaAddress = new XSeriesAddress();
                }
            }
        }

        /// <summary>
        /// Raw assignment name, filled on load and read by ResolveAssignment. Setting Assignment
        /// does not update it, so Serialize writes the name from Assignment instead.
        /// </summary>
        public string AssignmentOLD
        {
            get { return m_strAssignmentPinFullName; }
            set { m_strAssignmentPinFullName = value; }
        }
        public Pin Assignment
        {
            get { return m_pinAssignment; }
            set { m_pinAssignment = value; }
        }

        private object m_DebugValue = null;
        /// <summary>
        /// Raises the DebugValue notice on every set, even when the value is unchanged.
        /// </summary>
        public object DebugValue
        {
            get { return m_DebugValue; }
            set
            {
                m_DebugValue = value;
                NotifyPropertyChanged("DebugValue");
            }
        }

        /// <summary>
        /// Fields are written and read in the same order: label, address, pin type as an int, then
        /// the assignment name, which is empty when unassigned. Loading fills only the name and
        /// leaves the Pin reference untouched until ResolveAssignment runs.
        /// </summary>
        public virtual void Serialize(Archive ar)
        {
            if (ar.IsStoring)
            {
                ar.Write(m_strLabel);
                ar.Write(m_xsaAddress);
                ar.Write((int)m_PinType);

                if (m_pinAssignment != null)
                    ar.Write(m_pinAssignment.ToFullName());
                else
                    ar.Write("");
            }
            else
            {
                m_strLabel = ar.ReadString();
                m_xsaAddress = ar.Read<XSeriesAddress>();
                int literalType = ar.ReadInt32();
                m_PinType = (PinType)literalType;
                m_strAssignmentPinFullName = ar.ReadString();
            }
        }


        /// <summary>
        /// Leaves the label empty, the type None and the block unset.
        /// </summary>
        public Pin()
        {
        }

        public Pin(FunctionBlock block, PinType pinTypeMask, string strLabel)
        {
            m_parentFunctionBlock = block;
            m_strLabel = strLabel;
            m_PinType = pinTypeMask;
        }

        /// <summary>
        /// Leaves the label empty, so SerializeableName, ToFullName and FullyQualifiedName use the
        /// block name alone.
        /// </summary>
        public Pin(FunctionBlock block, PinType pinTypeMask)
        {
            m_parentFunctionBlock = block;
            m_PinType = pinTypeMask;
        }
    }
}
