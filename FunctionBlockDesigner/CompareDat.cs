/*
 * Byte-packed record of two float registers with a one-byte output, debug output and flags.
 */
using System;
using System.Runtime.InteropServices;

namespace FunctionBlockDesigner {
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct CompareDat {
		public float Reg1;
		public float Reg2;

		public byte Output;
		public byte DebugOutput;
		public byte Flags;
	}
}
