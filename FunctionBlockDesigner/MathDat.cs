/*
 * Byte-packed record of two float registers, an output, a debug output and a flags byte.
 */
using System;
using System.Runtime.InteropServices;

namespace FunctionBlockDesigner {
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct MathDat {

        public float Reg1;
        public float Reg2;
        public float Output;
        public float DebugOutput;
        public byte Flags;
    }
}
