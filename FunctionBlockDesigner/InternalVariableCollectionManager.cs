using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Used by clients to manage a bindable collection of InternalVariables.
    /// </summary>
    public class InternalVariableCollectionManager
    {
        public delegate void EnumerateInternalVariablesDelegate(InternalVariable variable);

        /// <summary>
        /// This is the bindable collection that UI clients should bind to.  It holds
        /// only the assigned variables.
        /// </summary>
        public ObservableCollection<InternalVariable> BindableVars
        {
            get { return m_lstBindableVars; }
        }

        /// <summary>
        /// This is the underlying collection that we manage, modify, etc.  This collection is
        /// not directly bindable.
        /// </summary>
        public ObservableCollection<InternalVariable> m_lstVars = new ObservableCollection<InternalVariable>();
        public ObservableCollection<InternalVariable> m_lstBindableVars = new ObservableCollection<InternalVariable>();

        System.Threading.ReaderWriterLockSlim m_lock_lstVars = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.SupportsRecursion);

        private string m_strColor1 = "Lavender";
        private string m_strColor2 = "White";

        /// <summary>
        /// Public constructor
        /// </summary>
        public InternalVariableCollectionManager()
        {

        }

        /// <summary>
        /// Update the arraydotregisters
        /// </summary>
        public void UpdateArrayDotRegisters()
        {
            // Arrays are numbered from 200 upward. A new array number starts only when an assigned
            // variable is followed by one that is not in the same array. For example, two
            // variables in array A followed by one in array B are labelled 200.0, 200.1 and 201.0.
            int arrayNum = 200; // starting array number
            int registerNum = 0;

            InternalVariable prevVar = null;

            foreach (InternalVariable var in this.m_lstVars)
            {
                // The array number only advances after an assigned variable. A variable that
                // follows an unassigned one therefore stays in the current array and continues its
                // register count.
                if (prevVar != null && prevVar.IsAssigned)
                {
                    if (!var.HasSameArray(prevVar))
                    {
                        arrayNum++;
                        registerNum = 0;
                    }
                }

                // Unassigned variables get no ArrayDotRegister and do not consume a register
                // number. Any label they were given earlier is left unchanged.
                if (var.IsAssigned)
                {
                    var.ArrayDotRegister = string.Format("{0}.{1}", arrayNum, registerNum);
                    ++registerNum;
                }

                prevVar = var;
            }
        }

        /// <summary>
        /// This repeats the numbering walk of UpdateArrayDotRegisters and rewrites every label
        /// along the way. Both methods must keep the same numbering rules, or the returned position
        /// will disagree with the displayed labels.
        /// </summary>
        public void GetArrayAndRegister(InternalVariable var, out int iReturnedArrayNum,
            out int iReturnedRegNum)
        {
            // Both outputs stay 0 when var is null, unassigned, or not in the list, so the caller
            // cannot tell a miss from a real position.
            iReturnedArrayNum = 0;
            iReturnedRegNum = 0;

            if (var != null)
            {
                int arrayNum = 200; // starting array number
                int registerNum = 0;

                InternalVariable prevVar = null;

                foreach (InternalVariable loopVar in this.m_lstVars)
                {
                    if (prevVar != null && prevVar.IsAssigned)
                    {
                        if (!loopVar.HasSameArray(prevVar))
                        {
                            arrayNum++;
                            registerNum = 0;
                        }
                    }

                    if (loopVar.IsAssigned)
                    {
                        loopVar.ArrayDotRegister = string.Format("{0}.{1}", arrayNum, registerNum);

                        // Matching uses Equals, not reference identity. If several entries compare
                        // equal, the last one wins.
                        if (loopVar.Equals(var))
                        {
                            // then this is the variable we want to edit!
                            iReturnedArrayNum = arrayNum;
                            iReturnedRegNum = registerNum;
                        }

                        ++registerNum;
                    }

                    prevVar = loopVar;
                }
            }
        }

        /// <summary>
        /// Variables with a null or empty ArrayName are skipped. Each accepted variable goes
        /// through AddVar, so it is grouped next to existing members of its array rather than
        /// appended.
        /// </summary>
        public void AddDistinctVars(IEnumerable<InternalVariable> lstIV)
        {
            foreach (InternalVariable variable in lstIV)
            {
                // within this scenario (i.e. a generated fbd in the EZ UISDesigner), we'll 
                // get variables that have empty array name's which we cannot add.  
                if (!string.IsNullOrEmpty(variable.ArrayName))
                {
                    AddVar(variable);
                }
            }

            // Then resync our bindable collection
            SynchBindableVars();

            // AddVar already renumbers after every add. This final pass covers the case where
            // nothing was added.
            UpdateArrayDotRegisters();
        }

        /// <summary>
        /// This rebuilds the bindable list from scratch on every change. The write lock is
        /// recursive, so the callers below can call this while already holding it.
        /// </summary>
        protected void SynchBindableVars()
        {
            m_lock_lstVars.EnterWriteLock();
            try
            {
                m_lstBindableVars.Clear();

                // Then copy the managed stuff
                int iColorInd = 0;
                // The header starts empty and tracks the ArrayName, VarType and PersistValue of
                // the current run of assigned variables. A change in any of the three starts a new
                // colour group.
                InternalVariable simulatedHeader = new InternalVariable();
                foreach (InternalVariable ivar in m_lstVars)
                {
                    // By definition, we only need to deal with assigned variables because this 
                    // bindable collection is used for debug output now and you cannot 
                    // debug unassigned variables (there are no array/registers)
                    if (ivar.IsAssigned)
                    {
                        // Add color to them so that we can target the consecutive
                        // variables with the same color.
                        if ((simulatedHeader.ArrayName != ivar.ArrayName) || (simulatedHeader.VarType != ivar.VarType) ||
                            (simulatedHeader.PersistValue != ivar.PersistValue))
                        {
                            // New head
                            simulatedHeader.ArrayName = ivar.ArrayName;
                            simulatedHeader.VarType = ivar.VarType;
                            simulatedHeader.PersistValue = ivar.PersistValue;
                            // The counter starts at 0 and the first group brings it to 1, so the
                            // first group gets m_strColor2. After that the groups alternate
                            // between the two colours.
                            ++iColorInd;
                        }

                        ivar.BackgroundColor = ((iColorInd % 2) == 0) ? m_strColor1 : m_strColor2;
                        m_lstBindableVars.Add(ivar);
                    }
                }

            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }
        }

        public void Clear()
        {
            m_lock_lstVars.EnterWriteLock();
            try
            {
                m_lstVars.Clear(); // dump internal collection
                m_lstBindableVars.Clear(); // dump exposed collection
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }
        }

        /// <summary>
        /// The index refers to m_lstVars, which includes unassigned variables. It is not an index
        /// into BindableVars.
        /// </summary>
        public void RemoveAt(int index)
        {
            m_lock_lstVars.EnterWriteLock();
            try
            {
                m_lstVars.RemoveAt(index);
                // Refresh our internal collections now
                SynchBindableVars();
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            // Renumbering happens after the lock is released. Callers that already hold the lock,
            // such as MoveUp, still renumber while the lock is held.
            UpdateArrayDotRegisters();
        }

        /// <summary>
        /// Enumerates the internal variables of this flow-program
        /// and invokes the callback function with each such InternalVariable
        /// </summary>
        public void EnumerateVariables(EnumerateInternalVariablesDelegate callback)
        {
            // The read lock is held for the whole enumeration. With the recursion policy used
            // here, a callback that tries to take the write lock throws LockRecursionException.
            m_lock_lstVars.EnterReadLock();
            try
            {
                foreach (InternalVariable iv in m_lstVars)
                {
                    callback(iv);
                }
            }
            finally
            {
                m_lock_lstVars.ExitReadLock();
            }
        }

        public void InsertVar(int iIndex, InternalVariable iv)
        {
            m_lock_lstVars.EnterWriteLock();
            try
            {
                this.m_lstVars.Insert(iIndex, iv);

                // Refresh our internal collections now
                SynchBindableVars();
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            UpdateArrayDotRegisters();
        }

        public void AddVar(InternalVariable iv)
        {
            m_lock_lstVars.EnterWriteLock();
            try
            {
                // By default, put new variables at the end of the collection.
                // However, for array-continuation, insert the variable
                // in the correct location by scanning through the collection and inserting
                // it where the last element wiht matching array-name gets left at
                bool bHasArrayName = false;
                // This flag records whether the element just scanned belongs to iv's array. The
                // loop stops at the first element after that array's run, so iCount ends up as the
                // index just past the run.
                bool bHasArrayNameInLastLocation = false;

                int iCount = 0;
                foreach (InternalVariable loopvar in m_lstVars)
                {
                    if (loopvar.HasSameArray(iv))
                    {
                        bHasArrayName = true;
                        bHasArrayNameInLastLocation = true;
                    }
                    else
                    {
                        bHasArrayNameInLastLocation = false;
                    }

                    // This stops only after leaving the first run of matching variables. A later,
                    // separate run of the same array is never considered.
                    if (bHasArrayName && !bHasArrayNameInLastLocation)
                    {
                        break;
                    }

                    ++iCount;
                }


                // If no variable shares iv's array, the new variable is appended at the end.
                if (!bHasArrayName)
                {
                    // Then just add to end of list
                    this.m_lstVars.Add(iv);

                    // Refresh our internal collections now
                    SynchBindableVars();
                }
                else
                {
                    // Perform an 'insertish' type function here since iCount has
                    // recorded the last location to insert to
                    InsertVar(iCount, iv);
                }
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            UpdateArrayDotRegisters();
        }

        /// <summary>
        /// Only the first entry that compares equal to iv is removed. If nothing matches, the list
        /// is unchanged but it is still resynchronised and renumbered.
        /// </summary>
        public void DeleteVar(InternalVariable iv)
        {
            m_lock_lstVars.EnterWriteLock();
            try
            {
                this.m_lstVars.Remove(iv);

                // Refresh our internal collections now
                SynchBindableVars();
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            UpdateArrayDotRegisters();
        }

        /// <summary>
        /// iSelectedIndex is a position that excludes the leading unassigned variables, so it is
        /// offset by NumInitalUnassigned. A move up is allowed only within the same ArrayName. An
        /// index past the end throws.
        /// </summary>
        public bool CanMoveUp(int iSelectedIndex)
        {
            bool bResult = false;

            m_lock_lstVars.EnterWriteLock();
            try
            {
                // if there is a selection, and if we are to move it up, then...
                if (iSelectedIndex >= 0)
                {
                    // Don't allow move up/down commands for empty collections
                    if (this.m_lstVars.Count > 1)
                    {
                        int iNumInitUnassigned = NumInitalUnassigned();
                        InternalVariable ivSelected = this.m_lstVars[iSelectedIndex + iNumInitUnassigned];

                        // The first visible entry cannot move up.
                        if (iSelectedIndex > 0)
                        {
                            // Compare the to vars
                            InternalVariable ivPrevious = this.m_lstVars[((iSelectedIndex - 1) + iNumInitUnassigned)];

                            if (ivPrevious.ArrayName == ivSelected.ArrayName)
                            {
                                bResult = true;
                            }
                        }
                    }
                }
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            return bResult;
        }

        /// <summary>
        /// This swaps the selected variable with its predecessor by inserting a copy above it and
        /// then removing the original. After the insert, the original has shifted down by one,
        /// hence the +1 in the RemoveAt index.
        /// </summary>
        public bool MoveUp(int iSelectedIndex)
        {
            bool bResult = false;

            m_lock_lstVars.EnterWriteLock();
            try
            {
                // if there is a selection, and if we are to move it up, then...
                if (iSelectedIndex >= 0)
                {
                    // Don't allow move up/down commands for empty collections
                    if (this.m_lstVars.Count > 1)
                    {
                        int iNumInitUnassigned = NumInitalUnassigned();
                        InternalVariable ivSelected = this.m_lstVars[iSelectedIndex + iNumInitUnassigned];
                        bool bCanMove = false;

                        if (iSelectedIndex > 0)
                        {
                            // Compare the to vars
                            InternalVariable ivPrevious = this.m_lstVars[((iSelectedIndex - 1) + iNumInitUnassigned)];

                            if (ivPrevious.ArrayName == ivSelected.ArrayName)
                            {
                                bCanMove = true;
                            }
                        }

                        // The move is made only under the same condition that CanMoveUp checks.
                        if (bCanMove)
                        {
                            InsertVar(iSelectedIndex - 1 + iNumInitUnassigned, ivSelected);
                            RemoveAt(iSelectedIndex + 1 + iNumInitUnassigned);

                            bResult = true;
                        }
                    }
                }
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            return bResult;
        }

        /// <summary>
        /// Call before moving any variables around...
        /// </summary>
        public int NumInitalUnassigned()
        {
            int iResult = 0;
            foreach (InternalVariable iv in m_lstVars)
            {
                if (!iv.IsAssigned)
                {
                    iResult++;
                }
                else
                {
                    break;
                }
            }

            return iResult;
        }

        /// <summary>
        /// This moves the whole array group containing the selection past the neighbouring group
        /// and returns the adjusted selection index. The group is taken from the first contiguous
        /// run of the selected variable's array.
        /// </summary>
        public int MoveArray(int iSelectedIndex, bool bMoveUp)
        {
            int iNewSelectedIndex = iSelectedIndex;

            // if there is a selection, and if we are to move it up, then...
            if ((bMoveUp && CanMoveArrayUp(iSelectedIndex)) || (!bMoveUp && CanMoveArrayDown(iSelectedIndex)))
            {
                m_lock_lstVars.EnterWriteLock();
                try
                {
                    // From here on, iSelectedIndex is reused as an absolute list position: it is
                    // overwritten below with the first index of the selected group.
                    if (iSelectedIndex >= 0)
                    {
                        // Don't allow move up/down commands for empty collections
                        if (this.m_lstVars.Count > 1)
                        {
                            int iNumInitUnassigned = NumInitalUnassigned();
                            InternalVariable ivSelected = this.m_lstVars[iSelectedIndex + iNumInitUnassigned];

                            InternalVariable ivPredecessor = null;
                            InternalVariable ivSuccessor = null;

                            bool bHasPredecessor = false;
                            int iSuccessor = 0;

                            int iSelectedCount = 0; // count of elements with same array-name at selected
                            int iSuccCount = 0; // count of elements with same array-name at iSuccessor

                            int iCurLocation = 0;

                            foreach (InternalVariable iv in this.m_lstVars)
                            {
                                // When moving down, iSuccessor is set to the first element after
                                // the selected group begins that is not in that group. iSuccCount
                                // counts every element in the list that shares the successor's
                                // array, including later runs.
                                if (bHasPredecessor && !bMoveUp)
                                {
                                    // compute the successor location
                                    if (ivSuccessor == null)
                                    {
                                        if (!iv.HasSameArray(ivPredecessor))
                                        {
                                            ivSuccessor = iv;
                                            iSuccessor = iCurLocation;
                                        }
                                    }

                                    if ((ivSuccessor != null) && (ivSuccessor.HasSameArray(iv)))
                                    {
                                        // has same array-name - increment the count
                                        ++iSuccCount;
                                    }
                                }


                                if (iv.HasSameArray(ivSelected))
                                {
                                    if (!bHasPredecessor)
                                    {
                                        iSelectedIndex = iCurLocation;
                                        ivPredecessor = iv;
                                        bHasPredecessor = true;
                                    }

                                    ++iSelectedCount;
                                }

                                // When moving up, this tracks the start of the last run before the
                                // selected group, which is where the group will be inserted.
                                if (!bHasPredecessor && bMoveUp)
                                {
                                    if (ivSuccessor != null)
                                    {
                                        if (!ivSuccessor.HasSameArray(iv))
                                        {
                                            // current location is the new predecessor
                                            iSuccessor = iCurLocation;
                                            ivSuccessor = iv;
                                        }
                                    }
                                    else
                                    {
                                        // current location is the new predecessor
                                        iSuccessor = iCurLocation;
                                        ivSuccessor = iv;
                                    }
                                }

                                ++iCurLocation;
                            }

                            if (bMoveUp)
                            {
                                // Each element is removed from the front of the group and inserted
                                // after the ones already placed, which keeps the group's order.
                                // For example, with the group at 5..6 and the predecessor run
                                // starting at 3, element 5 goes to 3 and element 6 goes to 4.
                                for (int i = 1; i <= iSelectedCount; i++)
                                {
                                    // remove from position and insert at predecessor
                                    InternalVariable ivMove = this.m_lstVars[iSelectedIndex + i - 1];
                                    this.m_lstVars.RemoveAt(iSelectedIndex + i - 1);
                                    this.m_lstVars.Insert(iSuccessor + i - 1, ivMove);
                                }

                                // The selection shifts up by the distance between the group's
                                // start and the predecessor run's start.
                                iNewSelectedIndex -= iSelectedIndex - iSuccessor;
                            }
                            else
                            {
                                // The front element is removed and reinserted after the successor
                                // group each time, so the group keeps its order. For example, a
                                // group of 2 at 0 followed by 3 successors ends up at positions
                                // 3..4.
                                for (int i = 1; i <= iSelectedCount; i++)
                                {
                                    // remove from position and insert after the successor array
                                    InternalVariable ivMove = this.m_lstVars[iSelectedIndex];
                                    this.m_lstVars.RemoveAt(iSelectedIndex);
                                    this.m_lstVars.Insert(iSelectedIndex + iSuccCount + iSelectedCount - 1, ivMove);
                                }

                                iNewSelectedIndex += iSuccCount;
                            }

                            SynchBindableVars();
                        }
                    }
                }
                finally
                {
                    m_lock_lstVars.ExitWriteLock();
                }

                UpdateArrayDotRegisters();
            }

            return iNewSelectedIndex;
        }

        public bool CanMoveDown(int iSelectedIndex)
        {
            bool bResult = false;

            m_lock_lstVars.EnterWriteLock();
            try
            {
                // if there is a selection, and if we are to move it up, then...
                if (iSelectedIndex >= 0)
                {
                    // Don't allow move up/down commands for empty collections
                    if (this.m_lstVars.Count > 1)
                    {
                        int iNumInitUnassigned = NumInitalUnassigned();
                        InternalVariable ivSelected = this.m_lstVars[iSelectedIndex + iNumInitUnassigned];

                        if (this.m_lstVars.Count > ((iSelectedIndex + 1) + iNumInitUnassigned))
                        {
                            // Compare the to vars
                            InternalVariable ivNext = this.m_lstVars[iSelectedIndex + iNumInitUnassigned + 1];

                            if (ivNext.ArrayName == ivSelected.ArrayName)
                            {
                                bResult = true;
                            }
                        }
                    }
                }
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            return bResult;
        }

        public bool MoveDown(int iSelectedIndex)
        {
            bool bResult = false;

            m_lock_lstVars.EnterWriteLock();
            try
            {
                // if there is a selection, and if we are to move it up, then...
                if (iSelectedIndex >= 0)
                {
                    // Don't allow move up/down commands for empty collections
                    if (this.m_lstVars.Count > 1)
                    {
                        int iNumInitUnassigned = NumInitalUnassigned();
                        InternalVariable ivSelected = this.m_lstVars[iSelectedIndex + iNumInitUnassigned];
                        bool bCanMove = false;

                        if (this.m_lstVars.Count > ((iSelectedIndex + 1) + iNumInitUnassigned))
                        {
                            // Compare the to vars
                            InternalVariable ivNext = this.m_lstVars[iSelectedIndex + iNumInitUnassigned + 1];

                            if (ivNext.ArrayName == ivSelected.ArrayName)
                            {
                                bCanMove = true;
                            }
                        }

                        if (bCanMove)
                        {
                            InsertVar(iSelectedIndex + iNumInitUnassigned + 2, ivSelected);
                            RemoveAt(iSelectedIndex + iNumInitUnassigned);

                            bResult = true;
                        }
                    }
                }
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            return bResult;
        }

        /// <summary>
        /// This maps a debug address back to a variable by counting arrays from 200 and registers
        /// within each array, over assigned variables only.
        /// </summary>
        public InternalVariable ComputeVarEntryFromValueXSA(X_Series_Comm.XSeriesAddress xsa)
        {
            InternalVariable result = null;

            m_lock_lstVars.EnterReadLock();
            try
            {
                // Given a normalized value xsa, use the state of the selected
                // variable to determine the correct debug-array value and file the registers from the
                // selected variable.  This can then be bound to our debug variables list to
                // select the current variable entry.
                try
                {
                    // Addresses with an array below 200 never match and return null.
                    if (xsa.Array >= 200)
                    {
                        int iVarArrayCount = (int)xsa.Array - 200; // 0 based returned array count
                        int iVarRegisterCount = xsa.Register;

                        // First, compute our local position index.
                        int iCurArrayCount = 0;
                        int iCurRegisterCount = 0;
                        InternalVariable ivPrevious = null;
                        foreach (InternalVariable ivv in this.m_lstVars)
                        {
                            // Count the current array and registers as UpdateArrayDotRegisters
                            // labels them, so an unassigned variable in between changes nothing.
                            if (ivPrevious != null && ivPrevious.IsAssigned)
                            {
                                if (!ivv.HasSameArray(ivPrevious))
                                {
                                    iCurArrayCount++;
                                    iCurRegisterCount = 0;
                                }
                            }

                            // only interested in assigned variables
                            if (ivv.IsAssigned)
                            {
                                if ((iCurArrayCount == iVarArrayCount) && (iCurRegisterCount == iVarRegisterCount))
                                {
                                    // found it!
                                    result = ivv;
                                    break;
                                }
                                iCurRegisterCount++;
                            }

                            ivPrevious = ivv;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catch errors in the case of mangled or unexpected data.
                    Console.WriteLine("Unable to compute internal variable location: {0}", e.ToString());
                }
            }
            finally
            {
                m_lock_lstVars.ExitReadLock();
            }

            // Doesn't find anything or result is incorrectly setup
            return result;
        }

        /// <summary>
        /// Moving a group up is allowed only when the run just before the selected group is
        /// assigned. This keeps assigned groups from moving above the leading unassigned variables.
        /// </summary>
        public bool CanMoveArrayUp(int iSelectedIndex)
        {
            bool bResult = false;

            m_lock_lstVars.EnterWriteLock();
            try
            {
                // if there is a selection, and if we are to move it up, then...
                if (iSelectedIndex >= 0)
                {
                    // Don't allow move up/down commands for empty collections
                    if (this.m_lstVars.Count > 1)
                    {
                        int iNumInitUnassigned = NumInitalUnassigned();
                        InternalVariable ivSelected = this.m_lstVars[iSelectedIndex + iNumInitUnassigned];

                        InternalVariable ivMax = null;
                        InternalVariable ivPreviousMax = null;

                        bool bIncrementingMax = false;

                        foreach (InternalVariable ivLoop in this.m_lstVars)
                        {
                            if (ivLoop.HasSameArray(ivSelected))
                            {
                                if (!bIncrementingMax)
                                {
                                    ivMax = ivLoop;
                                    bIncrementingMax = true;
                                }
                            }

                            if (!bIncrementingMax)
                            {
                                if (ivPreviousMax == null)
                                {
                                    ivPreviousMax = ivLoop;
                                }
                                else
                                {
                                    if (!ivPreviousMax.HasSameArray(ivLoop))
                                    {
                                        ivPreviousMax = ivLoop;
                                    }
                                }
                            }
                        }

                        // When the selected group is first in the list, there is no previous run
                        // and the result stays false.
                        if(ivPreviousMax != null)
                            if (ivPreviousMax.IsAssigned)
                            {
                                // Then we are not the first group of variables...
                                bResult = true;
                            }
                    }
                }
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            return bResult;
        }

        /// <summary>
        /// Moving a group down is allowed only when an assigned variable from a different array
        /// follows the first run of the selected group.
        /// </summary>
        public bool CanMoveArrayDown(int iSelectedIndex)
        {
            bool bResult = false;

            m_lock_lstVars.EnterWriteLock();
            try
            {
                // if there is a selection, and if we are to move it up, then...
                if (iSelectedIndex >= 0)
                {
                    // Don't allow move up/down commands for empty collections
                    if (this.m_lstVars.Count > 1)
                    {
                        int iNumInitUnassigned = NumInitalUnassigned();
                        InternalVariable ivSelected = this.m_lstVars[iSelectedIndex + iNumInitUnassigned];

                        InternalVariable ivMax = null;
                        InternalVariable ivFirstDifferentArray = null;

                        bool bFoundMax = false;

                        foreach (InternalVariable ivLoop in this.m_lstVars)
                        {
                            if (bFoundMax)
                            {
                                if (ivFirstDifferentArray == null)
                                {
                                    if (!ivLoop.HasSameArray(ivMax))
                                    {
                                        ivFirstDifferentArray = ivLoop;
                                    }
                                }
                            }

                            if (ivLoop.HasSameArray(ivSelected))
                            {
                                if (!bFoundMax)
                                {
                                    ivMax = ivLoop;
                                    bFoundMax = true;
                                }
                            }
                                
                        }


                        if (ivFirstDifferentArray != null)
                            if (ivFirstDifferentArray.IsAssigned)
                            {
                                // Then we are not the last group of variables...
                                bResult = true;
                            }
                    }
                }
            }
            finally
            {
                m_lock_lstVars.ExitWriteLock();
            }

            return bResult;
        }
    }

    /// <summary>
    /// Equality comparer for internal variables; it delegates to the variables' own
    /// Equals and GetHashCode methods.
    /// </summary>
    public class InternalVariableComparer : IEqualityComparer<InternalVariable>
    {
        public InternalVariableComparer()
        {

        }

        #region IEqualityComparer<InternalVariable> Members

        /// <summary>
        /// x must not be null, because its own Equals is called.
        /// </summary>
        public bool Equals(InternalVariable x, InternalVariable y)
        {
            return x.Equals(y);
        }

        public int GetHashCode(InternalVariable obj)
        {
            return obj.GetHashCode();
        }

        #endregion
    }
}
