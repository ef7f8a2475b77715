namespace jalroVex.jrcs
{
	/// <summary>
	/// How far a connection asks for encryption of the password or of the data.
	/// </summary>
	public enum JEncryptionLevel
	{
		ENC_OFF = 0,
		ENC_SUPPORTED = 1,
		ENC_REQUIRED = 2
	}
}
