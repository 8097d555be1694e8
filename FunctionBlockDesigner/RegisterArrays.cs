namespace FunctionBlockDesigner
{
    /// <summary>
    /// Register-array numbers of the Array block's properties, for [ArrayAssignment].
    /// </summary>
    public class FuncBlockProperties
    {
        public const int Output = 19;
        public const int Type = 20;
        public const int Register1 = 21;
        public const int Size = 22;
        public const int Name = 27;
    }

    /// <summary>
    /// Register-array numbers of the Pulse block's properties, named by the kind of value each
    /// array holds, for [ArrayAssignment].
    /// </summary>
    public class ftArray
    {
        public const int TextResource = 51;
        public const int Enumerated = 52;
        public const int HhMmSsTimeSpan = 53;
        public const int DigitalSource = 54;
        public const int ValueDestination = 55;
    }

    /// <summary>
    /// Debug array of each block family; the values are the blocks' own DebugArray constants.
    /// </summary>
    public enum FB_TYPE_DEBUG_ID : byte
    {
        FB_MATH_DEBUG_ID = MathFunctionBlock.DebugArray,
        FB_BIT_DEBUG_ID = BitFunctionBlock.DebugArray,
        FB_CMP_DEBUG_ID = CompareFunctionBlock.DebugArray,
        FB_PERIODIC_DEBUG_ID = PeriodicFunctionBlock.DebugArray,
        FB_ARRAY_DEBUG_ID = ArrayFunctionBlock.DebugArray,
        FB_SELECT_DEBUG_ID = SelectFunctionBlock.DebugArray,
        FB_LAG_DEBUG_ID = LagFunctionBlock.DebugArray,
        FB_LEAD_DEBUG_ID = LeadFunctionBlock.DebugArray,
        FB_QUEUE_DEBUG_ID = QueueFunctionBlock.DebugArray,
        FB_RAMP_DEBUG_ID = RampFunctionBlock.DebugArray,
        FB_PULSE_DEBUG_ID = PulseFunctionBlock.DebugArray,
        FB_LIMIT_DEBUG_ID = LimitFunctionBlock.DebugArray,
        FB_SCALE_DEBUG_ID = ScaleFunctionBlock.DebugArray
    }

    /// <summary>
    /// Application that holds the register-mapped block arrays: the Operations app.
    /// </summary>
    public enum FB_TYPE_APP_ID : byte
    {
        FB_TYPE_REGMAP = Constants.OperationsAppID
    }
}
