using System;
using System.Runtime.InteropServices;
using System.Text;

//this mirrors the structure in the native comm library and is used to communicate with that library
namespace TFRmtComm {

//
// Contains a complete comm request
//
[StructLayout(LayoutKind.Sequential, Pack=1)]
public struct ComReqRec
{
   /// <summary>
   /// ByValTStr sizes include the terminator, so the longest id is 8 characters.
   /// </summary>
   [MarshalAs(UnmanagedType.ByValTStr, SizeConst=9)]
   public string  work_station_id;        // Unique network address  (default "7777")
   [MarshalAs(UnmanagedType.ByValTStr, SizeConst=11)]
   public string  idnum;                  // User id number
   [MarshalAs(UnmanagedType.ByValTStr, SizeConst=5)]
   public string  scode;                  // Station code  (example "M9034")
   /// <summary>
   /// Fields below are laid out with no padding because of Pack=1.
   /// </summary>
   public Int16   comport;               // Com port (1=Com1, 2=Com2, ...)
   public Int16   rem_dev_type;          // Type of remote device (0=Nexus,1=new device)
   public Int16   linktime;              // Max seconds allowed between comm events
   public Int16   baud;                  // Baud rate only valid for serial port
   /// <summary>
   /// The socket path reads this as the number of one-second waits for a reply.
   /// </summary>
   public Int16   time_out;              // Comm event Time-out in seconds
   public Int16   retries;               // Number of attempts
   [MarshalAs(UnmanagedType.ByValTStr, SizeConst=26)]
   public string  phone_nbr;             // Ascii only valid for modem port
   public Int16   request_code;          // Complete Command as sent from User Interface
   public byte   com_type;              // Communications type (0=uploadBackup, 254=ABORT)
   public byte   com_param;             // Parameter for things like readID Code
   public char    control_byte;          // ETX = 0x03
   public Int16   num_recs;              // Number of ID records
   public Int16   cmd_type;              // Download command type (10=PrimeDownload,20=PrimeDownload backup,11=Delta download,21=Delta download backup)
   public int    frame_check;           // Check sum on communications packet
   public Int16   dnllen;                // Length of download data
   public int lXRetLen;				// Length of return for X function
} 


}
