/*
 * Moves a function-block program and its variables between the designer and a connected device
 * through one shared XSeriesComm link. ConnectToDevice opens the link on demand, choosing a local
 * or a remote device manager from the settings. The application table, the poll-address map and
 * the device's variable list are static, so every caller shares them. Saving runs in a fixed
 * order: the HR variable table, the block capacity registers, the configuration file, then each
 * block's attributed properties, with non-periodic blocks before periodic ones. The HRTable,
 * HRCapacity and HRVariableInfo types load, extend and rewrite the device's named-variable table,
 * and the debug polling methods read status structures back into pins.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using FunctionBlockDesigner.Extensions;
using X_Series_Comm;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// All state here is static, so every window and thread uses one device link, one application
    /// table and one debug address map. Only the application table is guarded by a lock, which
    /// GetSlotNumber, CopyTo and GetApplicationTable take on the list itself.
    /// </summary>
    public static class Communications
    {
        public delegate void LogMessageEventHandler(string strMessage);
        /// <summary>
        /// Subscribers receive each progress line passed to Log. When nothing is subscribed, the
        /// lines are dropped.
        /// </summary>
        public static event LogMessageEventHandler LogMessage;

        /// <summary>
        /// UseIP compares the ConnectionType setting against these values. IP and Simulator both
        /// choose the local device path, and any other value, Serial included, chooses the remote
        /// path.
        /// </summary>
        public const string c_Serial = "Serial";
        public const string c_IP = "IP";
        public const string c_Simulator = "Simulator";
        /// <summary>
        /// Created once, when the class is first used. The DeviceComm setter can replace it, and
        /// the connection checks below then look at the new instance.
        /// </summary>
        private static XSeriesComm m_DeviceComm = new XSeriesComm("EZ Block Builder");

        public static XSeriesComm DeviceComm
        {
            get { return m_DeviceComm; }
            set { m_DeviceComm = value; }
        }

        /// <summary>
        /// Returns the live list, not a copy. Code that enumerates it should hold the same lock the
        /// methods here take, or call CopyTo instead.
        /// </summary>
        public static List<DeviceApplication> AppTable
        {
            get { return m_lstAppTable; }
        }

        private static List<DeviceApplication> m_lstAppTable = new List<DeviceApplication>();
        /// <summary>
        /// Number of consecutive registers that GetCapacitiesForApp and
        /// ConfigureFBOutputValuePolling request in each AddVariables call. Starting at register 0
        /// this covers registers 0 to 27, which includes the largest FBCapacityRegister value, 24.
        /// </summary>
        static int CapacityArraySize = 28;

        /// <summary>
        /// Maps the first address of each polled register block to the pin it feeds.
        /// ConfigureFBOutputValuePolling replaces the whole dictionary, so a reference taken before
        /// a reconfigure still points at the old map.
        /// </summary>
        public static Dictionary<XSeriesAddress, Pin> s_dictPollDebugAddresses = new Dictionary<XSeriesAddress, Pin>();


        /// <summary>
        /// The slot is the zero-based position of the first entry whose AppID and Instance both
        /// match, in the table last filled by GetApplicationTable. For entries (10,1), (10,2) and
        /// (12,1), asking for 12/1 returns 2. Returns null when nothing matches, which includes
        /// calls made before the table is loaded.
        /// </summary>
        public static int? GetSlotNumber(int iAppID, int iInstance)
        {
            lock (m_lstAppTable)
            {
                int iSlot = 0;
                foreach (DeviceApplication da in m_lstAppTable)
                {
                    if (da.AppID == iAppID && da.Instance == iInstance)
                    {
                        return iSlot;
                    }
                    iSlot++;
                }
            }
            return null;
        }

        /// <summary>
        /// True when either the local or the remote device manager exists and reports a connection.
        /// Which manager is used depends on the path ConnectToDevice took.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                return (IsConnectedLocally || IsConnectedRemotely);
            }
        }

        private static bool IsConnectedLocally
        {
            get
            {
                return ((DeviceComm.LocalDevice != null) &&
                    (DeviceComm.LocalDevice.ConnectedLocally));
            }
        }

        private static bool IsConnectedRemotely
        {
            get
            {
                return ((DeviceComm.RemoteDevice != null) &&
                    (DeviceComm.RemoteDevice.ConnectedRemotely));
            }
        }

        /// <summary>
        /// Stays false until a ConnectToDevice call makes a fresh connection. While a connection is
        /// already open, it keeps its last value, because the check runs only inside the
        /// not-connected branch.
        /// </summary>
        private static bool m_bDeviceIsCompatible = false;
        /// <summary>
        /// Gets whether or not the device is compatible with this program.
        /// 
        /// Assigned after performing a ConnectToDevice() call
        /// </summary>
        public static bool DeviceIsCompatible
        {
            get { return m_bDeviceIsCompatible; }
        }

        public static void CreateDeviceComm()
        {
        }

        /// <summary>
        /// Sends a message to the any registered listeners
        /// </summary>
        /// <param name="strMessage">The message to send</param>
        public static void Log(string strMessage)
        {
            // The null test skips the call when no handler is attached, because invoking an event
            // with no handlers would throw a NullReferenceException.
            if (LogMessage != null)
            {
                LogMessage(strMessage);
            }
        }

        /// <summary>
        /// Method for copying the current list into another 
        /// list.
        /// </summary>
        /// <param name="target">The list to fill.</param>
        public static void CopyTo(List<DeviceApplication> target)
        {
            // A null target is ignored. The target is emptied before the lock is taken, then
            // refilled with one new DeviceApplication per table entry, each filled through that
            // entry's CopyTo. The target therefore never holds the shared table's own objects.
            if (target != null)
            {
                target.Clear();

                lock (m_lstAppTable)
                {
                    foreach (var app in m_lstAppTable)
                    {
                        DeviceApplication da = new DeviceApplication();
                        app.CopyTo(da);
                        target.Add(da);
                    }
                }
            }
        }

        /// <summary>
        /// Connects to the meter across the appropriate communications medium.
        /// 
        /// The medium is chosen from the local mode and connection type settings.
        /// </summary>
        public static bool ConnectToDevice()
        {
            // Starting at true means that a device which is already connected reports success
            // without a new attempt.
            bool bConnected = true;

            if (!IsConnected)
            {
                // Local mode, or a connection type of IP or Simulator, selects the local device
                // manager. Every other setting falls through to the remote manager, which is built
                // with the configured MeterID.
                if ((Properties.Settings.Default.UseLocalMode) ||
                    (UseIP()))
                {
                    // Local / IP
                    if (DeviceComm.LocalDevice == null)
                    {
                        // The local manager is created only on the first call. Later connects
                        // reuse the same manager.
                        Log("Creating local device manager");
                        DeviceComm.CreateLocalDevice();
                    }

                    if (DeviceComm.LocalDevice != null)
                    {
                        Log("Attempting to connect to local device");
                        // The result of Connect becomes the method's return value and decides
                        // whether compatibility is checked.
                        bConnected = DeviceComm.LocalDevice.Connect();
                        Log(bConnected ? "Connected to device" : "Unable to connect to device");
                    }
                }
                else
                {
                    // Serial / PLC
                    if (DeviceComm.RemoteDevice == null)
                    {
                        Log("Creating remote device manager");
                        // MeterID is read only when the remote manager is first created. Changing
                        // the setting later has no effect on a manager that already exists.
                        DeviceComm.CreateRemoteDevice(Properties.Settings.Default.MeterID);
                    }

                    if (DeviceComm.RemoteDevice != null)
                    {
                        Log("Attempting to connect to remote device");
                        bConnected = DeviceComm.RemoteDevice.Connect();
                        Log(bConnected ? "Connected to device" : "Unable to connect to device");
                    }
                }

                if (bConnected)
                {
                    // Compatibility is asked of XSeriesComm.Device after each new successful
                    // connection and cached for DeviceIsCompatible. A failed attempt leaves the
                    // earlier value in place.
                    m_bDeviceIsCompatible = XSeriesComm.Device.DeviceIsCompatible();
                }
            }

            return bConnected;
        }

        #region Communication Call-backs

        /// <summary>
        /// Saves the Operations app by writing a file to the device.
        /// The file will be placed in the device file system, in the location
        /// specified by being associated with the specified App ID / Instance
        /// combination.
        /// 
        /// Only one file can be associated with a given App ID / Instance
        /// pair.  Writing a second file with the same App ID / Instance
        /// combination will cause the first file to be overwritten.
        /// </summary>
        public static void SaveOperationsAppToDevice(string strTempFileLocationOnDisk,
            int iAppID,
            int iInstance,
            HRTable hrt)
        {
            // Every step below runs only when a connection is made. Otherwise the method returns
            // with nothing written to the device and only the connection log lines emitted.
            if (ConnectToDevice())
            {
                Log("Attempting to save Operations application to device");


                // associate the saved file with the specified App ID / Instance
                DeviceApplication da = new DeviceApplication();
                da.AppID = (byte)iAppID;
                da.Instance = (byte)iInstance;

                // Exceptions from any step in this block, such as a missing temp file in
                // File.ReadAllBytes or an error thrown by a device call, are caught below, printed
                // and logged. The remaining steps are then abandoned, and the exception does not
                // reach the caller.
                try
                {
                    // read the file into the buffer
                    byte[] fileBuffer = File.ReadAllBytes(strTempFileLocationOnDisk);

                    if (fileBuffer != null)
                    {
                        // IsConnected is checked again after the file is read. If the link has
                        // dropped by then, the rest of the save is skipped without a log line.
                        if (IsConnected)
                        {
                            if (MainWindow.Window.CurrentProgram != null)
                            {
                                // Variables are processed only when the program's variable manager
                                // holds at least one. A program without variables skips the HR
                                // table work but still writes capacities, the configuration file
                                // and the block registers.
                                if (MainWindow.Window.CurrentProgram.IVMgr.m_lstVars.Count > 0)
                                {
                                    // compute initial device addresses for internal variables
                                    List<InternalVariable> lstMatIvs = MainWindow.Window.CurrentProgram.FindUploadableInternalVariables();

                                    // ComputeNewTable extends hrt's in-memory capacity table and
                                    // returns the ordered list of pending writes.
                                    // UpdateTableInDevice then writes the new summary count
                                    // followed by that list. hrt must already hold the device's
                                    // current table for existing arrays to be reused instead of
                                    // new ones being added.
                                    if (lstMatIvs.Count > 0)
                                    {
                                        Log("Computing device addresses for program variables");
                                        // assign these program variables to the nextHR table
                                        List<HRTable.VarDataToWrite> lstVdtw;
                                        hrt.ComputeNewTable(lstMatIvs, out lstVdtw);

                                        //write the next internal variable set to the device

                                        Log("Writing program variables");
                                        hrt.UpdateTableInDevice(lstVdtw);

                                        Log("Program variables update complete");
                                    }
                                    else
                                    {
                                        Log("Skipping write of program variables - none used.");
                                    }
                                }
                            }

                            // update the device function block capacities based on the new configuration file
                            UpdateDeviceCapacityTable(iAppID, iInstance, MainWindow.Window.CurrentProgram.ComplexFunctionBlock);


                            // Capacity registers are written before the configuration file. The
                            // result of the file write is only logged, so a failed file write
                            // still goes on to write the block registers below.
                            Log(string.Format("Attempting to write configuration file {0} to device",
                                strTempFileLocationOnDisk));

                            if (XSeriesComm.Device.WriteFileToDevice(da, fileBuffer))
                            {
                                Log(string.Format("Configuration file {0} ({1} bytes) has been written to the device.",
                                    strTempFileLocationOnDisk, fileBuffer.Length));
                            }
                            else
                            {
                                Log("Failed to write configuration file to device");
                            }

                            // Register writing uses hrt's table, now extended by ComputeNewTable,
                            // to find the array address of each variable a pin is wired to. Its
                            // combined success changes only the final log line.
                            bool operation_res = WriteFBRegistersToDevice(iAppID, iInstance, MainWindow.Window.CurrentProgram.ComplexFunctionBlock, hrt);
                            if (operation_res)
                            {
                                Log("Operations application save procedure complete");
                            }
                            else
                            {
                                Log("Operations application save procedure completed with errors");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception while attempting to save Operations app to device: {0}", ex.ToString());
                    Log(string.Format("Failed to save Operations application to device: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// Reads the summary count, as a short, from register 255 of array 244 for the given app
        /// and instance. The device variable list is cleared first, so anything registered for
        /// polling before this call is dropped. Returns null when no connection is made or the
        /// device returns no value for that address.
        /// </summary>
        public static short? GetHRVariableCapacity(byte byAppID, byte byInstance)
        {
            XSeriesAddress xsa = new XSeriesAddress(byAppID, byInstance, 244, 255);
            if (ConnectToDevice())
            {
                if (IsConnected)
                {
                    XSeriesComm.Device.RemoveAllVariables();
                    XSeriesComm.Device.AddVariable(xsa, Variable.VariableType.Short);
                    XSeriesComm.Device.Poll();

                    Variable v = XSeriesComm.Device.GetVariable(xsa);
                    if (v != null)
                    {
                        return v.ShortValue;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the summary count to the same address that GetHRVariableCapacity reads. Returns
        /// the device's write result, or false when no connection is made.
        /// </summary>
        public static bool SetHRVariableCapacity(byte byAppID, byte byInstance, short sValue)
        {
            XSeriesAddress xsa = new XSeriesAddress(byAppID, byInstance, 244, 255);
            if (ConnectToDevice())
            {
                if (IsConnected)
                {
                    return XSeriesComm.Device.WriteVariable<short>(xsa, sValue);
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one table entry in two polls. The first poll reads the entry's name, type,
        /// persistence and element count from arrays 241 to 244 at the entry's register. The second
        /// reads every element of its value array and of the matching description array; for entry
        /// 3 with a count of 2, it covers arrays 203 and 223 at registers 0 and 1. Without a
        /// connection an empty HRVariableInfo is returned, and any field whose read failed keeps
        /// its default.
        /// </summary>
        public static HRVariableInfo GetHRVariableInfo(byte byAppID, byte byInstance, ushort usRegister)
        {
            HRVariableInfo hrvi = new HRVariableInfo();

            if (ConnectToDevice())
            {
                if (IsConnected)
                {
                    // read name
                    XSeriesComm.Device.RemoveAllVariables();
                    XSeriesAddress nameAddress = new XSeriesAddress(byAppID, byInstance, 241, usRegister);
                    XSeriesComm.Device.AddVariable(nameAddress, Variable.VariableType.String);

                    XSeriesAddress typeAddress = new XSeriesAddress(byAppID, byInstance, 242, usRegister);
                    XSeriesComm.Device.AddVariable(typeAddress, Variable.VariableType.Byte);

                    XSeriesAddress persistAddress = new XSeriesAddress(byAppID, byInstance, 243, usRegister);
                    XSeriesComm.Device.AddVariable(persistAddress, Variable.VariableType.Byte);

                    XSeriesAddress capacityAddress = new XSeriesAddress(byAppID, byInstance, 244, usRegister);
                    XSeriesComm.Device.AddVariable(capacityAddress, Variable.VariableType.Short);

                    XSeriesComm.Device.Poll();

                    Variable vName = XSeriesComm.Device.GetVariable(nameAddress);
                    Variable vType = XSeriesComm.Device.GetVariable(typeAddress);
                    Variable vPersist = XSeriesComm.Device.GetVariable(persistAddress);
                    Variable vCapacity = XSeriesComm.Device.GetVariable(capacityAddress);

                    if (vName != null)
                    {
                        hrvi.Name = vName.StringValue;
                    }

                    if (vType != null)
                    {
                        hrvi.Type = vType.ByteValue;
                    }

                    if (vPersist != null)
                    {
                        hrvi.Persistence = vPersist.ByteValue;
                    }

                    // Elements are read only when the count came back; a zero or negative count
                    // registers nothing for the second poll. The element type comes from the type
                    // byte, so a type with no mapping throws from MapHRTypeToVariableType.
                    if (vCapacity != null)
                    {
                        hrvi.Capacity = vCapacity.ShortValue;

                        // now that we have enough information, inspect the arrays themselves
                        XSeriesComm.Device.RemoveAllVariables();
                        // The value array is the entry's register plus 200, and the description
                        // array is 20 above that. ComputeNewTable writes new variables into the
                        // same layout.
                        XSeriesAddress arrayVarAddress = new XSeriesAddress(byAppID, byInstance, 0, 0);
                        XSeriesAddress arrayOptVarAddress = new XSeriesAddress(byAppID, byInstance, 0, 0);
                        for (ushort i = 0; i < hrvi.Capacity; i++)
                        {
                            arrayVarAddress.Array = (byte)(usRegister + 200);
                            arrayVarAddress.Register = i;

                            Variable.VariableType vartype = MapHRTypeToVariableType(hrvi.GetHRType());

                            arrayOptVarAddress.Array = (byte)(arrayVarAddress.Array + 20);
                            arrayOptVarAddress.Register = i;

                            XSeriesComm.Device.AddVariable(arrayVarAddress, vartype);
                            XSeriesComm.Device.AddVariable(arrayOptVarAddress, Variable.VariableType.String);
                        }

                        XSeriesComm.Device.Poll();

                        // The list is refilled, not appended to, so the result holds only the
                        // elements from this read.
                        if (hrvi.VariableList == null)
                        {
                            hrvi.VariableList = new List<Variable>();
                        }
                        else
                        {
                            hrvi.VariableList.Clear();
                        }
                        // The second loop rebuilds the same addresses to fetch each polled
                        // element. An element whose description did not come back is still kept,
                        // just without an OptionalDescription. An element whose value is missing
                        // is dropped, so VariableList can end up shorter than Capacity.
                        for (ushort i = 0; i < hrvi.Capacity; i++)
                        {
                            arrayVarAddress.Array = (byte)(usRegister + 200);
                            arrayVarAddress.Register = i;

                            arrayOptVarAddress.Array = (byte)(arrayVarAddress.Array + 20);
                            arrayOptVarAddress.Register = i;

                            Variable.VariableType vartype = MapHRTypeToVariableType(hrvi.GetHRType());

                            Variable vArrayVar = XSeriesComm.Device.GetVariable(arrayVarAddress);
                            Variable vArrayVarDesc = XSeriesComm.Device.GetVariable(arrayOptVarAddress);

                            if (vArrayVar != null && vArrayVarDesc != null)
                            {
                                vArrayVar.OptionalDescription = vArrayVarDesc.StringValue;
                            }

                            if (vArrayVar != null)
                            {
                                hrvi.VariableList.Add(vArrayVar);
                            }
                        }
                    }
                }
            }

            return hrvi;
        }

        /// <summary>
        /// Signed and unsigned 16-bit entries both map to Short, and both 32-bit widths map to Int,
        /// so the poll type carries no sign. Register maps to the three-part address type. Unknown,
        /// and any other value not listed, throws.
        /// </summary>
        static Variable.VariableType MapHRTypeToVariableType(HRVariableInfo.HRType hrt)
        {
            switch (hrt)
            {
                case HRVariableInfo.HRType.Byte:
                    return Variable.VariableType.Byte;
                case HRVariableInfo.HRType.Float:
                    return Variable.VariableType.Float;
                case HRVariableInfo.HRType.Int16:
                    return Variable.VariableType.Short;
                case HRVariableInfo.HRType.Int32:
                    return Variable.VariableType.Int;
                case HRVariableInfo.HRType.Register:
                    return Variable.VariableType.ThreeTupleAddress;
                case HRVariableInfo.HRType.String:
                    return Variable.VariableType.String;
                case HRVariableInfo.HRType.Uint16:
                    return Variable.VariableType.Short;
                case HRVariableInfo.HRType.Uint32:
                    return Variable.VariableType.Int;
                default:
                    throw new Exception();
            }
        }

        /// <summary>
        /// Records an entry's four header fields in two ways. It writes them to the device now, at
        /// arrays 241 to 244 of register usRegister, and it also queues them in lstVdtw so
        /// UpdateTableInDevice writes them again later. A null hrvi does nothing.
        /// </summary>
        public static void AddHRVarDataToWrite(byte byAppID, byte byInstance, HRVariableInfo hrvi, ushort usRegister, List<HRTable.VarDataToWrite> lstVdtw)
        {
            bool bOk = false;
            if (hrvi != null)
            {
                XSeriesAddress xsaName = new XSeriesAddress(byAppID, byInstance, 241, usRegister);
                XSeriesAddress xsaType = new XSeriesAddress(byAppID, byInstance, 242, usRegister);
                XSeriesAddress xsaPersist = new XSeriesAddress(byAppID, byInstance, 243, usRegister);
                XSeriesAddress xsaCapacity = new XSeriesAddress(byAppID, byInstance, 244, usRegister);

                bOk = true;
                bOk &= XSeriesComm.Device.WriteVariable<string>(xsaName, hrvi.Name);
                bOk &= XSeriesComm.Device.WriteVariable<byte>(xsaType, hrvi.Type);
                bOk &= XSeriesComm.Device.WriteVariable<byte>(xsaPersist, hrvi.Persistence);
                bOk &= XSeriesComm.Device.WriteVariable<short>(xsaCapacity, hrvi.Capacity);

                // place these computations in the list so we can write non-capacity values to 'save' program
                HRTable.VarDataToWrite vdtwName = new HRTable.VarDataToWrite();
                vdtwName.xsa = xsaName;
                vdtwName.typ = typeof(string);
                vdtwName.value = hrvi.Name;

                HRTable.VarDataToWrite vdtwType = new HRTable.VarDataToWrite();
                vdtwType.xsa = xsaType;
                vdtwType.typ = typeof(byte);
                vdtwType.value = hrvi.Type;

                HRTable.VarDataToWrite vdtwPersist = new HRTable.VarDataToWrite();
                vdtwPersist.xsa = xsaPersist;
                vdtwPersist.typ = typeof(byte);
                vdtwPersist.value = hrvi.Persistence;

                HRTable.VarDataToWrite vdtwCapacity = new HRTable.VarDataToWrite();
                vdtwCapacity.xsa = xsaCapacity;
                vdtwCapacity.typ = typeof(short);
                vdtwCapacity.value = hrvi.Capacity;

                // in the event that the HRVarInfo is already present in the write list (since we saw it
                // during the table computation), replace it in place.
                // This is necessary since writing the capacity seems to reset
                int iEntry = 0;
                // Only the count entry is searched for. If an earlier call for this register
                // already queued it, just that entry is replaced with the new count, and the name,
                // type and persistence entries are not queued a second time.
                bool bReplaced = false;
                foreach (HRTable.VarDataToWrite vdtw in lstVdtw)
                {
                    if (vdtw.xsa.Equals(xsaCapacity))
                    {
                        bReplaced = true;
                        break;
                    }
                    iEntry++;
                }

                // Example: the first variable added to register 2 inserts four entries. A second
                // variable for register 2 finds the queued count and only replaces it, so the list
                // holds a single, current count for each register.
                if (bReplaced)
                {
                    // replace the current capacity structure with the value that was read from the device
                    lstVdtw[iEntry] = vdtwCapacity;
                }
                else
                {
                    // insert into the first position in the list
                    lstVdtw.Insert(0, vdtwName);
                    // Each Insert goes to index 0, so the four entries end up at the front in
                    // reverse order (count, persistence, type, name), ahead of everything queued
                    // earlier.
                    lstVdtw.Insert(0, vdtwType);
                    lstVdtw.Insert(0, vdtwPersist);
                    lstVdtw.Insert(0, vdtwCapacity);
                }
            }
        }

        /// <summary>
        /// Counts the program's blocks of each kind and writes one int per FBCapacityRegister value
        /// to Constants.CapacityArray, using the enum value as the register. Every kind is written,
        /// so kinds the program does not use are set to 0 on the device.
        /// </summary>
        public static void UpdateDeviceCapacityTable(int iAppID, int iInstance,
            ComplexFunctionBlock cfb)
        {
            // create a bunch of capacity values and initialize to 0
            Dictionary<FBCapacityRegister, int> dictCountCapacityTable = new Dictionary<FBCapacityRegister, int>();
            Dictionary<FBCapacityRegister, int> dictMinCapacityTable = new Dictionary<FBCapacityRegister, int>();
            Dictionary<FBCapacityRegister, int> dictCapacityTable = new Dictionary<FBCapacityRegister, int>();

            // All three tables need a key for every enum value before ComputeCapacities runs.
            // ComputeFBCapacity reads and increments entries through the indexer, which throws
            // KeyNotFoundException for a missing key.
            foreach (FBCapacityRegister fbEnum in Enum.GetValues(typeof(FBCapacityRegister)))
            {
                dictCountCapacityTable[fbEnum] = 0;
                dictMinCapacityTable[fbEnum] = 0;
                dictCapacityTable[fbEnum] = 0;
            }

            // find out the capacities of the program
            ComputeCapacities(cfb, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);

            // write the table in the device
            foreach (KeyValuePair<FBCapacityRegister, int> kvp in dictCapacityTable)
            {
                XSeriesAddress xsa = new XSeriesAddress((byte)iAppID, (byte)iInstance, Constants.CapacityArray, (ushort)kvp.Key);
                bool bWriteValue = true;

                if (bWriteValue)
                {
                    Log(string.Format("Setting capacity of {0} blocks: {1}:{2}", kvp.Key.Description(), xsa.ToStringNullSafe(), kvp.Value));
                    // The write result is not checked, so a failed capacity write does not stop
                    // the save.
                    XSeriesComm.Device.WriteVariable<int>(xsa, kvp.Value);
                }
                else
                {
                    Log(string.Format("Skipping setting capacity of {0} blocks.  Device capacity already set to {1}.",
                        kvp.Key.Description(), xsa.ToStringNullSafe(), kvp.Value));
                }
            }
        }

        /// <summary>
        /// Walks the block tree depth first and counts each recognised block kind. Nested complex
        /// blocks add to the same tables, so the capacities cover the whole program. Block types
        /// outside the chain below, such as connectors, are not counted. An exception, including
        /// one caused by a null cfb, is printed and leaves the tables as filled so far.
        /// </summary>
        public static void ComputeCapacities(ComplexFunctionBlock cfb,
            Dictionary<FBCapacityRegister, int> dictCountCapacityTable,
            Dictionary<FBCapacityRegister, int> dictMinCapacityTable,
            Dictionary<FBCapacityRegister, int> dictCapacityTable)
        {
            try
            {

                foreach (FunctionBlock fb in cfb.FunctionBlocks)
                {
                    if (fb is ComplexFunctionBlock)
                    {
                        // recurse into the complex function blocks
                        ComputeCapacities(fb as ComplexFunctionBlock, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                    }
                    else
                    {
                        // the actual block register capacity computations occur here
                        if (fb is PeriodicFunctionBlock)
                        {
                            // The tests run in order and the first match wins. If one listed class
                            // derived from another, the earlier test in the chain would claim the
                            // block.
                            ComputeFBCapacity(fb, FBCapacityRegister.Periodic, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is MathFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Math, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is BitFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Bit, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is CompareFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Compare, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is ArrayFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Array, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is SelectFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Select, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is LagFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Lag, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is LeadFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Lead, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is QueueFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Queue, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is RampFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Ramp, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is PulseFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Pulse, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is LimitFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Limit, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                        else if (fb is ScaleFunctionBlock)
                        {
                            ComputeFBCapacity(fb, FBCapacityRegister.Scale, dictCountCapacityTable, dictMinCapacityTable, dictCapacityTable);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception while computing capacities: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// A block at zero-based register r needs room for r + 1 blocks, so register 4 raises the
        /// minimum to 5. The minimum only grows, so the highest register seen decides it.
        /// </summary>
        public static void ComputeMinCapacity(int iRegister, FBCapacityRegister fbEnum,
            Dictionary<FBCapacityRegister, int> dictMinCapacityTable)
        {
            int iMinCapacity = iRegister + 1;

            if (dictMinCapacityTable[fbEnum] < iMinCapacity)
            {
                dictMinCapacityTable[fbEnum] = iMinCapacity;
            }
        }

        /// <summary>
        /// Capacity is the larger of how many blocks of this kind exist and the highest register
        /// plus one. Two Math blocks at registers 0 and 5: after the first, count 1, minimum 1,
        /// capacity 1; after the second, count 2, minimum 6, capacity 6. Three blocks at registers
        /// 0, 1 and 1 give count 3, minimum 2, capacity 3.
        /// </summary>
        public static void ComputeFBCapacity(FunctionBlock fb, 
            FBCapacityRegister fbEnum,
            Dictionary<FBCapacityRegister, int> dictCountCapacityTable, 
            Dictionary<FBCapacityRegister, int> dictMinCapacityTable, 
            Dictionary<FBCapacityRegister, int> dictCapacityTable)
        {
            dictCountCapacityTable[fbEnum]++;
            ComputeMinCapacity(fb.Register, fbEnum, dictMinCapacityTable);
            dictCapacityTable[fbEnum] = Math.Max(dictCountCapacityTable[fbEnum], dictMinCapacityTable[fbEnum]);
        }

        /// <summary>
        /// For each attributed Pin property, registers CapacityArraySize float poll variables
        /// starting at the property's array and the block's register, and maps that start address
        /// to the pin in s_dictPollDebugAddresses. The device variable list is not cleared here, so
        /// these add to whatever is already registered. Without a connection nothing changes.
        /// </summary>
        public static void ConfigureFBOutputValuePolling(int iAppID, int iInstance,
            ComplexFunctionBlock cfb)
        {
            ConnectToDevice();

            if (IsConnected)
            {
                if (cfb != null && cfb.FunctionBlocks != null)
                {
                    // The map is replaced on every call, including the recursive ones. The outer
                    // call therefore saves its map before recursing and merges the inner results
                    // back in afterwards.
                    s_dictPollDebugAddresses = new Dictionary<XSeriesAddress, Pin>();

                    foreach (FunctionBlock fb in cfb.FunctionBlocks)
                    {
                        if (fb is ComplexFunctionBlock)
                        {
                            // Example: the outer map holds A. The nested call replaces the static
                            // map with a new one holding B and C. The loop copies B and C into the
                            // saved map, which is then restored, so the result holds A, B and C.
                            // On a repeated key the indexer overwrites the entry instead of
                            // throwing.
                            Dictionary<XSeriesAddress, Pin> dictOuter = s_dictPollDebugAddresses;
                            ConfigureFBOutputValuePolling(iAppID, iInstance, fb as ComplexFunctionBlock);
                            foreach (KeyValuePair<XSeriesAddress, Pin> kvp in s_dictPollDebugAddresses)
                            {
                                dictOuter[kvp.Key] = kvp.Value;
                            }
                            s_dictPollDebugAddresses = dictOuter;
                        }

                        // A nested complex block is not excluded by this test, so once its
                        // children have been merged, its own attributed Pin properties are
                        // registered too. Dictionary.Add below throws ArgumentException if two
                        // pins map to the same start address, and nothing here catches it.
                        if ( !(fb is ExternalLocationFunctionBlock) &&
                            !(fb is Connector) && 
                            !(fb is ComplexValueInput) && !(fb is ComplexReferenceInput) && !(fb is ComplexReferenceOutput) &&
                            !(fb is PeriodicFunctionBlock))
                        {
                            Log(string.Format("Reading output of block {0}", fb.Name));

                            // Only public properties that carry ArrayAssignmentAttribute are used.
                            // The attribute's Location gives the array number, and the block's
                            // Register gives the register.
                            var arrayProps = from props in fb.GetType().GetProperties()
                                             let array = (ArrayAssignmentAttribute)Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute))
                                             where array != null
                                             select new { ArrayNumber = array.Location, PropInfo = props };

                            foreach (var k in arrayProps)
                            {
                                if (k.PropInfo.PropertyType == typeof(Pin))
                                {
                                    Pin pin = (Pin)k.PropInfo.GetValue(fb, null);

                                    XSeriesAddress xsaSource = new XSeriesAddress((byte)iAppID, (byte)iInstance, (byte)k.ArrayNumber, (ushort)fb.Register);

                                    XSeriesComm.Device.AddVariables(xsaSource, CapacityArraySize, Variable.VariableType.Float);

                                    s_dictPollDebugAddresses.Add(xsaSource, pin);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes pin debug values. With bInitialize false and a non-empty DebugLocs, every
        /// stored address is fetched in a single Poll and each result is pushed to its pins.
        /// Otherwise PollDebugValuesInitial rebuilds DebugLocs and reads the pins one at a time.
        /// Any exception is printed and swallowed, leaving pins with whatever had been set before
        /// it.
        /// </summary>
        public static void PollDebugValues(ProgramControl pc, bool bInitialize)
        {
            try
            {
                if (pc != null && pc.Program != null)
                {
                    // The fast path relies on the DebugLocs built by an earlier initial poll. A
                    // newly watched or locked pin is picked up only by a call with bInitialize
                    // true, or once the list is empty.
                    if ((pc.Program.DebugLocs != null && pc.Program.DebugLocs.Count > 0) && bInitialize == false)
                    {
                        // Clearing first means the single Poll fetches only the debug structures,
                        // not variables registered by other callers.
                        XSeriesComm.Device.RemoveAllVariables();
                        foreach (DebugPollData dpi in pc.Program.DebugLocs)
                        {
                            DebugPollData fbpi = dpi;

                            XSeriesComm.Device.AddVariables(fbpi.xsaDebug, 1, Variable.VariableType.Struct);
                        }

                        XSeriesComm.Device.Poll();

                        // All polling completed.  For each debug struct, update applicable properties in
                        // the xxxDebug classes, as well as its parent / containing fb
                        foreach (DebugPollData dpi in pc.Program.DebugLocs)
                        {
                            DebugPollData fbpi = dpi;
                            object oDebugStruct = new object();

                            XSeriesComm.Device.ReadVariable<object>(fbpi.xsaDebug,
                                ref oDebugStruct);

                            if (oDebugStruct != null)
                            {
                                // The dereferenced pin's block decodes the struct into the debug
                                // values of its own pins. The branches below copy the resulting
                                // value onto both boundary pins of a complex value input or
                                // output, whether the watched pin sits on the boundary block
                                // itself or on the complex block's matching value pin.
                                fbpi.derefpinDebug.FunctionBlock.UpdateDebugValues(oDebugStruct);

                                if (fbpi.fbpinDebug.FunctionBlock is ComplexValueOutput)
                                {
                                    ComplexValueOutput cvop = fbpi.fbpinDebug.FunctionBlock as ComplexValueOutput;
                                    cvop.ComplexOutputPin.DebugValue = fbpi.derefpinDebug.DebugValue;
                                    cvop.Input.DebugValue = fbpi.derefpinDebug.DebugValue;
                                }
                                else if ((fbpi.fbpinDebug.FunctionBlock is ComplexFunctionBlock) &&
                                    (fbpi.fbpinDebug.PinType == PinType.ValueSupplier))
                                {
                                    ComplexValueOutput cvop = ComplexFunctionBlock.GetComplexValueFromPin<ComplexValueOutput>(fbpi.fbpinDebug);
                                    if (cvop != null)
                                    {
                                        cvop.ComplexOutputPin.DebugValue = fbpi.derefpinDebug.DebugValue;
                                        cvop.Input.DebugValue = fbpi.derefpinDebug.DebugValue;
                                    }
                                }
                                else if (fbpi.fbpinDebug.FunctionBlock is ComplexValueInput)
                                {
                                    ComplexValueInput cvinp = fbpi.fbpinDebug.FunctionBlock as ComplexValueInput;
                                    cvinp.ComplexInputPin.DebugValue = fbpi.derefpinDebug.DebugValue;
                                    cvinp.Output.DebugValue = fbpi.derefpinDebug.DebugValue;
                                }
                                else if ((fbpi.fbpinDebug.FunctionBlock is ComplexFunctionBlock) &&
                                    (fbpi.fbpinDebug.PinType == PinType.ValueConsumer))
                                {
                                    ComplexValueInput cvinp = ComplexFunctionBlock.GetComplexValueFromPin<ComplexValueInput>(fbpi.fbpinDebug);
                                    if (cvinp != null)
                                    {
                                        cvinp.ComplexInputPin.DebugValue = fbpi.derefpinDebug.DebugValue;
                                        cvinp.Output.DebugValue = fbpi.derefpinDebug.DebugValue;
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine(string.Format("Unable to read debug struct"));
                            }
                        }
                    }
                    else
                    {
                        PollDebugValuesInitial(pc);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception during debug polling operations: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds DebugLocs from the watched and locked pins and reads each one immediately. A
        /// pin that appears in both lists is handled twice and gets two DebugLocs entries. Pins
        /// whose source is an external location or an internal variable get a text placeholder and
        /// no entry. Each remaining pin costs its own Poll, which is why PollDebugValues reuses
        /// DebugLocs on later calls.
        /// </summary>
        public static void PollDebugValuesInitial(ProgramControl pc)
        {
            try
            {
                // If either pin list is null, DebugLocs is left untouched and nothing is polled.
                if (pc != null && pc.Program != null && pc.Program.WatchPinList != null && pc.Program.LockedPinList != null)
                {
                    List<Pin> lstPol = new List<Pin>(pc.Program.WatchPinList);
                    lstPol.AddRange(pc.Program.LockedPinList);
                    pc.Program.DebugLocs.Clear();
                    foreach (Pin fbPin in lstPol)
                    {
                        // get value supplier pin
                        bool bPollDebugValue = fbPin.FunctionBlock.UpdatePinValueOnDebugPoll(fbPin);

                        // The owning block decides for each pin whether it needs polling. A false
                        // answer leaves the pin untouched and keeps it out of DebugLocs.
                        if (bPollDebugValue)
                        {
                            XSeriesAddress xsa = new XSeriesAddress();
                            // The pin returned by Program.GetDeferencedPin, not the watched pin,
                            // decides both the placeholder case and the address that is polled.
                            Pin derefPin = Program.GetDeferencedPin(fbPin);

                            if (derefPin.FunctionBlock is ExternalLocationFunctionBlock)
                            {
                                fbPin.DebugValue = "External value - <no associated debug structure>";
                            }
                            else if (derefPin.FunctionBlock is VariableFunctionBlock)
                            {
                                fbPin.DebugValue = "Internal variable - <no associated debug structure>";
                            }
                            else
                            {
                                // create a new xsa for the function block in question, and pass that
                                // to the GetData request!
                                XSeriesAddress tempXSA = new XSeriesAddress();
                                // The fields are first taken from the watched pin, with the
                                // instance taken from MainWindow.DebugApp, and then
                                // derefPin.Address.CopyTo(tempXSA) is applied on top of them.
                                tempXSA.AppID = fbPin.Address.AppID;
                                tempXSA.Instance = MainWindow.DebugApp.Instance;
                                tempXSA.Array = fbPin.Address.Array;
                                tempXSA.Register = fbPin.Address.Register;

                                derefPin.Address.CopyTo(tempXSA);

                                // for value consumers / suppliers (i.e. complex values) we also need to substitute
                                // the array to get the proper data
                                if (XSeriesAddress.IsAssigned(tempXSA))
                                {
                                    // Only an address that already counts as assigned has its
                                    // array swapped for the block's debug array. The register is
                                    // kept, so the struct is read from the debug array at the
                                    // block's own register.
                                    tempXSA.Array = FunctionBlock.GetDebugArrayNumber(derefPin.FunctionBlock);
                                }

                                // This second check leaves out any pin whose address is still
                                // unassigned, so that pin gets neither a DebugLocs entry nor a
                                // poll.
                                if (XSeriesAddress.IsAssigned(tempXSA))
                                {
                                    // add this polled item to our variable list so we can return the values to their respective fb later
                                    DebugPollData dpi = new DebugPollData();
                                    dpi.xsaDebug = tempXSA;
                                    dpi.fbpinDebug = fbPin;
                                    dpi.derefpinDebug = derefPin;

                                    pc.Program.DebugLocs.Add(dpi);

                                    // retrieve this single variable immediately
                                    XSeriesComm.Device.RemoveAllVariables();
                                    // Clearing the variable list before each single poll drops
                                    // anything other callers had registered. When the loop ends,
                                    // the device list holds only the last pin's struct.
                                    XSeriesComm.Device.AddVariables(tempXSA, 1, Variable.VariableType.Struct);
                                    XSeriesComm.Device.Poll();

                                    object obDebugStruct = new object();
                                    XSeriesComm.Device.ReadVariable<object>(tempXSA,
                                        ref obDebugStruct);

                                    // A null struct means the read produced nothing. The pin stays
                                    // in DebugLocs, so later fast polls try it again.
                                    if (obDebugStruct != null)
                                    {
                                        derefPin.FunctionBlock.UpdateDebugValues(obDebugStruct);

                                        if (fbPin.FunctionBlock is ComplexValueOutput)
                                        {
                                            ComplexValueOutput cvop = fbPin.FunctionBlock as ComplexValueOutput;
                                            cvop.ComplexOutputPin.DebugValue = derefPin.DebugValue;
                                            cvop.Input.DebugValue = derefPin.DebugValue;
                                        }
                                        else if ((fbPin.FunctionBlock is ComplexFunctionBlock) &&
                                            (fbPin.PinType == PinType.ValueSupplier))
                                        {
                                            ComplexValueOutput cvop = ComplexFunctionBlock.GetComplexValueFromPin<ComplexValueOutput>(fbPin);
                                            if (cvop != null)
                                            {
                                                cvop.ComplexOutputPin.DebugValue = derefPin.DebugValue;
                                                cvop.Input.DebugValue = derefPin.DebugValue;
                                            }
                                        }
                                        else if (fbPin.FunctionBlock is ComplexValueInput)
                                        {
                                            ComplexValueInput cvinp = fbPin.FunctionBlock as ComplexValueInput;
                                            cvinp.ComplexInputPin.DebugValue = derefPin.DebugValue;
                                            cvinp.Output.DebugValue = derefPin.DebugValue;
                                        }
                                        else if ((fbPin.FunctionBlock is ComplexFunctionBlock) &&
                                            (fbPin.PinType == PinType.ValueConsumer))
                                        {
                                            ComplexValueInput cvinp = ComplexFunctionBlock.GetComplexValueFromPin<ComplexValueInput>(fbPin);
                                            if (cvinp != null)
                                            {
                                                cvinp.ComplexInputPin.DebugValue = derefPin.DebugValue;
                                                cvinp.Output.DebugValue = derefPin.DebugValue;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine(string.Format("Unable to read debug struct"));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception during debug operations: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Updates any locked pin values associated with the function blocks passed
        /// </summary>
        /// <param name="pc">ProgramControl containing the application being worked on</param>
        /// <param name="lstLockedFBs">List of locked function blocks / their pin values which need to be updated.</param>
        public static void UpdateLockedPinValues(ProgramControl pc, List<FunctionBlock> lstLockedFBs)
        {
            // Nothing is sent to the device from here: each block's UpdateLockedPins does the
            // work, and pc serves only as a null check.
            if (pc != null && pc.Program != null && lstLockedFBs != null)
            {
                foreach (FunctionBlock fb in lstLockedFBs)
                {
                    fb.UpdateLockedPins();
                }
            }
        }

        /// <summary>
        /// Writes a value of type T straight to the given address. There is no connection check,
        /// and the write result is discarded.
        /// </summary>
        public static void UpdateDebugPinValue<T>(XSeriesAddress xsa, T oDebugStruct)
        {
            XSeriesComm.Device.WriteVariable<T>(xsa, oDebugStruct);
        }

        #endregion

        /// <summary>
        /// Registers just one variable, polls, reads it into tValue and logs the address and value.
        /// Because the device variable list is cleared first, earlier registrations are lost.
        /// </summary>
        public static void ReadVarFromDevice<T>(XSeriesAddress xsa,
            Variable.VariableType varType, ref T tValue)
        {
            XSeriesComm.Device.RemoveAllVariables();
            XSeriesComm.Device.AddVariables(xsa, 1, varType);
            XSeriesComm.Device.Poll();

            XSeriesComm.Device.ReadVariable<T>(xsa, ref tValue);
            Log(string.Format("  {0}:{1}", xsa.ToStringNullSafe(), tValue.ToStringNullSafe()));
        }

        /// <summary>
        /// Copies values across complex-block boundaries without touching the device. For each
        /// ComplexValueOutput inside a nested complex block, the value of the pin its input is
        /// assigned to is copied to both its input and its outer output pin. Recursion runs first,
        /// so the innermost outputs are updated before an enclosing level copies them.
        /// ComplexValueOutput blocks that sit directly in cfb itself are not visited.
        /// </summary>
        public static void SyncronizeCFBOutputValues(ComplexFunctionBlock cfb)
        {
            if (cfb != null && cfb.FunctionBlocks != null)
            {
                foreach (FunctionBlock fb in cfb.FunctionBlocks)
                {
                    if (fb is ComplexFunctionBlock)
                    {
                        ComplexFunctionBlock cfbr = fb as ComplexFunctionBlock;

                        SyncronizeCFBOutputValues(cfbr);

                        foreach (FunctionBlock cfbrFb in cfbr.FunctionBlocks)
                        {
                            if (cfbrFb is ComplexValueOutput)
                            {
                                ComplexValueOutput cvo = cfbrFb as ComplexValueOutput;

                                Pin refPin = cvo.Input.Assignment;
                                if (refPin != null)
                                {
                                    cvo.Input.Value = refPin.Value;
                                    cvo.ComplexOutputPin.Value = refPin.Value;

                                    Console.WriteLine(" Read pin value: {0}:{1}",
                                        cvo.ComplexOutputPin.ToStringNullSafe(), cvo.ComplexOutputPin.Value.ToStringNullSafe());
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Non-periodic blocks from the whole tree are written first, then the collected periodic
        /// blocks in ascending Index order. The bSuccessful ? bResult : false pattern makes a
        /// failure stick without skipping anything, so every block is still written after an
        /// earlier failure. A program with no blocks returns true.
        /// </summary>
        public static bool WriteFBRegistersToDevice(int iAppID, int iInstance,
            ComplexFunctionBlock cfb, HRTable hrt)
        {
            bool bSuccessful = true;
            // write each function block to the device
            List<PeriodicFunctionBlock> pfbList = WriteNonPeriodicFBsToDevice(iAppID, iInstance, cfb, hrt, out bSuccessful);

            if (pfbList.Count > 0)
            {
                var orderedPFBList = from pfb in pfbList
                                     orderby pfb.Index
                                     select pfb;

                foreach (PeriodicFunctionBlock pfb in orderedPFBList)
                {
                    bool bResult = SendPeriodicFBToDevice(iAppID, iInstance, pfb, hrt);
                    bSuccessful = bSuccessful ? bResult : false;
                }
            }

            return bSuccessful;
        }

        /// <summary>
        /// Walks the tree depth first. Each non-periodic block is written as it is met, and every
        /// periodic block found at any depth is returned in tree order for the caller to write
        /// later. bSuccessful becomes false if any block or nested level failed.
        /// </summary>
        public static List<PeriodicFunctionBlock> WriteNonPeriodicFBsToDevice(int iAppID, int iInstance,
            ComplexFunctionBlock cfb, HRTable hrt, out bool bSuccessful)
        {
            // write each function block to the device
            bSuccessful = true;

            List<PeriodicFunctionBlock> lstPFBs = new List<PeriodicFunctionBlock>();

            foreach (FunctionBlock fb in cfb.FunctionBlocks)
            {
                if (fb is ComplexFunctionBlock)
                {
                    // download nested registers
                    bool bNestedResult;
                    lstPFBs.AddRange(WriteNonPeriodicFBsToDevice(iAppID, iInstance, fb as ComplexFunctionBlock, hrt, out bNestedResult));
                    bSuccessful = bSuccessful ? bNestedResult : false;
                }
                else if (fb is PeriodicFunctionBlock)
                {
                    // intercept and collect periodic function blocks
                    // for later download
                    lstPFBs.Add(fb as PeriodicFunctionBlock);
                }
                else
                {
                    bool bResult = SendNonPeriodicFBToDevice(iAppID, iInstance, fb, hrt);
                    bSuccessful = bSuccessful ? bResult : false;
                }
            }

            return lstPFBs;
        }

        /// <summary>
        /// Writes each public property tagged with ArrayAssignmentAttribute to the address (app,
        /// instance, the attribute's Location as array, the block's Register as register), choosing
        /// the write type from the property type. External-location, variable, connector and
        /// complex boundary blocks are skipped and report success. Only failed address writes make
        /// the result false; a failed plain value write is ignored.
        /// </summary>
        private static bool SendNonPeriodicFBToDevice(int iAppID, int iInstance, FunctionBlock fb,
            HRTable hrt)
        {
            bool bSuccessful = true;

            if (!(fb is ExternalLocationFunctionBlock) &&
                !(fb is VariableFunctionBlock) &&
                !(fb is Connector) &&
                !(fb is ComplexValueInput) && !(fb is ComplexReferenceInput) &&
                !(fb is ComplexValueOutput) && !(fb is ComplexReferenceOutput))
            {
                Log(string.Format("Writing block {0}", fb.Name));

                var arrayProps = from props in fb.GetType().GetProperties()
                                 let array = (ArrayAssignmentAttribute)Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute))
                                 where array != null
                                 select new { ArrayNumber = array.Location, PropInfo = props };

                foreach (var k in arrayProps)
                {
                    XSeriesAddress xsaSource = new XSeriesAddress((byte)iAppID, (byte)iInstance, (byte)k.ArrayNumber, (ushort)fb.Register);

                    if (k.PropInfo.PropertyType == typeof(float))
                    {
                        float value = (float)(k.PropInfo.GetValue(fb, null));

                        Log(string.Format("  Writing float value: {0}:{1}", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<float>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(int))
                    {
                        int value = (int)k.PropInfo.GetValue(fb, null);

                        Log(string.Format("  Writing int value: {0}:{1}", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<int>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(short))
                    {
                        short value = (short)k.PropInfo.GetValue(fb, null);

                        Log(string.Format("  Writing short value: {0}:{1}", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<short>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(byte))
                    {
                        byte value = (byte)k.PropInfo.GetValue(fb, null);

                        Log(string.Format("  Writing byte value: {0}:{1}", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<byte>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(string))
                    {
                        string value = k.PropInfo.GetValue(fb, null).ToStringNullSafe();

                        Log(string.Format("  Writing string value: {0}:\"{1}\"", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<string>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(XSeriesAddress))
                    {
                        // write an address.  currently, it's only
                        // used in ExV's constructor (which writes out Variable Address)
                        XSeriesAddress xsaValue = (XSeriesAddress)k.PropInfo.GetValue(fb, null);

                        bool bResult = WriteXSAVariable(xsaSource, xsaValue, false);
                        bSuccessful = bSuccessful ? bResult : false;

                        // When the address write fails, the register is then written with the zero
                        // address (0,0,0) instead. The false result still stands.
                        if (!bResult)
                        {
                            // write a default address value of 0
                            xsaValue = new XSeriesAddress(0, 0, 0);
                            XSeriesComm.Device.WriteVariable<XSeriesAddress>(xsaSource, xsaValue);
                        }
                    }
                    else if (k.PropInfo.PropertyType == typeof(Pin))
                    {
                        // pinWriteValue is used without a null check, so every attributed Pin
                        // property must hold a pin. A pin that passes neither test below gets no
                        // write at all.
                        Pin pinWriteValue = (Pin)k.PropInfo.GetValue(fb, null);

                        // we only write low-priority inputs or periodic output pins, since all others are calculated at runtime
                        if (pinWriteValue.IsInputPin() ||
                            pinWriteValue.IsPeriodicOutputPin())
                        {
                            XSeriesAddress xsaValue = null;

                            // A pin wired to something is resolved through its dereferenced
                            // source. A VariableFunctionBlock source is looked up in hrt's
                            // capacity table. Any other source gets the program's own address with
                            // this save's instance, except an external location, which keeps its
                            // instance.
                            if (pinWriteValue.Assignment != null)
                            {
                                Pin pinDereferenced = Program.GetDeferencedPin(pinWriteValue.Assignment);
                                // we got the variableFB!  find the matching variable in our list and
                                // assign its address to the property
                                if (pinDereferenced != null &&
                                    pinDereferenced.FunctionBlock != null &&
                                    pinDereferenced.FunctionBlock is VariableFunctionBlock)
                                {
                                    // Check each variable capacity entry's array contents.
                                    // Update the pin being assigned with the array's address of the first instance
                                    // of the array's filled variable instance that matches
                                    VariableFunctionBlock vfb = pinDereferenced.FunctionBlock as VariableFunctionBlock;
                                    string strInternalVariableHash = vfb.Variable.GetVarHash();
                                    string arrayLabel = vfb.Variable.GetVarArrayHashPrefix();
                                    string strNextArrayLabel = string.Empty;
                                    string strActualArrayLabel = string.Empty;

                                    // initialize string to our desired xsa
                                    foreach (HRVariableInfo hrvi in hrt.CapacityTable.VariableInfo)
                                    {
                                        // An entry label joins the name, the type name and a
                                        // True/False persistence flag, so a persistent Float entry
                                        // named Tmp gives Tmp:Float:True. Only an entry whose
                                        // label equals the variable's prefix has its elements
                                        // checked. An element matches when that label plus its
                                        // OptionalDescription, for example Tmp:Float:True:X,
                                        // equals the variable's hash.
                                        strNextArrayLabel = String.Format("{0}:{1}:{2}", hrvi.Name, hrvi.GetHRType(),
                                            hrvi.GetHRPersistence() == HRVariableInfo.HRPersistence.Persistent);

                                        if (arrayLabel == strNextArrayLabel)
                                        {
                                            // loop through the variable list to see if there are any matches
                                            // matches are based off of hashcode's of the variables themselves
                                            foreach (Variable v in hrvi.VariableList)
                                            {
                                                strActualArrayLabel = string.Format("{0}:{1}", strNextArrayLabel, v.OptionalDescription);
                                                if (strInternalVariableHash == strActualArrayLabel)
                                                {
                                                    // we found the variable we're looking for!  now get the xsa!
                                                    xsaValue = v.Address;
                                                    // The break leaves only the inner loop, so later
                                                    // entries are still scanned. If no element matches,
                                                    // xsaValue stays null and the zero address is
                                                    // written.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // local xsa address assignment
                                    xsaValue = MainWindow.Window.CurrentProgram.GetAddressOfItemNEW(pinWriteValue.Assignment);

                                    // assignment addresses need to have their instances re-assigned appropriately
                                    if (xsaValue != null && pinDereferenced != null &&
                                        pinDereferenced.FunctionBlock != null &&
                                        !(pinDereferenced.FunctionBlock is ExternalLocationFunctionBlock))
                                    {
                                        // The instance is overwritten with this save's instance
                                        // for every source that is not an external location.
                                        // External-location addresses keep whatever instance
                                        // GetAddressOfItemNEW returned.
                                        xsaValue.Instance = (byte)iInstance;
                                    }
                                }
                            }
                            else
                            {
                                // local xsa address assignment
                                xsaValue = MainWindow.Window.CurrentProgram.GetAddressOfItemNEW(pinWriteValue.Assignment);

                                // assignment addresses need to have their instances re-assigned appropriately
                                if (xsaValue != null && pinWriteValue.Assignment != null &&
                                    pinWriteValue.Assignment.FunctionBlock != null &&
                                    !(pinWriteValue.Assignment.FunctionBlock is ExternalLocationFunctionBlock))
                                {
                                    xsaValue.Instance = (byte)iInstance;
                                }
                            }

                            if (xsaValue != null)
                            {
                                bool bResult = WriteXSAVariable(xsaSource, xsaValue, true);
                                bSuccessful = bSuccessful ? bResult : false;

                                if (!bResult)
                                {
                                    // write a default address value of 0
                                    xsaValue = new XSeriesAddress(0, 0, 0);
                                    XSeriesComm.Device.WriteVariable<XSeriesAddress>(xsaSource, xsaValue);
                                }
                            }
                            else
                            {
                                // write a default address value of 0
                                xsaValue = new XSeriesAddress(0, 0, 0);
                                // A pin with no resolvable address is still written, with the zero
                                // address, and this case does not count as a failure.
                                Log(string.Format("  No pin address specified. Writing default pin address value: {0}:{1}",
                                    xsaSource.ToStringNullSafe(), xsaValue.ToStringNullSafe()));

                                XSeriesComm.Device.WriteVariable<XSeriesAddress>(xsaSource, xsaValue);
                            }
                        }
                    }
                    else if (k.PropInfo.PropertyType.IsEnum)
                    {
                        // Enum.Parse of the value's own name gives back the same member, which is
                        // then unboxed as int and narrowed to one byte. This requires an int-based
                        // enum, because unboxing an enum with a different underlying type as int
                        // throws InvalidCastException.
                        Enum val = (Enum)k.PropInfo.GetValue(fb, null);
                        byte valAsByte = (byte)(int)Enum.Parse(k.PropInfo.PropertyType, val.ToStringNullSafe());

                        Log(string.Format("  Writing enumeration value as byte: {0}:{1}", xsaSource.ToStringNullSafe(), valAsByte));

                        XSeriesComm.Device.WriteVariable<byte>(xsaSource, valAsByte);
                    }
                    else if (k.PropInfo.PropertyType == typeof(TimeSpan))
                    {
                        // Only whole seconds are sent: (int)TotalSeconds drops the fraction, so
                        // 90.9 seconds is written as 90.
                        TimeSpan ts = (TimeSpan)k.PropInfo.GetValue(fb, null);
                        Log(string.Format("  Writing timespan value: {0}:{1} seconds", xsaSource.ToStringNullSafe(), (int)ts.TotalSeconds));
                        XSeriesComm.Device.WriteVariable<int>(xsaSource, (int)ts.TotalSeconds);
                    }
                    else if (k.PropInfo.PropertyType == typeof(double))
                    {
                        double d = (double)k.PropInfo.GetValue(fb, null);
                        // The double is narrowed to float before sending, so digits beyond float
                        // precision are lost; 0.1234567891 is sent as about 0.12345679.
                        float f = (float)d;

                        Log(string.Format("  Writing float value: {0}:{1}", xsaSource.ToStringNullSafe(), f));

                        XSeriesComm.Device.WriteVariable<float>(xsaSource, f);
                    }
                    else
                    {
                        // A property of any other type is logged and skipped, and the skip does
                        // not count as a failure.
                        Log(string.Format("  *Unknown Type* encountered. Value for {0} not uploaded to device.", xsaSource.ToStringNullSafe()));
                    }
                }
            }

            return bSuccessful;
        }

        /// <summary>
        /// Writes one periodic block the same way SendNonPeriodicFBToDevice writes the others, with
        /// two differences: array 1 goes first, and one address is skipped. The skipped address is
        /// array 2 at the block's register for triggered blocks, and array 0 for every other
        /// periodic type.
        /// </summary>
        private static bool SendPeriodicFBToDevice(int iAppID, int iInstance, PeriodicFunctionBlock pfb,
            HRTable hrt)
        {
            bool bSuccessful = true;
            Log(string.Format("Writing block {0}", pfb.Name));

            // have to skip the array 0 (or 2) register's offset (it's irrelevant in this case,
            // since it's address is stored in the PeriodicRegister.usOffsetAddress
            XSeriesAddress xsaSkipAddress;

            if (pfb.PFBType == PeriodicFunctionBlock.PeriodicType.Triggered)
            {
                xsaSkipAddress = new XSeriesAddress((byte)iAppID, (byte)iInstance, 2, (ushort)pfb.Register);
            }
            else
            {
                xsaSkipAddress = new XSeriesAddress((byte)iAppID, (byte)iInstance, 0, (ushort)pfb.Register);
            }

            // select, order so that array 1 is written first (otherwise the PeriodicRegister.usBlockPeriod, usBlockStartOffset values are wiped)
            var arrayProps = from props in pfb.GetType().GetProperties()
                             let array = (ArrayAssignmentAttribute)Attribute.GetCustomAttribute(props, typeof(ArrayAssignmentAttribute))
                             where array != null
                             select new { ArrayNumber = array.Location, PropInfo = props };

            // OrderBy is stable. Apart from array 1 moving to the front, properties keep the order
            // in which GetProperties returned them.
            var orderedProps = from s in arrayProps
                               orderby !(s.ArrayNumber == 1) // false sorts before true
                               select s;

            foreach (var k in orderedProps)
            {
                XSeriesAddress xsaSource = new XSeriesAddress((byte)iAppID, (byte)iInstance, (byte)k.ArrayNumber, (ushort)pfb.Register);

                // ignore the address specifed by PeriodicRegister.usOffsetAddress
                if (!xsaSource.Equals(xsaSkipAddress))
                {
                    if (k.PropInfo.PropertyType == typeof(float))
                    {
                        float value = (float)(k.PropInfo.GetValue(pfb, null));

                        Log(string.Format("  Writing float value: {0}:{1}", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<float>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(int))
                    {
                        int value = (int)k.PropInfo.GetValue(pfb, null);

                        Log(string.Format("  Writing int value: {0}:{1}", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<int>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(short))
                    {
                        short value = (short)k.PropInfo.GetValue(pfb, null);

                        Log(string.Format("  Writing short value: {0}:{1}", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<short>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(byte))
                    {
                        byte value = (byte)k.PropInfo.GetValue(pfb, null);

                        Log(string.Format("  Writing byte value: {0}:{1}", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<byte>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(string))
                    {
                        string value = k.PropInfo.GetValue(pfb, null).ToStringNullSafe();

                        Log(string.Format("  Writing string value: {0}:\"{1}\"", xsaSource.ToStringNullSafe(), value));

                        XSeriesComm.Device.WriteVariable<string>(xsaSource, value);
                    }
                    else if (k.PropInfo.PropertyType == typeof(XSeriesAddress))
                    {
                        // write an address.  currently, it's only
                        // used in ExV's constructor (which writes out Variable Address)
                        XSeriesAddress xsaValue = (XSeriesAddress)k.PropInfo.GetValue(pfb, null);

                        bool bResult = Communications.WriteXSAVariable(xsaSource, xsaValue, false);
                        bSuccessful = bSuccessful ? bResult : false;

                        if (!bResult)
                        {
                            // write a default address value of 0
                            xsaValue = new XSeriesAddress(0, 0, 0);
                            XSeriesComm.Device.WriteVariable<XSeriesAddress>(xsaSource, xsaValue);
                        }
                    }
                    else if (k.PropInfo.PropertyType == typeof(Pin))
                    {
                        // Resolution follows the same rules as in SendNonPeriodicFBToDevice.
                        // Variable sources are matched in hrt's capacity table, other sources take
                        // the program's address with this save's instance, and unresolved pins get
                        // the zero address.
                        Pin pinWriteValue = (Pin)k.PropInfo.GetValue(pfb, null);

                        // we only write low-priority inputs or periodic output pins, since all others are calculated at runtime
                        if (pinWriteValue.IsInputPin() ||
                            pinWriteValue.IsPeriodicOutputPin())
                        {
                            XSeriesAddress xsaValue = null;

                            if (pinWriteValue.Assignment != null)
                            {
                                Pin pinDereferenced = Program.GetDeferencedPin(pinWriteValue.Assignment);
                                // we got the variableFB!  find the matching variable in our list and
                                // assign its address to the property
                                if (pinDereferenced != null &&
                                    pinDereferenced.FunctionBlock != null &&
                                    pinDereferenced.FunctionBlock is VariableFunctionBlock)
                                {
                                    // Check each variable capacity entry's array contents.
                                    // Update the pin being assigned with the array's address of the first instance
                                    // of the array's filled variable instance that matches
                                    VariableFunctionBlock vfb = pinDereferenced.FunctionBlock as VariableFunctionBlock;
                                    string strInternalVariableHash = vfb.Variable.GetVarHash();
                                    string arrayLabel = vfb.Variable.GetVarArrayHashPrefix();
                                    string strNextArrayLabel = string.Empty;
                                    string strActualArrayLabel = string.Empty;

                                    // initialize string to our desired xsa
                                    foreach (HRVariableInfo hrvi in hrt.CapacityTable.VariableInfo)
                                    {
                                        // This label format must produce exactly what
                                        // GetVarArrayHashPrefix returns for a matching variable,
                                        // or the comparison below never succeeds. The same format
                                        // is built in SendNonPeriodicFBToDevice.
                                        strNextArrayLabel = string.Format("{0}:{1}:{2}", hrvi.Name, hrvi.GetHRType(),
                                            hrvi.GetHRPersistence() == HRVariableInfo.HRPersistence.Persistent);

                                        if (arrayLabel == strNextArrayLabel)
                                        {
                                            // loop through the variable list to see if there are any matches
                                            // matches are based off of hashcode's of the variables themselves
                                            foreach (Variable v in hrvi.VariableList)
                                            {
                                                strActualArrayLabel = string.Format("{0}:{1}", strNextArrayLabel, v.OptionalDescription);
                                                if (strInternalVariableHash == strActualArrayLabel)
                                                {
                                                    // we found the variable we're looking for!  now get the xsa!
                                                    xsaValue = v.Address;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // local xsa address assignment
                                    xsaValue = MainWindow.Window.CurrentProgram.GetAddressOfItemNEW(pinWriteValue.Assignment);

                                    // assignment addresses need to have their instances re-assigned appropriately
                                    if (xsaValue != null && pinDereferenced != null &&
                                        pinDereferenced.FunctionBlock != null &&
                                        !(pinDereferenced.FunctionBlock is ExternalLocationFunctionBlock))
                                    {
                                        xsaValue.Instance = (byte)iInstance;
                                    }
                                }
                            }
                            else
                            {
                                // local xsa address assignment
                                xsaValue = MainWindow.Window.CurrentProgram.GetAddressOfItemNEW(pinWriteValue.Assignment);

                                // assignment addresses need to have their instances re-assigned appropriately
                                if (xsaValue != null && pinWriteValue.Assignment != null &&
                                    pinWriteValue.Assignment.FunctionBlock != null &&
                                    !(Program.GetDeferencedPin(pinWriteValue.Assignment).FunctionBlock is ExternalLocationFunctionBlock))
                                {
                                    xsaValue.Instance = (byte)iInstance;
                                }
                            }

                            if (xsaValue != null)
                            {
                                bool bResult = WriteXSAVariable(xsaSource, xsaValue, true);
                                bSuccessful = bSuccessful ? bResult : false;

                                if (!bResult)
                                {
                                    // write a default address value of 0
                                    xsaValue = new XSeriesAddress(0, 0, 0);
                                    XSeriesComm.Device.WriteVariable<XSeriesAddress>(xsaSource, xsaValue);
                                }
                            }
                            else
                            {
                                // write a default address value of 0
                                xsaValue = new XSeriesAddress(0, 0, 0);
                                Log(string.Format("  No pin value was specified. Writing default pin address value: {0}:{1}",
                                    xsaSource.ToStringNullSafe(), xsaValue.ToStringNullSafe()));

                                XSeriesComm.Device.WriteVariable<XSeriesAddress>(xsaSource, xsaValue);
                            }
                        }
                    }
                    else if (k.PropInfo.PropertyType.IsEnum)
                    {
                        Enum val = (Enum)k.PropInfo.GetValue(pfb, null);
                        // Same int-based enum requirement as in the non-periodic writer: the boxed
                        // value is unboxed as int before being narrowed to a byte.
                        byte valAsByte = (byte)(int)Enum.Parse(k.PropInfo.PropertyType, val.ToStringNullSafe());

                        Log(string.Format("  Writing enumeration value as byte: {0}:{1}", xsaSource.ToStringNullSafe(), valAsByte));

                        XSeriesComm.Device.WriteVariable<byte>(xsaSource, valAsByte);
                    }
                    else if (k.PropInfo.PropertyType == typeof(TimeSpan))
                    {
                        TimeSpan ts = (TimeSpan)k.PropInfo.GetValue(pfb, null);
                        Log(string.Format("  Writing timespan value: {0}:{1} seconds", xsaSource.ToStringNullSafe(), (int)ts.TotalSeconds));
                        // Whole seconds only; the fraction is dropped.
                        XSeriesComm.Device.WriteVariable<int>(xsaSource, (int)ts.TotalSeconds);
                    }
                    else if (k.PropInfo.PropertyType == typeof(double))
                    {
                        double d = (double)k.PropInfo.GetValue(pfb, null);
                        float f = (float)d;

                        Log(string.Format("  Writing float value: {0}:{1}", xsaSource.ToStringNullSafe(), f));

                        XSeriesComm.Device.WriteVariable<float>(xsaSource, f);
                    }
                    else
                    {
                        Log(string.Format("  *Unknown Type* encountered. Value for {0} not uploaded to device.", xsaSource.ToStringNullSafe()));
                    }
                }
            }

            return bSuccessful;
        }

        /// <summary>
        /// Reads the saved Operations app from the device, and saves it to
        /// the file system / filename location specified.
        /// 
        /// If an empty filename is specified, a temporary file on the local filesystem is created
        /// and returned as a result.  If a filename is specified, the file is saved in the 
        /// user's temp folder under that name.
        /// </summary>
        /// <param name="iAppID">App ID to retrieve, usually 144</param>
        /// <param name="iInstance">Device instance to use, usually 1</param>
        /// <param name="strFilename">(Optional) the filename to use if a temporary file is desired.</param>
        /// <returns>the path to the configuration file</returns>
        public static string ReadOperationsAppFromDevice(int iAppID, int iInstance, string strFilename)
        {
            // Without a connection, the name passed in is returned unchanged and no file is
            // written.
            if (ConnectToDevice())
            {
                DeviceApplication da = new DeviceApplication();
                da.AppID = (byte)iAppID;
                da.Instance = (byte)iInstance;

                if (IsConnected)
                {
                    // Read the Operations program from the device
                    byte[] fileBuffer = XSeriesComm.Device.ReadFileFromDevice(da);

                    if (fileBuffer != null)
                    {
                        Console.WriteLine("Reading file associated with AppID {0}, Instance {1} from device.", iAppID, iInstance);

                        try
                        {

                            // An empty name gets a generated temp file. Any other name is appended
                            // directly to Path.GetTempPath(), which ends with a directory
                            // separator. A name containing subfolders that do not exist fails in
                            // FileStream, and the method then returns null.
                            if (string.IsNullOrEmpty(strFilename))
                            {
                                // generate a temporary filename
                                strFilename = MainWindow.Window.GetTempFileName();
                            }
                            else
                            {
                                // create a saved file in the user's temp folder
                                strFilename = string.Format("{0}{1}", System.IO.Path.GetTempPath(), strFilename);
                            }

                            // FileMode.Create replaces any existing file with that name, and
                            // FileShare.None keeps other handles out while the buffer is written.
                            using (var f = new FileStream(strFilename, FileMode.Create,
                                FileAccess.Write, FileShare.None))
                            {
                                f.Write(fileBuffer, 0, fileBuffer.Length);
                                f.Close();
                            }
                        }
                        catch (Exception)
                        {
                            // A file that could not be written is reported as no file.
                            strFilename = null;
                        }
                    }
                    else
                    {
                        // file doesn't exist
                        Console.WriteLine("File not found");
                    }
                }
            }

            // When the device has no file, the name is returned as passed in, without the
            // temp-folder prefix; when the file could not be written, null is returned.
            return strFilename;
        }

        /// <summary>
        /// Returns copies of the device's applications whose AppID appears in aiAppIDsToInclude.
        /// bConnectedToDevice reports only whether ConnectToDevice succeeded: with an empty filter
        /// the result is empty while the flag is true. A null filter array throws inside the try;
        /// the exception is printed, and an empty list comes back with the flag already set to
        /// true.
        /// </summary>
        public static List<DeviceApplication> GetFilteredAppTable(int[] aiAppIDsToInclude, bool bDisplayStatus, out bool bConnectedToDevice)
        {
            List<DeviceApplication> lstDa = new List<DeviceApplication>();
            bConnectedToDevice = false;

            try
            {
                if (!ConnectToDevice())
                {
                    return lstDa;
                }

                bConnectedToDevice = true;
                // now read in the app table and filter to find the requested Applications to present.
                if (aiAppIDsToInclude.Length > 0)
                {
                    // get application table
                    GetApplicationTable(bDisplayStatus);

                    // The shared table is reloaded and then copied, so filtering removes entries
                    // from the copy and never from AppTable.
                    Communications.CopyTo(lstDa);

                    // Removals are gathered first because removing from lstDa while foreach
                    // enumerates it would throw InvalidOperationException.
                    List<DeviceApplication> lstRemovables = new List<DeviceApplication>();
                    foreach (var da in lstDa)
                    {
                        DeviceApplication deviceApp = da;

                        if (!aiAppIDsToInclude.Contains(deviceApp.AppID))
                        {
                            // remove all apps from display which are not being included
                            lstRemovables.Add(deviceApp);
                        }
                    }

                    // remove from actual list
                    foreach (DeviceApplication daRemove in lstRemovables)
                    {
                        DeviceApplication daRM = daRemove;
                        lstDa.Remove(daRM);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception while getting filtered app table: {0}", ex.ToString());
            }

            return lstDa;
        }

        /// <summary>
        /// Clears the shared table and refills it through the device's enumeration callback, all
        /// while holding the table lock, so GetSlotNumber and CopyTo never see a half-built list.
        /// Without a connection the table keeps its previous contents. If the connection drops
        /// between the two checks, the table is left empty.
        /// </summary>
        public static void GetApplicationTable(bool bDisplayStatus)
        {
            if (IsConnected)
            {
                lock (m_lstAppTable)
                {
                    m_lstAppTable.Clear();

                    Device.EnumerateDeviceApplicationsDelegate dApp =
                            new Device.EnumerateDeviceApplicationsDelegate((da) =>
                                {
                                    m_lstAppTable.Add(da);
                                });

                    if (bDisplayStatus)
                    {
                        Log("Retrieving device application table");
                    }

                    if (IsConnected)
                    {
                        XSeriesComm.Device.EnumerateDeviceApplications(dApp);

                        if (bDisplayStatus)
                        {
                            Log("Device application table retrieved from device");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds one short poll variable at the capacity array and the block kind's register, polls,
        /// and reads the value as an int. Returns null when not connected or when the read fails.
        /// The device variable list is not cleared first, so the poll also fetches anything already
        /// registered.
        /// </summary>
        public static int? GetCapacityForFunctionBlock(int iAppID, int iInstance, FBCapacityRegister eFunctionBlock)
        {
            if (IsConnected)
            {
                XSeriesAddress xsa = new XSeriesAddress((byte)iAppID, (byte)iInstance, Constants.CapacityArray, (byte)eFunctionBlock);

                XSeriesComm.Device.AddVariable(xsa, Variable.VariableType.Short);
                XSeriesComm.Device.Poll();

                bool bSuccess = false;
                int iValue = 0;

                xsa.Register = (byte)eFunctionBlock;

                bSuccess = XSeriesComm.Device.ReadVariable<int>(xsa, ref iValue);

                if (bSuccess)
                {
                    return iValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps an address write with logging. Success logs the written value, and failure logs
        /// the device's error text from strResult. bIsPin only adds the word pin to the log lines.
        /// </summary>
        public static bool WriteXSAVariable(
            XSeriesAddress xsa,
            XSeriesAddress xsaValue,
            bool bIsPin)
        {
            string strResult = string.Empty;
            bool bSuccess = XSeriesComm.Device.WriteVariable<XSeriesAddress>(xsa, xsaValue, out strResult);

            string strIsPin = bIsPin ? " pin" : string.Empty;

            if (bSuccess)
            {
                Log(string.Format("  Writing{0} address value: {1}:{2}", strIsPin, xsa.ToStringNullSafe(), xsaValue.ToStringNullSafe()));
                return true;
            }
            else
            {
                Log(string.Format("  ERROR writing to{0} address {1}. {2}", strIsPin, xsa.ToStringNullSafe(), strResult));
            }

            return false;
        }

        /// <summary>
        /// Polls CapacityArraySize short registers, starting at register 0 of the capacity array,
        /// in one Poll, then reads each FBCapacityRegister slot as an int. A failed read is logged
        /// and recorded as 0. When connected, every enum value gets a key; without a connection the
        /// dictionary is empty. Earlier registered variables are not cleared.
        /// </summary>
        public static Dictionary<FBCapacityRegister, int> GetCapacitiesForApp(int iAppID, int iInstance)
        {
            Dictionary<FBCapacityRegister, int> dictCapacities = new Dictionary<FBCapacityRegister, int>();

            if (IsConnected)
            {
                XSeriesAddress xsa = new XSeriesAddress((byte)iAppID, (byte)iInstance, Constants.CapacityArray, 0);

                XSeriesComm.Device.AddVariables(xsa, CapacityArraySize, Variable.VariableType.Short);
                XSeriesComm.Device.Poll();

                int iValue = 0;
                bool bSuccess = false;

                foreach (FBCapacityRegister eReg in Enum.GetValues(typeof(FBCapacityRegister)))
                {
                    // Only the Register field changes between reads. Registers between the enum
                    // values, such as 5 to 9, are polled but never read.
                    xsa.Register = (ushort)eReg;

                    Log(string.Format("Reading capacity for {0} block from location {1}", eReg.Description(), xsa.ToStringNullSafe()));

                    bSuccess = XSeriesComm.Device.ReadVariable<int>(xsa, ref iValue);

                    if (bSuccess)
                    {
                        Log(string.Format("  Capacity for {0} block is {1}", eReg.Description(), iValue));
                    }
                    else
                    {
                        Log(string.Format("  Unable to read capacity for {0} blocks.  Using default capacity of 0.", eReg.Description()));
                        iValue = 0;
                    }

                    // Add would throw on a repeated key. That cannot happen here, because the
                    // members of FBCapacityRegister all have distinct values.
                    dictCapacities.Add(eReg, iValue);
                }
            }

            return dictCapacities;
        }

        /// <summary>
        /// The ConnectionType setting is read on every call, so a change takes effect at the next
        /// ConnectToDevice call that finds no open connection.
        /// </summary>
        public static bool UseIP()
        {
            string strConnectionType = Properties.Settings.Default.ConnectionType;
            return strConnectionType == c_IP || strConnectionType == c_Simulator;
        }

        /// <summary>
        /// Any connection type other than IP or Simulator counts as serial, including an empty or
        /// unrecognised one.
        /// </summary>
        public static bool UseSerial()
        {
            return !UseIP();
        }

        #region Helper functions

        /// <summary>
        /// Register numbers within the capacity array, one per block kind: 0 to 4 run
        /// consecutively, and the rest use even numbers from 10 to 24. UpdateDeviceCapacityTable
        /// and GetCapacitiesForApp send these values as registers, so changing one moves where that
        /// kind's capacity is read and written. Log lines print each member through Description().
        /// </summary>
        public enum FBCapacityRegister
        {
            [Description("Periodic")]
            Periodic = 0,
            [Description("Math")]
            Math,
            [Description("Bit")]
            Bit,
            [Description("Compare")]
            Compare,
            [Description("Array")]
            Array,
            [Description("Select")]
            Select = 10,
            [Description("Lag")]
            Lag = 12,
            [Description("Lead")]
            Lead = 14,
            [Description("Queue")]
            Queue = 16,
            [Description("Ramp")]
            Ramp = 18,
            [Description("Pulse")]
            Pulse = 20,
            [Description("Limit")]
            Limit = 22,
            [Description("Scale")]
            Scale = 24,
        }

        /// <summary>
        /// A second numbering of the same block kinds, with the same description texts. Its values
        /// are separate from those of FBCapacityRegister, and nothing in this class converts
        /// between the two.
        /// </summary>
        public enum FBDescriptionsAllowedRegister
        {
            [Description("Periodic")]
            Periodic = 5,
            [Description("Math")]
            Math = 6,
            [Description("Bit")]
            Bit = 7,
            [Description("Compare")]
            Compare = 8,
            [Description("Array")]
            Array = 9,
            [Description("Select")]
            Select = 11,
            [Description("Lag")]
            Lag = 13,
            [Description("Lead")]
            Lead = 15,
            [Description("Queue")]
            Queue = 16,
            [Description("Ramp")]
            Ramp = 17,
            [Description("Pulse")]
            Pulse = 21,
            [Description("Limit")]
            Limit = 23,
            [Description("Scale")]
            Scale = 25,
        }

        /// <summary>
        /// Structure used all-over this file to maintain HR variable information
        /// for functions such as adding new variables to the system and removing
        /// them.
        /// </summary>
        public class HRVariableInfo
        {
            /// <summary>
            /// Name, Type and Persistence together identify an entry. IsSameEntryAs compares these
            /// three fields, and ComputeNewTable uses them to find the entry for a variable.
            /// </summary>
            public string Name = string.Empty;
            /// <summary>
            /// The raw HRType byte as read from, or written to, array 242. GetHRType and SetHRType
            /// convert it to and from the enum.
            /// </summary>
            public byte Type = 0;
            public byte Persistence = 0;
            /// <summary>
            /// Number of elements in the entry's value array. ComputeNewTable raises it by one for
            /// each variable it adds, and GetHRVariableInfo reads that many elements.
            /// </summary>
            public short Capacity = 0;

            /// <summary>
            /// Elements read from the device by GetHRVariableInfo or added by ComputeNewTable.
            /// Their OptionalDescription is matched against variable hashes when pins are written.
            /// </summary>
            public List<Variable> VariableList = new List<Variable>();

            /// <summary>
            /// Member values are the bytes stored on the device in the Type field, so their numbers
            /// fix how the device's type bytes are read.
            /// </summary>
            public enum HRType
            {
                [Description("Float")]
                Float = 0,
                [Description("Int16")]
                Int16,
                [Description("Uint16")]
                Uint16,
                [Description("Int32")]
                Int32,
                [Description("Uint32")]
                Uint32,
                [Description("Byte")]
                Byte,
                [Description("String")]
                String,
                [Description("Register")]
                Register,
                [Description("Unknown")]
                Unknown = 255
            }

            public enum HRPersistence
            {
                [Description("Non-persistent")]
                NonPersistent = 0,
                [Description("Persistent")]
                Persistent = 1,
                [Description("Unknown")]
                Unknown = 255
            }

            public HRVariableInfo() { }

            /// <summary>
            /// Parses the byte's decimal text, so 1 yields Persistent and 0 yields NonPersistent.
            /// Enum.TryParse accepts any numeric text, so a byte with no matching member, such as
            /// 7, comes back as that number cast to the enum rather than as Unknown.
            /// </summary>
            public HRPersistence GetHRPersistence()
            {
                HRPersistence retVal = HRPersistence.Unknown;
                HRPersistence.TryParse(Persistence.ToString(), out retVal);

                return retVal;
            }

            public void SetHRPersistence(HRPersistence val)
            {
                Persistence = (byte)val;
            }

            /// <summary>
            /// Same parsing as GetHRPersistence: a byte of 3 gives Int32, 255 gives Unknown, and an
            /// unlisted byte such as 9 gives the raw value, which MapHRTypeToVariableType rejects
            /// by throwing.
            /// </summary>
            public HRType GetHRType()
            {
                HRType hrtRetVal = HRType.Unknown;
                HRType.TryParse(Type.ToString(), out hrtRetVal);

                return hrtRetVal;
            }

            public void SetHRType(HRType val)
            {
                Type = (byte)val;
            }

            /// <summary>
            /// Determines whether or not two HRVariableInfo classes are the
            /// same.
            /// </summary>
            /// <param name="hrvi">HRVariableInfo class to test</param>
            /// <returns>true if the class is the same, false if not</returns>
            public bool IsSameEntryAs(HRVariableInfo hrvi)
            {
                // Capacity is not compared, so an entry matches another of any size. A null hrvi
                // throws NullReferenceException.
                if (hrvi.Type == this.Type &&
                    hrvi.Name == this.Name && hrvi.Persistence == this.Persistence)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns whether or not one class is the same as another, implements
            /// value comparison semantics.
            /// </summary>
            /// <param name="obj"></param>
            /// <returns></returns>
            public override bool Equals(object obj)
            {
                bool bEqual = false;
                if (obj is HRVariableInfo)
                {
                    bEqual = base.Equals(obj);

                    if (bEqual)
                    {
                        HRVariableInfo hrv = obj as HRVariableInfo;

                        if (hrv.Capacity == this.Capacity &&
                            hrv.Type == this.Type && hrv.Name == this.Name &&
                            hrv.Persistence == this.Persistence)
                        {
                            bEqual = true;
                        }
                        else
                        {
                            bEqual = false;
                        }
                    }
                }

                return bEqual;
            }

            /// <summary>
            /// Returns a hash code based on this entry's values.
            /// </summary>
            /// <returns></returns>
            public override int GetHashCode()
            {
                string hashBuilder = string.Format("{0}{1}{2}{3}{4}", base.GetHashCode(),
                this.Capacity, this.Type, this.Name, this.Persistence);

                return hashBuilder.GetHashCode();
            }

        }

        /// <summary>
        /// Encapsulates a persistent variable table for easy
        /// capacity recalculations.
        /// 
        /// Populates the table from the Gui_HR_Io file, and
        /// performs recalculation of the table based on a new
        /// collection of internal variables.
        /// 
        /// This is done by calculating a new list of HRVarInfo structures
        /// based on the original table, and the variable's type / persistence
        /// </summary>
        public class HRTable : object
        {
            /// <summary>
            /// Set at construction. Every device read and write made through this table targets
            /// this app and instance.
            /// </summary>
            private byte m_byAppID;
            private byte m_byInstance;

            public HRCapacity CapacityTable
            {
                get
                {
                    return m_hrCap;
                }
            }
            /// <summary>
            /// Starts empty, with Capacity 0, until InitializeTable loads the device's table.
            /// ComputeNewTable extends this same object.
            /// </summary>
            private HRCapacity m_hrCap = new HRCapacity();

            public HRTable(byte byAppID, byte byInstance)
            {
                m_byAppID = byAppID;
                m_byInstance = byInstance;
            }

            /// <summary>
            /// Initializes the HRTable from the contents of register file of the
            /// specified AppID, Instance.
            /// </summary>
            public void InitializeTable()
            {
                // A fresh HRCapacity replaces the old one instead of the old one being reloaded,
                // so references taken earlier from CapacityTable keep their previous contents. The
                // load's bool result is ignored, and after a failed read Capacity can be null.
                m_hrCap = new HRCapacity();
                m_hrCap.LoadCapacityTable(m_byAppID, m_byInstance);
            }


            /// <summary>
            /// Writes a computed / recalculated table to the specified
            /// slot.
            /// </summary>
            /// <param name="lstVdtw"></param>
            public void UpdateTableInDevice(List<VarDataToWrite> lstVdtw)
            {
                // Capacity.Value throws InvalidOperationException when Capacity is null, so
                // Capacity must hold a value before this call. The new summary count is written
                // first, then each queued write in list order.
                string strDebug = string.Format("-- Summary table capacity = {0}",
                                    m_hrCap.Capacity.Value);
                Console.WriteLine(strDebug);

                Communications.SetHRVariableCapacity(m_byAppID, m_byInstance,
                    m_hrCap.Capacity.Value);
                // The pending type selects the generic write. Each value is unboxed with a cast
                // that must match typ exactly. An entry of any other type gets no device write,
                // and individual write results are not checked.
                foreach (VarDataToWrite vdtw in lstVdtw)
                {
                    if (vdtw.typ == typeof(float))
                    {
                        strDebug = string.Format("{0}.{1}.{2} = {3} [float]",
                                    vdtw.xsa.Slot, vdtw.xsa.Array, vdtw.xsa.Register, (float)vdtw.value);
                        XSeriesComm.Device.WriteVariable<float>(vdtw.xsa, (float)vdtw.value);
                    }
                    else if (vdtw.typ == typeof(int))
                    {
                        strDebug = string.Format("{0}.{1}.{2} = {3} [int]",
                                    vdtw.xsa.Slot, vdtw.xsa.Array, vdtw.xsa.Register, (int)vdtw.value);
                        XSeriesComm.Device.WriteVariable<int>(vdtw.xsa, (int)vdtw.value);
                    }
                    else if (vdtw.typ == typeof(byte))
                    {
                        strDebug = string.Format("{0}.{1}.{2} = {3} [byte]",
                                    vdtw.xsa.Slot, vdtw.xsa.Array, vdtw.xsa.Register, (byte)vdtw.value);
                        XSeriesComm.Device.WriteVariable<byte>(vdtw.xsa, (byte)vdtw.value);
                    }
                    else if (vdtw.typ == typeof(short))
                    {
                        strDebug = string.Format("{0}.{1}.{2} = {3} [short]",
                                    vdtw.xsa.Slot, vdtw.xsa.Array, vdtw.xsa.Register, (short)vdtw.value);
                        XSeriesComm.Device.WriteVariable<short>(vdtw.xsa, (short)vdtw.value);
                    }
                    else if (vdtw.typ == typeof(string))
                    {
                        strDebug = string.Format("{0}.{1}.{2} = {3} [string]",
                                    vdtw.xsa.Slot, vdtw.xsa.Array, vdtw.xsa.Register, (string)vdtw.value);
                        XSeriesComm.Device.WriteVariable<string>(vdtw.xsa, (string)vdtw.value);
                    }
                    else if (vdtw.typ == typeof(XSeriesAddress))
                    {
                        strDebug = string.Format("{0}.{1}.{2} = {3} [XSeriesAddress]",
                                    vdtw.xsa.Slot, vdtw.xsa.Array, vdtw.xsa.Register, (XSeriesAddress)vdtw.value);
                        XSeriesComm.Device.WriteVariable<XSeriesAddress>(vdtw.xsa, (XSeriesAddress)vdtw.value);
                    }
                    else
                    {
                        strDebug = "ERROR";
                    }
                }
            }

            /// <summary>
            /// Clears the entire #HR_IO table in the device, as well as
            /// overwriting the original summary table
            /// </summary>
            public void ClearTableInDevice()
            {
                // Only the summary count is set to 0; the entries' name, type and element arrays
                // are not rewritten. Reading Capacity.Value requires a non-null Capacity.
                string strDebug = string.Format("-- Original summary table capacity = {0}",
                                    m_hrCap.Capacity.Value);
                Console.WriteLine(strDebug);

                Communications.SetHRVariableCapacity(m_byAppID, m_byInstance, 0);
            }


            /// <summary>
            /// Places each internal variable into the in-memory table and queues its device writes.
            /// The only writes sent immediately are the entry headers written inside
            /// AddHRVarDataToWrite. A variable joins the first entry with the same array name,
            /// persistence and type, after that entry's current elements; with no such entry, a new
            /// entry is added at the end of the table. UnassignedVar is skipped.
            /// </summary>
            public void ComputeNewTable(List<InternalVariable> lstIv, out List<VarDataToWrite> lstVdtw)
            {
                lstVdtw = new List<VarDataToWrite>();
                foreach (InternalVariable iv in lstIv)
                {
                    if (!iv.Equals(InternalVariable.UnassignedVar))
                    {
                        // align three options to use:
                        // 1. new persistent boolean
                        // 2. preexisting persistent boolean with room for new entry
                        // 3. preexisting persistent boolean with no room for new entry

                        bool bPersist = false;
                        HRVariableInfo hrviToRegisterNamedVar = null;

                        // search table for prexisting persistent boolean variable
                        Variable varVariable = null;

                        // When an entry matches, usRegister ends as that entry's index in
                        // VariableInfo, and usArrayOffset as the number of elements the entry
                        // already lists, which is where the new element goes.
                        ushort usRegister = 0;
                        ushort usArrayOffset = 0;

                        // An unsupported internal type throws from MapInternalVarTypeToHRType.
                        // When called from SaveOperationsAppToDevice, that method's catch logs it
                        // as a failed save.
                        HRVariableInfo.HRType hrtVar = MapInternalVarTypeToHRType(iv.VarType);
                        Variable.VariableType vtVar = Communications.MapHRTypeToVariableType(hrtVar);
                        // Example: the entries are Speed (Float, persistent) and Count (Int16, not
                        // persistent, 3 elements). A non-persistent Int16 variable whose array
                        // name is Count matches at index 1, giving usRegister 1 and usArrayOffset
                        // 3.
                        foreach (HRVariableInfo hrvi in m_hrCap.VariableInfo)
                        {
                            bPersist = (hrvi.GetHRPersistence() == HRVariableInfo.HRPersistence.Persistent);
                            if (hrvi.Name == iv.ArrayName &&
                                bPersist == iv.PersistValue && hrvi.GetHRType() == hrtVar)
                            {
                                hrviToRegisterNamedVar = hrvi;

                                // the new variable goes after the variables already in this references' array
                                foreach (var v in hrvi.VariableList)
                                {
                                    usArrayOffset++;
                                }

                                break;
                            }

                            usRegister++;
                        }

                        // If the array forming the structure of the existing summary search is not
                        // big enough to hold the variable in question,
                        // increase the size of the summary search (and thus the count of the other 
                        // registers effected after the summmary table is written to the device)
                        if (hrviToRegisterNamedVar == null)
                        {
                            // create a new boolean to use
                            bPersist = iv.PersistValue;
                            // A new entry extends the table by one. With 2 existing entries,
                            // Capacity becomes 3 and the new entry sits at index 2 with one
                            // element, so its value goes to array 202, register 0, and its name to
                            // array 222, register 0.
                            m_hrCap.Capacity++;
                            hrviToRegisterNamedVar = new HRVariableInfo();
                            hrviToRegisterNamedVar.Name = iv.ArrayName;
                            hrviToRegisterNamedVar.SetHRPersistence(bPersist ? HRVariableInfo.HRPersistence.Persistent :
                                HRVariableInfo.HRPersistence.NonPersistent);
                            hrviToRegisterNamedVar.Capacity = 1;
                            hrviToRegisterNamedVar.SetHRType(hrtVar);

                            usRegister = (ushort)(m_hrCap.Capacity - 1);

                            m_hrCap.VariableInfo.Add(hrviToRegisterNamedVar);
                        }
                        else
                        {
                            // ASSUMPTION: Variable name array size based on hrcapacity variable entry slot /
                            // capacity lookup.  This is used in variable name array enumeration
                            if (varVariable == null)
                            {
                                // An existing entry grows by one element: with 3 elements it
                                // becomes 4, and the new value lands at register 3 of its value
                                // array.
                                hrviToRegisterNamedVar.Capacity++;
                            }
                        }

                        // write progressive xsa definition to set up our slots / arrays -- meta variable
                        AddHRVarDataToWrite(m_byAppID, m_byInstance, hrviToRegisterNamedVar, usRegister, lstVdtw);

                        // select variable slot in device, append value / variable name
                        XSeriesAddress xsaArrayValue = null;
                        XSeriesAddress xsaArrayName = null;

                        bool bWriteVarName = false;

                        // write address of newly added variable.
                        if (varVariable == null)
                        {
                            // The value goes to array usRegister + 200 and the name to the array
                            // 20 above that, both at register usArrayOffset, which is the layout
                            // GetHRVariableInfo reads back. The name write is queued before the
                            // value write.
                            xsaArrayValue = new XSeriesAddress(m_byAppID, m_byInstance, (byte)(usRegister + 200),
                            (ushort)usArrayOffset);

                            xsaArrayName = new XSeriesAddress(m_byAppID, m_byInstance, (byte)(usRegister + 200 + 20),
                                (ushort)usArrayOffset);

                            HRTable.VarDataToWrite vdtw1b = new HRTable.VarDataToWrite();
                            vdtw1b.xsa = xsaArrayName;
                            vdtw1b.typ = typeof(string);
                            vdtw1b.value = iv.VarName;

                            lstVdtw.Add(vdtw1b);

                            bWriteVarName = true;
                        }
                        else
                        {
                            xsaArrayValue = varVariable.Address;
                        }

                        // Values are converted to the device width. Int goes through Int64 and
                        // keeps the low 32 bits, so a Uint32 value of 4294967295 is sent as -1;
                        // Short does the same through Int32, so 65535 becomes -1. Convert.ToByte
                        // throws OverflowException outside 0 to 255. Float and String use direct
                        // casts, which need iv.Value to already be a boxed float or string.
                        HRTable.VarDataToWrite vdtw1 = new HRTable.VarDataToWrite();
                        vdtw1.xsa = xsaArrayValue;
                        switch (vtVar)
                        {
                            case Variable.VariableType.Byte:
                                vdtw1.typ = typeof(byte);
                                vdtw1.value = Convert.ToByte( iv.Value);
                                break;
                            case Variable.VariableType.Float:
                                vdtw1.typ = typeof(float);
                                vdtw1.value = (float)iv.Value;
                                break;
                            case Variable.VariableType.Int:
                                vdtw1.typ = typeof(int);
                                vdtw1.value = unchecked((int)Convert.ToInt64(iv.Value));
                                break;
                            case Variable.VariableType.Short:
                                vdtw1.typ = typeof(short);
                                vdtw1.value = unchecked((short)Convert.ToInt32(iv.Value));
                                break;
                            case Variable.VariableType.String:
                                vdtw1.typ = typeof(string);
                                vdtw1.value = (string)iv.Value;
                                break;
                            case Variable.VariableType.ThreeTupleAddress:
                                vdtw1.typ = typeof(XSeriesAddress);
                                vdtw1.value = (XSeriesAddress)iv.Value;
                                break;
                            default:
                                throw new Exception();
                        }

                        lstVdtw.Add(vdtw1);

                        // The new element is recorded in the entry's in-memory list. A later
                        // variable for the same entry in this call is therefore placed after it,
                        // with usArrayOffset one higher.
                        if (bWriteVarName)
                        {
                            // write a value into the name array too
                            Variable v1 = new Variable(iv.VarName, vtVar, iv.Value, xsaArrayValue);
                            hrviToRegisterNamedVar.VariableList.Add(v1);
                        }
                    }
                    else
                    {
                        // do nothing since it didn't come to us from a named variable
                    }
                }
            }

            /// <summary>
            /// Only the six numeric internal types are mapped, and any other internal type throws.
            /// String and Register entries are therefore never created from internal variables
            /// here.
            /// </summary>
            protected HRVariableInfo.HRType MapInternalVarTypeToHRType(InternalVariable.InternalVarType ivt)
            {
                switch (ivt)
                {
                    case InternalVariable.InternalVarType.Float:
                        return HRVariableInfo.HRType.Float;
                    case InternalVariable.InternalVarType.Int16:
                        return HRVariableInfo.HRType.Int16;
                    case InternalVariable.InternalVarType.Uint16:
                        return HRVariableInfo.HRType.Uint16;
                    case InternalVariable.InternalVarType.Int32:
                        return HRVariableInfo.HRType.Int32;
                    case InternalVariable.InternalVarType.Uint32:
                        return HRVariableInfo.HRType.Uint32;
                    case InternalVariable.InternalVarType.Byte:
                        return HRVariableInfo.HRType.Byte;
                    default:
                        throw new Exception();
                }
            }

            /// <summary>
            /// One pending device write. typ selects the generic WriteVariable call in
            /// UpdateTableInDevice, and value must be boxed as exactly that type.
            /// </summary>
            public class VarDataToWrite
            {
                public Type typ;
                public XSeriesAddress xsa;
                public object value;
            }
        }

        /// <summary>
        /// Used to facilitate coordinating renumeration as well as initializing / writing the
        /// #HR_IO table and contents.
        /// 
        /// This table acts as the "summary" table, providing lookups for storage / verification
        /// of all other parts of the HR table, including Persistent variable table.
        /// </summary>
        public class HRCapacity
        {
            /// <summary>
            /// Entry count stored at the summary address; it becomes null after a failed read.
            /// </summary>
            public short? Capacity
            {
                get { return m_sCapacity; }
                set { m_sCapacity = value; }
            }
            private short? m_sCapacity = 0;

            public List<HRVariableInfo> VariableInfo
            {
                get { return m_lstVariableInfo; }
            }
            /// <summary>
            /// Entries in device order: index i was read from register i of arrays 241 to 244.
            /// </summary>
            private List<HRVariableInfo> m_lstVariableInfo = new List<HRVariableInfo>();

            /// <summary>
            /// "Summary" table corresponding to offset 255 in the 244'th
            /// array of the function block data.  Points to the
            /// offset to the first set of HRVariableInfo structures that make up
            /// the contents of the table.
            /// 
            /// This table enumerates variable names for easy recall, their type and
            /// persistence information, and further performs indirect navigation
            /// of the variable space to enable easy experimental variable manipulation
            /// 
            /// This method will fill the m_sCapacity knowledge of the number of array entries
            /// as well as saving out the information retrieved from each array entry.
            /// </summary>
            /// <param name="byAppID">App ID</param>
            /// <param name="byInstance">Device Instance</param>
            /// <returns>bool indicating sucessfulness of reading the #HR_IO Table contents</returns>
            public bool LoadCapacityTable(byte byAppID, byte byInstance)
            {
                // State is reset before the read, so a failure leaves an empty list. After the
                // summary read, each entry takes up to two more polls, and every GetHRVariableInfo
                // call checks the connection again, so a table of 5 entries takes up to 11 polls.
                m_lstVariableInfo.Clear();
                m_sCapacity = (short)0;
                bool bCapacityAssigned = false;
                try
                {
                    // retrieve the first entry which gives us all the capacity information
                    m_sCapacity = Communications.GetHRVariableCapacity(byAppID, byInstance);

                    // A null count means the summary read failed; the result is then false and
                    // Capacity stays null. An exception in the middle of the loop is printed and
                    // leaves the list holding the entries read so far.
                    if (m_sCapacity != null)
                    {
                        // The cast of the nullable count cannot throw after the null test. A
                        // negative count reads nothing but still returns true.
                        for (UInt16 i = 0; i < (int)m_sCapacity; i++)
                        {
                            HRVariableInfo hrvi = GetHRVariableInfo(byAppID, byInstance, i);
                            m_lstVariableInfo.Add(hrvi);
                        }
                        bCapacityAssigned = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("Error while reading variable capacity table: {0}", ex.ToString()));
                }

                return bCapacityAssigned;
            }

            /// <summary>
            /// Static version of LoadCapacityTable for use by other functions
            /// </summary>
            /// <param name="byAppID"></param>
            /// <param name="byInstance"></param>
            /// <param name="sCapacity"></param>
            /// <param name="lstHRVars"></param>
            /// <returns></returns>
            public static bool LoadCapacityTable(byte byAppID, byte byInstance, out short? sCapacity,
                ref List<HRVariableInfo> lstHRVars)
            {
                // lstHRVars is cleared before the try, so a null list throws to the caller instead
                // of being caught. Otherwise this behaves like the instance version but fills the
                // caller's list and count.
                lstHRVars.Clear();
                sCapacity = (short)0;
                bool bCapacityAssigned = false;
                try
                {
                    // retrieve the first entry which gives us all the capacity information
                    sCapacity = Communications.GetHRVariableCapacity(byAppID, byInstance);

                    if (sCapacity != null)
                    {
                        for (UInt16 i = 0; i < (int)sCapacity; i++)
                        {
                            HRVariableInfo hrvi = Communications.GetHRVariableInfo(byAppID, byInstance, i);
                            lstHRVars.Add(hrvi);
                        }
                        bCapacityAssigned = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("Error while reading variable capacity table: {0}", ex.ToString()));
                }

                return bCapacityAssigned;
            }

            /// <summary>
            /// Defualt constructor.
            /// </summary>
            public HRCapacity() { }
        }

        #endregion


    }
}
