namespace jalroVex.jrcs {
/// <summary>
///		This class represents a CML reply from the server.
/// </summary>
sealed class JReply : JMessage
{
	private JReplyType type;
	private string message;
	private int code;

	/// <summary>
	///		Constructor for this class.
	/// </summary>
	/// <param name="type"></param>
	/// <param name="code"></param>
	/// <param name="message"></param>
	internal JReply(JReplyType type, int code, string message)
	{
		// Parsing creates the reply with code 0 and an empty message, then sets both when the stat
		// element arrives.
		this.type = type;
		this.code = code;
		this.message = message;
	}

	/// <summary>
	///		Gets the type of the reply.
	///		<p><b>This method was added for .NET Compatibility</b></p>
	/// </summary>
	/// <returns></returns>
	public JReplyType GetReplyType()
	{
		return type;
	}

	/// <summary>
	///		Gets the completion code from this reply.
	///		<p><b>This method was added for .NET Compatibility</b></p>
	/// </summary>
	/// <returns></returns>
	public int GetCode()
	{
		return code;
	}

	/// <summary>
	///		Gets the completion message from this reply.
	///		<p><b>This method was added for .NET Compatibility</b></p>
	/// </summary>
	/// <returns></returns>
	public string GetMessage()
	{
		return message;
	}

	/// <summary>
	///		Sets the completion code of this reply.
	/// </summary>
	/// <param name="code"></param>
	public void SetCode(int code)
	{
		this.code = code;
	}

	/// <summary>
	///		Sets the completion message of this reply.
	/// </summary>
	/// <param name="message"></param>
	public void SetMessage(string message)
	{
		this.message = message;
	}
  }
}
