using System;
using System.Runtime.InteropServices;
using System.Text;
using LanroFen;
using Xunit;

namespace TFRmtComm.Tests
{
    /// <summary>
    /// LanroFen.LclConnect and LanroFen.Comm against the stand-in's simulated controller.
    /// </summary>
    public class LclConnectTests : IDisposable
    {
        ProgressLog m_Log = new ProgressLog();
        LclConnect m_Lc;

        public LclConnectTests()
        {
            Sim.TFSim_Reset();
        }

        public void Dispose()
        {
            if (m_Lc != null)
                m_Lc.Dispose();
        }

        LclConnect Connect(string strAddress)
        {
            // The connection is stored in m_Lc so Dispose frees it whatever the outcome. Port,
            // password and baud rates match the example program, and only the address varies.
            m_Lc = LclConnect.LConnect(9999, "0000", 2400, 9600, m_Log.Callback, PortTypes.TCPType, strAddress);
            Assert.NotNull(m_Lc);
            return m_Lc;
        }

        [Fact]
        public void Lan_Localhost_Connects_WithTableAndRevisions_ThenDisconnects()
        {
            LclConnect lc = Connect("LOCALHOST");
            Assert.True(m_Log.WaitFor(Comm.CONNECTED));

            // With the table reported normally, the table, revisions, board type and device ID are
            // all filled in by the time CONNECTED arrives.
            Assert.True(lc.ReceivedAllData);
            Assert.Equal(new byte[] { 0x01, 0x12, 0xFF }, lc.AppTable);
            Assert.Equal(new[] { "1.0.5", "1.0.2", "" }, lc.AppRevs);
            Assert.Equal(3, lc.BoardType);
            Assert.Equal("SIM0001", lc.ConnectInfo.szFCUID);

            lc.Disconnect();
            Assert.True(m_Log.WaitFor(Comm.LOCALDISCONNECT));
        }

        [Fact]
        public void EmptyTable_LclConnect_FetchesTablePartNumberAndRevisions()
        {
            Sim.TFSim_ReportEmptyTable(true);
            LclConnect lc = Connect("127.0.0.1");
            Assert.True(m_Log.WaitFor(Comm.CONNECTED));

            // ReceivedAllData is false when the table is reported empty. LclConnect then fetches
            // the table itself and logs an "App Table" progress step, so the same three slots and
            // board type still appear.
            Assert.False(lc.ReceivedAllData);
            Assert.Equal(new byte[] { 0x01, 0x12, 0xFF }, lc.AppTable);
            // The revision is trimmed of trailing NUL characters before it is compared.
            Assert.Equal("1.0.2", lc.AppRevs[1].TrimEnd('\0'));
            Assert.Equal(3, lc.BoardType);
            Assert.Contains(m_Log.Messages, m => m.Item1 == Comm.COMM_PROGRESS && m.Item2 == "App Table");
        }

        [Fact]
        public void NoController_AtAddress_ReportsFailed()
        {
            Connect("127.0.0.2");
            Assert.True(m_Log.WaitFor(Comm.FAILED));
            Assert.DoesNotContain(m_Log.Messages, m => m.Item1 == Comm.CONNECTED);
        }

        [Fact]
        public void Abort_DuringConnect_ReportsAborted()
        {
            // A 60-second connect delay keeps the connection pending, so Abort arrives before any
            // connect completes and ABORTED must be logged instead of CONNECTED.
            Sim.TFSim_SetConnectDelay(60000);
            Connect("LOCALHOST").Abort();
            Assert.True(m_Log.WaitFor(Comm.ABORTED));
            Assert.DoesNotContain(m_Log.Messages, m => m.Item1 == Comm.CONNECTED);
        }

        [Fact]
        public void Register_Written_ReadsBack_InTheTypeAsked()
        {
            LclConnect lc = Connect("LOCALHOST");
            Assert.True(m_Log.WaitFor(Comm.CONNECTED));

            Completion write = new Completion();
            IntPtr req = write.Create(true);
            // The write stores -1234 as a 2-byte short with type 2 at register 1.10.5.
            Comm.TFComm_XProto_AddRegisterDownload(req, Sim.Reg(2, 1, 10, 5, 1), BitConverter.GetBytes((short)-1234), 2);
            write.Run(lc, req);
            Assert.Equal(0, write.Status);
            Assert.True(write.Response.bDownLoad);

            // The read asks for the same register with type 1 and reads it as a 32-bit int.
            // Because -1234 comes back, the value follows the type requested, not the type
            // written. Register 1.10.6 lies outside the requested range, so GetRegister returns
            // IntPtr.Zero for it.
            Completion read = new Completion(lp => new object[]
            {
                Marshal.ReadInt32(Comm.TFComm_XProto_GetRegister(lp, Sim.Reg(1, 1, 10, 5, 1))),
                Comm.TFComm_XProto_GetRegister(lp, Sim.Reg(1, 1, 10, 6, 1))
            });
            req = read.Create(false);
            Comm.TFComm_XProto_RequestRegisterRange(req, Sim.Reg(1, 1, 10, 5, 1));
            read.Run(lc, req);
            object[] values = (object[])read.Value;
            Assert.Equal(0, read.Status);
            Assert.Equal(-1234, values[0]);
            Assert.Equal(IntPtr.Zero, values[1]);
        }

        [Fact]
        public void File_Downloaded_ReadBack_Deleted_ThenMissing()
        {
            LclConnect lc = Connect("LOCALHOST");
            Assert.True(m_Log.WaitFor(Comm.CONNECTED));
            StringBuilder name = new StringBuilder("TFDATA\\18_0.GPT");
            byte[] data = Encoding.ASCII.GetBytes("function block program");
            Func<IntPtr, object> contents = lp =>
            {
                AXResponse r = new AXResponse();
                Comm.TFComm_XProto_ResponseStatus(lp, ref r);
                byte[] b = new byte[r.nDataLen];
                // The array has nDataLen bytes and is filled only when that length is positive, so
                // a response without data yields an empty array instead of a copy from pData.
                if (r.nDataLen > 0)
                    Marshal.Copy(r.pData, b, 0, r.nDataLen);
                return b;
            };

            Completion download = new Completion();
            IntPtr req = download.Create(true);
            Comm.TFComm_XProto_DownloadFile(req, null, name, data, data.Length);
            download.Run(lc, req);
            Assert.Equal(0, download.Status);

            Completion read = new Completion(contents);
            req = read.Create(false);
            Comm.TFComm_XProto_AddRequestFile(req, 11, name, 0);
            read.Run(lc, req);
            Assert.Equal(0, read.Status);
            Assert.Equal(data, (byte[])read.Value);

            Completion delete = new Completion();
            req = delete.Create(false);
            Comm.TFComm_XProto_AddRequestFile(req, 22, name, 0);
            delete.Run(lc, req);
            Assert.Equal(0, delete.Status);

            Completion missing = new Completion(contents);
            req = missing.Create(false);
            Comm.TFComm_XProto_AddRequestFile(req, 11, name, 0);
            missing.Run(lc, req);
            // After the delete, the same read fails with a negative status and an empty content
            // array.
            Assert.True(missing.Status < 0);
            Assert.Empty((byte[])missing.Value);
        }
    }
}
