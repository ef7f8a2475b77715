namespace jalroVex.jrcs
{
	/// <summary>
	/// The kind of message that the server sends: a reply, terminal output or a prompt.
	/// </summary>
	internal enum JReplyType
	{
		RPT_REPLY,
		RPT_OUTPUT,
		RPT_PROMPT
	}
}
