/*
 * Reads and writes the FCUIDS user-id database through one OleDb connection. It covers four areas:
 * communication ports (ComPorts), communication types (ComTypes), groups (IDGROUPS and GroupList)
 * and meters (the FCUIDS table). Most methods follow the same sequence: FCUIDS_InitConnection
 * builds the connection once from the string Common_Functions supplies, then a command is built,
 * FCUIDS_OpenConnection opens it, the command runs and FCUIDS_CloseConnection closes it again.
 * Port and comm-type methods translate between the zero-based indexes callers use and the
 * one-based Indx/Idx keys stored in the tables. Values are bound positionally to ? placeholders,
 * bSQL picks the query dialect where the text differs, and bKeepConnectionOpen lets two meter
 * lookups leave the connection open between calls.
 */
using System;
using System.Collections;
using System.Data;
 
using System.Data.OleDb;

using Microsoft.Win32;

namespace ID_Manager
{
    /// <summary>
    /// Interface to the FCUIDS.MDB, the FC2000 user id database.
    /// </summary>
    /// <seealso cref="CommData"/> 
    public class ID_DB_Interface
    {
        /// <summary>
        /// Set by FCUIDS_InitConnection when the connection string begins with "file name", the OLE
        /// DB keyword that points at a .udl link file. Meter_GetMeterStationName reads it to choose
        /// between an Access-style IIF query and a CASE query. StartsWith is case-sensitive here,
        /// so a string beginning "File Name" leaves the flag false.
        /// </summary>
        bool bSQL;


        /// <summary>
        /// Structure for getting/setting all items in the COMMUNICATION table in the 
        /// FCUIDS database.
        /// <seealso cref="CommData"/>  
        /// </summary>
        public struct CommData
        {
            public string MeterID;      // Meter ID
            public string StationID;    // Station ID
            public string Location;     // Location
            public string PortName;     // Communication port name
            public string CpcPath;      // Communications to this meter routed through this device
            public int PhysicalPort;    // Physical port in Citect communication port record
            public bool bComplete;      // Was a match found within ID tables

            public short PacketSize;
            public short BlockSize;
            public int FileOffset;
            public byte[] XBuffer;

            public string work_station_id;
            public string idnum;
            public string scode;
            public short comport;
            public short rem_dev_type;
            public short linktime;
            public short baud;
            public short time_out;
            public short retries;
            public string phone_nbr;
            public short request_code;
            public byte com_type;
            public byte com_param;
            public char control_byte;
            public short num_recs;
            public short cmd_type;
            public int frame_check;
            public short dnllen;
            public int lXRetLen;
        }

        /// <summary>
        /// One row of the FCUIDS table as filled by Meter_GetDeviceData. USERID00 to USERID14 map
        /// one-to-one onto the same-named columns, and the APPTYP columns that Meter_AddMeterID
        /// writes have no field here. Text columns holding DBNull arrive as empty strings because
        /// Convert.ToString turns DBNull into "".
        /// </summary>
        public struct DeviceID_Data
        {
            public string MeterID;
            public string Location;
            public string SCode;
            public string Phone;
            public int CType;
            public int Port;
            public string DType;
            public int DTMPL;
            public string USERID00;
            public string USERID01;
            public string USERID02;
            public string USERID03;
            public string USERID04;
            public string USERID05;
            public string USERID06;
            public string USERID07;
            public string USERID08;
            public string USERID09;
            public string USERID10;
            public string USERID11;
            public string USERID12;
            public string USERID13;
            public string USERID14;
            public string StationID;
            public int Features;
        }

        /// <summary>
        /// One IDGROUPS row. Group_GetGroupRecord fills it, and Group_AddGroup and
        /// Group_UpdateGroupRecord write it back. Parent holds another group's GROUPID, the value
        /// Group_GetParentGroup returns. A default instance, with all strings null and GroupType 0,
        /// is what Group_GetGroupRecord returns when no row matches.
        /// </summary>
        public struct Group_Data
        {
            public string GroupID;
            public int GroupType;
            public string USERID00;
            public string USERID01;
            public string USERID02;
            public string USERID03;
            public string USERID04;
            public string USERID05;
            public string USERID06;
            public string USERID07;
            public string USERID08;
            public string USERID09;
            public string USERID10;
            public string USERID11;
            public string USERID12;
            public string USERID13;
            public string USERID14;
            public string Parent;
        }

        /// <summary>
        /// One ComPorts row. index keeps the table's one-based Indx value, so the port fetched with
        /// CommPort_GetCommPortData(0) has index 1; flag comes from DDEFlag and use from Enable.
        /// Every numeric column goes through Convert.ToUInt16, so a stored value below 0 or above
        /// 65535 throws OverflowException.
        /// </summary>
        public struct CommPort_Data
        {
            public ushort index;
            public ushort flag;
            public ushort portnum;
            public string name;
            public string path;
            public ushort use;
        }

        /// <summary>
        /// One ComTypes row. index keeps the one-based Idx value. use and UsePacketsIfAvailable are
        /// signed while the other numeric settings are unsigned, matching the Convert calls in
        /// CommTypes_GetCommTypeData.
        /// </summary>
        public struct CommType_Data
        {
            public Int16 index;
            public string desc;
            public Int16 use;
            public ushort comm_device;
            public ushort baud;
            public ushort linktime;
            public ushort stop_bits;
            public ushort parity;
            public ushort RemoteACKTimeoutSecs;
            public ushort CharacterTimeoutSecs;
            public Int16 UsePacketsIfAvailable;
            public ushort MaxDataBlockSize;
            public ushort MaxPacketSize;
            public ushort RemoteRespTimeoutSecs;
        }

        /// <summary>
        /// The single connection every method in this class shares. FCUIDS_InitConnection creates
        /// it on first use and never replaces it. Each method opens and closes it around its own
        /// command, so between calls it is normally closed unless bKeepConnectionOpen is set.
        /// </summary>
        private OleDbConnection oFCUIDS_conn;  //ADO

        //*****************************************************************************
        //  FCUIDS Generic Functions
        //*****************************************************************************

        public bool bKeepConnectionOpen;
        /// <summary>
        /// Read from Common_Functions only on the first FCUIDS_InitConnection call and kept for the
        /// life of the object. An existing instance therefore does not pick up a later change to
        /// the configured ID database.
        /// </summary>
        string sConnectionString;

