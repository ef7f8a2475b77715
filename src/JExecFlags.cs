using System;

namespace jalroVex.jrcs
{
	/// <summary>
	/// The output wanted from an executed command; the reply holds the values in this order.
	/// </summary>
	[Flags]
	public enum JExecFlags
	{
		EXEC_DEFAULT = 0,
		EXEC_GET_CAPTURE = 1,
		EXEC_GET_RETURNSTRING = 2,
		EXEC_GET_RETURNLIST = 4
	}
}
