/*
 * An attribute that tags a member with an integer location, which defaults to -1 when none is
 * given.
 */
using System;

namespace FunctionBlockDesigner
{
	public sealed class ArrayAssignmentAttribute : System.Attribute
	{
		public ArrayAssignmentAttribute() : this(-1) { }
		public int Location = -1;

		public ArrayAssignmentAttribute(int iLocation)
		{
			this.Location = iLocation;
		}
	}
}