        /// <summary>
        /// This function gets the ID database connection string and creates the
        /// connection to the FCUIDS id/phone number data base.
        /// </summary>
        /// <returns> 
        /// int
        /// <para>1: On success.</para>
        /// <para>0: On error.</para> 
        /// </returns> 
        private int FCUIDS_InitConnection()
        {
            // The connection is built only once per instance; a second call finds it non-null and
            // returns 0 without touching it. So 0 means either "already initialised" or "no WinCCU
            // registry path". Every caller ignores the result and relies on the null check in
            // FCUIDS_OpenConnection instead.
            if (oFCUIDS_conn == null)
            {                
                bSQL = false;
                string sWinCCU = "";
                Common_Functions cf = new Common_Functions();

                // An empty registry path aborts before the connection string is read, leaving
                // oFCUIDS_conn null so that the next call tries again.
                sWinCCU = cf.GetWinCCURegistryPath();
                if (sWinCCU == "")
                    return (0);

                sConnectionString = cf.GetIDDBConnectionString();
                // A string such as "file name=<path>.udl" sets bSQL to true; any other string, for
                // example a Jet provider string, leaves it false.
                if (sConnectionString.StartsWith("file name"))
                    bSQL = true;
                // Constructing the OleDbConnection does not open it; FCUIDS_OpenConnection does
                // that later.
                oFCUIDS_conn = new OleDbConnection(sConnectionString);

                return (1);
            }
            else
                return (0);
        }

        /// <summary>
        /// Open the FCUIDS.MDB database.
        /// </summary>
        /// <returns> 
        /// int
        /// <para>1: On success.</para>
        /// <para>0: On error.</para> 
        /// </returns> 
        public int FCUIDS_OpenConnection()
        {
            // Init is repeated here so public callers need not call it first; on an already built
            // connection it does nothing.
            FCUIDS_InitConnection();

            // Opens only from the Closed state. When bKeepConnectionOpen has left the connection
            // open, this returns 0 and the caller's command simply runs on the open connection. If
            // Init failed and the connection is still null, it also returns 0, and the caller's
            // command then has no connection to run on.
            if (oFCUIDS_conn != null && oFCUIDS_conn.State == ConnectionState.Closed)
            {
                oFCUIDS_conn.Open();

                return (1);
            }
            else
                return (0);
        }

        /// <summary>
        /// Close the FCUIDS.MDB database.
        /// </summary>
        /// <returns> 
        /// int
        /// <para>1: On success.</para>
        /// <para>0: On error.</para> 
        /// </returns> 
        public int FCUIDS_CloseConnection()
        {
            // Closing an already closed OleDbConnection is allowed, so this returns 1 whenever the
            // connection object exists, whatever its state.
            if (oFCUIDS_conn != null)
            {
                oFCUIDS_conn.Close();

                return (1);
            }
            else
                return (0);
        }

        //*****************************************************************************
        //  Comm Port functions
        //*****************************************************************************

        /// <summary>
        /// Get port data for specified port index
        /// <para>index: Port index in FCUIDS COMMPORTS table whose data is being returned</para> 
        /// </summary>
        /// <returns>
        /// CommPort_Data
        /// <para>port data if success</para>
        /// <para>empty data if not found.</para>
        /// </returns> 
        public CommPort_Data CommPort_GetCommPortData(int iPortNum)
        {
            // When no row matches, all fields stay at their defaults (strings null, numbers 0);
            // that is how a caller can tell a missing port.
            CommPort_Data oPort = new CommPort_Data();
            FCUIDS_InitConnection();


            // Callers pass a zero-based index while the table key Indx is one-based, so iPortNum 0
            // selects Indx = 1. The number is concatenated into the SQL text rather than bound as
            // a parameter, which works here because it is an int.
            string sQuery = "SELECT * FROM ComPorts WHERE Indx = " + Convert.ToString(iPortNum + 1);
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();

            // HasRows is tested before Read so a missing port skips the field copies; only the
            // first matching row is used.
            if (oRecordSet.HasRows)
            {
                oRecordSet.Read();
                // Columns are read by name. A DBNull in any numeric column makes Convert.ToUInt16
                // throw, while a DBNull in Name or Path becomes an empty string.
                oPort.index = Convert.ToUInt16(oRecordSet["Indx"]);
                oPort.name = Convert.ToString(oRecordSet["Name"]);
                oPort.path = Convert.ToString(oRecordSet["Path"]);
                oPort.portnum = Convert.ToUInt16(oRecordSet["Portnum"]);
                oPort.use = Convert.ToUInt16(oRecordSet["Enable"]);
                oPort.flag = Convert.ToUInt16(oRecordSet["DDEFlag"]);
            }
            FCUIDS_CloseConnection();

            return oPort;
        }

        /// <summary>
        /// Get next available port index in FCUIDS COMMPORTS table
        /// </summary>
        /// <returns>
        /// int
        /// <para>n: Next available port in COMMPORTS.MDB</para>
        /// </returns> 
        public int CommPort_GetNextCommPortIndex()
        {
            FCUIDS_InitConnection();

            int iNextIndex;
            string sQuery = "SELECT MAX(Indx) FROM ComPorts";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            // ExecuteScalar returns the single MAX value, for example 12 when ports 1 to 12 exist,
            // and the method returns 13. The result is in the table's one-based Indx numbering,
            // not the zero-based index the other port methods take.
            iNextIndex = Convert.ToInt32(cmd.ExecuteScalar());
            FCUIDS_CloseConnection();

            return (iNextIndex + 1);
        }

        /// <summary>
        /// Determine whether specified port is in use
        /// </summary>
        /// <returns>
        /// bool
        /// <para>true: Yes port is in use.</para>
        /// <para>false: No port is not in use.</para>
        /// </returns> 
        public bool CommPort_IsPortInUse(int iPortNum)
        {
            FCUIDS_InitConnection();

            int iRetval = -1;

            // The FCUIDS table stores ports one lower than the number passed in, so iPortNum 3
            // counts rows with Port = 2. This runs the opposite way to CommPort_GetCommPortData,
            // which adds one to map a zero-based index to Indx.
            int hexPortNum = iPortNum - 1;
            string sQuery = "SELECT COUNT(Port) FROM FCUIDS WHERE Port = " + Convert.ToString(hexPortNum);
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            iRetval = Convert.ToInt32(cmd.ExecuteScalar());
            FCUIDS_CloseConnection();

            // COUNT always returns one row, so ExecuteScalar yields 0 rather than null when no
            // meter uses the port.
            if (iRetval > 0)
                return (true);// port is currently in use
            else
                return (false); // Port is not in use
        }

        /// <summary>
        /// Get port Tag index for specified port name
        /// </summary>
        /// <returns>
        /// int
        /// <para>Index: of port <paramref name="sCommPortName"/> in FCUIDS COMMPORTS table</para>
        /// </returns> 
        public int CommPort_GetCommPortIndex(string sCommPortName)
        {
            FCUIDS_InitConnection();

            int iRetval;
            // The name is bound to the ? placeholder instead of being pasted into the text, so
            // quotes in a port name do not change the query. A null name is sent as an empty
            // string.
            string sQuery = "SELECT Indx FROM ComPorts WHERE Name = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("Name", sCommPortName ?? "");
            FCUIDS_OpenConnection();
            // When no port has that name, ExecuteScalar returns null, Convert.ToInt32(null) gives
            // 0 and the method returns -1; a match on Indx 4 returns 3. With duplicate names, the
            // first row the provider returns decides.
            iRetval = Convert.ToInt32(cmd.ExecuteScalar());
            FCUIDS_CloseConnection();

            return (iRetval - 1);
        }

