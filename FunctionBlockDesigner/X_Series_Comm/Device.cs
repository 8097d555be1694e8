/*
 * Wraps one connection to a device and turns the comm library's callback-driven requests into
 * blocking calls. The constructor picks the kind of connection: local (serial or TCP) or remote by
 * meter ID. Connect hands ProgressUpdate and CommComplete to the library as delegates. The calling
 * thread then waits on AutoResetEvents that those callbacks set. Callers register variables by
 * address, Poll groups them into ranges by slot and array and sends batched read requests, and
 * ReadVariable returns the values the last Poll stored. Register writes and file transfers use the
 * same queue-and-wait path, with m_CommType telling CommComplete how to read the next response;
 * the per-slot application list is read after connecting and kept current by ClaimSlot.
 */
namespace X_Series_Comm
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Threading;
  using FunctionBlockDesigner.Extensions;

  /// <summary>
  /// Built only through the internal constructors: the parameterless one for a local connection,
  /// the meter-ID one for a remote connection. Dispose and the finalizer both end in Disconnect.
  /// </summary>
  public class Device : IDisposable
  {
    #region Enums

    /// <summary>
    /// Chooses which branch of CommComplete reads the next response. Each request method sets it
    /// before queuing, so only one request of any kind can be outstanding at a time.
    /// </summary>
    public enum CommType
    {
      ReadRegister = 0,
      WriteRegister,
      ReadFile,
      WriteFile
    };

    #endregion

    #region Delegates and Events

    /// <summary>
    /// Receives the new value of Communicating; the setter raises it only when that value actually
    /// changes.
    /// </summary>
    public delegate void CommunicatingStatusChangedEventHandler(bool bCommunicating);

    public event CommunicatingStatusChangedEventHandler CommunicatingStatusChangedEvent;

    /// <summary>
    /// Receives a progress value clamped to 0..100 by ProgressUpdate, or
    /// FunctionBlockDesigner.Constants.ConnectionFailureProgessCode after a failure or a timeout.
    /// </summary>
    public delegate void ConnectionProgressChangedEventHandler(uint uiProgress);

    public event ConnectionProgressChangedEventHandler ConnectionProgressChangedEvent;

    #endregion

    #region Data members

    /// <summary>
    /// True when built by the parameterless constructor, false when built with a meter ID. Every
    /// connect, disconnect and request method uses it to choose between m_LocalConnection and
    /// m_RemoteConnection.
    /// </summary>
    protected bool m_bLocalProtocol;
    protected bool m_bIsDisposed = false;
    protected string m_strMeterID = "";
    protected string m_strLocation = "";
    protected string m_strSecurityCode = "";
    protected string m_strCommunicationStatus = "";
    protected uint m_uConnectionProgress = 0;
    /// <summary>
    /// Filled by GetInfo after a successful local connect; MeterID and Location are copied out of
    /// it.
    /// </summary>
    protected LanroFen.LocalConnectInfo m_ConnectInfo;
    /// <summary>
    /// One DeviceApplication per device slot, in slot order, so list index n is the slot whose
    /// registers are numbered n + 1 on the device. Methods that touch it lock on the list itself.
    /// </summary>
    private List<DeviceApplication> m_lstDeviceApplications = new List<DeviceApplication>();
    protected LanroFen.XRegister m_AppNamesXRegister;
    /// <summary>
    /// Dirty flag. Every change to m_dictVariables sets it, and Poll rebuilds m_dictRanges and
    /// clears it before sending the next read.
    /// </summary>
    protected bool m_bConstructOptimalRequestSet = true;
    /// <summary>
    /// Keyed by Range.BuildKey(slot, array). Rebuilt by Poll from the registered variables, then
    /// filled by CommComplete when a read response arrives.
    /// </summary>
    private Dictionary<string, X_Series_Comm.Range> m_dictRanges = new Dictionary<string, X_Series_Comm.Range>();
    protected CommType m_CommType;
    /// <summary>
    /// These four are AutoResetEvents, so each Set releases one waiting call and then resets.
    /// m_evtConnected and m_evtFailedOrAborted end the connect waits; m_evtDisconnected ends the
    /// Disconnect wait.
    /// </summary>
    protected AutoResetEvent m_evtConnected = new AutoResetEvent(false);
    protected AutoResetEvent m_evtFailedOrAborted = new AutoResetEvent(false);
    protected AutoResetEvent m_evtDisconnected = new AutoResetEvent(false);
    /// <summary>
    /// Set by CommComplete. Reset just before each request is queued, so a signal left over from an
    /// earlier response cannot end the next wait early.
    /// </summary>
    protected AutoResetEvent m_evtCommComplete = new AutoResetEvent(false);
    protected LanroFen.LclConnect m_LocalConnection = null;
    protected TFRmtComm.RmtConnect m_RemoteConnection = null;
    /// <summary>
    /// Connect creates these four delegates around ProgressUpdate and CommComplete. They are kept
    /// in fields so they stay referenced for as long as the connections may call back through them.
    /// </summary>
    protected LanroFen.Progress m_LocalProgress = null;
    protected TFRmtComm.Progress m_RemoteProgress = null;
    protected LanroFen.CommCompletion m_LocalCommComplete = null;
    protected TFRmtComm.CommCompletion m_RemoteCommComplete = null;
    /// <summary>
    /// Handles returned by TFComm_XProto_RequestCreate. Poll, ReadFileFromDevice and DeleteFile
    /// build m_ReadRequest; ProcessWriteRequest and WriteFileToDevice build m_WriteRequest.
    /// </summary>
    protected IntPtr m_ReadRequest = IntPtr.Zero;
    protected IntPtr m_WriteRequest = IntPtr.Zero;
    /// <summary>
    /// WriteVariable stages the encoded bytes and the target register here, and ProcessWriteRequest
    /// reads both.
    /// </summary>
    protected byte[] m_oWriteValue = null;
    protected LanroFen.XRegister m_WriteXRegister;
    /// <summary>
    /// Result flags. They are cleared before a write, set only by CommComplete when the response
    /// status is 0, and read after the wait ends.
    /// </summary>
    protected bool m_bSingleVariableWriteSucceeded = false;
    protected bool m_bWriteFileSucceeded = false;

    /// <summary>
    /// Guards only the MeterID, Location, CommunicationStatus and ConnectionProgress fields, which
    /// the progress callback also writes.
    /// </summary>
    private object m_oLock = new object();
    /// <summary>
    /// True only while LocalConnect or RemoteConnect runs. It makes Connected report false during
    /// an attempt, and it tells Disconnect and AbortConnect to call Abort instead of disconnecting.
    /// </summary>
    protected bool m_bConnectionAttemptInProgress = false;
    protected bool m_bCommunicating = false;

    /// <summary>
    /// Registered variables keyed by XSeriesAddress.ToString(), so one address holds at most one
    /// variable. Guarded by m_lock_dictVariables.
    /// </summary>
    protected System.Collections.Generic.Dictionary<string, X_Series_Comm.Variable> m_dictVariables = new System.Collections.Generic.Dictionary<string, X_Series_Comm.Variable>();
    /// <summary>
    /// Filled by CommComplete for a file read. It stays null when the response fails or carries no
    /// data.
    /// </summary>
    protected byte[] m_abFileContents = null;
    /// <summary>
    /// Countdown of file-write packets still to be acknowledged. CommComplete decrements it on each
    /// successful response and signals completion only when it reaches zero.
    /// </summary>
    protected int m_iWriteFilePackets = 0;

    /// <summary>
    /// Recursion support lets a thread that already holds the read lock enter it again, for example
    /// GetVariable called from inside an EnumerateVariables callback.
    /// </summary>
    private System.Threading.ReaderWriterLockSlim m_lock_dictVariables = new System.Threading.ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    #endregion

    #region Properties

    public string MeterID
    {
      get
      {
        string strValue;
        // Read under m_oLock so the caller gets the whole reference the callback side last stored.
        lock (m_oLock)
        {
          strValue = m_strMeterID;
        }

        return (strValue);
      }
      set
      {
        lock (m_oLock)
        {
          m_strMeterID = value;
        }
      }
    }

    public string Location
    {
      get
      {
        string strValue;
        lock (m_oLock)
        {
          strValue = m_strLocation;
        }

        return (strValue);
      }
      set
      {
        lock (m_oLock)
        {
          m_strLocation = value;
        }
      }
    }

    public string CommunicationStatus
    {
      get
      {
        string strValue;
        lock (m_oLock)
        {
          strValue = m_strCommunicationStatus;
        }

        return (strValue);
      }
      set
      {
        lock (m_oLock)
        {
          m_strCommunicationStatus = value;
          // Every status change is also written to the debug log, while the lock is still held.
          XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Information, m_strCommunicationStatus);
        }
      }
    }

    public uint ConnectionProgress
    {
      get
      {
        uint uValue = 0;
        lock (m_oLock)
        {
          uValue = m_uConnectionProgress;
        }

        return (uValue);
      }
      set
      {
        lock (m_oLock)
        {
          m_uConnectionProgress = value;
        }
      }
    }

    public bool ConnectedLocally
    {
      get
      {
        // LocalConnect assigns m_LocalConnection before waiting for the outcome, so this stays
        // false until the attempt flag is cleared at the end of the attempt.
        return ((m_LocalConnection != null) && (m_bConnectionAttemptInProgress == false));
      }
    }

    public bool ConnectedRemotely
    {
      get
      {
        return ((m_RemoteConnection != null) && (m_bConnectionAttemptInProgress == false));
      }
    }

    public bool Connected
    {
      get
      {
        return (ConnectedLocally || ConnectedRemotely);
      }
    }

    public bool Communicating
    {
      get
      {
        return (m_bCommunicating);
      }
      // Internal so that only the connect and request methods in this class toggle it. Setting the
      // current value again raises no event.
      internal set
      {
        if (m_bCommunicating != value)
        {
          m_bCommunicating = value;
          if (CommunicatingStatusChangedEvent != null)
          {
            CommunicatingStatusChangedEvent(m_bCommunicating);
          }
        }
      }
    }


    public int NumVariables
    {
      get
      {
        // Using a reader lock since we aren't modifying anything
        m_lock_dictVariables.EnterReadLock();
        try
        {
          return m_dictVariables.Count;
        }
        finally
        {
          m_lock_dictVariables.ExitReadLock();
        }
      }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Returns false at once when a local connection already exists. Otherwise it starts LConnect
    /// and waits up to ConnectTimeoutMS for ProgressUpdate to signal either m_evtConnected or
    /// m_evtFailedOrAborted. Meter ID, location and security code are filled only on success.
    /// </summary>
    protected bool LocalConnect()
    {
      bool bSucceeded = false;
      if (m_LocalConnection == null)
      {
        Communicating = true;
        CommunicationStatus = "Connecting";
        m_bConnectionAttemptInProgress = true;
        string strConnectionType = FunctionBlockDesigner.Properties.Settings.Default.ConnectionType;
        int iPort = FunctionBlockDesigner.Properties.Settings.Default.LocalCommPort;
        string strIPAddress = String.Empty;
        LanroFen.PortTypes iPortType = LanroFen.PortTypes.SerialType;
        // With IP in use the port is fixed at 9999 and the type is TCP, and the host depends on
        // ConnectionType: TargetIPAddress for "IP", LOCALHOST for "Simulator", and empty for
        // anything else. Without IP, the serial port LocalCommPort is used.
        if (FunctionBlockDesigner.Communications.UseIP())
        {
          iPort = 9999;
          if (strConnectionType == "IP")
          {
            strIPAddress = FunctionBlockDesigner.Properties.Settings.Default.TargetIPAddress.ToStringNullSafe();
          }
          else if (strConnectionType == "Simulator")
          {
            strIPAddress = "LOCALHOST";
          }
          else
          {
            strIPAddress = string.Empty;
          }

          iPortType = LanroFen.PortTypes.TCPType;
        }

        // The outcome of LConnect arrives later through m_LocalProgress and ProgressUpdate. A null
        // return means no attempt could be started.
        m_LocalConnection = LanroFen.LclConnect.LConnect(iPort,
                                                          FunctionBlockDesigner.Properties.Settings.Default.PCCUSecurityCode,
                                                          2400,
                                                          9600,
                                                          m_LocalProgress,
                                                          iPortType,
                                                          strIPAddress);
        if (m_LocalConnection != null)
        {
          // WaitAny returns the index of the signalled handle: 0 for connected, 1 for failed or
          // aborted, and WaitHandle.WaitTimeout, which falls to default, when neither event
          // arrives in time.
          switch (WaitHandle.WaitAny(new WaitHandle[] { m_evtConnected, m_evtFailedOrAborted }, FunctionBlockDesigner.Constants.ConnectTimeoutMS, false))
          {
            case 0:
              // Succeeded
              m_ConnectInfo = new LanroFen.LocalConnectInfo();
              // GetInfo fills the struct by ref, and the meter's ID and location are then copied
              // into the locked properties.
              m_LocalConnection.GetInfo(ref m_ConnectInfo);
              MeterID = m_ConnectInfo.szFCUID;
              Location = m_ConnectInfo.szLocation;
              m_strSecurityCode = FunctionBlockDesigner.Properties.Settings.Default.PCCUSecurityCode;
              bSucceeded = true;
              break;

            case 1:
              // Failed or Aborted
              m_LocalConnection.Dispose();
              m_LocalConnection = null;
              break;

            default:
              Console.WriteLine("Timeout in Device.LocalConnect()");
              // The attempt is aborted before the object is disposed. The failure code is raised
              // here because no failure message reached ProgressUpdate.
              m_LocalConnection.Abort();
              m_LocalConnection.Dispose();
              m_LocalConnection = null;
              if (ConnectionProgressChangedEvent != null)
              {
                ConnectionProgressChangedEvent(FunctionBlockDesigner.Constants.ConnectionFailureProgessCode);
              }
              break;
          }
        }
        else
        {
          CommunicationStatus = "Unable to connect locally";
        }

        // Cleared on every path, so Connected reflects the result only from this point on.
        m_bConnectionAttemptInProgress = false;
        Communicating = false;
      }

      return (bSucceeded);
    }

    /// <summary>
    /// The remote counterpart of LocalConnect. RConnect looks the meter ID up and queues the app
    /// table request, whose CONNECTED or FAILED progress reaches ProgressUpdate through
    /// m_RemoteProgress. The comm library takes its timeout in seconds, "7777" is the default
    /// workstation ID of a comm request, and one attempt is made as in LocalConnect.
    /// </summary>
    protected bool RemoteConnect()
    {
      Communicating = true;
      CommunicationStatus = "Connecting";
      m_bConnectionAttemptInProgress = true;
      m_RemoteConnection = TFRmtComm.RmtConnect.RConnect(MeterID, FunctionBlockDesigner.Constants.ConnectTimeoutMS / 1000, "7777", 1, m_RemoteProgress);
      // Short-circuits, so the wait runs only when RConnect returned an object. Success requires
      // index 0, meaning m_evtConnected was the signalled handle.
      bool bSucceeded = (m_RemoteConnection != null) && (WaitHandle.WaitAny(new WaitHandle[] { m_evtConnected, m_evtFailedOrAborted }, FunctionBlockDesigner.Constants.ConnectTimeoutMS, false) == 0);
      if (bSucceeded)
      {
        // MeterID already holds the ID given to the constructor; only the location comes from the
        // remote connection.
        Location = m_RemoteConnection.ID.Location;
        m_strSecurityCode = FunctionBlockDesigner.Properties.Settings.Default.PCCUSecurityCode;
      }
      else
      {
        CommunicationStatus = "Unable to connect remotely";
        // Dropping the reference makes ConnectedRemotely false.
        m_RemoteConnection = null;
      }

      m_bConnectionAttemptInProgress = false;
      Communicating = false;
      return (bSucceeded);
    }

    /// <summary>
    /// On the local side, an attempt still in progress is only aborted and the connection object is
    /// kept; otherwise the method disconnects, waits, disposes and clears the object. On the remote
    /// side only the reference is dropped. Location and every registered variable are cleared in
    /// all cases, while MeterID is cleared only for local connections, since a remote device's ID
    /// comes from its constructor.
    /// </summary>
    protected void Disconnect()
    {
      if (m_bLocalProtocol)
      {
        if (m_LocalConnection != null)
        {
          if (m_bConnectionAttemptInProgress) // If an attempt to connect was in progress, call Abort, don't call Disconnect or dispose of the connection object
          {
            m_LocalConnection.Abort();
          }
          else // Otherwise call Disconnect() and then try to dispose of the connection object
          {
            m_LocalConnection.Disconnect();
            // Continues after 10 seconds whether or not ProgressUpdate signalled
            // m_evtDisconnected, so Dispose runs in either case.
            m_evtDisconnected.WaitOne(10000, false);
            try
            {
              m_LocalConnection.Dispose();
            }
            catch (Exception ex)
            {
              Console.WriteLine("Exception while attempting to Dispose local connection: {0}", ex.ToString());
            }

            m_LocalConnection = null;
          }
        }

        MeterID = "";
      }
      else
      {
        m_RemoteConnection = null;
      }

      Location = "";
      RemoveAllVariables();
    }

    /// <summary>
    /// The progress callback for both connection kinds. The message text always becomes
    /// CommunicationStatus, msg selects which event to set or which progress to report, and the
    /// return value is always 0.
    /// </summary>
    protected int ProgressUpdate(ushort msg, StringBuilder wParam, uint lParam)
    {
      CommunicationStatus = wParam.ToString();
      switch (msg)
      {
        case 9999: // Connected
          m_evtConnected.Set();
          break;
        
        case 64002: // Disconnected
          m_evtDisconnected.Set();
          break;

        // Both failure codes set the same event, so LocalConnect and RemoteConnect see them as
        // wait index 1.
        case 9997: // Failed
        case 9998: // Failed
          m_evtFailedOrAborted.Set();
          XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Information, "Connection failed");
          if (ConnectionProgressChangedEvent != null)
          {
            ConnectionProgressChangedEvent(FunctionBlockDesigner.Constants.ConnectionFailureProgessCode);
          }
          break;

        // Clamps the percentage to 0..100 before storing and reporting it. For example, lParam 150
        // is stored and reported as 100, and 40 passes through unchanged.
        case 4500:
          if (lParam < 0)
            ConnectionProgress = 0;
          else if (lParam > 100)
            ConnectionProgress = 100;
          else
            ConnectionProgress = lParam;
          string message = string.Format("Progress = {0}", ConnectionProgress);
          XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Information, message);
          if (ConnectionProgressChangedEvent != null)
          {
            ConnectionProgressChangedEvent(ConnectionProgress);
          }
          break;

        // Unknown codes are only written to the console; no event is set.
        default:
          Console.WriteLine("Unsupported status type detected from device");
          break;
      }

      return 0;
    }

    /// <summary>
    /// Requires m_ReadRequest to be built and m_CommType to be set already. It finalizes the
    /// request with the meter ID and security code, queues it on the active connection and waits up
    /// to ReadTimeoutMS for CommComplete. A timeout only raises the failure progress code, and
    /// Communicating is cleared on both paths.
    /// </summary>
    protected void ProcessReadRequest()
    {
      LanroFen.Comm.TFComm_XProto_FinalizeXRequest(m_ReadRequest, MeterID, m_strSecurityCode);
      m_evtCommComplete.Reset();
      Communicating = true;
      if (m_bLocalProtocol)
      {
        m_LocalConnection.AddToQueue(m_ReadRequest);
      }
      else
      {
        m_RemoteConnection.AddToQueue(m_RemoteCommComplete, m_ReadRequest);
      }

      if (m_evtCommComplete.WaitOne(FunctionBlockDesigner.Constants.ReadTimeoutMS, false))
      {
        // Succeeded
      }
      else
      {
        Console.WriteLine("Timeout in Device.ProcessReadRequest()");
        if (ConnectionProgressChangedEvent != null)
        {
          ConnectionProgressChangedEvent(FunctionBlockDesigner.Constants.ConnectionFailureProgessCode);
        }
      }

      Communicating = false;
    }

    /// <summary>
    /// Completion callback for every request. It reads the response at lp according to m_CommType
    /// and stores results in fields the waiting method reads afterwards. It ends by setting
    /// m_evtCommComplete, except in the WriteFile case while packets are still outstanding.
    /// </summary>
    protected int CommComplete(ushort wp, IntPtr lp)
    {
      LanroFen.AXResponse AXResp;
      switch (m_CommType)
      {
        case CommType.ReadRegister:
          try
          {
            AXResp = new LanroFen.AXResponse();
            if (LanroFen.Comm.TFComm_XProto_ResponseStatus(lp, ref AXResp) == 0)
            {
              // Each register of each range is fetched by the range's current XRegister address.
              // The register is marked updated, decoded by its type code, and then XRegister
              // advances to the next register.
              foreach (KeyValuePair<string, X_Series_Comm.Range> kvp in m_dictRanges)
              {
                X_Series_Comm.Range range = kvp.Value;
                for (int i = 0; i < range.XRegister.nreg; i++)
                {
                  IntPtr ptrData = LanroFen.Comm.TFComm_XProto_GetRegister(lp, range.XRegister);
                  if (ptrData != IntPtr.Zero)
                  {
                    range.m_abUpdatedFlags[i] = true;
                    switch (range.XRegister.type)
                    {
                      // Numeric types are decoded with BitConverter, so byte order follows the
                      // machine's byte order.
                      case 0: // Float
                        byte[] abyMem = new byte[4];
                        Marshal.Copy(ptrData, abyMem, 0, 4);
                        range.m_aoValues[i] = BitConverter.ToSingle(abyMem, 0);
                        break;
                      case 1: // Long
                        byte[] abyMem2 = new byte[4];
                        Marshal.Copy(ptrData, abyMem2, 0, 4);
                        range.m_aoValues[i] = BitConverter.ToInt32(abyMem2, 0);
                        break;
                      case 2: // Short
                        byte[] abyMem3 = new byte[2];
                        Marshal.Copy(ptrData, abyMem3, 0, 2);
                        range.m_aoValues[i] = BitConverter.ToInt16(abyMem3, 0);
                        break;
                      case 3: // Byte
                        byte[] abyMem4 = new byte[1];
                        Marshal.Copy(ptrData, abyMem4, 0, 1);
                        range.m_aoValues[i] = abyMem4[0];
                        break;
                      case 4: // String
                        // Copies a fixed MaxG4StringLength bytes and decodes them all as ASCII, so
                        // any trailing bytes, including zeros, stay in the string.
                        byte[] abyMem5 = new byte[FunctionBlockDesigner.Constants.MaxG4StringLength];
                        Marshal.Copy(ptrData, abyMem5, 0, FunctionBlockDesigner.Constants.MaxG4StringLength);
                        range.m_aoValues[i] = Encoding.ASCII.GetString(abyMem5);
                        break;
                      case 5: // Time
                        byte[] abyMem6 = new byte[4];
                        Marshal.Copy(ptrData, abyMem6, 0, 4);
                        // Formats two single bytes and one 16-bit value as a dotted triple. For
                        // example, bytes 1, 2, 0x34, 0x12 on a little-endian machine give
                        // "1.2.4660".
                        range.m_aoValues[i] = String.Format("{0}.{1}.{2}", Convert.ToInt32(abyMem6[0]), Convert.ToInt32(abyMem6[1]), BitConverter.ToUInt16(abyMem6,2));
                        break;
                      case 6: // Struct
                        // The runtime type of the value already held at m_aoValues[i] picks the
                        // structure layout, so that slot must hold a non-null instance of the
                        // target struct.
                        range.m_aoValues[i] = Marshal.PtrToStructure(ptrData, range.m_aoValues[i].GetType());
                        break;
                    }
                  }
                  else
                  {
                    Console.WriteLine("CommComplete: TFComm_XProto_GetRegister returned value < 0");
                    Console.WriteLine("              [item={0}.{1}.{2}] [i={3}] [range.XRegister.nreg={4}] [lp={5}] [range.XRegister={6}] [range.m_aoValues[i]={7}]", range.XRegister.app, range.XRegister.arry, range.XRegister.type, i, range.XRegister.nreg, lp, range.XRegister, range.m_aoValues[i]);
                    // A null register pointer ends the loop for this range only; the remaining
                    // ranges are still walked.
                    break;
                  }

                  range.IncrementXRegister();
                }
              }
            }
            else
            {
              // A nonzero read status is logged and reported as a connection failure. The local
              // connection is then disposed and cleared, which makes ConnectedLocally false.
              XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Unable to read register from device " + MeterID);
              Console.WriteLine("Timeout in Device.ProcessReadRequest()");
              if (ConnectionProgressChangedEvent != null)
              {
                ConnectionProgressChangedEvent(FunctionBlockDesigner.Constants.ConnectionFailureProgessCode);
              }

              m_LocalConnection.Dispose();
              m_LocalConnection = null;
            }
          }
          catch (Exception ex)
          {
            // Exceptions are only logged. The event is still set below, so the waiting caller
            // returns.
            XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Caught exception in Device.CommComplete Read Register case: " + ex.ToString(), true);
          }
          break;
        // Only sets the success flag; WriteVariable clears it before queuing and reads it after
        // ProcessWriteRequest returns.
        case CommType.WriteRegister:
          try
          {
            AXResp = new LanroFen.AXResponse();
            if (LanroFen.Comm.TFComm_XProto_ResponseStatus(lp, ref AXResp) == 0)
            {
              m_bSingleVariableWriteSucceeded = true;
            }
            else
            {
              XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Unable to write register to device " + MeterID);
            }
          }
          catch (Exception ex)
          {
            XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Caught exception in Device.CommComplete Write Register case: " + ex.ToString(), true);
          }
          break;
        // Also used by DeleteFile. A successful response copies nDataLen bytes from pData, while
        // zero length leaves m_abFileContents null.
        case CommType.ReadFile:
          try
          {
            AXResp = new LanroFen.AXResponse();
            int iStatus = LanroFen.Comm.TFComm_XProto_ResponseStatus(lp, ref AXResp);
            if (iStatus == 0)
            {
              if (AXResp.nDataLen > 0)
              {
                m_abFileContents = new byte[AXResp.nDataLen];
                Marshal.Copy(AXResp.pData, m_abFileContents, 0, AXResp.nDataLen);
              }
            }
            else
            {
              XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Unable to read file from device " + MeterID);
            }
          }
          catch (Exception ex)
          {
            XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Caught exception in Device.CommComplete Read File case: " + ex.ToString(), true);
          }
          break;
        // With three remote packets, the first two successful responses only decrement the count
        // and return without signalling. The third sets the success flag and signals. A failed
        // status signals at once and leaves the flag false.
        case CommType.WriteFile:
          try
          {
            AXResp = new LanroFen.AXResponse();
            if (LanroFen.Comm.TFComm_XProto_ResponseStatus(lp, ref AXResp) == 0)
            {
              m_iWriteFilePackets--;
              if (m_iWriteFilePackets == 0)
              {
                m_bWriteFileSucceeded = true;
              }
              else
              {
                return 0;
              }
            }
            else
            {
              XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Unable to write file to device " + MeterID);
            }
          }
          catch (Exception ex)
          {
            XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Caught exception in Device.CommComplete Write File case: " + ex.ToString(), true);
          }
          break;
      }

      m_evtCommComplete.Set();
      return 0;
    }

    /// <summary>
    /// Registers AppTableSize Short variables at array 3, registers 1..size, polls, and reads each
    /// slot's value as a byte into index slot - 1. Slots whose read fails stay 0. If anything
    /// throws, it returns the connection's own AppTable instead.
    /// </summary>
    protected byte[] RefreshAppTableTypes()
    {
      try
      {
        // Uses the connection that matches the protocol; the other field may be null.
        byte bySize = m_bLocalProtocol ? m_LocalConnection.AppTableSize : m_RemoteConnection.AppTableSize;
        byte[] abyAppTable = new byte[bySize];

        // Create a slot variable for each application and force the device to update its app table
        // for this comm session.
        XSeriesAddress addr = new XSeriesAddress((byte)0, (byte)3, (ushort)1);
        XSeriesComm.Device.AddVariables(addr, bySize, Variable.VariableType.Short);
        XSeriesComm.Device.Poll();

        bool bReadValue = false;
        byte byAppID = 0;
        for (ushort wSlot = 1; wSlot <= bySize; wSlot++)
        {
          addr = new XSeriesAddress((byte)0, (byte)3, wSlot);
          bReadValue = XSeriesComm.Device.ReadVariable<byte>(addr, ref byAppID);
          Console.WriteLine(string.Format("Slot{0}, Value=<{1}>", wSlot, byAppID));
          if (bReadValue)
          {
            abyAppTable[wSlot - 1] = byAppID;
          }
        }

        return abyAppTable;
      }
      catch (Exception ex)
      {
        Console.WriteLine("Exception while reading app table: {0}", ex.ToString());
        return m_bLocalProtocol ? m_LocalConnection.AppTable : m_RemoteConnection.AppTable;
      }
    }

    /// <summary>
    /// Does nothing unless connected. It registers one String variable per slot at array 4,
    /// registers 1..size, polls, and rebuilds the list from RefreshAppTableTypes. Each slot's
    /// description is read as its entry is built, and the array 4 variables are removed afterwards.
    /// </summary>
    protected void ReadApplicationTable()
    {
      if (!Connected) return;
      Dictionary<byte, byte> dictInstances = new Dictionary<byte, byte>();

      // Checks that the connection matching the protocol exists before AppTableSize is read from
      // it.
      if ((m_bLocalProtocol && (m_LocalConnection != null)) || (m_RemoteConnection != null))
      {
        byte bySize = m_bLocalProtocol ? m_LocalConnection.AppTableSize : m_RemoteConnection.AppTableSize;
        if (bySize > 0)
        {
          XSeriesAddress addr = new XSeriesAddress((byte)0, (byte)4, (ushort)1);
          AddVariables(addr, bySize, Variable.VariableType.String);
          Poll();
          // The lock is held for the whole rebuild, including the device reads, so
          // EnumerateDeviceApplications and the slot lookups never see a partly built list.
          lock (m_lstDeviceApplications)
          {
            if ((m_LocalConnection != null) || (m_RemoteConnection != null))
            {
              m_lstDeviceApplications.Clear();
              byte[] abyAppTable = RefreshAppTableTypes();
              for (int i = 0; i < abyAppTable.Length; i++)
              {
                DeviceApplication daApp = new DeviceApplication();
                daApp.AppID = abyAppTable[i];
                // The instance is the number of earlier slots with the same app ID. For app IDs 5,
                // 7, 5, 5 the instances are 0, 0, 1, 2.
                if (dictInstances.ContainsKey(daApp.AppID))
                {
                  daApp.Instance = dictInstances[daApp.AppID];
                  dictInstances[daApp.AppID]++;
                }
                else
                {
                  dictInstances.Add(daApp.AppID, 1);
                  daApp.Instance = 0;
                }

                // Request name
                addr.Register = (ushort)(i + 1);
                string strDescription = String.Empty;
                // strDescription starts as String.Empty rather than null because ReadVariable
                // chooses its conversion from the runtime type of the passed value.
                this.ReadVariable(addr, ref strDescription);
                daApp.Description = strDescription;
                m_lstDeviceApplications.Add(daApp);
              }
            }
          }

          // Restore addr registry (so we get back correct address during the enumeration below
          addr.Register = 1;
          RemoveVariables(addr, bySize);
        }
      }
    }

    /// <summary>
    /// Linear search for the first entry with both the app ID and the instance. On a match it
    /// returns the zero-based list index; otherwise it returns false with iSlot 0.
    /// </summary>
    internal bool GetApplicationSlot(int iAppID, int iInstance, out int iSlot)
    {
      iSlot = 0;
      int i = 0;
      bool bRetVal = false;
      lock (m_lstDeviceApplications)
      {
        foreach (DeviceApplication daApp in m_lstDeviceApplications)
        {
          if (daApp.AppID == iAppID && daApp.Instance == iInstance)
          {
            iSlot = i;
            bRetVal = true;
            break;
          }

          i++;
        }
      }

      return bRetVal;
    }

    /// <summary>
    /// Reverse of GetApplicationSlot. A slot at or past the end of the list returns false with both
    /// outputs 0.
    /// </summary>
    internal bool GetAppIDAndInstance(byte bySlot, out byte byAppID, out byte byInstance)
    {
      byAppID = 0;
      byInstance = 0;
      lock (m_lstDeviceApplications)
      {
        if (bySlot >= m_lstDeviceApplications.Count) return false;
        byAppID = m_lstDeviceApplications[bySlot].AppID;
        byInstance = m_lstDeviceApplications[bySlot].Instance;
      }

      return true;
    }

    /// <summary>
    /// Returns null when no variable is registered at that address.
    /// </summary>
    internal Variable GetVariable(XSeriesAddress addr)
    {
      string strDictKey = addr.ToString();
      X_Series_Comm.Variable variable = null;
      // Using a reader lock since we aren't modifying anything
      m_lock_dictVariables.EnterReadLock();
      try
      {
        if (m_dictVariables.ContainsKey(strDictKey))
        {
          variable = m_dictVariables[strDictKey];
        }
      }
      finally
      {
        m_lock_dictVariables.ExitReadLock();
      }
      return variable;
    }

    /// <summary>
    /// Holds the read lock for as long as callbacks run. A callback must not add or remove
    /// variables, because ReaderWriterLockSlim refuses to enter the write lock from a thread
    /// holding the read lock.
    /// </summary>
    internal void EnumerateVariables(EnumerateVariablesDelegate callback)
    {
      m_lock_dictVariables.EnterReadLock();
      try
      {
        foreach (KeyValuePair<string, X_Series_Comm.Variable> kvp in m_dictVariables)
        {
          callback(kvp.Value);
        }
      }
      finally
      {
        m_lock_dictVariables.ExitReadLock();
      }
    }

    /// <summary>
    /// Puts DevApp at bySlot, which must be below the list count. Its instance becomes the number
    /// of earlier slots with the same app ID, and later entries of the new and old app IDs shift by
    /// one. For example, [A0, B0, A1] with B put into slot 0 becomes [B0, B1, A0].
    /// </summary>
    protected void UpdateApplicationTable(byte bySlot, DeviceApplication DevApp)
    {
      byte byXBeforeThisApp = 0;
      int iIndex = 0;
      int iSlot = -1;
      byte byOldAppID;
      lock (m_lstDeviceApplications)
      {
        // The replaced app ID is read before the loop, because later entries are renumbered
        // relative to it.
        byOldAppID = m_lstDeviceApplications[bySlot].AppID;
        foreach (DeviceApplication Dev in m_lstDeviceApplications)
        {
          if (iIndex < bySlot)
          {
            // Found slots before where we will be placing the entry
            if (Dev.AppID == DevApp.AppID)
            {
              byXBeforeThisApp++;
            }
          }
          else if (iIndex == bySlot)
          {
            // Set the instance of the new app
            DevApp.Instance = byXBeforeThisApp;
            iSlot = iIndex;
          }
          else if (DevApp.AppID != byOldAppID)
          {
            // Update the instance of other apps affected by the change; an app put back into its
            // own slot changes none.
            if (Dev.AppID == DevApp.AppID)
            {
              Dev.Instance++;
            }
            else if (Dev.AppID == byOldAppID)
            {
              Dev.Instance--;
            }
          }

          iIndex++;
        }

        if (iSlot >= 0)
        {
          m_lstDeviceApplications[iSlot] = DevApp;
        }
      }
    }

    /// <summary>
    /// Builds a one-register write request from m_WriteXRegister and m_oWriteValue and queues it on
    /// the matching connection. It then waits with no time limit (-1) for CommComplete to signal,
    /// so it returns only after a response or callback arrives.
    /// </summary>
    protected void ProcessWriteRequest()
    {
      if (Connected)
      {
        m_CommType = CommType.WriteRegister;
        // The local completion delegate is given at creation; on the remote path AddToQueue also
        // receives m_RemoteCommComplete.
        m_WriteRequest = LanroFen.Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, m_LocalCommComplete, 0, true, 0, true, false, 255); // bIsFlash = false, bUseSecurity = True, byDestinationDevice = 255 
        LanroFen.Comm.TFComm_XProto_AddRegisterDownload(m_WriteRequest, m_WriteXRegister, m_oWriteValue, m_oWriteValue.Length);
        LanroFen.Comm.TFComm_XProto_FinalizeXRequest(m_WriteRequest, MeterID, m_strSecurityCode);
        m_evtCommComplete.Reset();
        Communicating = true;
        if (m_bLocalProtocol && (m_LocalConnection != null))
        {
          m_LocalConnection.AddToQueue(m_WriteRequest);
        }
        else if (m_RemoteConnection != null)
        {
          m_RemoteConnection.AddToQueue(m_RemoteCommComplete, m_WriteRequest);
        }

        if (m_evtCommComplete.WaitOne(-1, false))
        {
          // Succeeded
        }
        else
        {
          Console.WriteLine("Timeout in Device.ProcessWriteRequest()");
          if (ConnectionProgressChangedEvent != null)
          {
            ConnectionProgressChangedEvent(FunctionBlockDesigner.Constants.ConnectionFailureProgessCode);
          }
        }

        Communicating = false;
      }
    }

    internal delegate void EnumerateVariablesDelegate(Variable variable);
    /// <summary>
    /// EnumerateVariables callback used by Poll. Variables with the same slot and array share one
    /// Range; the first creates it and later ones are added to it.
    /// </summary>
    protected void RegisterVariable(Variable variable)
    {
      string strDictKey = X_Series_Comm.Range.BuildKey(variable.Address.Slot, variable.Address.Array);
      if (m_dictRanges.ContainsKey(strDictKey))
      {
        m_dictRanges[strDictKey].AddVariable(variable);
      }
      else
      {
        m_dictRanges.Add(strDictKey, new X_Series_Comm.Range(variable));
      }
    }

    /// <summary>
    /// EnumerateVariables callback used after a poll. It copies the value decoded in the variable's
    /// range back into the variable, skipping variables with no matching range.
    /// </summary>
    protected void UpdateVariableValue(Variable variable)
    {
      X_Series_Comm.Range range;
      string strDictKey = X_Series_Comm.Range.BuildKey(variable.Address.Slot, variable.Address.Array);
      if (m_dictRanges.ContainsKey(strDictKey))
      {
        range = m_dictRanges[strDictKey];
        range.UpdateVariableValue(variable);
      }
    }

    /// <summary>
    /// Builds the device path TFDATA\&lt;application&gt;.GPT in a StringBuilder with capacity 65,
    /// which is then passed to the comm library calls.
    /// </summary>
    protected StringBuilder BuildDeviceFilename(DeviceApplication daAddr)
    {
      return new StringBuilder("TFDATA\\" + daAddr.ToString() + ".GPT", 65);
    }

    #endregion

    #region Public methods

    public delegate void EnumerateDeviceApplicationsDelegate(DeviceApplication DevApp);

    #region Constructor/Destructor

    /// <summary>
    /// Local protocol; MeterID is filled in once LocalConnect succeeds.
    /// </summary>
    internal Device()
    {
      m_bLocalProtocol = true;
    }

    /// <summary>
    /// Remote protocol; the given meter ID is what RemoteConnect looks up.
    /// </summary>
    internal Device(string strMeterID)
    {
      m_bLocalProtocol = false;
      MeterID = strMeterID;
    }

    /// <summary>
    /// Runs Disconnect through Dispose, including its wait of up to 10 seconds for the disconnect
    /// message.
    /// </summary>
    ~Device()
    {
      Dispose();
    }

    /// <summary>
    /// Disconnect runs only on the first call; later calls only set the flag again.
    /// </summary>
    public void Dispose()
    {
      if (!m_bIsDisposed)
      {
        Disconnect();
      }

      m_bIsDisposed = true;
    }

    #endregion

    /// <summary>
    /// The delegates are created on each call and must exist before LocalConnect or RemoteConnect,
    /// because those hand them to the library. On success the application table is read at once, so
    /// slot lookups work straight after connecting.
    /// </summary>
    public bool Connect()
    {
      bool bRetVal = false;
      m_LocalProgress = new LanroFen.Progress(ProgressUpdate);
      m_RemoteProgress = new TFRmtComm.Progress(ProgressUpdate);
      m_LocalCommComplete = new LanroFen.CommCompletion(CommComplete);
      m_RemoteCommComplete = new TFRmtComm.CommCompletion(CommComplete);
      bRetVal = m_bLocalProtocol ? LocalConnect() : RemoteConnect();
      if (bRetVal)
      {
        ReadApplicationTable();
      }

      return bRetVal;
    }

    /// <summary>
    /// Acts only on a local connection whose attempt is still running. LocalConnect's wait then
    /// ends either through an event the library signals or through its timeout.
    /// </summary>
    public void AbortConnect()
    {
      if ((m_LocalConnection != null) && (m_bConnectionAttemptInProgress))
      {
        m_LocalConnection.Abort();
      }
    }

    /// <summary>
    /// The callback runs while the list lock is held, so it sees a stable list but blocks a
    /// concurrent ReadApplicationTable.
    /// </summary>
    public void EnumerateDeviceApplications(EnumerateDeviceApplicationsDelegate callback)
    {
      lock (m_lstDeviceApplications)
      {
        foreach (DeviceApplication DevApp in m_lstDeviceApplications)
        {
          callback(DevApp);
        }
      }
    }

    /// <summary>
    /// Public entry to rebuild the slot list from the device, for example after slots were changed
    /// outside ClaimSlot.
    /// </summary>
    public void ReadAppTableFromDevice()
    {
      Console.WriteLine("External call to read App table - begin.");
      ReadApplicationTable();
      Console.WriteLine("External call to read App table - end.");
    }

    /// <summary>
    /// Returns false for an index outside the list instead of throwing.
    /// </summary>
    public bool IsSlotInUseByOperationsApp(int iSlot)
    {
      bool bRetVal = false;
      if (iSlot >= 0 && iSlot < m_lstDeviceApplications.Count)
      {
        bRetVal = m_lstDeviceApplications[iSlot].AppID == FunctionBlockDesigner.Constants.OperationsAppID;
      }

      return bRetVal;
    }

    /// <summary>
    /// This clears every registered variable first, so the caller's variable set is lost. Register
    /// 0 of array 1 gives a count, and array 12, registers 0 to count - 1, holds revision strings.
    /// The device counts as compatible if any of them starts with CompatibleDeviceFirmware. The
    /// search stops at the first match or at the first failed read, and the array 12 variables
    /// remain registered afterwards.
    /// </summary>
    public bool DeviceIsCompatible()
    {
      bool bIsCompatible = false;
      try
      {
        XSeriesComm.Device.RemoveAllVariables();

        XSeriesAddress addr = new XSeriesAddress((byte)0, (byte)1, (ushort)0);
        // Only this one count register is registered and polled before the revision strings are
        // requested.
        XSeriesComm.Device.AddVariable(addr, Variable.VariableType.Byte);
        XSeriesComm.Device.Poll();

        byte iCount = 0;
        bool bReadValue = XSeriesComm.Device.ReadVariable<byte>(addr, ref iCount);

        if (bReadValue == true && iCount > 0)
        {
          XSeriesComm.Device.RemoveAllVariables();

          XSeriesAddress addr2 = new XSeriesAddress((byte)0, (byte)12, (ushort)0);
          XSeriesComm.Device.AddVariables(addr2, iCount, Variable.VariableType.String);
          XSeriesComm.Device.Poll();

          byte iRegister = 1;

          while (bReadValue == true && iRegister <= iCount && bIsCompatible == false)
          {
            XSeriesAddress newAddr = new XSeriesAddress((byte)0, (byte)12, (ushort)(iRegister - 1));
            string strOpAppRevision = string.Empty;
            bReadValue = XSeriesComm.Device.ReadVariable<string>(newAddr, ref strOpAppRevision);
            if (bReadValue == true)
            {
              // Searchs from the very beginning of the string
              bIsCompatible = strOpAppRevision.StartsWith(FunctionBlockDesigner.Properties.Settings.Default.CompatibleDeviceFirmware);
            }

          iRegister++;
          }

          if (bIsCompatible)
          {
            Console.WriteLine(string.Format("Operations app revision <{0}> found in registry", FunctionBlockDesigner.Properties.Settings.Default.CompatibleDeviceFirmware));
          }
          else
          {
            Console.WriteLine(string.Format("Operations app revision <{0}> not found in registry", FunctionBlockDesigner.Properties.Settings.Default.CompatibleDeviceFirmware));
          }
        }
        else
        {
          Console.WriteLine("Unable to read device firmware version");
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(string.Format("Exception while attempting to read device firmware version: <{0}>", ex.ToString()));
      }

      return bIsCompatible;
    }

    /// <summary>
    /// Writes the app ID as an int to array 3, register bySlot + 1, and only on a successful write
    /// updates the local table. For any app ID other than SpareAppID it then writes the description
    /// to array 4. It returns null if the slot is out of range or the ID write fails, and returns
    /// the entry even when only the description write fails.
    /// </summary>
    public DeviceApplication ClaimSlot(byte bySlot, byte byAppID, string strDescription)
    {
      DeviceApplication daNewApp = null;
      lock (m_lstDeviceApplications)
      {
        // The range check and the later UpdateApplicationTable call each take the lock separately;
        // the device writes run outside it.
        if (bySlot >= m_lstDeviceApplications.Count) return null;
      }

      XSeriesAddress addr = new XSeriesAddress((byte)0, (byte)3, (ushort)(bySlot + 1));
      try
      {
        if (WriteVariable<int>(addr, (int)byAppID))
        {
          daNewApp = new DeviceApplication();
          daNewApp.AppID = byAppID;
          UpdateApplicationTable(bySlot, daNewApp);

          if (byAppID != FunctionBlockDesigner.Constants.SpareAppID)
          {
            // Set description
            addr = new XSeriesAddress((byte)0, (byte)4, (ushort)(bySlot + 1));
            if (WriteVariable<string>(addr, strDescription))
            {
              daNewApp.Description = strDescription;
            }
          }
          else
          {
            daNewApp.Description = string.Empty;
          }
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("Exception while attempting to claim slot: {0}", ex.ToString());
      }

      return daNewApp;
    }

    /// <summary>
    /// Returns false when not connected, or when the address is already registered with the same
    /// type. A different type replaces the old variable, and its previous value is dropped. Any
    /// change sets the flag that makes the next Poll rebuild its ranges.
    /// </summary>
    public bool AddVariable(XSeriesAddress addr, Variable.VariableType type)
    {
      bool bRetVal = false;
      if (!Connected) return bRetVal;

      string strDictKey = addr.ToString();
      // Using a write lock since we need to possibly modify the dictionary
      m_lock_dictVariables.EnterWriteLock();
      try
      {
        X_Series_Comm.Variable variable;
        if (!m_dictVariables.ContainsKey(strDictKey))
        {
          variable = new Variable(addr, type);
          m_dictVariables.Add(strDictKey, variable);
          m_bConstructOptimalRequestSet = true;
          bRetVal = true;
        }
        else
        {
          variable = m_dictVariables[strDictKey];
          if (variable.Type != type)
          {
            m_dictVariables.Remove(strDictKey);
            variable = new Variable(addr, type);
            m_dictVariables.Add(strDictKey, variable);
            m_bConstructOptimalRequestSet = true;
            bRetVal = true;
          }
        }
      }
      finally
      {
        m_lock_dictVariables.ExitWriteLock();
      }
      return bRetVal;
    }

    public bool RemoveVariable(XSeriesAddress addr)
    {
      // Only an actual removal sets the rebuild flag; an unregistered address changes nothing.
      string strDictKey = addr.ToString();
      // Using a write lock since we need to possibly modify the dictionary
      m_lock_dictVariables.EnterWriteLock();
      try
      {
        if (m_dictVariables.ContainsKey(strDictKey))
        {
          m_dictVariables.Remove(strDictKey);
          m_bConstructOptimalRequestSet = true;
        }
      }
      finally
      {
        m_lock_dictVariables.ExitWriteLock();
      }
      return false;
    }

    /// <summary>
    /// Throws for a count below 1. Registers consecutive registers starting at addr; for example
    /// register 1 with count 3 gives registers 1, 2 and 3. Each entry of the result is that
    /// address's AddVariable result.
    /// </summary>
    public bool[] AddVariables(XSeriesAddress addr, int iNumVariables, Variable.VariableType type)
    {
      if (iNumVariables < 1) throw new ApplicationException();
      bool[] RetVals = new bool[iNumVariables];
      XSeriesAddress addrNew = new XSeriesAddress(addr);
      for (int i = 0; i < iNumVariables; i++)
      {
        RetVals[i] = AddVariable(addrNew, type);
        addrNew.Register++;
      }
      return RetVals;
    }

    /// <summary>
    /// Throws for a count below 1, and otherwise walks consecutive registers the same way as
    /// AddVariables.
    /// </summary>
    public bool[] RemoveVariables(XSeriesAddress addr, int iNumVariables)
    {
      if (iNumVariables < 1) throw new ApplicationException();
      bool[] RetVals = new bool[iNumVariables];
      XSeriesAddress addrNew = new XSeriesAddress(addr);
      for (int i = 0; i < iNumVariables; i++)
      {
        RetVals[i] = RemoveVariable(addrNew);
        addrNew.Register++;
      }
      return RetVals;
    }

    /// <summary>
    /// Clearing marks the ranges for rebuild, so the next Poll sends no read until variables are
    /// registered again.
    /// </summary>
    public void RemoveAllVariables()
    {
      // Using a write lock since we need to modify the dictionary
      m_lock_dictVariables.EnterWriteLock();
      try
      {
        m_dictVariables.Clear();
        m_bConstructOptimalRequestSet = true;
      }
      finally
      {
        m_lock_dictVariables.ExitWriteLock();
      }
    }

    /// <summary>
    /// Does nothing when disconnected, and variables keep their previous values. Otherwise it
    /// rebuilds the ranges if the variable set changed, then batches up to MaxRangesPerRequest
    /// ranges per read request and sends each full batch at once. For example, 5 ranges with a
    /// maximum of 2 give requests of 2, 2 and 1.
    /// </summary>
    public void Poll()
    {
      if (Connected)
      {
        m_CommType = CommType.ReadRegister;
        if (m_bConstructOptimalRequestSet)
        {
          if (m_dictRanges.Count > 0) m_dictRanges.Clear();
          this.EnumerateVariables(RegisterVariable);
          foreach (KeyValuePair<string, X_Series_Comm.Range> kvp in m_dictRanges)
          {
            X_Series_Comm.Range range = kvp.Value;
            // Sizes each range's value and flag arrays after all variables are grouped, which
            // CommComplete indexes per register.
            range.AllocateDataArray();
          }

          m_bConstructOptimalRequestSet = false;
        }

        uint uiCount = 0;
        uint uiSent = 0;
        foreach (KeyValuePair<string, X_Series_Comm.Range> kvp in m_dictRanges)
        {
          X_Series_Comm.Range range = kvp.Value;
          // Reset before the range is added to a request; CommComplete then moves the range's
          // XRegister forward as it decodes.
          range.Reset();
          // The first range of each batch creates a new request; the following ranges are appended
          // to it.
          if (uiCount == 0)
          {
            m_ReadRequest = LanroFen.Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, m_LocalCommComplete, 0, true, 0, false, false, 255);
            LanroFen.Comm.TFComm_XProto_RequestRegisterRange(m_ReadRequest, range.XRegister);
          }
          else
          {
            LanroFen.Comm.TFComm_XProto_AddRegisterRange(m_ReadRequest, range.XRegister);
          }

          uiCount++;
          if (uiCount == FunctionBlockDesigner.Properties.Settings.Default.MaxRangesPerRequest)
          {
            uiSent++;
            ProcessReadRequest();
            uiCount = 0;
          }
        }

        // Sends the last, partly filled batch; a full batch has already been sent inside the loop.
        if (uiCount > 0 && uiCount < FunctionBlockDesigner.Properties.Settings.Default.MaxRangesPerRequest)
        {
          uiSent++;
          ProcessReadRequest();
        }

        // Values are copied into variables only when at least one request was sent, which means
        // only when there was at least one range.
        if (uiSent != 0)
        {
          this.EnumerateVariables(UpdateVariableValue);
        }
      }
    }

    /// <summary>
    /// Returns the value stored by the last Poll, or false when the address is not registered. The
    /// branch is chosen by the runtime type of the value passed in, so reference types must be
    /// non-null. For example, a string passed as null reaches the ApplicationException and the
    /// method returns false.
    /// </summary>
    public bool ReadVariable<T>(XSeriesAddress addr, ref T value)
    {
      bool bRetVal = false;
      X_Series_Comm.Variable variable = GetVariable(addr);
      if (variable != null)
      {
        bRetVal = true;
        try
        {
          if (value is float)
          {
            value = (T)(object)(variable.FloatValue);
          }
          else if (value is int)
          {
            value = (T)(object)(variable.IntValue);
          }
          else if (value is short)
          {
            value = (T)(object)(variable.ShortValue);
          }
          else if (value is byte)
          {
            value = (T)(object)(variable.ByteValue);
          }
          else if (value is string)
          {
            value = (T)(object)(variable.StringValue);
          }
          else if (value is XSeriesAddress)
          {
            value = (T)(object)(variable.XSeriesAddressValue);
          }
          else if (value != null)
          {
            // Any other non-null value is cast from the stored object, such as a struct read with
            // type code 6.
            value = (T)(variable.ObjectValue);
          }
          else
          {
            throw new ApplicationException();
          }
        }
        catch (ApplicationException)
        {
          XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Invalid type requested from Device.ReadVariable()");
          bRetVal = false;
        }
      }

      return bRetVal;
    }

    /// <summary>
    /// Same as the three-argument overload, with the error text discarded.
    /// </summary>
    public bool WriteVariable<T>(XSeriesAddress addr, T value)
    {
      string strIgnored = string.Empty;
      return WriteVariable<T>(addr, value, out strIgnored);
    }
    /// <summary>
    /// Returns false when not connected. Otherwise it stages the address as a one-register write,
    /// encodes the value by its runtime type into a type code and bytes, and sends it through
    /// ProcessWriteRequest. The result is whether CommComplete saw a status of 0. strError is
    /// filled only when an XSeriesAddress cannot be mapped to a slot.
    /// </summary>
    public bool WriteVariable<T>(XSeriesAddress addr, T value, out string strError)
    {
      bool bRetVal = false;
      strError = string.Empty;

      if (Connected)
      {
        m_WriteXRegister.app = addr.Slot;
        m_WriteXRegister.arry = (byte)addr.Array;
        m_WriteXRegister.reg = (ushort)addr.Register;
        m_WriteXRegister.nreg = 1;
        try
        {
          if (value is float)
          {
            m_WriteXRegister.type = 0;
            m_oWriteValue = BitConverter.GetBytes(Convert.ToSingle(value));
            bRetVal = true;
          }
          else if (value is int)
          {
            m_WriteXRegister.type = 1;
            m_oWriteValue = BitConverter.GetBytes(Convert.ToInt32(value));
            bRetVal = true;
          }
          else if (value is short)
          {
            m_WriteXRegister.type = 2;
            m_oWriteValue = BitConverter.GetBytes(Convert.ToInt16(value));
            bRetVal = true;
          }
          else if (value is byte)
          {
            m_WriteXRegister.type = 3;
            m_oWriteValue = BitConverter.GetBytes((short)Convert.ToByte(value)); // Not sure we can actually write bytes, the overhead remainds the same regardless, so we will write the byte as short just to avoid errors in the actual download due to the could being rounded to that point.
            bRetVal = true;
          }
          else if (value is string)
          {
            m_WriteXRegister.type = 4;
            m_oWriteValue = Encoding.ASCII.GetBytes(Convert.ToString(value));
            bRetVal = true;
          }
          else if (value is XSeriesAddress)
          {
            // Encodes an address as 4 bytes, the same layout CommComplete decodes for type 5. For
            // example, "1.2.300" on a little-endian machine becomes 1, 2, 0x2C, 0x01.
            m_WriteXRegister.type = 5;
            XSeriesAddress deviceAddress = (object)value as XSeriesAddress;


            bool bThreeTupleIsValid = deviceAddress.ThreeTupleAddressIsValid();
            if (bThreeTupleIsValid == true)
            {
              m_oWriteValue = new byte[4];
              string strThreeTuple = deviceAddress.ThreeTupleAddressFormattedForTransmission();
              string[] values = strThreeTuple.Split('.');
              if (values.Length != 3)
                throw new ApplicationException("Illegal register write, must be x.x.xx format");

              m_oWriteValue[0] = Convert.ToByte(values[0]);
              m_oWriteValue[1] = Convert.ToByte(values[1]);
              byte[] abySecondPart = BitConverter.GetBytes(Convert.ToUInt16(values[2]));
              m_oWriteValue[2] = abySecondPart[0];
              m_oWriteValue[3] = abySecondPart[1];

              bRetVal = true;
            }
            else
            {
              bRetVal = false;
              strError = string.Format("Unable to map App ID {0}, Instance {1} to a slot on the device.", deviceAddress.AppID, deviceAddress.Instance);
            }
          }
          else if (value != null)
          {
            // Any other value is marshalled as a structure of Marshal.SizeOf bytes through a
            // temporary unmanaged buffer, which is freed after the copy.
            m_WriteXRegister.type = 6;
            int size = Math.Abs(Marshal.SizeOf((object)value));
            m_oWriteValue = new byte[size];
            IntPtr ptrData = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr((object)value, ptrData, false);
            Marshal.Copy(ptrData, m_oWriteValue, 0, size);
            Marshal.FreeHGlobal(ptrData);
            bRetVal = true;
          }
          else
          {
            throw new ApplicationException();
          }
        }
        catch (ApplicationException)
        {
          XSeriesComm.DebugLog(System.Diagnostics.EventLogEntryType.Error, "Invalid value passed to Device.WriteVariable()");
        }

        if (bRetVal)
        {
          // Cleared first so a success flag left from an earlier write cannot be reported for this
          // one.
          m_bSingleVariableWriteSucceeded = false;
          ProcessWriteRequest();
          bRetVal = m_bSingleVariableWriteSucceeded;
        }
      }

      return bRetVal;
    }

    /// <summary>
    /// Returns null when disconnected, on a failed response, on an empty file, or when the wait in
    /// ProcessReadRequest times out before a response.
    /// </summary>
    public byte[] ReadFileFromDevice(DeviceApplication daAddr)
    { 
      m_abFileContents = null;
      if (Connected)
      {
        m_CommType = CommType.ReadFile;
        m_ReadRequest = LanroFen.Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, m_LocalCommComplete, 0, true, 0, false, false, 255);
        LanroFen.Comm.TFComm_XProto_AddRequestFile(m_ReadRequest, (byte)11, BuildDeviceFilename(daAddr), 0);
        ProcessReadRequest();
      }

      return m_abFileContents;
    }
    
    /// <summary>
    /// Queues the whole file as one download request. A local connection expects a single
    /// completion; a remote one expects NumDlndPacks completions, counted down in CommComplete. The
    /// result is the success flag set after the last packet.
    /// </summary>
    public bool WriteFileToDevice(DeviceApplication daAddr, byte[] abFunctionBlockApp)
    {
      bool bRetVal = false;
      if (Connected)
      {
        m_CommType = CommType.WriteFile;
        m_bWriteFileSucceeded = false;
        m_WriteRequest = LanroFen.Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, m_LocalCommComplete, 0, true, 0, true, false, 255); // bIsFlash = false, bUseSecurity = True, byDestinationDevice = 255 
        LanroFen.Comm.TFComm_XProto_DownloadFile(m_WriteRequest, null, BuildDeviceFilename(daAddr), abFunctionBlockApp, abFunctionBlockApp.Length);
        LanroFen.Comm.TFComm_XProto_FinalizeXRequest(m_WriteRequest, MeterID, m_strSecurityCode);
        m_evtCommComplete.Reset();
        Communicating = true;
        if (m_bLocalProtocol && (m_LocalConnection != null))
        {
          m_iWriteFilePackets = 1;
          m_LocalConnection.AddToQueue(m_WriteRequest);
        }
        else if (m_RemoteConnection != null)
        {
          LanroFen.ReqInfo reqInfo = new LanroFen.ReqInfo();
          LanroFen.Comm.TFComm_XProto_GetRequestInfo(m_WriteRequest, ref reqInfo);
          m_iWriteFilePackets = reqInfo.NumDlndPacks;
          m_RemoteConnection.AddToQueue(m_RemoteCommComplete, m_WriteRequest);
        }

        // Waits with no time limit until CommComplete signals, which it does after the last packet
        // or after a failed response.
        if (m_evtCommComplete.WaitOne(-1, false))
        {
          // Succeeded
        }
        else
        {
          Console.WriteLine("Timeout in Device.ProcessWriteRequest()");
          if (ConnectionProgressChangedEvent != null)
          {
            ConnectionProgressChangedEvent(FunctionBlockDesigner.Constants.ConnectionFailureProgessCode);
          }
        }

        Communicating = false;
        bRetVal = m_bWriteFileSucceeded;

      }

      return bRetVal;
    }

    /// <summary>
    /// Uses the same path as ReadFileFromDevice, with file request code 22 and CommType.ReadFile,
    /// so any data in the response lands in m_abFileContents. No result is returned to the caller.
    /// </summary>
    public void DeleteFile(DeviceApplication daAddr)
    {
      if (Connected)
      {
        m_CommType = CommType.ReadFile;
        m_ReadRequest = LanroFen.Comm.TFComm_XProto_RequestCreate(IntPtr.Zero, m_LocalCommComplete, 0, true, 0, false, false, 255);
        LanroFen.Comm.TFComm_XProto_AddRequestFile(m_ReadRequest, (byte)22, BuildDeviceFilename(daAddr), 0);
        ProcessReadRequest();
      }
    }

    #endregion
  }
}
