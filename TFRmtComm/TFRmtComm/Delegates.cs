/*
 * Declares callback signatures for native and request-handling code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TFRmtComm
{
	/// <summary>
	/// CommPort calls this with the request id and a response pointer, which it deletes after the
	/// callback returns.
	/// </summary>
	public delegate int CommCompletion(UInt16 wp, IntPtr lp);

	public delegate int Progress(UInt16 msg, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder wp, UInt32 lp);

	public delegate int ReqOrganize(ref ID_Manager.ID_DB_Interface.CommData req, byte[] bfr);

	public delegate int ReqSetup(ref ID_Manager.ID_DB_Interface.CommData req, byte[] bfr);
}