        /// <summary>
        /// Get port name for specified port index
        /// </summary>
        /// <returns>
        /// string
        /// <para>port name if success</para>
        /// <para>"" if error.</para>
        /// </returns> 
        public string CommPort_GetCommPortName(int iIndex)
        {
            FCUIDS_InitConnection();

            string sRetval = "";
            // Same zero-based to one-based mapping as CommPort_GetCommPortData: iIndex 2 reads the
            // Name of Indx 3, and an unmatched index returns "".
            string sQuery = "SELECT Name FROM ComPorts WHERE Indx = " + Convert.ToString(iIndex + 1);
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();

            if (oRecordSet.HasRows)
            {
                oRecordSet.Read();
                // GetString needs a text value, so a DBNull Name throws here, whereas
                // CommPort_GetCommPortData turns it into "" through Convert.ToString.
                sRetval = oRecordSet.GetString(0);
            }
            FCUIDS_CloseConnection();

            return (sRetval);
        }

        /// <summary>
        /// Get names of all available comm ports
        /// </summary>
        /// <returns>
        /// string[]
        /// <para>Null terminated array of strings.</para>
        /// </returns> 
        public string[] CommPort_GetAllCommPorts()
        {
            FCUIDS_InitConnection();

            // Slot n holds the port whose Indx is n + 1, matching the zero-based indexing of the
            // other port methods. Indexes with no row stay null, as does every slot after the last
            // port.
            string[] sNames = new string[40];

            string sQuery = "SELECT Indx, Name FROM ComPorts";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();

            while (oRecordSet.Read())
            {
                // GetInt16 reads Indx without conversion, so the column must hold a 16-bit
                // integer. Indx values are taken to start at 1, since slot i - 1 is written.
                int i = oRecordSet.GetInt16(0);
                // The array grows when an Indx lies past the end. Indx 45 against the initial
                // upper bound 39 gives 44 > 39, so a 75-element array (45 + 30) is made and the
                // old entries are copied into its start.
                if (i - 1 > sNames.GetUpperBound(0))
                {
                    string[] temp = new string[i + 30];
                    sNames.CopyTo(temp, 0);
                    sNames = temp;
                }
                sNames[i - 1] = oRecordSet.GetString(1);
            }
            FCUIDS_CloseConnection();

            return (sNames);
        }


        //*****************************************************************************
        //  Comm Type functions
        //*****************************************************************************

        /// <summary>
        /// Get comm type data for specified comm type index
        /// <para>iIndex: Comm type index in FCUIDS COMMTYPES table whose data is being returned</para> 
        /// </summary>
        /// <returns>
        /// CommType_Data
        /// <para>Comm Type data if success</para>
        /// <para>empty data if not found.</para>
        /// </returns> 
        public CommType_Data CommTypes_GetCommTypeData(int index)
        {
            CommType_Data oRetval = new CommType_Data();
            FCUIDS_InitConnection();


            // Idx is one-based like Indx in ComPorts, so index 0 returns the first comm type and
            // an unmatched index returns the default struct.
            string sQuery = "SELECT * FROM ComTypes WHERE Idx = " + Convert.ToString(index + 1);
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();

            if (oRecordSet.HasRows)
            {
                oRecordSet.Read();
                // A DBNull in any numeric column throws in its Convert call; only Dsc tolerates
                // DBNull, and it becomes an empty string.
                oRetval.index = Convert.ToInt16(oRecordSet["Idx"]);
                oRetval.desc = Convert.ToString(oRecordSet["Dsc"]);
                oRetval.use = Convert.ToInt16(oRecordSet["Enable"]);
                oRetval.comm_device = Convert.ToUInt16(oRecordSet["DeviceType"]);
                oRetval.baud = Convert.ToUInt16(oRecordSet["Baud"]);
                oRetval.linktime = Convert.ToUInt16(oRecordSet["LinkTime"]);
                oRetval.stop_bits = Convert.ToUInt16(oRecordSet["StopBits"]);
                oRetval.parity = Convert.ToUInt16(oRecordSet["Parity"]);
                oRetval.RemoteACKTimeoutSecs = Convert.ToUInt16(oRecordSet["RemoteAckTimeout"]);
                oRetval.CharacterTimeoutSecs = Convert.ToUInt16(oRecordSet["CharacterTimeout"]);
                oRetval.UsePacketsIfAvailable = Convert.ToInt16(oRecordSet["UsePackets"]);
                oRetval.MaxDataBlockSize = Convert.ToUInt16(oRecordSet["MaxDataBlockSize"]);
                oRetval.MaxPacketSize = Convert.ToUInt16(oRecordSet["MaxPacketSize"]);
                oRetval.RemoteRespTimeoutSecs = Convert.ToUInt16(oRecordSet["RemoteRespTimeout"]);
            }
            FCUIDS_CloseConnection();

            return oRetval;
        }

        /// <summary>
        /// Get next available comm type index in FCUIDS COMMTYPES table
        /// </summary>
        /// <returns>
        /// int
        /// <para>n: Next available Comm Type in COMMTYPES.MDB</para>
        /// </returns> 
        public int CommTypes_GetNextCommTypesIndex()
        {
            FCUIDS_InitConnection();

            int iNextIndex;
            string sQuery = "SELECT MAX(Idx) FROM ComTypes";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            // MAX(Idx) plus one, in the table's one-based numbering: with Idx values 1 to 6 the
            // result is 7.
            iNextIndex = Convert.ToInt32(cmd.ExecuteScalar());
            FCUIDS_CloseConnection();

            return (iNextIndex + 1);
        }

        /// <summary>
        /// Get comm type Idx for specified comm type name
        /// </summary>
        /// <returns>
        /// int
        /// <para>Index: of comm type <paramref name="sCommTypesName"/> in FCUIDS COMMTYPES table</para>
        /// </returns> 
        public int CommTypes_GetCommTypesIndex(string sCommTypesName)
        {
            FCUIDS_InitConnection();

            int iRetval;
            string sQuery = "SELECT Idx FROM ComTypes WHERE Dsc = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("Dsc", sCommTypesName ?? "");
            FCUIDS_OpenConnection();
            // An unmatched description makes ExecuteScalar return null, which converts to 0 and
            // comes back as -1. Otherwise Idx is shifted down to the zero-based index the other
            // comm-type methods take, so Idx 5 returns 4.
            iRetval = Convert.ToInt32(cmd.ExecuteScalar());
            FCUIDS_CloseConnection();

            return (iRetval - 1);
        }

