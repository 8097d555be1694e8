/*
 * Byte-packed record of a float select value, two float inputs marshaled inline, an output, a
 * debug output and a flags byte.
 */
using System;
using System.Runtime.InteropServices;

namespace FunctionBlockDesigner {
    [StructLayout( LayoutKind.Sequential, Pack = 1 )]
    public struct SelectDat {

        public float Select;

        [MarshalAs( UnmanagedType.ByValArray, SizeConst = 2 )]
        public float[] Inputs;

        public float Output;
        public float DebugOutput;
        public byte Flags;
    }
}
