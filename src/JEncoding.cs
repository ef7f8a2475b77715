namespace jalroVex.jrcs
{
	/// <summary>
	/// How a data value is encoded on the wire; the order matches JRequest's encTypes.
	/// </summary>
	internal enum JEncoding
	{
		ET_ESCAPED = 0,
		ET_BASE64 = 1,
		ET_ENCRYPTED = 2
	}
}