        /// <summary>
        /// Get comm type name for specified comm type index
        /// </summary>
        /// <returns>
        /// string
        /// <para>comm type name if success</para>
        /// <para>"" if error.</para>
        /// </returns> 
        public string CommTypes_GetCommTypeName(int iIndex)
        {
            FCUIDS_InitConnection();

            string sRetval = "";
            // iIndex 0 reads the Dsc of Idx 1; when no row matches, the initial empty string is
            // returned.
            string sQuery = "SELECT Dsc FROM ComTypes WHERE Idx = " + Convert.ToString(iIndex + 1);
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();

            if (oRecordSet.HasRows)
            {
                oRecordSet.Read();
                sRetval = oRecordSet.GetString(0);
            }
            FCUIDS_CloseConnection();

            return (sRetval);
        }

        /// <summary>
        /// Get names of all available comm types
        /// </summary>
        /// <returns>
        /// string[]
        /// <para>Null terminated array of strings.</para>
        /// </returns> 
        public string[] CommTypes_GetAllCommTypes()
        {
            FCUIDS_InitConnection();

            string[] sNames = new string[40];

            string sQuery = "SELECT Idx, Dsc FROM ComTypes";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();

            while (oRecordSet.Read())
            {
                // Built the same way as CommPort_GetAllCommPorts. Slot Idx - 1 holds each
                // description, missing Idx values leave null gaps, and an Idx beyond the end grows
                // the array to Idx + 30 elements.
                int i = oRecordSet.GetInt16(0);
                if (i - 1 > sNames.GetUpperBound(0))
                {
                    string[] temp = new string[i + 30];
                    sNames.CopyTo(temp, 0);
                    sNames = temp;
                }
                sNames[i - 1] = oRecordSet.GetString(1);
            }
            FCUIDS_CloseConnection();

            return (sNames);
        }

        //*****************************************************************************
        //  Group functions
        //*****************************************************************************

        /// <summary>Determine whether specified group name already exists in the Groups table</summary>
        public bool Group_IsGroupNameInUse( string sGroupName )
        {
            FCUIDS_InitConnection();

            int iRetval = -1;

            string sQuery = "SELECT COUNT(GROUPID) FROM IDGROUPS WHERE GROUPID = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("GROUPID", sGroupName ?? "");
            FCUIDS_OpenConnection();
            // COUNT returns one row even with no match, so the scalar is 0 rather than null. A
            // null group name is compared as an empty string.
            iRetval = Convert.ToInt32(cmd.ExecuteScalar());
            FCUIDS_CloseConnection();

            if (iRetval > 0)
                return (true);// Group name is currently in use
            else
                return (false); // Group name is not in use
        }

        /// <summary>Add new group record to the GROUPS table</summary>
        public int Group_AddGroup( Group_Data oGroupData )
        {
            FCUIDS_InitConnection();

            // OleDb binds ? placeholders by position and ignores parameter names. The AddWithValue
            // calls below must therefore stay in the order of this column list: GROUPID,
            // GROUPTYPE, the fifteen user ids, then PARENT.
            string sQuery = "INSERT INTO IDGROUPS (GROUPID, GROUPTYPE, USERID00, USERID01, USERID02," +
                " USERID03, USERID04, USERID05, USERID06, USERID07, USERID08, USERID09, USERID10," +
                " USERID11, USERID12, USERID13, USERID14, PARENT)" +
                " VALUES ( ?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            OleDbCommand oCmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            oCmd.Parameters.AddWithValue("GROUPID", oGroupData.GroupID);
            oCmd.Parameters.AddWithValue("GROUPTYPE", oGroupData.GroupType);
            // Empty or null user ids are replaced by a single space before binding, so none of the
            // fifteen columns receives an empty string or null. Group_Data is a struct passed by
            // value, so the substitution changes only this copy, not the caller's.
            if (oGroupData.USERID00 == "" || oGroupData.USERID00 == null)
                oGroupData.USERID00 = " ";
            if (oGroupData.USERID01 == "" || oGroupData.USERID01 == null)
                oGroupData.USERID01 = " ";
            if (oGroupData.USERID02 == "" || oGroupData.USERID02 == null)
                oGroupData.USERID02 = " ";
            if (oGroupData.USERID03 == "" || oGroupData.USERID03 == null)
                oGroupData.USERID03 = " ";
            if (oGroupData.USERID04 == "" || oGroupData.USERID04 == null)
                oGroupData.USERID04 = " ";
            if (oGroupData.USERID05 == "" || oGroupData.USERID05 == null)
                oGroupData.USERID05 = " ";
            if (oGroupData.USERID06 == "" || oGroupData.USERID06 == null)
                oGroupData.USERID06 = " ";
            if (oGroupData.USERID07 == "" || oGroupData.USERID07 == null)
                oGroupData.USERID07 = " ";
            if (oGroupData.USERID08 == "" || oGroupData.USERID08 == null)
                oGroupData.USERID08 = " ";
            if (oGroupData.USERID09 == "" || oGroupData.USERID09 == null)
                oGroupData.USERID09 = " ";
            if (oGroupData.USERID10 == "" || oGroupData.USERID10 == null)
                oGroupData.USERID10 = " ";
            if (oGroupData.USERID11 == "" || oGroupData.USERID11 == null)
                oGroupData.USERID11 = " ";
            if (oGroupData.USERID12 == "" || oGroupData.USERID12 == null)
                oGroupData.USERID12 = " ";
            if (oGroupData.USERID13 == "" || oGroupData.USERID13 == null)
                oGroupData.USERID13 = " ";
            if (oGroupData.USERID14 == "" || oGroupData.USERID14 == null)
                oGroupData.USERID14 = " ";
            oCmd.Parameters.AddWithValue("USERID00", oGroupData.USERID00);
            oCmd.Parameters.AddWithValue("USERID01", oGroupData.USERID01);
            oCmd.Parameters.AddWithValue("USERID02", oGroupData.USERID02);
            oCmd.Parameters.AddWithValue("USERID03", oGroupData.USERID03);
            oCmd.Parameters.AddWithValue("USERID04", oGroupData.USERID04);
            oCmd.Parameters.AddWithValue("USERID05", oGroupData.USERID05);
            oCmd.Parameters.AddWithValue("USERID06", oGroupData.USERID06);
            oCmd.Parameters.AddWithValue("USERID07", oGroupData.USERID07);
            oCmd.Parameters.AddWithValue("USERID08", oGroupData.USERID08);
            oCmd.Parameters.AddWithValue("USERID09", oGroupData.USERID09);
            oCmd.Parameters.AddWithValue("USERID10", oGroupData.USERID10);
            oCmd.Parameters.AddWithValue("USERID11", oGroupData.USERID11);
            oCmd.Parameters.AddWithValue("USERID12", oGroupData.USERID12);
            oCmd.Parameters.AddWithValue("USERID13", oGroupData.USERID13);
            oCmd.Parameters.AddWithValue("USERID14", oGroupData.USERID14);
            // Parent gets the same single-space substitution and is bound last to match its
            // position in the column list. GroupID and GroupType are bound as given, with no
            // substitution.
            if (oGroupData.Parent == "" || oGroupData.Parent == null)
                oGroupData.Parent = " ";
            oCmd.Parameters.AddWithValue("PARENT", oGroupData.Parent);

            FCUIDS_OpenConnection();
            oCmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();

            // Returns 1 unconditionally; a failed insert surfaces as an exception from
            // ExecuteNonQuery rather than as a different return value.
            return (1);
        }

