/*
 * Byte-packed record of a float trigger, output and debug output plus a flags byte.
 */
using System;
using System.Runtime.InteropServices;
namespace FunctionBlockDesigner {
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	public struct PulseDat {
		public float Trigger;
		public float Output;
		public float DebugOutput;
		public byte Flags;
	}
}
