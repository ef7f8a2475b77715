namespace jalroVex.jrcs
{
	/// <summary>
	///		Handles the terminal input and output of commands run on the server.
	/// </summary>
	public interface JIOHandler
	{
		/// <summary>
		///		Reads an answer to a prompt from the server.
		/// </summary>
		/// <param name='maxChars'> Maximum number of characters that should be read in.</param>
		/// <returns> Read in data.</returns>
		string Input(int maxChars);

		/// <summary>
		///		Outputs data sent by the server.
		/// </summary>
		/// <param name='chars'></param>
		void Output(string chars);

		/// <summary>
		///		Gets the terminal type of the client.
		/// </summary>
		string TermType
		{
			get;
		}
	}
}
