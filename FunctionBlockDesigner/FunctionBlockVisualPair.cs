namespace FunctionBlockDesigner
{
    /// <summary>
    /// Little classlet to handle pairings of function blocks and their visual counterparts for a FunctionBlockDesignCanvas instance.
    /// </summary>
    class FunctionBlockVisualPair
    {
        /// <summary>
        /// Function Block logic object
        /// </summary>
        public FunctionBlock FunctionBlock;

        /// <summary>
        /// FB visual object associated with the function block
        /// </summary>
        public FunctionBlockVisual Visual;

        /// <summary>
        /// Both references are stored as given; a null block or visual is not rejected here.
        /// </summary>
        public FunctionBlockVisualPair(FunctionBlock block, FunctionBlockVisual visual)
        {
            FunctionBlock = block;
            Visual = visual;
        }
    }
}
