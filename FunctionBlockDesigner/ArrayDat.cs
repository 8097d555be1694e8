/*
 * Byte-packed record of one float output, sixteen float inputs, a debug output and a flags byte.
 */
using System;
using System.Runtime.InteropServices;

namespace FunctionBlockDesigner {
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct ArrayDat {
		public float Output;

		[MarshalAs( UnmanagedType.ByValArray, SizeConst=16 )]
		public float[] Inputs;

		public float DebugOutput;
		public byte Flags;
	}
}
