/*
 * Tests CommPort by acting as the host on both of its transports: a queue file plus mailbox file
 * under a CPC directory, and a TCP listener on loopback port 700. Each test builds a record with
 * Record, queues it on a new CommPort, and plays the host on a background task. The host decodes
 * the request with XRequest, and Sim.ReplyBody produces the reply. OnComplete records status and
 * register data into fields and signals m_Done, which the test waits on before asserting. Failure
 * cases check the status code, or that no callback ran at all.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using LanroFen;
using Xunit;

namespace TFRmtComm.Tests
{
    /// <summary>
    /// TFRmtComm.CommPort: the test plays the CPC host (queue file and mailbox) and the port-700
    /// socket, passing each request on to the stand-in's controller.
    /// </summary>
    public class CommPortTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID directory per instance keeps queue and mailbox files from one test out of
        /// another; Dispose removes it recursively.
        /// </summary>
        string m_strDir = Path.Combine(Path.GetTempPath(), "tfcpc-" + Guid.NewGuid().ToString("N"));
        ManualResetEventSlim m_Done = new ManualResetEventSlim(false);
        int m_iCalls;
        int m_iStatus;
        /// <summary>
        /// Stays -1 unless the reply carried the requested register, so a timeout test can assert
        /// no data arrived.
        /// </summary>
        int m_iTableSize = -1;

        public CommPortTests()
        {
            // Reset per test so Sim state left by one test cannot leak into the next.
            Sim.TFSim_Reset();
            Directory.CreateDirectory(m_strDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_strDir, true);
        }

        /// <summary>
        /// Completion callback handed to CommPort through ComRec.CComp, so it can run on the port's
        /// worker thread. m_Done is set last, after status and table size are stored, so a test
        /// that wakes on it reads both fields.
        /// </summary>
        int OnComplete(ushort wp, IntPtr lp)
        {
            AXResponse r = new AXResponse();
            m_iStatus = Comm.TFComm_XProto_ResponseStatus(lp, ref r);
            IntPtr x = Comm.TFComm_XProto_GetRegister(lp, Sim.Reg(3, 0, 3, 0, 1));
            if (x != IntPtr.Zero)
                m_iTableSize = Marshal.ReadByte(x);
            Interlocked.Increment(ref m_iCalls);
            m_Done.Set();
            return 0;
        }

        /// <summary>
        /// A record as RmtConnect.AddToQueue builds it, carrying a read of the app table size.
        /// </summary>
        ComRec Record(string strCpcPath, int iTimeout)
        {
            // Builds an X request that reads one register. Its buffer is copied into a managed
            // array because ComRec carries the bytes in Bfr rather than the request handle.
            IntPtr req = Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, null, 0, true, 0, false, false, 255);
            Comm.TFComm_XProto_RequestRegisterRange(req, Sim.Reg(3, 0, 3, 0, 1));
            ReqInfo info = new ReqInfo();
            Comm.TFComm_XProto_GetRequestInfo(req, ref info);

            ComRec cr = new ComRec();
            cr.Bfr = new byte[info.ReqBfrLen];
            Marshal.Copy(info.ReqBfr, cr.Bfr, 0, info.ReqBfrLen);
            cr.ReqID = info.ReqId;
            cr.CpcPath = strCpcPath;
            cr.PortName = "COM2";
            cr.PhysicalPort = 2;
            cr.TransactionTimeout = iTimeout;
            cr.CComp = OnComplete;
            cr.Req.work_station_id = "WS01COM2";
            cr.Req.idnum = "SIM0001";
            cr.Req.scode = "0000";
            cr.Req.phone_nbr = "";
            cr.Req.comport = 2;
            cr.Req.time_out = (short)iTimeout;
            // dnllen must equal the X request length; the host side uses it to know how many bytes
            // follow the 82-byte record.
            cr.Req.dnllen = info.ReqBfrLen;
            cr.Req.num_recs = 1;
            return cr;
        }

        /// <summary>
        /// Splits a queue record or socket request into its ComReqRec and X request.
        /// </summary>
        static byte[] XRequest(byte[] frame, int offset, out ComReqRec rec)
        {
            // The frame is pinned only long enough to marshal the ComReqRec starting at offset.
            // The X request bytes sit right after the 82-byte record, for example bytes 100 onward
            // in a socket frame with offset 18.
            GCHandle h = GCHandle.Alloc(frame, GCHandleType.Pinned);
            rec = Marshal.PtrToStructure<ComReqRec>(h.AddrOfPinnedObject() + offset);
            h.Free();
            byte[] xreq = new byte[rec.dnllen];
            Array.Copy(frame, offset + 82, xreq, 0, rec.dnllen);
            return xreq;
        }

        static byte[] ReadWhenComplete(string strFile)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(Sim.Wait);
            while (DateTime.UtcNow < end)
            {
                if (File.Exists(strFile))
                {
                    byte[] b = File.ReadAllBytes(strFile);
                    // Returns only once the 16-bit length at byte 76 shows the whole request has
                    // been written. A file read while still being written would otherwise split
                    // short.
                    if (b.Length >= 82 && b.Length >= 82 + BitConverter.ToInt16(b, 76))
                        return b;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException(strFile);
        }

        [Fact]
        public async Task CpcFile_HostAnswersMailbox_CallbackGetsStatusAndData()
        {
            string strCpc = Path.Combine(m_strDir, "cpc");
            Task host = Task.Run(() =>
            {
                byte[] q = ReadWhenComplete(strCpc + "\\tfport.q2");
                ComReqRec rec;
                byte[] body = Sim.ReplyBody(XRequest(q, 0, out rec));
                Assert.Equal("WS01COM2", rec.work_station_id);
                string strMbx = strCpc + "\\" + rec.work_station_id + ".mbx";
                // Writing to .tmp and then moving it means CommPort never sees a half-written
                // mailbox.
                File.WriteAllBytes(strMbx + ".tmp", body);
                File.Move(strMbx + ".tmp", strMbx);
            });

            // TransactionTimeout 10 leaves the host task time to answer before the port gives up.
            new CommPort("COM2").QueueRequest(Record(strCpc, 10));
            await host.WaitAsync(TimeSpan.FromMilliseconds(Sim.Wait));
            Assert.True(m_Done.Wait(Sim.Wait));
            Assert.Equal(0, m_iStatus);
            Assert.Equal(3, m_iTableSize);
        }

        [Fact]
        public void CpcFile_NoMailbox_TimesOutWithStatus9()
        {
            // No host task runs, so after the 2-unit timeout the callback reports status 9 with no
            // register data.
            new CommPort("COM2").QueueRequest(Record(Path.Combine(m_strDir, "cpc"), 2));
            Assert.True(m_Done.Wait(Sim.Wait));
            Assert.Equal(9, m_iStatus);
            Assert.Equal(-1, m_iTableSize);
        }

        [Fact]
        public async Task Socket_HostAnswersOnPort700_CallbackGetsStatusAndData()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 700);
            listener.Start();
            try
            {
                Task host = Task.Run(() =>
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        NetworkStream s = client.GetStream();
                        // The socket frame has an 18-byte header: bytes 4 to 7 hold the total
                        // frame length, and byte 8 is 1 in a request. The frame is grown to that
                        // length and the rest is read.
                        byte[] frame = new byte[18];
                        s.ReadExactly(frame, 0, 18);
                        Assert.Equal(1, frame[8]);
                        Array.Resize(ref frame, BitConverter.ToInt32(frame, 4));
                        s.ReadExactly(frame, 18, frame.Length - 18);
                        ComReqRec rec;
                        byte[] body = Sim.ReplyBody(XRequest(frame, 18, out rec));
                        byte[] reply = new byte[18 + body.Length];
                        // The reply reuses the request header with a new total length and byte 8
                        // set to 3, followed by the reply body.
                        Array.Copy(frame, reply, 18);
                        BitConverter.GetBytes(reply.Length).CopyTo(reply, 4);
                        reply[8] = 3;
                        body.CopyTo(reply, 18);
                        s.Write(reply, 0, reply.Length);
                    }
                });

                // A CpcPath starting with @ names the host that CommPort connects to on port 700.
                new CommPort("TCP1").QueueRequest(Record("@127.0.0.1", 1));
                await host.WaitAsync(TimeSpan.FromMilliseconds(Sim.Wait));
                Assert.True(m_Done.Wait(Sim.Wait));
                Assert.Equal(0, m_iStatus);
                Assert.Equal(3, m_iTableSize);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Socket_HostAcceptsButNeverReplies_CallbackGetsFailure()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 700);
            listener.Start();
            try
            {
                new CommPort("TCP1").QueueRequest(Record("@127.0.0.1", 1));
                // The accepted client stays open without writing, so the port waits on a live
                // connection until its 1-unit timeout and reports -1.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Assert.True(m_Done.Wait(Sim.Wait));
                    Assert.Equal(-1, m_iStatus);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Socket_UnknownHost_CallbackGetsFailure()
        {
            // A .invalid name never resolves, so the connect fails and the callback still runs
            // with -1.
            new CommPort("TCP1").QueueRequest(Record("@no-such-host.invalid", 1));
            Assert.True(m_Done.Wait(Sim.Wait));
            Assert.Equal(-1, m_iStatus);
        }

        [Fact]
        public void EmptyCpcPath_EndsWorker_WithoutCallback()
        {
            CommPort port = new CommPort("COM2");
            port.QueueRequest(Record("", 2));
            DateTime end = DateTime.UtcNow.AddMilliseconds(Sim.Wait);
            // PortThread becomes null when the worker exits. An empty CpcPath makes it exit
            // without running the callback and with the queue drained.
            while (port.PortThread != null && DateTime.UtcNow < end)
                Thread.Sleep(20);
            Assert.Null(port.PortThread);
            Assert.Equal(0, m_iCalls);
            Assert.Equal(0, port.ReqCount);
        }
    }
}
