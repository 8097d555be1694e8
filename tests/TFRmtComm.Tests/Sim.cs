/*
 * Test helpers for a native controller simulation in tfcomm.dll. Sim exposes the simulation's
 * reset and setting calls plus a shared timeout, and ReplyBody turns a request into a reply body
 * through TFSim_Transact. ProgressLog and Completion turn the library's callbacks into waits
 * bounded by Sim.Wait. A Completion is used by calling Create for a request, filling it, then
 * calling Run, which finalizes and queues it and asserts exactly one completion.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LanroFen;
using Xunit;

// The tests share the stand-in's one simulated controller, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TFRmtComm.Tests
{
    /// <summary>
    /// The stand-in's test-only calls (stubs/tfcomm/tfcomm.c) and the waits the tests share.
    /// </summary>
    public class Sim
    {
        /// <summary>
        /// Timeout in milliseconds, shared by ProgressLog.WaitFor and Completion.Run.
        /// </summary>
        public const int Wait = 15000;

        [DllImport("tfcomm.dll")]
        public static extern void TFSim_Reset();

        [DllImport("tfcomm.dll")]
        public static extern void TFSim_ReportEmptyTable(bool bEmpty);

        [DllImport("tfcomm.dll")]
        public static extern void TFSim_SetConnectDelay(int ms);

        [DllImport("tfcomm.dll")]
        public static extern int TFSim_Transact(byte[] req, int reqlen, byte[] resp, int respmax);

        /// <summary>
        /// What a CPC host sends back for an X request: the reply body with the controller's answer.
        /// </summary>
        public static byte[] ReplyBody(byte[] xreq)
        {
            byte[] resp = new byte[4000];
            int n = TFSim_Transact(xreq, xreq.Length, resp, resp.Length);
            // A zero or negative count from the simulation fails the test before any body is
            // built.
            Assert.True(n > 0);
            // Layout: 'C','R' at offsets 0-1, zeros at 2-5, the count as a machine-order int at
            // 6-9, then the answer. For example, n = 20 gives a 30-byte body.
            byte[] body = new byte[10 + n];
            body[0] = (byte)'C';
            body[1] = (byte)'R';
            BitConverter.GetBytes(n).CopyTo(body, 6);
            Array.Copy(resp, 0, body, 10, n);
            return body;
        }

        /// <summary>
        /// The slot argument is stored in the app field.
        /// </summary>
        public static XRegister Reg(byte type, byte slot, byte arry, ushort reg, ushort nreg)
        {
            XRegister x = new XRegister();
            x.type = type;
            x.app = slot;
            x.arry = arry;
            x.reg = reg;
            x.nreg = nreg;
            return x;
        }
    }

    /// <summary>
    /// Records progress messages and waits, bounded, for one of them.
    /// </summary>
    public class ProgressLog
    {
        /// <summary>
        /// The list also serves as the lock and monitor object, so every read or write must hold
        /// it.
        /// </summary>
        public List<Tuple<ushort, string, uint>> Messages = new List<Tuple<ushort, string, uint>>();
        public LanroFen.Progress Callback;

        public ProgressLog()
        {
            // Holding the delegate in a field keeps it reachable while native code may still call
            // it.
            Callback = OnProgress;
        }

        int OnProgress(ushort msg, StringBuilder wp, uint lp)
        {
            lock (Messages)
            {
                Messages.Add(Tuple.Create(msg, wp.ToString(), lp));
                // PulseAll wakes every waiter so each one rechecks for its own message.
                Monitor.PulseAll(Messages);
            }
            return 0;
        }

        public bool WaitFor(int msg)
        {
            // The deadline is fixed once, so repeated wakeups never stretch the total wait past
            // Sim.Wait.
            DateTime end = DateTime.UtcNow.AddMilliseconds(Sim.Wait);
            lock (Messages)
            {
                // The whole log is searched, so a message that arrived before WaitFor was called
                // still counts.
                while (!Messages.Exists(m => m.Item1 == msg))
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(Messages, left);
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Queues a request on a local connection and waits, bounded, for its one completion.
    /// </summary>
    public class Completion
    {
        public LanroFen.CommCompletion Callback;
        public int Count;
        public int Status;
        public AXResponse Response;
        public Func<IntPtr, object> Read;
        public object Value;
        ManualResetEventSlim m_Done = new ManualResetEventSlim(false);

        public Completion(Func<IntPtr, object> read = null)
        {
            Read = read;
            Callback = OnComplete;
        }

        int OnComplete(ushort wp, IntPtr lp)
        {
            Response = new AXResponse();
            // The status and response are read from lp before the optional Read delegate sees it.
            Status = Comm.TFComm_XProto_ResponseStatus(lp, ref Response);
            if (Read != null)
                Value = Read(lp);
            // Count is raised before the event is set, so Run sees it once Wait returns.
            Interlocked.Increment(ref Count);
            m_Done.Set();
            return 0;
        }

        public IntPtr Create(bool bDownload)
        {
            return Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, Callback, 0, true, 0, bDownload, false, 255);
        }

        public void Run(LclConnect lc, IntPtr req)
        {
            Comm.TFComm_XProto_FinalizeXRequest(req, lc.ConnectInfo.szFCUID, "0000");
            lc.AddToQueue(req);
            Assert.True(m_Done.Wait(Sim.Wait));
            // The pause lets any second completion arrive so the Count check can catch it.
            Thread.Sleep(50);
            Assert.Equal(1, Count);
        }
    }
}
