using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Text;
using LanroFen;

namespace TFRmtComm

{

	/// <summary>
	/// Per-port scratch state shared by the current request; ProcessQueue hands DataBfr, DataLen
	/// and Status to the completion callback, so each request path must set all three before
	/// returning true.
	/// </summary>
	public struct StateObj
	{
		// Receive buffers.
		public Byte[] CommBfr;
		public Byte[] RespBfr;
		public Byte[] DataBfr;
		public Int16	CommLen;
		public int	DataLen;
		public int	Status;
		// Client  socket.
		public Socket Skt;

	}

	/// <summary>
	/// One queued request: the native request record plus routing (CpcPath) and the caller's
	/// completion callback.
	/// </summary>
	public struct ComRec
	{
		public ComReqRec Req;
		public int ReqID;
		public string Location;
		public string CpcPath;
		public string PortName;
		public int PhysicalPort;
		public int TransactionTimeout;
        public bool bComplete;
		public CommCompletion CComp;
		
		public byte[] Bfr;
	}

	/// <summary>
	/// Serializes requests for one port on a single worker thread; the thread is started on first
	/// enqueue and exits when the queue runs dry.
	/// </summary>
	public class CommPort
	{
		public Queue RequestQueue;
		public Thread PortThread;

		public int timecount;
		
		public string PortName;
		public int ReqCount;
        public bool bAbort;
        public IAsyncResult rslt;
		public ComRec Req;
		public StateObj So;


		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern int GetErrorText(int nCode, StringBuilder sb);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern int WriteCpcQueueFile(string file, ref ComReqRec req, [MarshalAs(UnmanagedType.LPArray)] byte[] bfr);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern int WriteCpcAbort(string path, ref ComReqRec req);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern int BuildSocketReq(ref ComReqRec req, byte[] reqbfr, byte[] bfr);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern int BuildSocketAbort( ref ComReqRec req, byte[] bfr);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern bool ReadMbx(string filename, byte [] pBfr, Int16 bfrlen, ref Int16 rsplen);
		
		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern int GetMessageLength(byte [] pBfr);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern IntPtr TFComm_XProto_CreateCommResp(byte [] pBfr, int length, int stat);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern void TFComm_XProto_DeleteCommResp(IntPtr comrsp);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern int ParseResponse(byte[] commbfr, int commlen, int offset, byte[] resp);