        /// <summary>Get a list of all group names</summary>
        public ArrayList Group_GetAllGroupNames()
        {
            FCUIDS_InitConnection();

            ArrayList arrGroups = new ArrayList();

            string sQuery = "SELECT GROUPID FROM IDGROUPS";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();
            // Names come back in whatever order the provider returns them, since the query has no
            // ORDER BY.
            while (oRecordSet.Read())
                arrGroups.Add(oRecordSet.GetString(0));
            FCUIDS_CloseConnection();

            return ( arrGroups );
        }

        /// <summary>Get a list of all meter names</summary>
        public ArrayList Group_GetAllMeterNames()
        {
            FCUIDS_InitConnection();

            ArrayList arrMeters = new ArrayList();

            // Same pattern as Group_GetAllGroupNames: reads every METERID in the FCUIDS table with
            // no ordering or filtering.
            string sQuery = "SELECT METERID FROM FCUIDS";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();
            while (oRecordSet.Read())
                arrMeters.Add(oRecordSet.GetString(0));
            FCUIDS_CloseConnection();

            return (arrMeters);
        }

        /// <summary>Get the meter ID and location of the specified meter</summary>
        public ArrayList Group_GetMeterLocation( string sMeterID )
        {
            FCUIDS_InitConnection();

            ArrayList arrMeters = new ArrayList();

            string sQuery = "SELECT METERID, LOCATION FROM FCUIDS WHERE METERID = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("METERID", sMeterID ?? "");
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();
            // Read is called before HasRows, and HasRows depends only on whether the result has
            // rows. An unmatched meter yields an empty list, and a match yields exactly two items,
            // METERID then LOCATION.
            oRecordSet.Read();
            if (oRecordSet.HasRows)
            {
                arrMeters.Add(oRecordSet.GetString(0));
                arrMeters.Add(oRecordSet.GetString(1));
            }
                
            FCUIDS_CloseConnection();

            return (arrMeters);
        }

        /// <summary>Add new meter record to the GroupList table</summary>
        public int Group_AddGroupList_SingleEntry( string sGroupName, string sMeterName, int iIndex)
        {
            FCUIDS_InitConnection();

            // Group and Index are bracketed because both are reserved words in SQL. The three
            // values bind by position in the order Group, Meter, Index, so the bracketed parameter
            // names have no effect.
            string sQuery = "INSERT INTO GroupList ([Group], Meter, [Index]) " +
                " VALUES( ?,?,?)";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("[Group]", sGroupName);
            cmd.Parameters.AddWithValue("Meter", sMeterName);
            cmd.Parameters.AddWithValue("[Index]", iIndex);
            FCUIDS_OpenConnection();
            cmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();

            return (1);
        }

        /// <summary>Get a list of all meters in the group</summary>
        public ArrayList Group_GetGroupListMeters( string sGroupName )
        {
            FCUIDS_InitConnection();

            ArrayList arrMeters = new ArrayList();

            string sQuery = "SELECT Group, Meter FROM GroupList WHERE GroupList.Group = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("Group", sGroupName ?? "");
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();
            // Each meter name in the group is checked against the FCUIDS table while this reader
            // is still open on the shared connection. The _NoOpen variant is used because
            // Meter_IsMeterNameInUse would close the connection under the active reader. Names no
            // longer in FCUIDS, for example after Meter_DeleteMeterID, are left out of the result.
            while (oRecordSet.Read())
            {
                string sMeterName = oRecordSet.GetString(1);
                if (Meter_IsMeterNameInUse_NoOpen(sMeterName))
                    arrMeters.Add(sMeterName);
            }
            FCUIDS_CloseConnection();

            return (arrMeters);
        }

        /// <summary>Delete all records in specifed group</summary>
        public int Group_DeleteGroupListItems( string sGroupName )
        {
            FCUIDS_InitConnection();

            // Removes only GroupList membership rows and leaves the group's IDGROUPS row, which
            // Group_DeleteIDGroupsEntry removes separately.
            string sQuery = "DELETE FROM GroupList WHERE [Group] = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("[Group]", sGroupName ?? "");
            FCUIDS_OpenConnection();
            cmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();

            return (1);
        }

        /// <summary>Delete the specified group from the IDGROUPS table</summary>
        public int Group_DeleteIDGroupsEntry(string sGroupName)
        {
            FCUIDS_InitConnection();

            // Removes only the IDGROUPS row; GroupList rows naming this group remain until
            // Group_DeleteGroupListItems is called for it.
            string sQuery = "DELETE FROM IDGROUPS WHERE GROUPID = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("GROUPID", sGroupName ?? "");
            FCUIDS_OpenConnection();
            cmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();

            return (1);
        }

        /// <summary>
        /// Get the parent group associated with the specified group
        /// </summary>
        /// <returns>
        /// string
        /// <para>Parent group</para>
        /// <para>"" if error.</para>
        /// </returns> 
        public string Group_GetParentGroup(string sGroupName)
        {
            FCUIDS_InitConnection();

            string sRetval = "";
            string sQuery = "SELECT Parent FROM IDGROUPS WHERE GROUPID = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("GROUPID", sGroupName ?? "");
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();

            // With no match, HasRows is false and the initial "" is returned.
            oRecordSet.Read();
            if (oRecordSet.HasRows)
            {
                // GetString throws when PARENT is DBNull or not text. The empty catch keeps the
                // default "", so a group with no parent reads the same as a missing group.
                try
                {
                    sRetval = oRecordSet.GetString(0);
                }
                catch{}
            }
            FCUIDS_CloseConnection();

            return (sRetval);
        }

        public int Group_UpdateGroupParent(string sGroup, string sParent)
        {
            FCUIDS_InitConnection();

            string sQuery = "UPDATE IDGROUPS SET PARENT = ?" +
                " WHERE GROUPID = ?";
            OleDbCommand oCmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            // Bound in placeholder order, PARENT then GROUPID. A null parent is stored as an empty
            // string, whereas Group_AddGroup stores a single space for an empty parent.
            oCmd.Parameters.AddWithValue("PARENT", sParent ?? "");
            oCmd.Parameters.AddWithValue("GROUPID", sGroup ?? "");

            FCUIDS_OpenConnection();
            oCmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();
            return (1);
        }

