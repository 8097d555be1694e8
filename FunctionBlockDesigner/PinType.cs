/*
 * Flags enum of pin roles; each role is its own bit, so ValueSupplier | ReferenceConsumer gives
 * 0x09.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace FunctionBlockDesigner {
    [Flags]
    public enum PinType {        // matches wireline
        None              = 0,
        ValueSupplier     = 0x01,
        ValueConsumer     = 0x02,
        ReferenceSupplier = 0x04,
        ReferenceConsumer = 0x08,
    }
}
