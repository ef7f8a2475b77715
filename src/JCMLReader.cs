namespace jalroVex.jrcs {

using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections;
using System.Net.Sockets;

/**
	*	This class is used to read in raw CML data and parse it out into JReply
	*	objects.
 */

sealed class JCMLReader
	{

	/* tag names */

	private const string TAG_JCML = "jcml";
	private const string TAG_STAT = "stat";	
	private const string TAG_DATA = "data";
	
	/* attribute names */
	
	private const string ATT_TYPE = "type";
	private const string ATT_ID = "id";
	private const string ATT_ENC = "enc";

	/* attribute values */
	
	private const string ATT_VAL_REPLY = "reply";
	private const string ATT_VAL_OUTPUT = "termout";
	private const string ATT_VAL_PROMPT = "prompt";
	private const string ATT_VAL_ESC = "esc";
	private const string ATT_VAL_BASE64 = "base64";
	private const string ATT_VAL_ENC = "enc";

	/* I/O data */

	private JEncoder encoder;
	private JReply reply;
	private JCMLStreamReader streamReader;
	private XmlTextReader reader;
	private JErrorConstants parseError;
	private JConnection conn;

	/* parser data */

	private Stack parserStack = new Stack();
	private StringBuilder stringBuf = new StringBuilder();

	/// <summary>
	///		Constructor that uses a socket as its base.
	///		<p><b>This method was added for .NET Compatibility</b></p>
	/// </summary>
	/// <param name='sock'> </param>
	/// <param name='timeout'> </param>
	/// <param name='conn'> </param>
	internal JCMLReader(Socket sock, int timeout, JConnection conn)
	{
		streamReader = new JCMLStreamReader(new JSocketStream(sock, timeout));
		this.conn = conn;
	}
  
	/// <summary>
	///		Start Element method - Called by outer SAX parser to start a new parser state.
	/// </summary>
	/// <param name="tagName"></param>
	private void StartElement(string tagName)	
	{
		// After the first error, later tags are skipped, and GetNextReply throws once the current
		// node is done.
		if (parseError != 0) {
			return;
		}
		ParserState state = null;
		if (tagName.Equals(TAG_JCML)) {
			state = new JCMLState(this);
		} else if (tagName.Equals(TAG_STAT)) {
			state = new STATState(this);
		} else if (tagName.Equals(TAG_DATA)) {
			state = new DATAState(this);
		} else {
			parseError = JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT;
		}
		// Text is collected per element, so only text after the latest start tag reaches EndState.
		if (stringBuf.Length > 0) {
			stringBuf.Remove(0, stringBuf.Length);
		}
		try {
			state.StartState(reader);
		} catch (JException e) {
			parseError = e.Code;
		}
		// Pushed even when StartState failed, so the stack depth stays in step with the open tags.
		parserStack.Push(state);
	}

	/// <summary>
	///		EndElement method - Called by outer SAX parser to end a parser state.
	/// </summary>
	/// <param name="tagName"></param>
	private void EndElement(string tagName)
	{
		if (parseError != 0) {
			return;
		}
		ParserState state = null;
		try {
			if (tagName.Equals(TAG_JCML)) {
				state = (JCMLState)parserStack.Peek();
			} else if (tagName.Equals(TAG_STAT)) {
				state = (STATState)parserStack.Peek();
			} else if (tagName.Equals(TAG_DATA)) {
				state = (DATAState)parserStack.Peek();
			} else {
				parseError = JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT;
			}
		} catch {
			parseError = JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT;
		}
		if (state == null) {
			parseError = JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT;
		}
		try {
			state.EndState();
		} catch (JException e) {
			parseError = e.Code;
		}
		parserStack.Pop();
	}

	/// <summary>
	///		Skips what is left of a failed reply, up to and including its closing tag, and clears the
	///		end mark so that the next reply can be read.
	/// </summary>
	private void FindDocStart()
	{
		char[] rest = new char[1024];
		while (streamReader.Read(rest, 0, rest.Length) > 0)
		{
		}
		streamReader.Reset();
	}

	/// <summary>
	///		Get the next reply by parsing the stream.
	/// </summary>
	/// <returns></returns>
	public JReply GetNextReply()
	{
		// A new XmlTextReader is built for each reply over the same stream reader, which resumes
		// just after the previous </jcml>.
		reply = null;
		parserStack.Clear();
		try {
			//	If the last call to this method did not complete successfully, jump ahead to the next element.
			
			if (parseError != 0) {
				FindDocStart();
			}
			reader = new XmlTextReader(streamReader);
			
			parseError = JErrorConstants.JE_NO_ERROR;
			bool end = false;
			do {
				if (!reader.Read()) {
					// Input ended before the reply closed: returns what was built so far, or null
					// when no jcml tag was seen.
					return reply;
				}
				switch (reader.NodeType) {
					case XmlNodeType.Element:
						{
							StartElement(reader.Name);
							// A self-closing element gives no EndElement node, so it ends here.
							if (reader.IsEmptyElement) {
								EndElement(reader.Name);
							}
							break;
						}

					case XmlNodeType.EndElement:
						{
							EndElement(reader.Name);
							if (parserStack.Count == 0) {
								// An empty stack means the outermost jcml has closed.
								end = true;
							} else if (reader.Name.Equals(TAG_JCML)) {
								throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
							}
							break;
						}
					
					case XmlNodeType.Text:
					case XmlNodeType.Whitespace:
					case XmlNodeType.SignificantWhitespace:
						{
							stringBuf.Append(reader.Value);
							break;
						}
					case XmlNodeType.Attribute:
						break;
				}
				if (parseError != 0) {
					throw new JException(parseError);
				}
			} while (!end);
			// The end mark is cleared here after a complete reply, and by FindDocStart after a
			// failed one.
			streamReader.Reset();
		} catch (JException e) {
			// Codes already set pass through unchanged; any other failure, such as malformed XML
			// or a failed cast, becomes an invalid reply format, whose rest the next call skips.
			// A reply that timed out is skipped too when it comes late.
			if (e.Code == JErrorConstants.JE_REQUEST_TIMED_OUT) {
				parseError = e.Code;
			}
			throw;
		} catch {
			parseError = JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT;
			throw new JException(parseError);
		}
		return reply;
	}

	public JCMLStreamReader StreamReader
	{
		get
		{
			return streamReader;
		}
	}

	internal JEncoder Encoder
	{
		set
		{
			encoder = value;
		}
		get
		{
			return encoder;
		}
	}

	/// <summary>
	///		Base class for parser states.
	/// </summary>
	abstract class ParserState
	{
		protected JCMLReader parent;

		public ParserState(JCMLReader parent)
		{
			this.parent = parent;
		}

		public abstract void StartState(XmlReader reader);
		
		public abstract void EndState();
	}

	class JCMLState : ParserState
	{
		public JCMLState(JCMLReader parent) : base(parent)
		{
		}

		public override void StartState(XmlReader reader)
		{
			// jcml must be the outermost element.
			if (parent.parserStack.Count != 0) {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			string typeStr = reader.GetAttribute(ATT_TYPE);
			if (typeStr == null) {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			JReplyType type;
			if (typeStr.Equals(ATT_VAL_REPLY)) {
				type = JReplyType.RPT_REPLY;
			} else if (typeStr.Equals(ATT_VAL_OUTPUT)) {
				type = JReplyType.RPT_OUTPUT;
			} else if (typeStr.Equals(ATT_VAL_PROMPT)) {
				type = JReplyType.RPT_PROMPT;
			} else {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			// Starts with code 0 and an empty message until stat fills them in.
			parent.reply = new JReply(type, 0, "");
		}

		public override void EndState()
		{
		}
	}


	/// <summary>
	///		Class to parse the STAT element.
	/// </summary>
	class STATState : ParserState
	{
		public STATState(JCMLReader parent) : base(parent)
		{
		}
		
		public override void StartState(XmlReader reader)
		{
			try {
				// The cast only checks that the enclosing element is jcml; its value is not used.
				JCMLState state = (JCMLState)parent.parserStack.Peek();
			} catch {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			string idStr = reader.GetAttribute(ATT_ID);
			if (idStr == null) {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			int id = 0;
			try {
				// An id that is not numeric or lies outside the Int32 range becomes a format
				// error.
				id = Convert.ToInt32(idStr);
			} catch {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			parent.reply.SetCode(id);
		}

		public override void EndState()
		{
			// The message is the text gathered since stat opened.
			parent.reply.SetMessage(parent.stringBuf.ToString());
			parent.stringBuf.Remove(0, parent.stringBuf.Length);
		}
	}


	/// <summary>
	///		Class to parse the DATA element.
	/// </summary>
	class DATAState : ParserState
	{
		private JEncoding dataEnc;

		public DATAState(JCMLReader parent) : base(parent)
		{
		}

		public override void StartState(XmlReader reader)
		{
			try {
				JCMLState state = (JCMLState)parent.parserStack.Peek();
			} catch {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			string encStr = reader.GetAttribute(ATT_ENC);
			if (encStr == null) {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			if (encStr.Equals(ATT_VAL_ESC)) {
				dataEnc = JEncoding.ET_ESCAPED;
			} else if (encStr.Equals(ATT_VAL_BASE64)) {
				dataEnc = JEncoding.ET_BASE64;
			} else if (encStr.Equals(ATT_VAL_ENC)) {
				dataEnc = JEncoding.ET_ENCRYPTED;
			} else {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_ENCODING);
			}
		}

		public override void EndState()
		{
			JEncoder enc = null;
			switch (dataEnc) {
				case JEncoding.ET_ESCAPED:
					enc = JEscapedEncoder.GetEncoder();
					break;
				
				case JEncoding.ET_BASE64:
					enc = JalroVex64Encoder.GetEncoder();
					break;
				
				case JEncoding.ET_ENCRYPTED:
					// Encrypted data needs an encoder set on this reader; without one, the null
					// check below rejects it.
					enc = parent.Encoder;
					break;
			}
			if (enc == null) {
				throw new JException(JErrorConstants.JE_PARSE_INVALID_ENCODING);
			}
			byte[] data = enc.Decode(parent.stringBuf.ToString());
			parent.reply.AddParm(new JParm(data, dataEnc, parent.conn.HostCharacterEncoding));
			parent.stringBuf.Remove(0, parent.stringBuf.Length);
		}
	}
  }
}
