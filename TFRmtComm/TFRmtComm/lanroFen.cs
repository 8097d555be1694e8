/*
 * Connects to a device either remotely or locally through the native tfcomm.dll, and fetches its
 * application table, a part-number string and per-application revision strings. On the remote
 * path, the device, port and comm-type records are looked up in an ID database, and serialized
 * requests are queued on a shared per-port CommPort object. On the local path, a native comm
 * object is created and a local connect is started, with progress reported back through
 * ProgressUpdate. Both paths chain completion callbacks: TableComplete reads the table and sets a
 * board type, then queues the revision request completed by RevComplete, which reports CONNECTED
 * through the caller's Progress callback. Common_Functions derives the ID database connection
 * string from registry values.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace TFRmtComm
{
    /// <summary>
    /// Remote connection state: the looked-up device, port and comm-type records plus the fetched
    /// table data. Connect or ConnectFast must run first, because AddToQueue and GetInfo read ID,
    /// CPort and CType without checking them.
    /// </summary>
    public class RmtConnect
    {
        /// <summary>
        /// The constructor sets bKeepConnectionOpen so the three lookups in Connect share one
        /// database connection, which Connect then closes explicitly.
        /// </summary>
        public ID_Manager.ID_DB_Interface IDIF;
        public ID_Manager.ID_DB_Interface.DeviceID_Data ID;
        public ID_Manager.ID_DB_Interface.CommPort_Data CPort;
        public ID_Manager.ID_DB_Interface.CommType_Data CType;
        /// <summary>
        /// Holds one CommPort per distinct port name, so every request for the same port name goes
        /// to the same CommPort object.
        /// </summary>
        public ArrayList PortList;
        /// <summary>
        /// Copied into each queued ComRec as TransactionTimeout; Retries is narrowed to Int16 per
        /// request, and only the first four characters of WorkStation are used.
        /// </summary>
        public int Timeout;
        public string WorkStation;
        public int Retries;
        private Progress ProgCB;
        /// <summary>
        /// AppTable and AppRevs share indexes: entry i of one matches entry i of the other. A table
        /// value of 255 marks a register that could not be read. Because AppTableSize is a byte,
        /// there are at most 255 entries.
        /// </summary>
        public byte[] AppTable;
        public byte AppTableSize;
        public string[] AppRevs;

        /// <summary>
        /// AddToQueue uses this to get the serialized request buffer, its length, the request id,
        /// the command type and the download packet layout.
        /// </summary>
        [DllImport("tfcomm.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int TFComm_XProto_GetRequestInfo(IntPtr req, ref LanroFen.ReqInfo RequestInf);

        /// <summary>
        /// Fills bfr with packet PacketNum; the return value becomes that packet's download length.
        /// </summary>
        [DllImport("tfcomm.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int TFComm_XProto_GetDndlPacketBuffer(IntPtr req, Int32 PacketNum, byte[] bfr);

        /// <summary>
        /// The millisecond tick count, stored per request in frame_check.
        /// </summary>
        [DllImport("Kernel32.DLL", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetTickCount();

        /// <summary>
        /// Returns null only when the ID database lookup fails. Otherwise the table request is
        /// already queued, and the outcome arrives later through prg as CONNECTED (9999) or FAILED
        /// (9998).
        /// </summary>
        public static RmtConnect RConnect(string meterid, int tmo, string ws, int rtry, Progress prg)
        {
            RmtConnect rc = new RmtConnect(tmo, ws, rtry, prg);
            if (rc.Connect(meterid) == false)
                return null;

            return rc;
        }

        /// <summary>
        /// Does the lookup only. No table or revision request is queued, so AppTableSize stays 0
        /// and GetInfo returns an empty table.
        /// </summary>
        public static RmtConnect RConnectFast(string meterid, int tmo, string ws, int rtry, Progress prg)
        {
            RmtConnect rc = new RmtConnect(tmo, ws, rtry, prg);
            if (rc.ConnectFast(meterid) == false)
                return null;

            return rc;
        }

        /// <summary>
        /// Completion for the request queued by Connect. Any nonzero status reports FAILED and ends
        /// the chain. Register 0 of array 3 holds the entry count, and registers 1..count hold the
        /// entries; for a count of 3, registers 1, 2 and 3 fill AppTable[0..2].
        /// </summary>
        private int TableComplete(UInt16 wp, IntPtr lp)
        {
            LanroFen.AXResponse pResp = new LanroFen.AXResponse();
            int Result = LanroFen.Comm.TFComm_XProto_ResponseStatus(lp, ref pResp);
            if (Result != 0)
            {
                ProgCB(9998, new StringBuilder("Failed App Table Fetch"), 0);
                return 0;
            }


            // First we get back the Application Table (Array 3, Register 0)
            LanroFen.XRegister xreg = new LanroFen.XRegister();
            // Each array-3 register is read as a single byte, so a one-byte buffer is reused for
            // every read.
            byte[] data = new byte[1];
            xreg.app = 0;
            xreg.arry = 3;
            xreg.reg = 0;
            xreg.nreg = 1;
            IntPtr x = LanroFen.Comm.TFComm_XProto_GetRegister(lp, xreg);
            int i;
            if (x != IntPtr.Zero)
            {
                Marshal.Copy(x, data, 0, 1);
                AppTableSize = data[0];
                AppTable = new byte[AppTableSize];
                for (i = 0; i < AppTableSize; i++)
                {
                    xreg.reg = Convert.ToUInt16(i + 1);
                    x = LanroFen.Comm.TFComm_XProto_GetRegister(lp, xreg);
                    if (x != IntPtr.Zero)
                    {
                        Marshal.Copy(x, data, 0, 1);
                        AppTable[i] = data[0];
                    }
                    else
                        AppTable[i] = 255;
                }
            }

            xreg.arry = 0;
            xreg.reg = 0;
            xreg.nreg = 1;
            // Array 0 register 0 comes back as a 65-byte ASCII field, which is parsed as an
            // unsigned decimal part number.
            data = new byte[65];
            x = LanroFen.Comm.TFComm_XProto_GetRegister(lp, xreg);
            if (x != IntPtr.Zero)
            {
                Marshal.Copy(x, data, 0, 65);
                UInt32 PN = Convert.ToUInt32(System.Text.Encoding.ASCII.GetString(data));
                // Only the listed part numbers map to types 2 or 3; for example, 2101946 gives 2
                // and 2103022 gives 3. Any other number, or an unreadable register, leaves or sets
                // type 1.
                switch (PN)
                {
                    case 2100222:
                    case 2101946:
                        BoardType = 2;
                        break;
                    case 2100000:
                    case 2102838:
                    case 2103022:
                    case 2103082:
                        BoardType = 3;
                        break;
                    default:
                        BoardType = 1;
                        break;
                }
            }
            // Halfway point: the table is done and the revisions are still pending.
            ProgCB(4500, new StringBuilder("Progress"), 50);

            //Request app revs
            IntPtr Request = LanroFen.Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, null, 0, true, 0, false, false, 255);
            // Asks for array 5 registers 1..AppTableSize, one revision per table entry; with 3
            // entries, registers 1 to 3 are requested.
            xreg.app = 0;
            xreg.arry = 5;
            xreg.reg = 1;
            xreg.nreg = AppTableSize;
            xreg.type = 3;
            LanroFen.Comm.TFComm_XProto_RequestRegisterRange(Request, xreg);

            // RevComplete becomes this request's completion and is carried in the ComRec queued on
            // the same port.
            CommCompletion CC = RevComplete;
            AddToQueue(CC, Request);

            return 0;

        }
        public int bWriteFileID = 4531;
        public int bReadFileID = 4530;
        /// <summary>
        /// Stays 1 until TableComplete parses a part number; GetInfo narrows it to Int16.
        /// </summary>
        public int BoardType = 1;

        /// <summary>
        /// Final step of the remote chain. Each revision register is decoded from all 65 bytes,
        /// trailing zero bytes included; an unread register yields an empty string. It then reports
        /// progress 100 and CONNECTED with "Remote Connected".
        /// </summary>
        private int RevComplete(UInt16 wp, IntPtr lp)
        {
            LanroFen.AXResponse pResp = new LanroFen.AXResponse();
            int Result = LanroFen.Comm.TFComm_XProto_ResponseStatus(lp, ref pResp);
            if (Result != 0)
            {
                ProgCB(9998, new StringBuilder("Failed App Rev Fetch"), 0);
                return 0;
            }

            LanroFen.XRegister xreg = new LanroFen.XRegister();
            byte[] data = new byte[65];
            xreg.app = 0;
            xreg.arry = 5;
            xreg.reg = 0;
            xreg.nreg = 1;
            // With an empty table AppRevs is not assigned, but GetAppRev then rejects every index,
            // so it is never read.
            if (AppTableSize > 0)
            {
                AppRevs = new string[AppTableSize];
                for (int i = 0; i < AppTableSize; i++)
                {
                    xreg.reg = Convert.ToUInt16(i + 1);
                    IntPtr x = LanroFen.Comm.TFComm_XProto_GetRegister(lp, xreg);
                    if (x != IntPtr.Zero)
                    {
                        Marshal.Copy(x, data, 0, 65);
                        AppRevs[i] = System.Text.Encoding.ASCII.GetString(data);
                    }
                    else
                        AppRevs[i] = "";

                }
            }

            ProgCB(4500, new StringBuilder("Progress"), 100);
            ProgCB(9999, new StringBuilder("Remote Connected"), 100);
            return 0;
        }
        /// <summary>
        /// Only stores settings; no lookup or connection happens until Connect or ConnectFast is
        /// called.
        /// </summary>
        public RmtConnect(int tmo, string ws, int rtry, Progress prg)
        {
            PortList = new ArrayList();
            IDIF = new ID_Manager.ID_DB_Interface();
            IDIF.bKeepConnectionOpen = true;
            Retries = rtry;
            WorkStation = ws;
            Timeout = tmo;
            ProgCB = prg;
        }
        /// <summary>
        /// Any exception in the three lookups makes it return false with nothing queued. The
        /// database connection is closed on both outcomes. On success it queues one request
        /// covering the table and the part number, with TableComplete as its completion.
        /// </summary>
        public bool Connect(string meterid)
        {
            bool DID = true;
            try
            {
                ID = IDIF.Meter_GetDeviceData(meterid);
                CPort = IDIF.CommPort_GetCommPortData(ID.Port);
                CType = IDIF.CommTypes_GetCommTypeData(ID.CType);
            }
            catch
            {
                DID = false;
            }
            IDIF.FCUIDS_CloseConnection();

            if (DID)
            {
                //Setup comm request
                IntPtr Request = LanroFen.Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, null, 0, true, 0, false, false, 255);

                // Get the App Table and main Rev
                LanroFen.XRegister xreg = new LanroFen.XRegister();
                xreg.app = 0;
                xreg.arry = 3;
                xreg.reg = 0;
                // 33 registers cover the count in register 0 plus up to 32 table entries.
                xreg.nreg = 33;
                xreg.type = 3;
                LanroFen.Comm.TFComm_XProto_RequestRegisterRange(Request, xreg);
                xreg.arry = 0;
                xreg.reg = 0;
                xreg.nreg = 1;
                // Added to the same request so that TableComplete finds both the table and the
                // part number in one response.
                LanroFen.Comm.TFComm_XProto_AddRegisterRange(Request, xreg);

                CommCompletion CC = TableComplete;
                AddToQueue(CC, Request);
            }
            return DID;
        }
        /// <summary>
        /// Same lookup and close as Connect. It reports progress 100 before returning, whichever
        /// way the lookup went.
        /// </summary>
        public bool ConnectFast(string meterid)
        {
            bool DID = true;
            try
            {
                ID = IDIF.Meter_GetDeviceData(meterid);
                CPort = IDIF.CommPort_GetCommPortData(ID.Port);
                CType = IDIF.CommTypes_GetCommTypeData(ID.CType);
            }
            catch
            {
                DID = false;
            }
            IDIF.FCUIDS_CloseConnection();

            ProgCB(4500, new StringBuilder("Connected"), 100);

            return DID;
        }

        /// <summary>
        /// Fills the caller's structure from the looked-up record and the fetched table, using
        /// fixed defaults for displays, PROM, flags, calc type and board name. The table is copied
        /// into a new array, which is empty when AppTableSize is 0.
        /// </summary>
        public void GetInfo(ref LanroFen.LocalConnectInfo pInfo)
        {
            pInfo.szFCUID = ID.MeterID;
            pInfo.szLocation = ID.Location;
            pInfo.nDisplays = 0;

            pInfo.xBoardType = Convert.ToInt16(BoardType);
            pInfo.PromNumber = "";
            pInfo.CharFlag = 0;
            pInfo.CalcType = 0;
            pInfo.Board = "";
            pInfo.TableSize = AppTableSize;
            pInfo.AppTable = new byte[AppTableSize];
            for (int i = 0; i < AppTableSize; i++)
                pInfo.AppTable[i] = AppTable[i];

        }
        /// <summary>
        /// Returns 1 and appends the revision for an index in 0..AppTableSize-1; otherwise it
        /// returns 0 and leaves sb unchanged. With 3 entries, index 3 returns 0.
        /// </summary>
        public int GetAppRev(int index, ref StringBuilder sb)
        {
            int Result = 0;

            if ((index >= 0) && (index < AppTableSize))
            {
                sb.Append(AppRevs[index]);
                Result = 1;
            }

            return Result;

        }
        /// <summary>
        /// Finds or creates the CommPort for the looked-up port name, builds a ComRec from the
        /// native request and the lookup records, and hands it to that port. The return value is
        /// the port's QueueRequest result; for a multi-packet download it is the result for the
        /// last packet.
        /// </summary>
        public bool AddToQueue(CommCompletion cc, IntPtr rqst)
        {
            ComRec cr = new ComRec();
            LanroFen.ReqInfo RequestInfo = new LanroFen.ReqInfo();
            int i = 0;
            CommPort port = null;

            cr.PortName = CPort.name;
            for (i = 0; i < PortList.Count; i++)
            {
                port = (CommPort)PortList[i];
                if (port.PortName == cr.PortName)
                    break;
            }
            // The index reaches Count only when the loop ended without a break, meaning no port
            // with this name exists yet.
            if (i == PortList.Count)
            {
                port = new CommPort(cr.PortName);
                PortList.Add(port);
            }


            cr.CComp = cc;
            cr.Req.frame_check = GetTickCount();
            TFComm_XProto_GetRequestInfo(rqst, ref RequestInfo);

            cr.Req.dnllen = RequestInfo.ReqBfrLen;
            cr.Bfr = new byte[cr.Req.dnllen];
            // Copies the native request bytes into a managed buffer held by the ComRec.
            Marshal.Copy(RequestInfo.ReqBfr, cr.Bfr, 0, cr.Req.dnllen);
            cr.ReqID = RequestInfo.ReqId;
            cr.Req.idnum = ID.MeterID;
            // A StationID that differs from MeterID takes precedence as the id sent with the
            // request.
            if (ID.MeterID != ID.StationID)
                cr.Req.idnum = ID.StationID;
            cr.CpcPath = CPort.path;
            cr.Location = ID.Location;
            cr.TransactionTimeout = Timeout;
            cr.PhysicalPort = CPort.portnum;
            cr.bComplete = false;
            // Joins up to four characters of the workstation name with up to four of the port
            // name; "WS01X" and "COM1" give "WS01COM1". Math.Min keeps shorter names from making
            // Substring throw.
            cr.Req.work_station_id = string.Concat(WorkStation.Substring(0, Math.Min(4, WorkStation.Length)), cr.PortName.Substring(0, Math.Min(4, cr.PortName.Length)));
            cr.Req.retries = Convert.ToInt16(Retries);
            cr.Req.phone_nbr = ID.Phone;
            cr.Req.baud = Convert.ToInt16(CType.baud);
            cr.Req.control_byte = 'X';
            cr.Req.cmd_type = Convert.ToInt16(RequestInfo.CmdType);
            cr.Req.comport = Convert.ToInt16(CPort.portnum);
            cr.Req.com_type = Convert.ToByte(CType.comm_device);
            cr.Req.linktime = Convert.ToInt16(CType.linktime);
            cr.Req.rem_dev_type = 0;
            cr.Req.time_out = Convert.ToInt16(CType.RemoteRespTimeoutSecs);
            cr.Req.scode = ID.SCode;
            cr.Req.request_code = 0;
            cr.Req.num_recs = 1;
            bool Result = true;



            // Command type 1 is a download. With more than one packet, each packet is fetched into
            // a fresh buffer and queued in turn, replacing Bfr and dnllen on cr each time. A
            // single-packet download, like any other command, queues the buffer copied above.
            if (cr.Req.cmd_type == 1)
            {
                int dsize = RequestInfo.DlndPackSize;
                int npacks = RequestInfo.NumDlndPacks;

                if (npacks > 1)
                {
                    for (i = 0; i < npacks; i++)
                    {
                        cr.Bfr = new byte[dsize];
                        cr.Req.dnllen = Convert.ToInt16(TFComm_XProto_GetDndlPacketBuffer(rqst, i, cr.Bfr));
                        Result = port.QueueRequest(cr);
                    }
                }
                else
                    Result = port.QueueRequest(cr);
            }
            else
                Result = port.QueueRequest(cr);

            return Result;
        }
    }

}
namespace LanroFen
{
    /// <summary>
    /// P/Invoke entry points into tfcomm.dll, plus the message codes passed to Progress callbacks.
    /// Imports without a CharSet marshal strings as ANSI, while parameters marked LPWStr pass wide
    /// strings.
    /// </summary>
    public class Comm
    {
        public const int COMM_PROGRESS = 4500;   // completion message for status feedback
        public const int COMM_STATUS = 4501;     // completion message for network statistics
        public const int CONNECTED = 9999;   // completion message for host connections
        public const int FAILED = 9998;     // completion message for host connection
        public const int ABORTED = 9997;     // completion message for host connection
        public const int TERMINATION = 0xFA00;
        public const int LOCALDISCONNECT = 0xFA02;

        [DllImport("tfcomm.dll")]
        public static extern IntPtr TFComm_Create
            (Int32 PortType, Int32 PortNum, Int32 InitialProtocol, string Parms);

        [DllImport("tfcomm.dll")]
        public static extern IntPtr TFComm_Delete
            (IntPtr hndl);

        /// <summary>
        /// The prog delegate is called back from native code during the connect; LclConnect keeps
        /// its delegate in a field for this reason.
        /// </summary>
        [DllImport("tfcomm.dll")]
        public static extern IntPtr LConnect_Connect
        (
           IntPtr pTFComm,
           string SecCode,
           int InitBaud,
           int MaxBaud,
           IntPtr CallingWnd,
           Progress prog,
           bool bQuick
         );

        [DllImport("tfcomm.dll")]
        public static extern IntPtr LConnect_Disconnect
        (
           IntPtr pTFComm
        );

        [DllImport("tfcomm.dll")]
        public static extern void Delete_LConnectObj
        (
            IntPtr pLocalConn
        );

        [DllImport("tfcomm.dll")]
        public static extern IntPtr LConnect_Abort
        (
           IntPtr pTFComm
        );

        [DllImport("tfcomm.dll")]
        public static extern IntPtr LConnect_GetInfo
        (
            IntPtr pTFComm,
            ref LocalConnectInfo pInfo
        );

        [DllImport("tfcomm.dll")]
        public static extern void LConnect_GetExtendedInfo
        (
            IntPtr pLocalHandle,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder Apps,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder Revs
        );

        /// <summary>
        /// pfn is the completion for the request. RmtConnect passes null and carries its completion
        /// in the ComRec, while LclConnect passes CComp.
        /// </summary>
        [DllImport("tfcomm.dll")]
        public static extern IntPtr TFComm_XProto_RequestCreate
        (
            IntPtr pParent,
            CommCompletion pfn,
            int nRequestCounter,
            bool bUseNewResponse,
            UInt32 nUserData,
            bool bDownload,
            bool RemoteCCU,
            Int32 ProtocolSwitchToCmd
        );

        [DllImport("tfcomm.dll")]
        public static extern void TFComm_XProto_RequestRegisterRange
        (
            IntPtr pReq,
            XRegister xreg
        );

        [DllImport("tfcomm.dll")]
        public static extern void TFComm_XProto_AddRegisterRange
        (
            IntPtr pReq,
            XRegister xreg
        );

        [DllImport("tfcomm.dll")]
        public static extern void TFComm_XProto_AddRegisterDownload
        (
            IntPtr pReq,
            XRegister xreg
            , byte[] data,
            Int32 datalen
        );

        [DllImport("tfcomm.dll")]
        public static extern void TFComm_XProto_FinalizeXRequest
        (
            IntPtr pReq,
            string ID,
            string SecCode
        );

        [DllImport("tfcomm.dll")]
        public static extern Int32 TFComm_XProto_ResponseStatus
        (
                 IntPtr pResp,
                 ref AXResponse Data
        );

        [DllImport("tfcomm.dll")]
        public static extern IntPtr TFComm_XProto_GetRegister
        (
                 IntPtr pResp,
                 XRegister xreg
        );

        [DllImport("tfcomm.dll")]
        public static extern void TFComm_AddToQue
        (
                 IntPtr pComm,
                 IntPtr pReq
        );

        [DllImport("tfcomm.dll")]
        public static extern void TFComm_XProto_DownloadFile
        (
            IntPtr pReq,
            [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder SourceFile,
            [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder Destination,
            byte[] Data,
            Int32 size
        );

        [DllImport("tfcomm.dll")]
        public static extern void TFComm_XProto_AddRequestFile
        (
            IntPtr pReq,
            byte oper,
            [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder Destination,
            UInt32 offset
        );

        [DllImport("tfcomm.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int TFComm_XProto_GetRequestInfo(IntPtr req, ref ReqInfo RequestInf);

    }

    /// <summary>
    /// Local connection over a native comm object. Connect creates that object and starts a quick
    /// local connect that reports through ProgressUpdate. On CONNECTED, the table either comes from
    /// the native connect info, or is fetched with the TableComplete then RevComplete request
    /// chain. CommObj and ConnectObj are native handles owned by this object.
    /// </summary>
    public class LclConnect
    {
        public IntPtr CommObj;
        public IntPtr ConnectObj;
        /// <summary>
        /// Returns null only when the native comm object cannot be created; the connect outcome
        /// arrives later through prg.
        /// </summary>
        public static LclConnect LConnect(int port, string scode, int minbaud, int maxbaud, Progress prg, PortTypes PortType, string PortParms)
        {
            LclConnect lc = new LclConnect(scode, minbaud, maxbaud, prg);

            if (lc.Connect(port, scode, minbaud, maxbaud, PortType, PortParms) == false)
                return null;

            return lc;
        }

        private Progress ProgCB;
        /// <summary>
        /// Delegates handed to native code are held in fields so they are not collected while
        /// native code can still call them.
        /// </summary>
        Progress InternalProgCB;
        CommCompletion CComp;
        string SecurityCode;
        public LocalConnectInfo ConnectInfo;
        public byte[] AppTable;
        public byte AppTableSize;
        public string[] AppRevs;
        public int BoardType = 1;
        /// <summary>
        /// True only after GetInfo took the table from the native connect info; Connect, Dispose
        /// and Disconnect reset it.
        /// </summary>
        public bool ReceivedAllData = false;

        public LclConnect(string scode, int minbaud, int maxbaud, Progress prg)
        {
            ProgCB = prg;
            SecurityCode = scode;
        }
        /// <summary>
        /// Deletes the comm object and zeroes the handle so a later Connect will not delete it
        /// again; ConnectObj is left as is.
        /// </summary>
        public void Dispose()
        {

            ReceivedAllData = false;
            Comm.TFComm_Delete(CommObj);
            CommObj = IntPtr.Zero;
        }
        public bool Connect(int port, string scode, int minbaud, int maxbaud, PortTypes Typ, string Params)
        {
            ReceivedAllData = false;
            // Serial ports start on protocol 0; every other port type starts on protocol 2.
            int Protocol = Typ == PortTypes.SerialType ? 0 : 2;
            // A reconnect first deletes the previous comm object before a new handle replaces it.
            if (CommObj != IntPtr.Zero)
                Dispose();
            CommObj = Comm.TFComm_Create((Int32)Typ, port, Protocol, Params);
            if (CommObj == IntPtr.Zero)
                return false;
            InternalProgCB = ProgressUpdate;

            // Deletes any previous local connect object before LConnect_Connect returns the new
            // handle.
            Comm.Delete_LConnectObj(ConnectObj);
            // Returns true as soon as the connect is started; success or failure is reported later
            // through ProgressUpdate.
            ConnectObj = Comm.LConnect_Connect(CommObj, scode, minbaud, maxbaud, IntPtr.Zero, InternalProgCB, true);
            return true;
        }
        public void Disconnect()
        {
            Comm.LConnect_Disconnect(ConnectObj);
            ReceivedAllData = false;
        }
        public void Abort()
        {
            Comm.LConnect_Abort(ConnectObj);
        }
        public void AddToQueue(IntPtr ReqObj)
        {
            Comm.TFComm_AddToQue(CommObj, ReqObj);
        }

        /// <summary>
        /// When the native info carries a table, it caches the table, board type and revisions and
        /// returns true. The revisions come from the extended info as one comma-separated string,
        /// so "1.0,2.3" yields two entries. Otherwise it writes the cached table into pInfo and
        /// returns false.
        /// </summary>
        public bool GetInfo(ref LocalConnectInfo pInfo)
        {

            Comm.LConnect_GetInfo(ConnectObj, ref pInfo);
            if (pInfo.TableSize > 0)
            {
                AppTableSize = Convert.ToByte(pInfo.TableSize);
                AppTable = new byte[pInfo.TableSize];
                Array.Copy(pInfo.AppTable, AppTable, pInfo.TableSize);
                AppRevs = new string[pInfo.TableSize];
                // The buffer is sized at 65 characters per table entry.
                StringBuilder sb = new StringBuilder(65 * pInfo.TableSize);
                Comm.LConnect_GetExtendedInfo(ConnectObj, null, sb);
                string s = sb.ToString();
                // Split replaces the array allocated above, so AppRevs has one element per
                // comma-separated part, whatever TableSize says.
                AppRevs = s.Split(',');
                BoardType = pInfo.xBoardType;
                ReceivedAllData = true;
                return true;
            }

            pInfo.AppTable = new byte[AppTableSize];
            for (int i = 0; i < AppTableSize; i++)
                pInfo.AppTable[i] = AppTable[i];
            return false;
        }
        /// <summary>
        /// Receives native progress. On CONNECTED it completes at once when GetInfo has the table,
        /// and otherwise queues the table request and reports 70. Other messages are forwarded
        /// unless lParam is 100, so the caller gets CONNECTED only from this class, never straight
        /// from native code.
        /// </summary>
        int ProgressUpdate(UInt16 msg, StringBuilder wParam, uint lParam)
        {
            if (msg == Comm.CONNECTED)
            {
                ConnectInfo = new LocalConnectInfo();
                if (GetInfo(ref ConnectInfo) == true)
                {
                    ProgCB(Comm.COMM_PROGRESS, new StringBuilder("Progress"), 100);
                    ProgCB(Comm.CONNECTED, new StringBuilder("Local Connected"), 100);
                    return 0;
                }

                // If not, we need to start the connection process.
                // Change completion function to TableComplete
                // Request App Table and FW Rev
                XRegister xreg = new XRegister();
                CComp = TableComplete;
                IntPtr Request = Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, CComp, 0, true, 0, false, false, 255);
                xreg.app = 0;
                xreg.arry = 3;
                xreg.reg = 0;
                xreg.nreg = 33;
                xreg.type = 3;
                Comm.TFComm_XProto_RequestRegisterRange(Request, xreg);
                xreg.arry = 0;
                xreg.nreg = 1;
                Comm.TFComm_XProto_AddRegisterRange(Request, xreg);
                // Local requests are finalized with the device id and security code before being
                // queued.
                Comm.TFComm_XProto_FinalizeXRequest(Request, ConnectInfo.szFCUID, SecurityCode);
                AddToQueue(Request);
                ProgCB(Comm.COMM_PROGRESS, new StringBuilder("App Table"), 70);
            }
            else if (lParam != 100)
                ProgCB(msg, wParam, lParam);

            return 0;
        }
        /// <summary>
        /// Local counterpart of the remote table completion; here only a negative status counts as
        /// a failure. Revisions are requested only for a non-empty table. An empty table reports
        /// CONNECTED straight away, because no RevComplete will follow.
        /// </summary>
        private int TableComplete(UInt16 wp, IntPtr lp)
        {
            AXResponse pResp = new AXResponse();
            int Result = Comm.TFComm_XProto_ResponseStatus(lp, ref pResp);
            if (Result < 0)
            {
                ProgCB(Comm.FAILED, new StringBuilder("Failed App Table Fetch"), 0);
                return 0;
            }


            // First we get back the Application Table (Array 3, Register 0)
            XRegister xreg = new XRegister();
            byte[] data = new byte[1];
            xreg.app = 0;
            xreg.arry = 3;
            xreg.reg = 0;
            xreg.nreg = 1;
            IntPtr x = Comm.TFComm_XProto_GetRegister(lp, xreg);
            if (x != IntPtr.Zero)
            {
                Marshal.Copy(x, data, 0, 1);
                AppTableSize = data[0];
                AppTable = new byte[AppTableSize];
                for (int i = 0; i < AppTableSize; i++)
                {
                    xreg.reg = Convert.ToUInt16(i + 1);
                    x = Comm.TFComm_XProto_GetRegister(lp, xreg);
                    if (x != IntPtr.Zero)
                    {
                        Marshal.Copy(x, data, 0, 1);
                        AppTable[i] = data[0];
                    }
                    else
                        AppTable[i] = 255;
                }
            }

            xreg.arry = 0;
            xreg.reg = 0;
            xreg.nreg = 1;
            data = new byte[65];
            x = Comm.TFComm_XProto_GetRegister(lp, xreg);
            if (x != IntPtr.Zero)
            {
                Marshal.Copy(x, data, 0, 65);
                UInt32 PN = Convert.ToUInt32(System.Text.Encoding.ASCII.GetString(data));
                switch (PN)
                {
                    case 2100222:
                    case 2101946:
                        BoardType = 2;
                        break;
                    case 2100000:
                    case 2102838:
                    case 2103022:
                    case 2103082:
                        BoardType = 3;
                        break;
                    default:
                        BoardType = 1;
                        break;
                }
            }

            ProgCB(Comm.COMM_PROGRESS, new StringBuilder("App Revisions"), 85);

            //Request app revs
            if (AppTableSize > 0)
            {
                CComp = RevComplete;
                IntPtr Request = Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, CComp, 0, true, 0, false, false, 255);
                xreg.app = 0;
                xreg.arry = 5;
                xreg.reg = 1;
                xreg.nreg = AppTableSize;
                // The local revision request uses register type 4, where the remote path uses 3.
                xreg.type = 4;
                Comm.TFComm_XProto_RequestRegisterRange(Request, xreg);
                Comm.TFComm_XProto_FinalizeXRequest(Request, ConnectInfo.szFCUID, SecurityCode);
                AddToQueue(Request);
            }
            else
            {
                ProgCB(Comm.COMM_PROGRESS, new StringBuilder("Progress"), 100);
                ProgCB(Comm.CONNECTED, new StringBuilder("Local Connected"), 100);
            }
            return 0;
        }
        /// <summary>
        /// Reads up to AppTableSize 65-byte revision strings, storing an empty string for each
        /// missing register, then reports progress 100 and CONNECTED with "Local Connected".
        /// </summary>
        private int RevComplete(UInt16 wp, IntPtr lp)
        {
            AXResponse pResp = new AXResponse();
            int Result = Comm.TFComm_XProto_ResponseStatus(lp, ref pResp);
            if (Result < 0)
            {
                ProgCB(Comm.FAILED, new StringBuilder("Failed App Rev Fetch"), 0);
                return 0;
            }

            XRegister xreg = new XRegister();
            byte[] data = new byte[65];
            xreg.app = 0;
            xreg.arry = 5;
            xreg.reg = 0;
            xreg.nreg = 1;
            if (AppTableSize > 0)
            {
                AppRevs = new string[AppTableSize];
                for (int i = 0; i < AppTableSize; i++)
                {
                    xreg.reg = Convert.ToUInt16(i + 1);
                    IntPtr x = Comm.TFComm_XProto_GetRegister(lp, xreg);
                    if (x != IntPtr.Zero)
                    {
                        Marshal.Copy(x, data, 0, 65);
                        AppRevs[i] = System.Text.Encoding.ASCII.GetString(data);
                    }
                    else
                        AppRevs[i] = "";

                }
            }
            ProgCB(Comm.COMM_PROGRESS, new StringBuilder("Progress"), 100);
            ProgCB(Comm.CONNECTED, new StringBuilder("Local Connected"), 100);
            return 0;
        }
    }
}
namespace ID_Manager
{
    public class Common_Functions
    {
        const int SW_MAXIMIZE = 3;
        const int SW_NORMAL = 1;

        /// <summary>
        /// Reads RegistryKey under the current-user key and falls back to the local-machine key
        /// when that yields an empty string. Exceptions are swallowed, and Convert.ToString turns a
        /// missing key's null into "", so the result is "" when neither key has the value.
        /// </summary>
        public string GetWinCCURegistryPath()
        {
            string rPath;
            rPath = "";
            try
            {
                rPath = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Galrino\\WinCCU", "RegistryKey", ""));
            }
            catch
            {
            }

            if (rPath == "")
            {
                try
                {
                    rPath = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Galrino\\WinCCU", "RegistryKey", ""));
                }
                catch
                {
                }
            }
            return rPath;
        }
        /// <summary>
        /// Reads the init string under SYSTEM DIRECTORIES below the configured path. A blank init
        /// string builds a Jet OLE DB string for fcuids.mdb and stores it as "ID Database Init
        /// Current". A path to an existing file is prefixed with "file name=". Any other text is
        /// returned unchanged.
        /// </summary>
        public string GetIDDBConnectionString()
        {
            string rPath = GetWinCCURegistryPath();
            string ConnectionStr = "";

            string DBInitStr = Convert.ToString(Microsoft.Win32.Registry.GetValue(rPath + "\\SYSTEM DIRECTORIES", "ID Database Init String", ""));

                      // if the connection string isnt present, create one using DB path
            if (DBInitStr.TrimEnd() == "")
            {
                // The folder is concatenated directly with fcuids.mdb, so it must end in a
                // separator: "D:\Db\" gives "D:\Db\fcuids.mdb".
                string FilePath = Convert.ToString(Microsoft.Win32.Registry.GetValue(rPath + "\\SYSTEM DIRECTORIES", "ID Database", ""));
                ConnectionStr = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + FilePath + "fcuids.mdb;Persist Security Info=False";
                Microsoft.Win32.Registry.SetValue(rPath + "\\SYSTEM DIRECTORIES", "ID Database Init Current", ConnectionStr);
            }
            else if (System.IO.File.Exists(DBInitStr) == true)
            {
                //treat it as a file
                ConnectionStr = "file name=" + DBInitStr;
            }
            else
            {
                ConnectionStr = DBInitStr;
            }

            return ConnectionStr;


        }
    }



}
