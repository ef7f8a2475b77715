namespace jalroVex.jrcs
{
	/// <summary>
	///		This exception class represents an exception in the jalroVex JRCS .NET client libraries. 
	///		Instances of this class are thrown by all methods if an error occurs. 
	/// </summary>
	/// <seealso cref='JConnection'/>
	/// <seealso cref='JFunction'/>
	/// <seealso cref='JRecord'/>
	/// <seealso cref='JProperties'/>
	/// <seealso cref='JJArray'/>
	/// <seealso cref='JSubroutine'/>
	/// <seealso cref='JSelectList'/>
	/// <seealso cref='JDictionary'/>
	/// <seealso cref='JSyncObject'/>
	/// <seealso cref='JCommon'/>
	/// <p><b>This class was altered to use enumerations for .NET try() constructs</b></p>
	public sealed class JException : System.ApplicationException
	{
		private JErrorConstants code;
		
		/// <summary>
		///		Constructor that accepts an error code and a message.
		///		<p><b>This method was added for .NET Compatibility</b></p>
		/// </summary>
		/// <param name='code'> Error code. </param>
		/// <param name='message'> Error message. </param>
		public JException(JErrorConstants code, string message) : base(message)
		{
			this.code = code;
		}
		
		/// <summary>
		///		Constructor that accepts an error code and makes an error message up from the server side errors
		///		<p><b>This method was added for .NET Compatibility</b></p>
		/// </summary>
		/// <param name='code'> Error code. </param>
		public JException(JErrorConstants code) : base(GetMessage(code))
		{
			// The message is looked up from the code; an unknown code gives an empty message
			// rather than an exception.
			this.code = code;
		}
		
		/// <summary>
		///		Gets the error code.
		///		<p><b>This method was added for .NET Compatibility</b></p>
		/// </summary>
		/// <returns></returns>
		public JErrorConstants Code
		{
			get
			{
				return code;
			}
		}
		
		/* helpers */
		
		private static string GetMessage(JErrorConstants code)
		{
			// Codes fall in blocks of one hundred: below 100 is server, then communication,
			// operating system, XML, parameter and encryption up to 599, and 1000 to 1099 is
			// licensing. The offset within the block indexes that block's table, so 302 gives
			// errXML[2], "Request type attribute required".
			int errCode = (int) code;
			string msg = "";
			try {
				if (errCode < 100) {
					msg = errServer[errCode];
				} else if (errCode < 200) {
					msg = errComm[errCode - 100];
				} else if (errCode < 300) {
					msg = errOS[errCode - 200];
				} else if (errCode < 400) {
					msg = errXML[errCode - 300];
				} else if (errCode < 500) {
					msg = errParm[errCode - 400];
				} else if (errCode < 600) {
					msg = errEncryption[errCode - 500];
				} else if (errCode >= 1000 && errCode < 1100) {
					msg = errLicensing[errCode - 1000];
				}
			} catch {
			}
			// Negative codes, codes from 600 to 999 or above 1099, and offsets past the end of a
			// table all give an empty string; the catch absorbs the out-of-range index.
			return msg;
		}

		/// <summary>
		/// The position of each entry is its code, so entry 29 is the text for code 29; entries can
		/// only be appended, never reordered or removed.
		/// </summary>
		private static string [] errServer = new string [] {
			"No error",
			"Invalid object handle",
			"Invalid number of parameters",
			"Invalid function call",
			"There is not enough memory to perform this operation",
			"Parameter format error",
			"List cannot be found",
			"Failed to finish transaction",
			"Cannot abort transaction",
			"File cannot be opened",
			"Cannot clear file data",
			"Record not found",
			"Record is not locked",
			"Record is locked by another port",
			"Read failed",
			"Invalid attribute number",
			"Write failed",
			"Cannot generate a select list",
			"Select list exhausted",
			"List cannot be saved",
			"Index cannot be opened",
			"Cannot access file or index",
			"Function is not implemented",
			"Subroutine not found or number of arguments is invalid",
			"Request invalid in this state",
			"Invalid field number",
			"Connection is already active",
			"Connection is not active",
			"Invalid timeout value",
			"Request timed out",
			"Connection closed by host",
			"Connection cannot be established",
			"Object has already been released",
			"Value not available until next element is read",
			"The username or password is incorrect",
			"Authentication failure",
			"Invalid parameter value",
			"JRCS server initialization failure",
			"Captured text exhausted",
			"Captured text could not be stored",
			"Common variable type mismatch",
			"Cannot attach common block",
			"Invalid dictionary definition",
			"Dictionary entry cannot be found"};

		/// <summary>
		/// Indexed from 100, so code 106 is "Socket read error".
		/// </summary>
		private static string [] errComm = new string [] {
			"Cannot create a socket",
			"Cannot change the blocking mode of the socket",
			"Cannot accept incoming connection",
			"Cannot duplicate socket handle",
			"Cannot force the socket into listening mode",
			"Socket wait failed",
			"Socket read error",
			"Socket write error"};

		private static string [] errOS = new string [] {
			"Memory segment is not attached",
			"Cannot create a shared memory segment",
			"Cannot attach a shared memory segment",
			"Failed to fork a handler process",
			"Failed to create thread"
			};

		private static string [] errXML = new string [] {
			"Invalid request type",
			"Request format is invalid",
			"Request type attribute required",
			"Invalid encoding type",
			"XML parser failed to initialize",
			"Invalid byte order specification",
			"Invalid reply received from the host"};

		private static string [] errParm = new string [] {
			"Error parsing configuration settings",
			"Request denied",
			"Parameter is too long",
			};

		private static string [] errEncryption = new string [] {
			"Key agreement failed",
			"Invalid data block length",
			"Invalid combination of encryption options",
			"This server requires password encryption",
			"This server requires data encryption",
			"Timeout waiting for open request after security parameter initialization",
			"Parameter encryption required",
			"Server does not support encryption"};

		/// <summary>
		/// Only codes 1000 and 1001 have text here.
		/// </summary>
		private static string [] errLicensing = new string [] {
			"Licensing limit exceeded for specified client type",
			"License has expired"
			};
	}
}
