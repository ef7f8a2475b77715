namespace jalroVex.jrcs
{
	/// <summary>
	/// The kind of message that the client sends: a request, or terminal input answering a prompt.
	/// </summary>
	internal enum JRequestType
	{
		RQT_REQUEST,
		RQT_TERMIN
	}
}
