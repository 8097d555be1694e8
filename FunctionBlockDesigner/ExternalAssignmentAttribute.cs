using System;

namespace FunctionBlockDesigner
{
	/// <summary>
	/// Marks a pin property that is assigned outside its block's level, on the enclosing page: the
	/// property editor shows its assignment without editing it.
	/// </summary>
	public sealed class ExternalAssignmentAttribute : System.Attribute
	{
		public ExternalAssignmentAttribute() { }
	}
}
