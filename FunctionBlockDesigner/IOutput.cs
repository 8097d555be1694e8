/*
 * Internal contract for types exposing a settable Pin output.
 */
namespace FunctionBlockDesigner {

    internal interface IOutput {
        Pin Output { get; set; }
    }
}
