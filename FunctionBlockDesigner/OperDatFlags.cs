/*
 * Powers of two, so they combine; e.g. LOCKREG1 | LOCKOUTPUT = 5.
 */
namespace FunctionBlockDesigner {
    public enum OperDatFlags {
        NONE = 0,
        LOCKREG1 = 1,
        LOCKREG2 = 2,
        LOCKOUTPUT = 4,
        LOCKTRIGGER = 8,
        LOCKSELECT = 16,
    }
}
