/*
 * Declares a three-value naming strategy enum and a three-value mode enum whose values carry
 * Description attributes equal to their names.
 */
using System.ComponentModel;

namespace FunctionBlockDesigner {

    public enum NamingStrategy
    {
        UseNameGiven,
        UseNameGivenIfAvailable,
        AlwaysGenerateUniqueName
    }

    public enum eOperationalModes
    {
        [Description("Optimize")]
        Optimize       = 0,
        [Description("Preserve")]
        Preserve       = 1,
        [Description("Prompt")]
        Prompt         = 2,
    }
}
