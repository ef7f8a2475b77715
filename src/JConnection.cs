using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Org.Mentalis.Security.Cryptography;

namespace jalroVex.jrcs
{
	/// <summary>
	/// Represents the connection to a jalroVex jrcs server.
	/// </summary>
	public class JConnection : IDisposable
	{
		#region Fields

		/// <summary>
		/// The TCP port the server uses for jrcs connection requests.
		/// </summary>
		public const int JRCS_PORT=0x20EC;

		/// <summary>
		/// The default keep-alive time, which means the connection ends as soon as the last request completes.
		/// </summary>
		public const int KEEP_ALIVE=0;

		/// <summary>
		/// This is the byte width of a 512-bit Diffie-Hellman value. Public keys and the shared
		/// secret are padded to it, so the host always receives 128 hex characters and the hash
		/// below always gets 64 bytes.
		/// </summary>
		private const int ENC_BLOCK_LEN=64;

		/// <summary>
		/// This is the Diffie-Hellman modulus (64 bytes, 512 bits). It must be the same one the
		/// server uses; with a different one, the two sides derive different shared secrets and
		/// encrypted traffic cannot be read.
		/// </summary>
		internal static byte[] encModulus=new byte[]{
			0x88, 0xa0, 0x9a, 0x7f,
			0x05, 0x2c, 0x34, 0x5a, 
			0xe1, 0xec, 0xd5, 0x4d,
			0x62, 0xe8, 0x50, 0x56,
			0x91, 0xf6, 0xa6, 0xc8,
			0x1c, 0x78, 0x13, 0xde,
			0xf2, 0x20, 0xf2, 0xda,
			0xbc, 0xad, 0x59, 0x23,
			0x66, 0xf5, 0xfb, 0x78,
			0x9b, 0xbb, 0x47, 0x77,
			0x83, 0x69, 0xe4, 0x41,
			0x69, 0xe7, 0x5a, 0xe6,
			0x72, 0x46, 0x72, 0xee,
			0x8b, 0x14, 0x90, 0x6e,
			0x04, 0xef, 0xbd, 0x4c,
			0xf5, 0x84, 0xd4, 0x15,
		};

		/// <summary>
		/// This generator is paired with encModulus in the key exchange and is bound by the same
		/// rule: it must agree with the server.
		/// </summary>
		internal static byte[] encGenerator=new byte[]{
			0x00, 0x90, 0x03, 0xfd,
			0x97, 0xbe, 0x80, 0x86, 
			0x11, 0x2c, 0xf8, 0x64,
			0x1c, 0xa0, 0x75, 0x6b,
			0x83, 0xea, 0x84, 0x89,
			0xcb, 0xbd, 0xcc, 0x8c,
			0x0e, 0xbd, 0x5d, 0x2e,
			0xdc, 0x24, 0xab, 0x2a,
			0x8c, 0xf4, 0x45, 0xf1,
			0xed, 0x32, 0x6c, 0x00,
			0x9a, 0xc5, 0x0a, 0x93,
			0x62, 0x42, 0x47, 0x79,
			0xd5, 0x3e, 0x32, 0x83,
			0x0b, 0xb0, 0xfc, 0xf8,
		    0xa6, 0xe1, 0x7c, 0x06,
			0xa3, 0xa2, 0x66, 0x15
		};

		private int port;
		private uint keepAlive;
		private JConnector connector = null;

		private JIOHandler ioHandler = new JDefaultIOHandler();
		private int timeout = -1;
		private Encoding charEnc = Encoding.GetEncoding(1252);

		private JEncryptionLevel passwordEncryptionLevel=JEncryptionLevel.ENC_SUPPORTED;
		/// <summary>
		/// Gets or sets the level at which the connection will use password encryption.
		/// <para>If the TCP/IP connection between the client and server is untrustworthy
		/// when sending the user password, then it can be encrypted. Note that doing so might
		/// require that the server undertake a small amount of work, and so impact its performance slightly.</para>
		/// <para>This property can only be set before connecting,
		/// otherwise setting it throws a <see cref="JException"/> with <c>JErrorConstants.JE_REQUEST_INVALID</c>
		/// </para>			
		/// </summary>
		public JEncryptionLevel PasswordEncryptionLevel 
		{
			set 
			{
				if (connector != null)	
				{
					throw new JException(JErrorConstants.JE_REQUEST_INVALID);
				}
				else if (dataEncryptionLevel != JEncryptionLevel.ENC_OFF && value == JEncryptionLevel.ENC_OFF)
				{
					throw new JException(JErrorConstants.JE_INVALID_ENC_OPTION_COMBINATION);
				}
				else
				{
					this.passwordEncryptionLevel=value;
				}
			}
			get 
			{
				return this.passwordEncryptionLevel;
			}
		}

