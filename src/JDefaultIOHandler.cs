namespace jalroVex.jrcs
{
	using System;

	/// <summary>
	///		Default console-based I/O handler.
	/// </summary>
	sealed class JDefaultIOHandler : JIOHandler
	{
		internal JDefaultIOHandler()
		{
		}

		/// <summary>
		///		This method does a simple read operation from the console. 
		///		<p><b>Note: maximum length of strings is ignored by this default implementation.</b></p>
		/// </summary>
		/// <param name='maxChars'> Maximum number of characters that should be read in.</param>
		/// <returns> Read in data.</returns>
		public string Input(int maxChars)
		{
			// ReadLine drops the line ending, so one is added back; at end of input ReadLine gives
			// null and the result is just a newline.
			return Console.ReadLine() + "\n";
		}

		/// <summary>
		///		Outputs data to the console, interprets newlines.
		/// </summary>
		/// <param name='chars'></param>
		public void Output(string chars)
		{
			Console.Write(chars);
		}

		/// <summary>
		///		Gets the terminal type of the client.
		/// </summary>
		public string TermType
		{
			get
			{
				string termType = null;
				try {
					// An unset TERM and a failure while reading it both fall back to vt100.
					termType = Environment.GetEnvironmentVariable("TERM");
				} catch {
					termType = null;
				}
				if (termType == null) {
					termType = "vt100";
				}
				return termType;
			}
		}
	}
}