        public Group_Data Group_GetGroupRecord(string sGroupName)
        {
            FCUIDS_InitConnection();

            Group_Data oRetval = new Group_Data();
            string sQuery = "SELECT * FROM IDGROUPS WHERE GROUPID = ?";
            OleDbCommand oCmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            oCmd.Parameters.AddWithValue("GROUPID", sGroupName ?? "");
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = oCmd.ExecuteReader();

            // An unmatched name returns the default Group_Data, with null strings and GroupType 0.
            oRecordSet.Read();
            if (oRecordSet.HasRows)
            {
                // Text columns pass through Convert.ToString, which turns DBNull into an empty
                // string, while a DBNull GROUPTYPE makes Convert.ToInt32 throw.
                oRetval.GroupID = Convert.ToString(oRecordSet["GROUPID"]);
                oRetval.GroupType  = Convert.ToInt32(oRecordSet["GROUPTYPE"] );
                oRetval.USERID00 = Convert.ToString( oRecordSet["USERID00"] );
                oRetval.USERID01 = Convert.ToString( oRecordSet["USERID01"] );
                oRetval.USERID02 = Convert.ToString( oRecordSet["USERID02"] );
                oRetval.USERID03 = Convert.ToString( oRecordSet["USERID03"] );
                oRetval.USERID04 = Convert.ToString( oRecordSet["USERID04"] );
                oRetval.USERID05 = Convert.ToString( oRecordSet["USERID05"] );
                oRetval.USERID06 = Convert.ToString( oRecordSet["USERID06"] );
                oRetval.USERID07 = Convert.ToString( oRecordSet["USERID07"] );
                oRetval.USERID08 = Convert.ToString( oRecordSet["USERID08"] );
                oRetval.USERID09 = Convert.ToString( oRecordSet["USERID09"] );
                oRetval.USERID10 = Convert.ToString( oRecordSet["USERID10"] );
                oRetval.USERID11 = Convert.ToString( oRecordSet["USERID11"] );
                oRetval.USERID12 = Convert.ToString( oRecordSet["USERID12"] );
                oRetval.USERID13 = Convert.ToString( oRecordSet["USERID13"] );
                oRetval.USERID14 = Convert.ToString( oRecordSet["USERID14"] );
                oRetval.Parent = Convert.ToString( oRecordSet["PARENT"] );
            }

            FCUIDS_CloseConnection();

            return (oRetval);
        }

        public int Group_UpdateGroupRecord(string sGroupName, Group_Data oGroupData)
        {
            FCUIDS_InitConnection();

            string sQuery = "UPDATE IDGROUPS SET GROUPID=?, GROUPTYPE=?, USERID00=?, " +
                "USERID01=?, USERID02=?, USERID03=?, USERID04=?, USERID05=?, USERID06=?, USERID07=?, " +
                "USERID08=?, USERID09=?, USERID10=?, USERID11=?, USERID12=?, USERID13=?, USERID14=?, " +
                "PARENT=? WHERE GROUPID=?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);

            // Parameters bind by position, so this first value fills GROUPID=? despite its name.
            // Because GROUPID is set from oGroupData.GroupID while the WHERE uses sGroupName, this
            // can rename a group: sGroupName "A" with GroupID "B" turns row A into B. GroupList
            // rows still name the old group after such a rename.
            cmd.Parameters.AddWithValue("LOCATION", oGroupData.GroupID);
            cmd.Parameters.AddWithValue("GROUPTYPE", oGroupData.GroupType);
            // Unlike Group_AddGroup, empty or null user ids are not replaced by a space here; they
            // are written as given.
            cmd.Parameters.AddWithValue("USERID00", oGroupData.USERID00);
            cmd.Parameters.AddWithValue("USERID01", oGroupData.USERID01);
            cmd.Parameters.AddWithValue("USERID02", oGroupData.USERID02);
            cmd.Parameters.AddWithValue("USERID03", oGroupData.USERID03);
            cmd.Parameters.AddWithValue("USERID04", oGroupData.USERID04);
            cmd.Parameters.AddWithValue("USERID05", oGroupData.USERID05);
            cmd.Parameters.AddWithValue("USERID06", oGroupData.USERID06);
            cmd.Parameters.AddWithValue("USERID07", oGroupData.USERID07);
            cmd.Parameters.AddWithValue("USERID08", oGroupData.USERID08);
            cmd.Parameters.AddWithValue("USERID09", oGroupData.USERID09);
            cmd.Parameters.AddWithValue("USERID10", oGroupData.USERID10);
            cmd.Parameters.AddWithValue("USERID11", oGroupData.USERID11);
            cmd.Parameters.AddWithValue("USERID12", oGroupData.USERID12);
            cmd.Parameters.AddWithValue("USERID13", oGroupData.USERID13);
            cmd.Parameters.AddWithValue("USERID14", oGroupData.USERID14);
            cmd.Parameters.AddWithValue("PARENT", oGroupData.Parent);
            // The key is trimmed, so trailing spaces in the caller's name still match the stored
            // GROUPID. sGroupName must not be null, because Trim is called on it.
            cmd.Parameters.AddWithValue("GROUPID", sGroupName.Trim());
            FCUIDS_OpenConnection();
            cmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();

            return (1);
        }
        //*****************************************************************************
        //  Device/meter Functions
        //*****************************************************************************

        private bool Meter_IsMeterNameInUse_NoOpen(string sMeterName)
        {
            // Expects the connection to be open already and never opens or closes it. It is only
            // usable while another method, such as Group_GetGroupListMeters, holds the connection
            // open; on a closed connection ExecuteScalar throws.
            FCUIDS_InitConnection();

            int iRetval = -1;

            string sQuery = "SELECT COUNT(METERID) FROM FCUIDS WHERE METERID = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("METERID", sMeterName ?? "");
            iRetval = Convert.ToInt32(cmd.ExecuteScalar());

            if (iRetval > 0)
                return (true);// Meter ID is currently in use
            else
                return (false); // Meter ID is not in use
        }

        /// <summary>Determine whether specified meter name already exists in the FCUIDS table</summary>
        public bool Meter_IsMeterNameInUse(string sMeterName)
        {
            FCUIDS_InitConnection();

            int iRetval = -1;

            string sQuery = "SELECT COUNT(METERID) FROM FCUIDS WHERE METERID = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("METERID", sMeterName ?? "");
            FCUIDS_OpenConnection();
            // COUNT yields 0 rather than null when the meter is absent, so the conversion always
            // has a number to work on.
            iRetval = Convert.ToInt32(cmd.ExecuteScalar());
            FCUIDS_CloseConnection();

            if (iRetval > 0)
                return (true);// Meter ID is currently in use
            else
                return (false); // Meter ID is not in use
        }

