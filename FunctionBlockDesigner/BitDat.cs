/*
 * Byte-packed record of two unsigned 32-bit registers, an output, a debug output and a flags byte.
 */
using System;
using System.Runtime.InteropServices;

namespace FunctionBlockDesigner {
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct BitDat {
        public UInt32 Reg1;
        public UInt32 Reg2;
        public UInt32 Output;
        public UInt32 DebugOutput;
        public byte Flags;
    }
}
