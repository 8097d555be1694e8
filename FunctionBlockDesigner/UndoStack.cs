using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// More Robust Stack that protects push and pop
    /// </summary>
    public class UndoStack
    {
        /// <summary>
        /// Upper bound on stored snapshots; on the push that would exceed it, the oldest snapshot
        /// is dropped first.
        /// </summary>
        private const int c_iUndoNumberMax = 50;

        /// <summary>
        /// Index 0 of the enumeration is the newest snapshot, because Stack enumerates from the
        /// top.
        /// </summary>
        public Stack<MemoryStream> m_stkUndoStreams = new Stack<MemoryStream>();
        private object m_objLock = new object();

        public UndoStack()
        {
        }

        public void Clear()
        {
            if (m_stkUndoStreams != null)
            {
                m_stkUndoStreams.Clear();
            }
        }

        /// <summary>
        /// Push the Stream onto the stack.
        /// </summary>
        /// <param name="stream">!= null</param>
        public void Push(MemoryStream stream)
        {
            lock (m_objLock)
            {
                if (m_stkUndoStreams == null)
                {
                    m_stkUndoStreams = new Stack<MemoryStream>();
                }

                if (m_stkUndoStreams != null && stream != null)
                {
                    // Protect against memory errors by keeping # of undos to a reasonable max
                    if (m_stkUndoStreams.Count >= c_iUndoNumberMax)
                    {
                        // Reverse lists the stack oldest first; Skip(1) drops the oldest entry,
                        // and rebuilding a Stack from that order puts the newest snapshot back on
                        // top. With 50 entries this leaves 49 before the push.
                        var list = m_stkUndoStreams.Reverse().Skip(1);
                        m_stkUndoStreams = new Stack<MemoryStream>(list);
                    }

                    // Assume this is not a duplicate
                    Boolean bIsNew = true;

                    // Set the definition of a duplicate as having a stack and having
                    // a stream that has the same length as the one being added
                    if (m_stkUndoStreams.Count > 0)
                    {
                        MemoryStream streamTop = m_stkUndoStreams.Peek();
                        // A snapshot counts as a duplicate only when it matches the current top in
                        // both length and every byte; only the top is compared, not older entries.
                        if (streamTop.Length == stream.Length)
                        {
                            // Still might not be a duplicate. Need to compare one byte
                            // at a time
                            Boolean bDifferenceFound = false;
                            bIsNew = false;

                            // GetBuffer returns the underlying array, which can be longer than
                            // Length, so the loop stops at Length to compare only the written
                            // bytes.
                            byte[] looper1 = streamTop.GetBuffer();
                            byte[] looper2 = stream.GetBuffer();

                            for (int i = 0; i < streamTop.Length; i++)
                            {
                                if (looper1[i] != looper2[i])
                                {
                                    bDifferenceFound = true;
                                    break;
                                }
                            }

                            // This is a new one as defined above, so indicate we have a difference
                            if (bDifferenceFound)
                            {
                                bIsNew = true;
                            }
                        }
                    }

                    // Store it if is it not a duplicate
                    if (bIsNew)
                    {
                        m_stkUndoStreams.Push(stream);
                    }
                }
            }
        }

        /// <summary>
        /// Pop the Stream off the stack.
        /// </summary>
        public MemoryStream Pop()
        {
            lock (m_objLock)
            {
                if (m_stkUndoStreams != null && m_stkUndoStreams.Count > 0)
                {
                    // An empty stack returns null instead of throwing, so callers must check for
                    // null.
                    return m_stkUndoStreams.Pop();
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the current undo stack to another object.  The items are
        /// pushed starting from the bottom of this stack, so the new stack
        /// keeps the same order.
        /// </summary>
        /// <param name="newStack">to be copied to.  This will be cleared before the copy</param>
        public void CopyTo(UndoStack newStack)
        {
            if (newStack != null)
            {
                newStack.Clear();
                // Copying from oldest to newest makes the target stack's top match this stack's
                // top.
                var list = m_stkUndoStreams.Reverse();
                foreach (MemoryStream stream in list)
                {
                    MemoryStream newStream = new MemoryStream();
                    // Stream.CopyTo reads from the source's current position, and the copy is
                    // rewound so it can be read from the start.
                    stream.CopyTo(newStream);
                    newStream.Seek(0, SeekOrigin.Begin);
                    newStack.PushWithoutCheckingForDuplicates(newStream);
                }
            }
        }

        private void PushWithoutCheckingForDuplicates(MemoryStream stream)
        {
            // We do not do as much validation here, because we are copying
            // from an existing valid stack.  This behavior could lead to
            // duplicate items in the stack, but that would still not hurt
            // anything else.
            if (m_stkUndoStreams == null)
            {
                m_stkUndoStreams = new Stack<MemoryStream>();
            }

            if (m_stkUndoStreams != null)
            {
                // Protect against memory errors by keeping # of undos to a reasonable max
                if (m_stkUndoStreams.Count >= c_iUndoNumberMax)
                {
                    // The same oldest-first trimming as Push, so a copied stack also stays within
                    // the limit.
                    var list = m_stkUndoStreams.Reverse().Skip(1);
                    m_stkUndoStreams = new Stack<MemoryStream>(list);
                }

                m_stkUndoStreams.Push(stream);
            }
        }
    }
}