		[DllImport("tfcomm.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
		public static extern int ParseData(byte[] commbfr, int commlen, int offset, byte[] data);

		public CommPort(string name)
		{
			PortName = name;
			PortThread = null;
			RequestQueue = new Queue();
            this.bAbort = false;
            So = new StateObj();

		}

		/// <summary>
		/// Always returns true. A new thread is started only when PortThread is null, so requests
		/// queued while the worker runs are picked up by the same loop.
		/// </summary>
		public bool QueueRequest(ComRec req)
		{
			// The queue's lock also covers the worker's empty check and its exit, so a request
			// queued while the worker leaves starts a new one.
			lock (RequestQueue)
			{
				RequestQueue.Enqueue(req);
				ReqCount++;

				if(PortThread == null)
				{
					ThreadStart start = new ThreadStart(this.ProcessPortThread);
					PortThread = new Thread(start);
					PortThread.Start();
				}
			}
			return true;
		}

		//takes a request from the queue and processes it, generally called from the Port thread

		public bool ProcessQueue()
		{
		    bool bRetVal;

			lock (RequestQueue)
			{
				if(RequestQueue.Count <= 0)
				{
					Req.Req.idnum     = "";
					Req.Location = "";
					PortThread = null;
					return false;
				}
				// Req is a struct, so this copies the record; bComplete set here ends the do loop
				// after one pass, as neither request path changes this copy.
				Req = (ComRec) RequestQueue.Dequeue();
				ReqCount--;
			}
			Req.bComplete = true;

			do
			{
				// An empty path returns false without invoking the callback, which also stops the
				// worker thread even if more requests are queued.
				if(Req.CpcPath.Length <= 0)
					return false;

				//deal with each TCP/IP port differently than Com ports, here we check the path string for an 
				//'@' at the beginning, this should not be what a windows path would specify.
                if (Req.CpcPath[0] == '@')
                {
                    bRetVal = ProcessSocketRequest(Req, Req.Bfr);
                }
                else
                {
                    bRetVal = ProcessFileRequest(Req, Req.Bfr);
                }


            } while (Req.bComplete == false);

            // A false result from either path overrides whatever status it left, so the callback
            // sees -1 with no data.
            if (bRetVal == false)
            {
                So.Status = -1;
                So.DataLen = 0;
            }

            // The native response is deleted right after the callback returns, so the callback
            // must not keep the pointer.
            IntPtr cmrsp = TFComm_XProto_CreateCommResp(So.DataBfr, So.DataLen, So.Status);

            Req.CComp((UInt16)Req.ReqID, cmrsp);


            TFComm_XProto_DeleteCommResp(cmrsp);

            return true;
		}

        //called by ProcessQueue if path does not begin with '@'.  writes a queue file
        //and reads the response from the mbx file
        public  bool ProcessFileRequest(ComRec Req, byte[] bfr)
        {
            string path;
            string respath;
            string reqfile;

            // For example, path "C:\cpc" and port 2 give the queue file "C:\cpc\tfport.q2"; the
            // reply comes back as "<work_station_id>.mbx" in the same folder.
            path = Req.CpcPath + "\\tfport.q" + Req.PhysicalPort.ToString();
            reqfile = Req.Req.work_station_id + ".mbx";
            respath = Req.CpcPath + "\\" + reqfile;

            try 
            {
                // The stale reply file is removed first, so an old mailbox cannot be taken as the
                // reply to this request.
                File.Delete(respath);
                WriteCpcQueueFile(path, ref Req.Req, bfr);
            }
            catch 
            {
                // Status 9 is used both for a failed queue write and for a timeout, and true is
                // returned so the callback still receives it.
                So.DataLen = 0; 
                So.Status= 9;
                return true; 
            }

            timecount = Req.TransactionTimeout;
            // Polls once a second; TransactionTimeout is therefore in seconds, and a value of 1 or
            // less gives up without sleeping.
            while (!File.Exists(respath)) 
            {
                if ((timecount = timecount - 1) <= 0)
                    break;
                Thread.Sleep(1000);
            }

            // The abort flag is checked only after the wait ends, not during it.
            if (bAbort == true)
            {
                WriteCpcAbort(Req.CpcPath, ref Req.Req);
                return false;
            }

            if (timecount <= 0)
            {
                So.DataLen = 0;
                So.Status = 9;
                return true;
            }

            int maxlen;
            FileInfo fi = new FileInfo(respath);

            // Capped so maxlen plus 200 stays at Int16.MaxValue (32767), since ReadMbx takes the
            // buffer length as Int16.
            maxlen = (int)Math.Min(fi.Length, (long)(Int16.MaxValue - 200));
            maxlen += 200;  //MORE than enough room for AppEnums

            So.CommBfr = new byte[maxlen];
            So.RespBfr = new byte[100];
            So.DataBfr = new byte[maxlen];

            if (!ReadMbx(respath, So.CommBfr, (Int16)maxlen, ref So.CommLen))
            {
                return false;
            }

            // Guards the native read length before it is used as a parse bound.
            if (So.CommLen < 0 || So.CommLen > So.CommBfr.Length)
            {
                return false;
            }
                
            So.Status = ParseResponse(So.CommBfr, So.CommLen, 0, So.RespBfr);
            So.DataLen = ParseData(So.CommBfr, So.CommLen, 0, So.DataBfr);
            return true;
        }

        //called by process queue if path begins with '@'.  sends the request over TCP/IP
        //and collects the response.
        public bool ProcessSocketRequest(ComRec Req, byte[] bfr)
        {
            bool bRetVal = true;

            int commlen;

            // Fixed 5000-byte buffers limit both the request and the reply that can be collected.
            byte[] ReqBfr = new byte[5000];
            So.CommBfr = new byte[5000];
            So.RespBfr = new byte[100];
            So.DataBfr = new byte[So.CommBfr.Length];
            commlen = BuildSocketReq(ref Req.Req, bfr, ReqBfr);

            Int16 rslen;

            try
            {
                // Strips the leading '@'; the rest is resolved by DNS and the first address is
                // used, always on port 700. A name that does not resolve fails the request.
                string path = Req.CpcPath.Substring(1, Req.CpcPath.Length - 1);
                IPHostEntry host = Dns.GetHostEntry(path);


                IPAddress ipAddress = host.AddressList[0];
                IPEndPoint RemoteEP = new IPEndPoint(ipAddress, 700);

                So.Skt = new Socket(RemoteEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                So.Skt.Connect(RemoteEP);
                So.Skt.Send(ReqBfr, 0,commlen, SocketFlags.None);
  
                int Offset = 0;
                So.CommLen = 0;
                bool send = false;
                timecount = Req.Req.time_out;

                do
                {
                    if (bAbort == true)
                    {
                        break;
                    }
                    // The receive completes synchronously through EndReceive, so an abort only
                    // takes effect between reads. A host that sends nothing within the passes
                    // left runs the wait counter out.
                    rslt = So.Skt.BeginReceive(So.CommBfr, Offset, 5000 - Offset, SocketFlags.None, null, (object) So);

                   
                    send = true;
                    if (!rslt.AsyncWaitHandle.WaitOne((timecount + 1) * 1000))
                    {
                        timecount = -1;
                        break;
                    }
                    rslen = (Int16)So.Skt.EndReceive(rslt);

                    So.CommLen += rslen;
                    Offset += rslen;

                    Thread.Sleep(1000);
                    timecount--;


                   // The message length is read from the bytes received so far; the loop ends once
                   // that many have arrived.
                   if(send == true && Offset >= GetMessageLength(So.CommBfr))
                        break;
                } while (timecount >= 0);

                if (bAbort == true)
                {
                    commlen = BuildSocketAbort(ref Req.Req, ReqBfr);
                    So.Skt.Send(ReqBfr, 0, commlen, SocketFlags.None);
                    bRetVal = false;
                }

                // The wait counter runs out after time_out+1 one-second passes; only running out
                // counts as failure.
                if (timecount < 0)
                {
                    bRetVal = false;
                }
                else if (Offset > 0)
                {
                    // Socket replies carry an 18-byte prefix before the fields that file replies
                    // start at offset 0.
                    So.Status = ParseResponse(So.CommBfr, So.CommLen, 18, So.RespBfr);
                    So.DataLen = ParseData(So.CommBfr, So.CommLen, 18, So.DataBfr);
                }
                
                else
                {
                    bRetVal = false; 
                }
            }

            catch 
            {
                bRetVal = false;
            }
            if (So.Skt != null)
                So.Skt.Close();
            return bRetVal;

		}

        //thread to process entries in the queue.
		public void ProcessPortThread()
		{
			// Sleeps a second between requests; ProcessQueue returns false on an empty queue,
			// ending the thread.
			while(ProcessQueue() == true)
				Thread.Sleep(1000);
			// An empty queue has already released the port; a newer worker keeps its place.
			lock (RequestQueue)
			{
				if (PortThread == Thread.CurrentThread)
					PortThread = null;
			}
		}

	}
}