		private JEncryptionLevel dataEncryptionLevel=JEncryptionLevel.ENC_SUPPORTED;
		/// <summary>
		/// Gets or sets the level at which the connection will use data encryption.
		/// <para>If the TCP/IP connection between the client and server is untrustworthy
		/// when sending commands and data, then it can be encrypted. Note that doing so
		/// might require that the server undertakes more work, and so impact its 
		/// performance noticeably.</para>
		/// <para>This property can only be set before connecting,
		/// otherwise setting it throws a <see cref="JException"/> with <c>JErrorConstants.JE_REQUEST_INVALID</c>
		/// </para>			
		/// </summary>
		public JEncryptionLevel DataEncryptionLevel 
		{
			set 
			{
				if (connector != null)	
				{
					throw new JException(JErrorConstants.JE_REQUEST_INVALID);
				}
				else if (passwordEncryptionLevel == JEncryptionLevel.ENC_OFF && value != JEncryptionLevel.ENC_OFF)
				{
					throw new JException(JErrorConstants.JE_INVALID_ENC_OPTION_COMBINATION);
				}
				else
				{
					this.dataEncryptionLevel=value;
				}
			}
			get 
			{
				return this.dataEncryptionLevel;
			}
		}


		/// <summary>
		/// Gets or sets the host character encoding used, including file paths and call names.
		/// The character encoding determines how characters are interpreted when
		/// converted to and from the <see cref="System.String"/> type.
		/// <para>By default, this is CP-1252, a standard used for English language OS installations in the US.
		/// The <see cref="System.Text.Encoding"/> class provides encodings for other
		/// code sets.</para>
		/// </summary>
		public Encoding HostCharacterEncoding
		{
			set
			{
				// A null value resets the encoding to the code page 1252 default.
				if (value == null)
					charEnc=Encoding.GetEncoding(1252);
				else
					charEnc=value;
			}
			get
			{
				return charEnc;
			}
		}
		#endregion

		#region ctor and finaliser

		/// <summary>
		/// Initialises a new instance of the <see cref="JConnection"/> class.  
		/// <para>Once created, the connection provides access to all the functions a client might use to connect to a jalroVex jrcs server.</para>
		/// <para>
		/// See the overview for an example of how to connect.</para>
		/// </summary>
		public JConnection()
		{
		}

		// The default host encoding, code page 1252, is there only once the code-pages provider is
		// registered.
		static JConnection()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		// Finalizer just calls Dispose
		~JConnection()
		{
			Dispose();
		}
		#endregion

		#region Methods

		/// <summary>
		/// Gets the TCP port that the connection is using.
		/// </summary>
		public int Port
		{ 
			get
			{
				// This throws JE_CONN_NOT_ACTIVE before Open, so the port can only be read from a
				// live connection.
				GetConnector();
				return port;
			}
		}

	    /// <summary>
	    /// Gets or sets the connection keep-alive time.
	    /// <para>This setting is the time (in minutes), after the last request completes,
	    /// that the client will wait before terminating the connection.  Default value
	    /// is <c>JConnection.KEEP_ALIVE</c>, which means zero time, so the
	    /// connection will end as soon as the last request completes.  Note that use of this
	    /// property makes it easy to use the same socket (and so the same server sub-process)
	    /// for multiple requests rather than the one mentioned in the overview.</para>
	    /// </summary>
	    public uint KeepAlive
	    {
		    set
		    {
				// This is read only when Open creates the connector, so it must be set before Open
				// to take effect.
				keepAlive=value;
		    }
		    get
		    {
			    return keepAlive;
		    }
	    }

		/// <summary>
		/// This writes two lowercase hex digits per byte, so {0x0a, 0xff} becomes "0aff". The
		/// output length is always twice the input length, which is the form HexToByteArray reads
		/// back.
		/// </summary>
		private static string ByteArrayToHex(byte[] input)
		{
			StringBuilder s=new StringBuilder(2*input.Length);
			for(int i=0; i<input.Length; ++i)
			{
				string h=input[i].ToString("x2");
				s.Append(h);
			}
			return s.ToString();
		}


		// returns decoded byte array
		private static byte[] HexToByteArray(string input)
		{
			// Each byte takes two characters, so "0a1f" yields {0x0a, 0x1f}. An empty string
			// yields an empty array.
			if (input.Length%2 !=0)
			{
				// even number expected
				throw new JException(JErrorConstants.JE_INVALID_DATA_BLOCK_LENGTH);
			}
			MemoryStream encoded=new MemoryStream();
			for(int i=0;i<input.Length;i+=2)
			{
				string s=input.Substring(i,2);
				try
				{
					byte b=Byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
					encoded.WriteByte(b);
				}
				catch (FormatException)
				{
					// A pair that is not hex is reported as a parameter format error, not as a
					// FormatException.
					throw new JException(JErrorConstants.JE_INVALID_PARM_FORMAT);
				}
			}
			return encoded.ToArray();
		}

		/// <summary>
		/// This left-pads with zeros, or keeps the trailing bytes when the input is longer, which
		/// preserves the numeric value of a big-endian integer. A 62-byte input lands at offset 2,
		/// after two zero bytes. A 66-byte input loses its first 2 bytes and keeps the last 64. An
		/// input of the exact size is returned as the same array, not a copy.
		/// </summary>
		private static byte[] PadArray(byte[] array, int size)
		{
			if (array.Length==size)
			{
				return array;
			}
			byte[] padded=new byte[size];
			Array.Copy(	array, Math.Max(0,array.Length-size), 
						padded, Math.Max(0,size-array.Length), 
				        Math.Min(array.Length,size));
			return padded;
		}