        public string Meter_GetMeterStationName(string sMeterName)
        {
            FCUIDS_InitConnection();

            string sRetval = "";

            string sQuery;
            // bSQL selects the dialect: the Access branch uses IIF and TRIM, the other uses CASE
            // and RTRIM. Both return METERID alone when STATIONID is empty or equal to METERID,
            // and STATIONID:METERID otherwise; METERID "M7" with STATIONID "ST2" gives "ST2:M7".
            // Meter_GetDeviceData accepts this combined form and strips the part before the colon.
            if (!bSQL)
            {
                sQuery = "SELECT iif(METERID = STATIONID or STATIONID='' , METERID,TRIM(STATIONID) + ':' + TRIM(METERID))" +
                "FROM FCUIDS WHERE METERID = ?";
            }
            else
            {
                sQuery = "SELECT CASE WHEN (METERID = STATIONID OR STATIONID = '') THEN METERID ELSE (RTRIM(STATIONID)) + ':' + (RTRIM(METERID)) END " +
                    "FROM FCUIDS WHERE METERID = ?";
            }
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("METERID", sMeterName ?? "");
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();

            oRecordSet.Read();
            // An unknown meter returns "" rather than raising an exception.
            if (oRecordSet.HasRows)
                sRetval = oRecordSet.GetString(0);
            // Unlike most methods here, this one honours bKeepConnectionOpen. When it is true the
            // connection stays open for the next call, and FCUIDS_OpenConnection then skips
            // reopening it.
            if (bKeepConnectionOpen == false)
            FCUIDS_CloseConnection();

            return (sRetval);
        }

        /// <summary>Delete the MeterID record from the FCUIDS table. </summary>
        public int Meter_DeleteMeterID(string sMeterName)
        {
            FCUIDS_InitConnection();

            // Deletes only the FCUIDS row. GroupList entries naming the meter remain, but
            // Group_GetGroupListMeters leaves them out because it checks each name against FCUIDS.
            string sQuery = "DELETE FROM FCUIDS WHERE METERID = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            cmd.Parameters.AddWithValue("METERID", sMeterName ?? "");

            FCUIDS_OpenConnection();
            cmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();

            return (1);
        }

