/*
 * Declares structs, an enum and two callback delegates whose layouts match native memory, so they
 * can be marshalled to and from unmanaged code byte for byte. Pack=1 removes all padding, so the
 * field order and sizes here fix every offset, and changing one field shifts all the fields after
 * it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LanroFen
{
	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct AXResponse
	{
		public IntPtr pData;
		public int nDataLen;
		/// <summary>
		/// A bool field marshals by default as a four-byte Win32 BOOL, so this field takes four
		/// bytes, not one.
		/// </summary>
		public bool bDownLoad;
		public int nReqStatus;
		public int nRequestCounter;
	}

	public delegate int CommCompletion(UInt16 wp, IntPtr lp);

	[StructLayout(LayoutKind.Sequential, Pack=1, CharSet=CharSet.Unicode)]
	public struct LocalConnectInfo
	{
		public Int16 DeviceType;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
		public byte[] cFeatures;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=4)]
		public byte[] cXFeatures;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=2)]
		public byte[] cRev;
		public Int16 CalcType;
		public Int16 CharFlag;
		public Int16 bXFF;
		public Int16 nDisplays;
		public Int16 xBoardType;
		public Int16 TableSize;
		/// <summary>
		/// ByValTStr with SizeConst 11 under the Unicode CharSet embeds 11 UTF-16 characters, one
		/// of them the terminating null, so at most 10 characters pass through.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=11)]
		public string szFCUID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=65)]
		public string szLocation;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=65)]
		public string Board;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=65)]
		public string PromNumber;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=255)]
		public byte[] AppTable;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst=255)]
		public byte[] AppEnum;
	}

	public enum PortTypes : int
	{
		SerialType = 0,
		TCPType = 1,
		USBRapi = 2,
	}

	public delegate int Progress(UInt16 msg, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder wp, UInt32 lp);

	[StructLayout(LayoutKind.Sequential, Pack=1)]
	public struct ReqInfo
	{
		/// <summary>
		/// With no padding, ReqBfrLen takes two bytes, so ReqId starts at offset 6 (4 + 2).
		/// </summary>
		public int CmdType;
		public Int16 ReqBfrLen;
		public int ReqId;
		public int NumDlndPacks;
		public int DlndPackSize;
		public IntPtr ReqBfr;
	}

	[StructLayout(LayoutKind.Sequential, Pack=1, CharSet=CharSet.Unicode)]
	public struct XRegister
	{
		/// <summary>
		/// Three bytes plus two UInt16 fields make this struct seven bytes when packed.
		/// </summary>
		public byte type;
		public byte app;
		public byte arry;
		public UInt16 reg;
		public UInt16 nreg;
	}
}