		/// <summary>
		/// Opens a connection to the active jrcs server.
		/// </summary>
		/// <param name="hostName">The name or Internet Protocol (IP) address of the host server.</param>
		/// <param name="portNumber">The port number on the host server to connect to.</param>
		/// <param name="userName">The user name for the server request.</param>
		/// <param name="password">The password for the server request.</param>
		/// <param name="account">The account in which to execute the server request.</param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_ALREADY_ACTIVE</c>
		/// if the connection is already open.</exception>
		public void Open(string hostName, int portNumber, string userName, string password, string account)
		{
			// A second Open on a live connection is refused, not reconnected.
			if (connector != null)
			{
				throw new JException(JErrorConstants.JE_CONN_ALREADY_ACTIVE);
			}
			try 
			{
				bool passwordEncrypted=false;
				bool dataEncrypted=false;

				// This local hides the HostCharacterEncoding field. The handshake and the open
				// request (user, password, account) are therefore always encoded in code page
				// 1252, whatever the property is set to.
				Encoding charEnc=Encoding.GetEncoding(1252);

				// Create and connect to the jrcs server
				connector = new JConnector(ioHandler, timeout, KeepAlive, this);
				connector.OpenConnection(hostName, portNumber);

				// This section negotiates the encryption for the connection 
				// and creates the individual encrypters we use for
				// the password and data streams.  Performed if the user asks for
				// encryption, else skipped.

				if (passwordEncryptionLevel != JEncryptionLevel.ENC_OFF)
				{
					// Send auth_init request
					// This function negotiates the encryption of the connection with
					// the host.
					DiffieHellmanManaged localKeyExchange 
						= new DiffieHellmanManaged(encModulus, encGenerator, 512);
					// keys have to be 64 bytes
					byte[] localPublicKey 
						= PadArray(localKeyExchange.CreateKeyExchange(),ENC_BLOCK_LEN);
					JRequest authInitRequest 
						= new JRequest(JRequestType.RQT_REQUEST, "auth_init", 0);
					authInitRequest.AddParm(new JParm(ByteArrayToHex(localPublicKey), 
						JEncoding.ET_ESCAPED, charEnc));
					// parms are passwd and data encryption level
					authInitRequest.AddParm(new JParm((int)passwordEncryptionLevel
						| (int)dataEncryptionLevel<<8, charEnc));
					// Send auth_init request
					JReply authInitResponse=null;
					try
					{
						// send but don't encrypt auth_init request result
						authInitResponse=connector.ExecuteRequest(authInitRequest,2);
					}
					catch(JException jex)
					{
						// Only these two codes are read as a server that does not know auth_init.
						// Any other error aborts Open. When a tolerated code arrives and neither
						// level is required, authInitResponse stays null and the connection goes
						// on without encryption.
						if (jex.Code != JErrorConstants.JE_REQUEST_INVALID && jex.Code != JErrorConstants.JE_INVALID_FUNCTION_CALL)
						{
							throw jex;
						}
						else
						{
							if ( passwordEncryptionLevel==JEncryptionLevel.ENC_REQUIRED
							  || dataEncryptionLevel==JEncryptionLevel.ENC_REQUIRED)
							{
								throw new 
									JException(JErrorConstants.JE_SERVER_ENC_NOT_SUPPORTED);
							}
						}
					}
					// Again this is optional.  If the server can't handle 
					// encryption, we'll still carry on (but w/o encryption).
					// A little kludgey as we pick up an error that shows that 
					// the server is an earlier version that we assume isn't set up
					// to do encryption, but this demonstrates backward-compatibility
					// works at both the client and server end.
					if (authInitResponse != null)
					{
						// We keep the parsed reply and interrogate it.  At the moment we 
						// just see if what is returned might be acceptable.

						int encryptionLevel=authInitResponse[1].GetInt();
						// The reply uses the same layout as the request. Any non-zero low byte
						// means password encryption was agreed, and any non-zero second byte means
						// data encryption was agreed. For example, 0x0100 means data only.
						passwordEncrypted 
							= ((encryptionLevel & 0xFF) > 0);
						dataEncrypted 
							= ((encryptionLevel & 0xFF00) > 0);
						if (passwordEncrypted || dataEncrypted)
						{
							// value returned should represent the other's half of the key
							byte[] authInitKeyFromHost 
								= PadArray(HexToByteArray(authInitResponse[0].GetString()),ENC_BLOCK_LEN);
							// which we can transform
							byte[] sharedKey 
								= PadArray(localKeyExchange.DecryptKeyExchange(authInitKeyFromHost),ENC_BLOCK_LEN);
							// create an encoder that can encrypt.
							SHA256 sha256=new SHA256Managed();
							// SHA-256 turns the 64-byte secret into the 32-byte key given to
							// JEncryptedEncoder.
							byte[] passwordCryptoKey 
								= sha256.ComputeHash(sharedKey,0,sharedKey.Length);
							// use an encrypted encoder to encrypt the password
							JEncryptedEncoder encoder=new JEncryptedEncoder(passwordCryptoKey);
							// The encoder is installed before the open request is built, so the
							// password sent in that request is encrypted whenever either level was
							// agreed.
							connector.Encoder=encoder;
						}
					}
					// A required encryption level must have been agreed by the
					// server before the password or any data is sent.
					if ( (passwordEncryptionLevel==JEncryptionLevel.ENC_REQUIRED && !passwordEncrypted)
					  || (dataEncryptionLevel==JEncryptionLevel.ENC_REQUIRED && !dataEncrypted))
					{
						throw new 
							JException(JErrorConstants.JE_SERVER_ENC_NOT_SUPPORTED);
					}
				}

				// The order of the open parameters is fixed by the server: user, password,
				// account, an empty string, the terminal type "vt100", then 1.
				JRequest openRequest = new JRequest(JRequestType.RQT_REQUEST, "open", 0);
				openRequest.AddParm(new JParm(userName, charEnc));
				openRequest.AddParm(new JParm(password, charEnc));
				openRequest.AddParm(new JParm(account, charEnc));
				openRequest.AddParm(new JParm("", charEnc));
				openRequest.AddParm(new JParm("vt100", charEnc));
				openRequest.AddParm(new JParm(1, charEnc));
				JReply openReply=connector.ExecuteRequest(openRequest);
				// The first value of the open reply is the port the server reports for this
				// connection. Port returns it.
				port = openReply[0].GetInt();
				// This runs only after the open request has gone out, so the password stays
				// covered even when data encryption was not agreed. When data encryption was
				// agreed, the encoder stays on for every later request on this connector.
				if (!dataEncrypted)
				{
					// data is not an issue, so don't encrypt it
					connector.Encoder=null;
				}
			}
			catch (JException ex)
			{
				// Any failure after the connector exists tears it down and sets it back to null,
				// so the connection reads as not open and Open can be tried again. Errors from
				// CloseConnection are swallowed so that the original exception is the one
				// rethrown.
				try
				{
					connector.CloseConnection();
				}
				catch 
				{

				}
				connector.Dispose();
				connector = null;
				throw ex;
			}
			catch
			{
				try
				{
					connector.CloseConnection();
				}
				catch
				{

				}
				connector.Dispose();
				connector = null;
				// Every non-JException failure is reported as JE_OUT_OF_MEMORY, so callers only
				// ever see JException. The other methods follow the same rule.
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Aborts a previously started transaction, usually because of error.  
		/// </summary>
		/// <param name="transText">The text associated with the transaction.</param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void AbortTransaction (string transText)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "abort_transaction", 0);
				request.AddParm(new JParm(transText, charEnc));
				GetConnector().ExecuteRequest(request, 0);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Attaches to a named block of shared (between client and host) memory.  
		/// Since the common stores of different clients are isolated from each other (even
		/// if they are in the same process on a workstation), there is no means to inadvertently
		/// interfere with other clients.
		/// </summary>
		/// <param name="numVars">The number of shared variables.</param>
		/// <param name="name">The name of the shared memory empty or <c>null</c> 
		/// for a transient, unshared block of variables.</param>
		/// <returns>A new <see cref="JCommon"/> with the specified attributes.</returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JCommon AttachCommon (int numVars, string name)
		{	
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "attach_common", 0);
				request.AddParm(new JParm(numVars, charEnc));
				// A null or empty name is left out of the request entirely, which asks for a
				// transient, unshared block.
				if (name != null && name.Length > 0)
				{
					request.AddParm(new JParm(name, charEnc));
				}
				JReply reply = GetConnector().ExecuteRequest(request, 1);
				int commonHandle = reply[0].GetInt();	
				// The handle the server returns is kept with numVars and this connection, so the
				// JCommon can make later requests.
				return new JCommon(commonHandle, numVars, this);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Attaches to a transient, unnamed block of shared memory.  
		/// Since the common stores of different clients are isolated from each other 
		/// (and this store is unnamed and so not accessible from other clients),
		/// there is no means to inadvertently interfere with other clients.
		/// </summary>
		/// <param name="numVars">The number of shared variables.</param>
		/// <returns>A new <see cref="JCommon"/> with the specified attributes.</returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JCommon AttachCommon (int numVars)
		{	
			return AttachCommon(numVars, null);
		}

		/// <summary>
		/// Call a subroutine in the server context by name, with string parameters
		/// </summary>
		/// <param name="subName">The name of the subroutine to be executed.</param>
		/// <param name="parms">An array string parameters.  
		/// <para>The parameters are passed to the subroutine, the out/in-out values
		/// are replaced by the output values.
		/// </para>
		/// </param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void Call (string subName, string [] parms)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "call", 0);
				request.AddParm(new JParm(subName, charEnc));
				// Null entries go out as empty strings. The reply must hold one value per entry,
				// and each value overwrites its array slot. A null array ends up as
				// JE_INVALID_PARM through the NullReferenceException handler.
				for (int i=0; i < parms.Length; i++)
				{
					if (parms[i] == null)
					{
						request.AddParm(new JParm("", charEnc));
					}
					else
					{
						request.AddParm(new JParm(parms[i], charEnc));
					}
				}
				JReply reply = GetConnector().ExecuteRequest(request, parms.Length);
				for (int i=0; i < parms.Length; i++)
				{
					parms[i] = reply[i].GetString();
				}
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch (NullReferenceException)
			{
				throw new JException(JErrorConstants.JE_INVALID_PARM);
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Call a subroutine in the server context by name, with no parameters
		/// </summary>
		/// <param name="subName">The name of the subroutine to be executed.</param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void Call (string subName)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "call", 0);
				request.AddParm(new JParm(subName, charEnc));
				GetConnector().ExecuteRequest(request, 0);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Call a subroutine in the server context by name, with Jade dynamic array-style parameters
		/// </summary>
		/// <param name="subName">The name of the subroutine to be executed.</param>
		/// <param name="parms">An array of <see cref="JDynArray"/> parameters.  
		/// <para>The parameters are passed to the subroutine, the out/in-out values
		/// are replaced by the output values.
		/// </para>
		/// </param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void Call (string subName, JDynArray [] parms)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "call", 0);
				request.AddParm(new JParm(subName, charEnc));
				for (int i=0; i < parms.Length; i++)
				{
					if (parms[i] == null)
					{
						request.AddParm(new JParm("", charEnc));
					}
					else
					{
						request.AddParm(new JParm(parms[i].StringVal, charEnc));
					}
				}
				JReply reply = GetConnector().ExecuteRequest(request, parms.Length);
				for (int i=0; i < parms.Length; i++)
				{
					// Null slots get a new JDynArray. Existing objects are updated in place, so
					// references the caller holds see the output.
					if (parms[i]==null)
						parms[i] = new JDynArray(reply[i].GetString());
					else
						parms[i].Assign(reply[i].GetString());
				}
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch (NullReferenceException)
			{
				throw new JException(JErrorConstants.JE_INVALID_PARM);
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Closes the existing connection to the host server.
		/// </summary>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void Close()
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "close", 0);
				GetConnector().ExecuteRequest(request, 0);
				// The connector is cleared only after both the close request and the socket close
				// succeed. If either throws, the connection still counts as open.
				connector.CloseConnection();
				connector = null;
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Gets the codepage number that is set in the active jrcs server system.
		/// </summary>
		public string CodePage
		{
		    get 
		    {
				// This always returns an empty string and never contacts the server.
				return "";
		    }
		}

		/// <summary>
		/// Gets the current date of the active jrcs server system.
		/// </summary>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public int Date
		{
		    get 
		    {
				try
				{
					JRequest request = new JRequest(JRequestType.RQT_REQUEST, "get_date", 0);
					JReply reply = GetConnector().ExecuteRequest(request,1);
					return reply[0].GetInt();
				}
				catch (JException ex)
				{
					throw ex;
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}

		    }
		}

		/// <summary>
		/// Deletes a select list by specifying its name.
		/// </summary>
		/// <param name="name">The name of the select list.</param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void DeleteList (string name)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "delete_list", 0);
				request.AddParm(new JParm(name, charEnc));
				GetConnector().ExecuteRequest(request, 0);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Commits an existing started table-level transaction. 
		/// </summary>
		/// <param name="transName">The transaction text, which will normally relate to that used at its inception.</param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void EndTransaction (string transName)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "end_transaction", 0);
				request.AddParm(new JParm(transName, charEnc));
				GetConnector().ExecuteRequest(request, 0);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}		
		/// <summary>
		/// Gets a select list.
		/// </summary>
		/// <param name="name">The name of the list to be retrieved.
		/// <para>If you specify <c>null</c> or empty, the default saved list is retrieved.</para></param>
		/// <returns>The <see cref="JSelectList"/> requested.</returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JSelectList GetList (string name)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "get_list", 0);
				request.AddParm(new JParm(name, charEnc));
				JReply reply = GetConnector().ExecuteRequest(request, 1);
				int listHandle = reply[0].GetInt();
				return new JSelectList(listHandle, false, this);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Perform an input iconversion on the supplied source string using the supplied iconversion code on the active server.
		/// <para>This is very similar to the Basic <c>ICONV()</c> function.</para>
		/// </summary>
		/// <param name="source">The source string to be iconverted.
		/// <para>If this is too long, an exception will be thrown</para></param>
		/// <param name="code">String representing the required iconversion. 
		/// Examples fragments are 'D' to convert internal to external date format, 
		/// 'MCU' to convert a string to upper case, 'MD2' to format to 2 decimal places &amp; so on.</param>
		/// <returns>The result of the conversion.</returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public string IConv(string source, string code)
		{
			return Conv("iconv", source, code);
		}

		/// <summary>
		/// Gets the version number for the active jrcs server system.
		/// </summary>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JDynArray jalroVexVersion
		{
		    get 
		    {
				try
				{
					JRequest request = new JRequest(JRequestType.RQT_REQUEST, "get_version", 0);
					JReply reply = GetConnector().ExecuteRequest(request, 1);
					return new JDynArray(reply[0].GetString());
					
				}
				catch (JException ex)
				{
					throw ex;
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
		    }
		}

		/// <summary>
		/// Gets the locale for the active client.
		/// </summary>
		public string Locale
		{
		    get 
		    {
				// This always returns an empty string and never contacts the server.
				return "";
			}
		}

		/// <summary>
		/// Perform an output oconversion on the supplied source string using the supplied oconversion code on the active server.
		/// <para>This is very similar to the Basic <c>OCONV()</c> function.</para>
		/// </summary>
		/// <param name="source">The source string to be oconverted.
		/// <para>If this is too long, an exception will be thrown</para></param>
		/// <param name="code">String representing the required oconversion. 
		/// Examples fragments are 'D' to convert internal to external date format, 
		/// 'MCU' to convert a string to upper case, 'MD2' to format to 2 decimal places &amp; so on.</param>
		/// <returns>The result of the conversion.</returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public string OConv(string source, string code)
		{
			return Conv("oconv", source, code);
		}


		/// <summary>
		/// Opens a jalroVex database file. 
		/// <para>
		/// The only file configuration supported over jrcs is a jalroVex level 9 database.  This can be
		/// a flat file (specifically a D_ and a V_ subfile, but NOT the DICT, UPGRADE or REC subfiles).
		/// It can also be an external Oracle instance.
		/// In both cases the filename passed is resolved using the VOC of the executing account in the same way
		/// that the dbcs OPEN command does.
		/// </para>
		/// </summary>
		/// <param name="fileName">The name of the file to open.</param>
		/// <returns>The <see cref="JFile"/> requested.</returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JFile OpenFile (string fileName)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "open_file", 0);
				request.AddParm(new JParm(fileName, 
                    JEncoding.ET_ESCAPED, charEnc));
				JReply reply = GetConnector().ExecuteRequest(request, 1);
				int fileHandle = reply[0].GetInt();	
				return new JFile(fileHandle, fileName, this);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Starts a table-level transaction using SET.ISOLATION. 
		/// </summary>
		/// <param name="sync">Normally <c>false</c>, but if true, the next transaction start waits until 
		/// all pending transactions are committed.</param>
		/// <param name="transText">The text associated with the transaction.</param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void StartTransaction (bool sync, string transText)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, 
                    "start_transaction", 0);
				request.AddParm(new JParm(sync ? 1 : 0, charEnc));
				request.AddParm(new JParm(transText, charEnc));
				GetConnector().ExecuteRequest(request, 0);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Gets the current time, represeted as seconds since midnight, 
		/// on the active jrcs server system.
		/// </summary>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public int Time
		{
		    get 
		    {
				try
				{
					JRequest request = new JRequest(JRequestType.RQT_REQUEST, "get_time", 0);
					JReply reply = GetConnector().ExecuteRequest(request,1);
					return reply[0].GetInt();
				}
				catch (JException ex)
				{
					throw ex;
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}

		    }
		}
		#endregion

		#region Utility functions

		// Conversion request, (called by either OConv or IConv function)
		private string Conv (string func, string source, string code)
		{
			try
			{
				// func is "iconv" or "oconv" and is sent as the request name.
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, func, 0);
				request.AddParm(new JParm(source, charEnc));
				request.AddParm(new JParm(code, charEnc));
				JReply reply = GetConnector().ExecuteRequest(request, 1);
				return reply[0].GetString();
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}
		// Get the connector to communicate with JalroVexCS
		internal JConnector GetConnector()
		{
			// This is the single gate that turns every request on a closed connection into
			// JE_CONN_NOT_ACTIVE.
			if (connector == null)
				throw new JException(JErrorConstants.JE_CONN_NOT_ACTIVE);
			return connector;
		}
		#endregion

		#region Process execution

		/// <summary>
		/// Executes a jalroVex command, optionally using a passed list and returning output.  
		/// If the command involves an ENTER prompt, the prompt is returned as the string field of the 
		/// <see cref="CommandOutput"/> object.
		/// </summary>
		/// <param name="command">A command to execute.
		/// <para>If there are interactive prompts, you must make sure you supply appropriate responses
		/// using the <see cref="JIOHandler.Input"/> method.</para></param>
		/// <param name="flags">Describes the output wanted
		/// from the execution.
		/// </param>
		/// <param name="passList">A <see cref="JSelectList"/> object that may be used by the command.</param>
		/// <returns>A <see cref="JExecuteResults"/> object containing
		/// the required output, or <c>null</c> if not exit code, capture buffer, or return string 
		/// was specified in the <c>flags</c> parameter, NB not <c>JExecFlags.EXEC_DEFAULT</c>.
		/// </returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JExecuteResults Execute(string command, JExecFlags flags, JSelectList passList)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "execute", 0);
				// Only the three low flag bits are sent; any higher bits are dropped.
				request.AddParm(new JParm((int)flags & 7, charEnc));	
				request.AddParm(new JParm(command, charEnc));
				if (passList != null)
					request.AddParm(new JParm(passList.Handle, charEnc));
				// One reply value is expected per set bit among 1, 2 and 4. For flags 5,
				// numResults is 2.
				int numResults = 0;
				int mask = 1;
				for(int i=0;i<3;i++)
				{
					if (((int)flags & mask) != 0)
						numResults++;
					mask <<=1;
				}
				JReply reply = GetConnector().ExecuteRequest(request, numResults);
				string captBuf=null;
				string retStr=null;
				JSelectList retList=null;
                
                // Reply values come in the order capture, return string, return list. resultCount
                // moves forward only past values that were asked for, so this order must match the
                // order the server sends.
                int resultCount = 0;
				if ((flags & JExecFlags.EXEC_GET_CAPTURE)!=0)
				{
					captBuf = reply[resultCount++].GetString();
				}
				if ((flags & JExecFlags.EXEC_GET_RETURNSTRING)!=0)
				{
					retStr = reply[resultCount++].GetString();
				}
				if ((flags & JExecFlags.EXEC_GET_RETURNLIST)!=0)
				{
					int listHandle = reply[resultCount++].GetInt();
					retList = new JSelectList(listHandle, false, this);
				}
				// The capture is returned as a string here. ExecuteAndStore returns a JCapture
				// handle in the second slot instead.
				return new JExecuteResults(captBuf,null,retStr,retList);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Executes a jalroVex command, optionally using a passed list &amp; returning output.  
		/// If the command involves an ENTER prompt, the prompt is returned as the string field of the 
		/// <see cref="CommandOutput"/> object.
		/// </summary>
		/// <param name="command">A command to execute.
		/// <para>If there are interactive prompts, you must make sure you supply appropriate responses
		/// using the <see cref="JIOHandler.Input"/> method.</para></param>
		/// <param name="flags">Describes the output wanted
		/// from the execution.
		/// </param>
		/// <returns>A <see cref="JExecuteResults"/> object containing
		/// the required output, or <c>null</c> if not exit code, capture buffer, or return string 
		/// was specified in the <c>flags</c> parameter, NB not <c>JExecFlags.EXEC_DEFAULT</c>.
		/// </returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JExecuteResults Execute(string command, JExecFlags flags)
		{
			return Execute(command, flags, null);
		}

		/// <summary>
		/// Executes a jalroVex command, displaying any output on the calling process's
		/// jexec output stream.  
		/// If the command involves an ENTER prompt, the prompt is sent to the 
		/// jexec output stream and you need to
		/// implement <see cref="JIOHandler.Input"/> to supply a response
		/// </summary>
		/// <param name="command">A command to execute.
		/// <para>If there are interactive prompts, you must make sure you supply appropriate responses
		/// using the <see cref="JIOHandler.Input"/> method.</para></param>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public void Execute(string command)
		{
			Execute (command, JExecFlags.EXEC_DEFAULT, null);

		}

		/// <summary>
		/// Executes a jalroVex command, optionally using a passed list &amp; returning output.  
		/// If the command involves an ENTER prompt, the prompt is returned as the string field of the 
		/// <see cref="CommandOutput"/> object.  If the output is very large and hence objectionable 
		/// (e.g. a SELECT of a very large file), at the expense of system resources the output is returned
		/// in blocks, rather than in its entirety.  You may then go on to retrieve the blocks from the
		/// JCapture object returned.
		/// </summary>
		/// <param name="command">A command to execute.
		/// <para>If there are interactive prompts, you must make sure you supply appropriate responses
		/// using the <see cref="JIOHandler.Input"/> method.</para></param>
		/// <param name="flags">Describes the output wanted
		/// from the execution.
		/// </param>
		/// <param name="passList">A <see cref="JSelectList"/> object that may be used by the command.</param>
		/// <param name="blockSize">The size of the blocks that should be returned, defaults to 2048.</param>
		/// <returns>A <see cref="JExecuteResults"/> object containing
		/// the required output, or <c>null</c> if not exit code, capture buffer, or return string 
		/// was specified in the <c>flags</c> parameter, NB not <c>JExecFlags.EXEC_DEFAULT</c>.
		/// </returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JExecuteResults ExecuteAndStore (string command, 
			JExecFlags flags, JSelectList passList, int blockSize)
		{
			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST, "execute_and_store", 0);
				// The AND binds tighter than the OR, so the low three flag bits are kept and the
				// capture bit is always added. The server therefore always returns a capture
				// handle.
				request.AddParm(new JParm((int)flags & 7 | (int)JExecFlags.EXEC_GET_CAPTURE, charEnc));	
				request.AddParm(new JParm(command, charEnc));
				if (passList != null)
				{
					request.AddParm(new JParm(passList.Handle, charEnc));
				}
				// The count starts at 1 for the forced capture handle, and the loop looks only at
				// bits 2 and 4, so capture is not counted twice. For flags 2 | 4, numResults is 3.
				int numResults = 1;
				int mask = 2;
				for(int i=1;i<3;i++)
				{
					if (((int)flags & mask) != 0)
						numResults++;
					mask <<=1;
				}
				JReply reply = GetConnector().ExecuteRequest(request, numResults);
				JCapture captBuf=null;
				string retStr=null;
				JSelectList retList=null;
				int resultCount = 0;
				// The capture handle always comes first, as the request always asks for it.
				int captureHandle = reply[resultCount++].GetInt();
				captBuf = new JCapture(captureHandle, this);
				// The block size is only stored on the JCapture; 2048 is the default from the
				// shorter overload.
				captBuf.BlockSize = blockSize;
				if ((flags & JExecFlags.EXEC_GET_RETURNSTRING)!=0)
				{
					retStr = reply[resultCount++].GetString();
				}
				if ((flags & JExecFlags.EXEC_GET_RETURNLIST)!=0)
				{
					int listHandle = reply[resultCount++].GetInt();
					retList = new JSelectList(listHandle, false, this);
				}
				return new JExecuteResults(null, captBuf, retStr, retList);
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Executes a jalroVex command, optionally using a passed list &amp; returning output.  
		/// If the command involves an ENTER prompt, the prompt is returned as the string field of the 
		/// <see cref="CommandOutput"/> object.  If the output is very large and hence objectionable 
		/// (e.g. a SELECT of a very large file), at the expense of system resources the output is returned
		/// in blocks, rather than in its entirety.  You may then go on to retrieve the block from the
		/// JCapture object returned.
		/// </summary>
		/// <param name="command">A command to execute.
		/// <para>If there are interactive prompts, you must make sure you supply appropriate responses
		/// using the <see cref="JIOHandler.Input"/> method.</para></param>
		/// <param name="flags">Describes the output wanted
		/// from the execution.
		/// </param>
		/// <param name="passList">A <see cref="JSelectList"/> object that may be used by the command.</param>
		/// <returns>A <see cref="JExecuteResults"/> object containing
		/// the required output, or <c>null</c> if not exit code, capture buffer, or return string 
		/// was specified in the <c>flags</c> parameter, NB not <c>JExecFlags.EXEC_DEFAULT</c>.
		/// </returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JExecuteResults ExecuteAndStore(string command, JExecFlags flags, JSelectList passList)
		{
			return ExecuteAndStore(command, flags, passList, 2048);
		}

		/// <summary>
		/// Executes a jalroVex command, returning output as a <see cref="JCapture"/>. 
		/// </summary>
		/// <param name="command">A command to execute.
		/// <para>If there are interactive prompts, you must make sure you supply appropriate responses
		/// using the <see cref="JIOHandler.Input"/> method.</para></param>
		/// <param name="flags">Describes the output wanted
		/// from the execution.
		/// </param>
		/// <returns>A <see cref="JExecuteResults"/> object containing
		/// the required output, or <c>null</c> if not exit code, capture buffer, or return string 
		/// was specified in the <c>flags</c> parameter, NB not <c>JExecFlags.EXEC_DEFAULT</c>.
		/// </returns>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_CONN_NOT_ACTIVE</c>
		/// if the connection is not open.</exception>		
		public JExecuteResults ExecuteAndStore(string command, JExecFlags flags)
		{
			return ExecuteAndStore(command, flags, null);
		}
		#endregion

		#region VT mode handling

		/// <summary>
		/// Gets or sets the programmer-specified object for handling input and output,
		/// including the screen and keyboard of a terminal, as well as streams to and from
		/// files, devices and the printer, but NOT the client command-line which is always
		/// the .NET console.
		/// <para>
		/// You can set this dynamically, even when a connection exists, in order
		/// to cause output to be sent to or input expected from a GUI or further remote sources
		/// (e.g. for web-systems).
		/// </para>
		/// </summary>
		/// <exception cref="JException">Thrown with <c>JErrorConstants.JE_OUT_OF_MEMORY</c>
		/// if no free memory.</exception>		
		/// <remarks>The default is the standard libraries, which, when combined with use of the default
		/// virtual terminal type named 'vt100', provides a standard text-based terminal client
		/// experience.</remarks>
		public JIOHandler TermIOHandler
		{
		    set 
		    {
				try
				{
					// A null value installs the default handler. The getter reports that default
					// as null, so setting null and reading back gives null.
					JIOHandler handler=value==null ? new JDefaultIOHandler() : value;
					// A live connector is switched over too, so the change takes effect
					// mid-connection.
					if (connector != null)
					{
						connector.TermIOHandler = handler;
					}
					ioHandler = handler;
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
			}
		    get 
		    {
				if (ioHandler is JDefaultIOHandler) return null;
				return ioHandler;
		    }
		}

		/// <summary>
		/// Gets or sets the time a client will wait after sending a request to 
		/// receive a response.
		/// <para>
		/// To turn off timeout, set the Timeout to -1.  By default
		/// this is turned off.
		/// </para>
		/// </summary>
		public int Timeout
		{
		    set 
		    {
				this.timeout = value;
				// A live connector gets the new value at once, and Open passes it to any connector
				// created later. A value of -1 means no timeout.
				if (this.connector != null)
					this.connector.Timeout = value;
		    }
		    get 
		    {
				return this.timeout;
			}
		}
	
		#endregion

		#region IDisposable
		/// <summary>
		/// Releases resources associated with the connection
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (connector != null)
				{
					// Close runs only when a connector exists, and any failure from it is
					// swallowed. SuppressFinalize is reached only if Close succeeds, so after a
					// failed close the finalizer still runs and calls Dispose again.
					Close();
					GC.SuppressFinalize(this);
				}
			}
			catch
			{
			}
		}
		#endregion
	}
}