        /// <summary>Insert a new domain id/phone num record into the FCUIDS table. </summary>
        public int Meter_AddMeterID( string sMeterID, string sLocation, string sSCode, string sPhone,
            int iCType, int iPort, string sDType, int iDTMPL, string[] sUserTitles, 
            string sStationID, int iFeatures)
        {
            FCUIDS_InitConnection();

            // The 41 columns are listed in the order the parameters are added below: eight
            // identity and link columns, USERID00 to USERID14, APPTYP00 to APPTYP15, then
            // STATIONID and FEATURES. OleDb binds positionally, so any column added here needs its
            // parameter at the same position.
            string sQuery = "INSERT INTO FCUIDS (METERID, LOCATION, SCODE, PHONE, CTYPE, " +
                "PORT, DTYPE, DTMPL, USERID00, USERID01, USERID02, USERID03, USERID04, USERID05, USERID06, " +
                "USERID07, USERID08, USERID09, USERID10, USERID11, USERID12, USERID13, USERID14, APPTYP00, " +
                "APPTYP01, APPTYP02, APPTYP03, APPTYP04, APPTYP05, APPTYP06, APPTYP07, APPTYP08, APPTYP09, " +
                "APPTYP10, APPTYP11, APPTYP12, APPTYP13, APPTYP14, APPTYP15, STATIONID, FEATURES) " +
                " VALUES( ?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);

            cmd.Parameters.AddWithValue("METERID", sMeterID);
            cmd.Parameters.AddWithValue("LOCATION", sLocation);
            cmd.Parameters.AddWithValue("SCODE", sSCode);
            cmd.Parameters.AddWithValue("PHONE", sPhone);
            cmd.Parameters.AddWithValue("CTYPE", iCType);
            cmd.Parameters.AddWithValue("PORT", iPort);
            cmd.Parameters.AddWithValue("DTYPE", sDType);
            cmd.Parameters.AddWithValue("DTMPL", iDTMPL);
            // sUserTitles must hold at least fifteen entries: indexes 0 to 14 fill USERID00 to
            // USERID14, and a shorter array throws IndexOutOfRangeException before anything is
            // written.
            cmd.Parameters.AddWithValue("USERID00", sUserTitles[0]);
            cmd.Parameters.AddWithValue("USERID01", sUserTitles[1]);
            cmd.Parameters.AddWithValue("USERID02", sUserTitles[2]);
            cmd.Parameters.AddWithValue("USERID03", sUserTitles[3]);
            cmd.Parameters.AddWithValue("USERID04", sUserTitles[4]);
            cmd.Parameters.AddWithValue("USERID05", sUserTitles[5]);
            cmd.Parameters.AddWithValue("USERID06", sUserTitles[6]);
            cmd.Parameters.AddWithValue("USERID07", sUserTitles[7]);
            cmd.Parameters.AddWithValue("USERID08", sUserTitles[8]);
            cmd.Parameters.AddWithValue("USERID09", sUserTitles[9]);
            cmd.Parameters.AddWithValue("USERID10", sUserTitles[10]);
            cmd.Parameters.AddWithValue("USERID11", sUserTitles[11]);
            cmd.Parameters.AddWithValue("USERID12", sUserTitles[12]);
            cmd.Parameters.AddWithValue("USERID13", sUserTitles[13]);
            cmd.Parameters.AddWithValue("USERID14", sUserTitles[14]);

            // All sixteen APPTYP columns are written as 0; none is taken from the arguments.
            int APPTYP = 0;
            cmd.Parameters.AddWithValue("APPTYP00", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP01", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP02", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP03", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP04", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP05", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP06", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP07", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP08", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP09", APPTYP );
            cmd.Parameters.AddWithValue("APPTYP10", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP11", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP12", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP13", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP14", APPTYP);
            cmd.Parameters.AddWithValue("APPTYP15", APPTYP);
            cmd.Parameters.AddWithValue("STATIONID", sStationID);
            cmd.Parameters.AddWithValue("FEATURES", iFeatures);

            FCUIDS_OpenConnection();
            cmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();

            // Returns 1 whenever ExecuteNonQuery does not throw.
            return (1);
        }

        /// <summary>Update the domain id/phone num record in the FCUIDS table. </summary>
        public int Meter_UpdateMeterID(string sMeterID, string sLocation, string sSCode, string sPhone,
            int iCType, int iPort, string sDType, int iDTMPL, string[] sUserTitles,
            string sStationID, int iFeatures)
        {
            FCUIDS_InitConnection();

            // METERID is the key and is never changed. It appears only in the WHERE clause, so its
            // parameter is added last, after the 24 SET values in the order they are listed.
            string sQuery = "UPDATE FCUIDS SET LOCATION=?, SCODE=?, PHONE=?, CTYPE=?, " +
            "PORT=?, DTYPE=?, DTMPL=?, USERID00=?, USERID01=?, USERID02=?, USERID03=?, USERID04=?, USERID05=?, " +
            "USERID06=?, USERID07=?, USERID08=?, USERID09=?, USERID10=?, USERID11=?, USERID12=?, USERID13=?, USERID14=?, STATIONID=?, FEATURES=? WHERE METERID=?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);

            cmd.Parameters.AddWithValue("LOCATION", sLocation);
            cmd.Parameters.AddWithValue("SCODE", sSCode);
            cmd.Parameters.AddWithValue("PHONE", sPhone);
            cmd.Parameters.AddWithValue("CTYPE", iCType);
            cmd.Parameters.AddWithValue("PORT", iPort);
            cmd.Parameters.AddWithValue("DTYPE", sDType);
            cmd.Parameters.AddWithValue("DTMPL", iDTMPL);
            // Same requirement as Meter_AddMeterID: sUserTitles must hold at least fifteen
            // entries.
            cmd.Parameters.AddWithValue("USERID00", sUserTitles[0]);
            cmd.Parameters.AddWithValue("USERID01", sUserTitles[1]);
            cmd.Parameters.AddWithValue("USERID02", sUserTitles[2]);
            cmd.Parameters.AddWithValue("USERID03", sUserTitles[3]);
            cmd.Parameters.AddWithValue("USERID04", sUserTitles[4]);
            cmd.Parameters.AddWithValue("USERID05", sUserTitles[5]);
            cmd.Parameters.AddWithValue("USERID06", sUserTitles[6]);
            cmd.Parameters.AddWithValue("USERID07", sUserTitles[7]);
            cmd.Parameters.AddWithValue("USERID08", sUserTitles[8]);
            cmd.Parameters.AddWithValue("USERID09", sUserTitles[9]);
            cmd.Parameters.AddWithValue("USERID10", sUserTitles[10]);
            cmd.Parameters.AddWithValue("USERID11", sUserTitles[11]);
            cmd.Parameters.AddWithValue("USERID12", sUserTitles[12]);
            cmd.Parameters.AddWithValue("USERID13", sUserTitles[13]);
            cmd.Parameters.AddWithValue("USERID14", sUserTitles[14]);
            cmd.Parameters.AddWithValue("STATIONID", sStationID);
            cmd.Parameters.AddWithValue("FEATURES", iFeatures);
            // Trimmed so a padded name still matches; a null sMeterID fails at Trim. An unmatched
            // METERID updates no rows, yet the method still returns 1.
            cmd.Parameters.AddWithValue("METERID", sMeterID.Trim());

            FCUIDS_OpenConnection();
            cmd.ExecuteNonQuery();
            FCUIDS_CloseConnection();

            return (1);
        }

        /// <summary>
        /// Get the properties for the specified meter in the FCUIDS table. 
        /// </summary>
        /// <param name="sDeviceName"> string name of meter in FCUIDS table </param>
        /// <returns> 
        /// <para>DeviceID_Data, table data for specified meter</para>
        /// </returns> 
        public DeviceID_Data Meter_GetDeviceData(string sDeviceName)
        {
            string sMeterName = sDeviceName;

            int iIndexOf;
            // A name in the STATIONID:METERID form produced by Meter_GetMeterStationName is cut to
            // the text after the first colon, so "ST2:M7" looks up "M7". A name without a colon is
            // used as is, and a null name fails at IndexOf.
            if ((iIndexOf = sMeterName.IndexOf(':')) >= 0)
                sMeterName = sMeterName.Substring(iIndexOf + 1);

            FCUIDS_InitConnection();            

            DeviceID_Data oRetval = new DeviceID_Data();
            string sQuery = "SELECT * FROM FCUIDS WHERE METERID = ?";
            OleDbCommand cmd = new OleDbCommand(sQuery, oFCUIDS_conn);
            // No ?? "" substitution is needed here, because sMeterName is already known to be
            // non-null after the IndexOf call.
            cmd.Parameters.AddWithValue("METERID", sMeterName);
            FCUIDS_OpenConnection();
            OleDbDataReader oRecordSet = cmd.ExecuteReader();
            oRecordSet.Read();

            // Only the first matching row is read. Numeric columns throw on DBNull in
            // Convert.ToInt32, while text columns become "" through Convert.ToString.
            if (oRecordSet.HasRows)
            {
                oRetval.MeterID = Convert.ToString(oRecordSet["METERID"]);
                oRetval.Location = Convert.ToString(oRecordSet["LOCATION"]);
                oRetval.SCode = Convert.ToString(oRecordSet["SCODE"]);
                oRetval.Phone = Convert.ToString(oRecordSet["PHONE"]);
                oRetval.CType = Convert.ToInt32(oRecordSet["CTYPE"]);
                oRetval.Port = Convert.ToInt32(oRecordSet["PORT"]);
                oRetval.DType = Convert.ToString(oRecordSet["DTYPE"]);
                oRetval.DTMPL = Convert.ToInt32(oRecordSet["DTMPL"]);
                oRetval.USERID00 = Convert.ToString(oRecordSet["USERID00"]);
                oRetval.USERID01 = Convert.ToString(oRecordSet["USERID01"]);
                oRetval.USERID02 = Convert.ToString(oRecordSet["USERID02"]);
                oRetval.USERID03 = Convert.ToString(oRecordSet["USERID03"]);
                oRetval.USERID04 = Convert.ToString(oRecordSet["USERID04"]);
                oRetval.USERID05 = Convert.ToString(oRecordSet["USERID05"]);
                oRetval.USERID06 = Convert.ToString(oRecordSet["USERID06"]);
                oRetval.USERID07 = Convert.ToString(oRecordSet["USERID07"]);
                oRetval.USERID08 = Convert.ToString(oRecordSet["USERID08"]);
                oRetval.USERID09 = Convert.ToString(oRecordSet["USERID09"]);
                oRetval.USERID10 = Convert.ToString(oRecordSet["USERID10"]);
                oRetval.USERID11 = Convert.ToString(oRecordSet["USERID11"]);
                oRetval.USERID12 = Convert.ToString(oRecordSet["USERID12"]);
                oRetval.USERID13 = Convert.ToString(oRecordSet["USERID13"]);
                oRetval.USERID14 = Convert.ToString(oRecordSet["USERID14"]);
                oRetval.StationID = Convert.ToString(oRecordSet["STATIONID"]);
                oRetval.Features = Convert.ToInt32(oRecordSet["FEATURES"]);
            }
            else
            {
                // On a miss, the reader is closed and the connection is closed (unless
                // bKeepConnectionOpen is set) before throwing. Callers get a plain
                // System.Exception with the message "Meter id not found"; there is no empty-result
                // return.
                oRecordSet.Close();
                if (bKeepConnectionOpen == false)
                    FCUIDS_CloseConnection();
                throw new System.Exception("Meter id not found");			
            }
            // The success path follows the same bKeepConnectionOpen rule as the failure branch and
            // Meter_GetMeterStationName.
            if (bKeepConnectionOpen == false)
                FCUIDS_CloseConnection();

            return (oRetval);
        }

    }
}
