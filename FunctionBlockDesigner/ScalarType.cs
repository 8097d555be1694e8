/*
 * Scalar kinds with fixed numeric values: Float is 0, Short is 1.
 */
namespace FunctionBlockDesigner {

    public enum ScalarType {
        Float = 0,              // matches wireline
        Short = 1,
    }
}
