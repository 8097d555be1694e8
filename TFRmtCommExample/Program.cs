/*
 * Runs one session against the controller through LanroFen's asynchronous API and turns its
 * callbacks into blocking waits. LConnect returns at once, and ProgressUpdate later reports the
 * outcome by setting one of the events that Main waits on. CommComplete does the same for each
 * queued request and stores the request's status and any float value in static fields. Main must
 * therefore wait for CONNECTED before reading the table, and it queues each request only after the
 * previous one completes, because all requests share m_iStatus, m_fValue and m_evtComplete.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LanroFen;

namespace TFRmtCommExample
{
    /// <summary>
    /// Connects to the controller as the program's "Simulator" setting does (LAN, port 9999,
    /// LOCALHOST), prints the application table and revisions, writes one register and reads it
    /// back, then disconnects.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Each Set on these auto-reset events releases one wait and then clears itself, so
        /// m_evtComplete serves first the write and then the read.
        /// </summary>
        static AutoResetEvent m_evtConnected = new AutoResetEvent(false);
        static AutoResetEvent m_evtFailed = new AutoResetEvent(false);
        static AutoResetEvent m_evtDisconnected = new AutoResetEvent(false);
        static AutoResetEvent m_evtComplete = new AutoResetEvent(false);
        /// <summary>
        /// The delegates are kept in static fields so they stay referenced for the whole run while
        /// the library holds them as callbacks.
        /// </summary>
        static Progress m_Progress = ProgressUpdate;
        static CommCompletion m_Complete = CommComplete;
        /// <summary>
        /// Every completion overwrites m_iStatus, but m_fValue keeps its old value when a response
        /// carries no data for register 1.10.5.
        /// </summary>
        static int m_iStatus;
        static float m_fValue;

        static int ProgressUpdate(ushort msg, StringBuilder wParam, uint lParam)
        {
            Console.WriteLine("Progress {0}: {1} ({2})", msg, wParam, lParam);
            if (msg == Comm.CONNECTED)
                m_evtConnected.Set();
            else if (msg == Comm.FAILED || msg == Comm.ABORTED)
                m_evtFailed.Set();
            else if (msg == Comm.LOCALDISCONNECT)
                m_evtDisconnected.Set();
            return 0;
        }

        static int CommComplete(ushort wp, IntPtr lp)
        {
            AXResponse resp = new AXResponse();
            m_iStatus = Comm.TFComm_XProto_ResponseStatus(lp, ref resp);
            XRegister xreg = Register();
            // GetRegister returns IntPtr.Zero when the response has no data for this register, and
            // only then is m_fValue left unchanged.
            IntPtr x = Comm.TFComm_XProto_GetRegister(lp, xreg);
            if (x != IntPtr.Zero)
            {
                byte[] data = new byte[4];
                // The four bytes are decoded in machine byte order, the same order
                // BitConverter.GetBytes used for the write, so 12.5f comes back as 12.5f.
                Marshal.Copy(x, data, 0, 4);
                m_fValue = BitConverter.ToSingle(data, 0);
            }
            m_evtComplete.Set();
            return 0;
        }

        // Register 1.10.5 of the Operations app's slot, as a float.
        static XRegister Register()
        {
            XRegister xreg = new XRegister();
            xreg.type = 0;
            xreg.app = 1;
            xreg.arry = 10;
            xreg.reg = 5;
            xreg.nreg = 1;
            return xreg;
        }

        static int Main(string[] args)
        {
            LclConnect lc = LclConnect.LConnect(9999, "0000", 2400, 9600, m_Progress, PortTypes.TCPType, "LOCALHOST");
            // WaitAny returns the index of the signalled handle: 0 for connected, 1 for failed or
            // aborted, or WaitHandle.WaitTimeout after 10 seconds, and anything but 0 ends with
            // exit code 1.
            if (lc == null || WaitHandle.WaitAny(new WaitHandle[] { m_evtConnected, m_evtFailed }, 10000) != 0)
            {
                Console.WriteLine("Not connected");
                return 1;
            }

            LocalConnectInfo info = new LocalConnectInfo();
            lc.GetInfo(ref info);
            Console.WriteLine("Device {0} at {1}, board type {2}", info.szFCUID, info.szLocation, lc.BoardType);
            for (int i = 0; i < lc.AppTableSize; i++)
                Console.WriteLine("Slot {0}: app 0x{1:X2}, revision {2}", i, lc.AppTable[i], lc.AppRevs[i]);

            IntPtr req = Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, m_Complete, 0, true, 0, true, false, 255);
            Comm.TFComm_XProto_AddRegisterDownload(req, Register(), BitConverter.GetBytes(12.5f), 4);
            Comm.TFComm_XProto_FinalizeXRequest(req, info.szFCUID, "0000");
            lc.AddToQueue(req);
            m_evtComplete.WaitOne(10000);
            Console.WriteLine("Write 1.10.5 = 12.5: status {0}", m_iStatus);

            req = Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, m_Complete, 0, true, 0, false, false, 255);
            Comm.TFComm_XProto_RequestRegisterRange(req, Register());
            Comm.TFComm_XProto_FinalizeXRequest(req, info.szFCUID, "0000");
            lc.AddToQueue(req);
            m_evtComplete.WaitOne(10000);
            Console.WriteLine("Read 1.10.5: status {0}, value {1}", m_iStatus, m_fValue);

            lc.Disconnect();
            m_evtDisconnected.WaitOne(10000);
            lc.Dispose();
            // The exit code is 0 only when the read succeeded and returned exactly 12.5, and the
            // exact comparison works because a float represents 12.5 exactly.
            return m_iStatus == 0 && m_fValue == 12.5f ? 0 : 1;
        }
    }
}
