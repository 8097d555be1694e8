/*
 * Byte-packed record with float input, output and debug output fields and a flags byte.
 */
using System;
using System.Runtime.InteropServices;

namespace FunctionBlockDesigner {
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct ScaleDat {

        public float Input;
        public float Output;
        public float DebugOutput;
        public byte Flags;
    }
}
