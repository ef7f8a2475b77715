// Stand-in for the host database system that a jalroVex jrcs server runs on: one client
// connection, reading its requests, carrying out their functions and writing the replies.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using jalroVex.jrcs;
using Org.Mentalis.Security.Cryptography;

namespace JrcsServer
{
	/// <summary>
	/// One connection: its sign-in, its encryption and its handles.
	/// </summary>
	internal sealed partial class Session
	{
		private static readonly Encoding HostEncoding = Encoding.GetEncoding(1252);
		private static readonly string[] None = new string[0];

		private Server server;
		private NetworkStream stream;
		private StreamReader input;
		private Account account;
		private int port;
		private bool closing;

		// The key agreed by auth_init decodes encrypted values; once data encryption is agreed
		// it also encrypts every reply after the one to auth_init.
		private JEncoder key;
		private bool encryptData;
		private JEncoder dataKey;

		internal Session(Server server, Socket socket)
		{
			this.server = server;
			stream = new NetworkStream(socket, true);
			input = new StreamReader(stream, new UTF8Encoding(false));
		}

		internal void Run()
		{
			try
			{
				string text;
				while (!closing && (text = ReadMessage()) != null)
				{
					string[] values = None;
					int code = 0;
					string message = "";
					try
					{
						XElement request = XDocument.Parse(text, LoadOptions.PreserveWhitespace).Root;
						values = Dispatch((int)request.Element("obj"), (string)request.Element("cmd"), Values(request));
					}
					catch (JException e)
					{
						code = (int)e.Code;
						message = e.Message;
					}
					Send("reply", code, message, values);
					if (encryptData)
					{
						dataKey = key;
					}
				}
			}
			catch (Exception)
			{
				// The client went away, or sent what the stand-in cannot read: the session ends.
			}
			finally
			{
				if (account != null)
				{
					lock (account)
					{
						account.UnlockAll(this, null);
					}
				}
				stream.Close();
			}
		}

		/// <summary>
		/// Reads one message, up to and including its closing jcml tag; null at the end of input.
		/// </summary>
		private string ReadMessage()
		{
			StringBuilder text = new StringBuilder();
			int c;
			while ((c = input.Read()) >= 0)
			{
				text.Append((char)c);
				if (c == '>' && text.Length >= 7 && text.ToString(text.Length - 7, 7) == "</jcml>")
				{
					return text.ToString();
				}
			}
			return null;
		}

		/// <summary>
		/// The message's data values, decoded as their enc attributes say.
		/// </summary>
		private string[] Values(XElement message)
		{
			List<string> values = new List<string>();
			foreach (XElement data in message.Elements("data"))
			{
				JEncoder decoder;
				switch ((string)data.Attribute("enc"))
				{
					case "esc":
						decoder = JEscapedEncoder.GetEncoder();
						break;
					case "base64":
						decoder = JalroVex64Encoder.GetEncoder();
						break;
					case "enc":
						decoder = key;
						break;
					default:
						decoder = null;
						break;
				}
				if (decoder == null)
				{
					throw new JException(JErrorConstants.JE_PARSE_INVALID_ENCODING);
				}
				values.Add(new JParm(decoder.Decode(data.Value), HostEncoding).GetString());
			}
			return values.ToArray();
		}

		/// <summary>
		/// Writes one message: a reply, terminal output or a prompt.
		/// </summary>
		private void Send(string type, int code, string message, IList<string> values)
		{
			StringBuilder xml = new StringBuilder();
			xml.Append("<jcml type=\"").Append(type).Append("\"><stat id=\"").Append(code).Append("\">");
			xml.Append(SecurityElement.Escape(message)).Append("</stat>");
			foreach (string value in values)
			{
				JParm parm = new JParm(value, HostEncoding);
				if (dataKey != null)
				{
					parm.Encoder = dataKey;
				}
				xml.Append("<data enc=\"").Append(dataKey != null ? "enc" : "esc").Append("\">");
				xml.Append(parm.ToString()).Append("</data>");
			}
			xml.Append("</jcml>");
			byte[] bytes = Encoding.UTF8.GetBytes(xml.ToString());
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Carries out one function on the object with the given handle.
		/// </summary>
		private string[] Dispatch(int handle, string function, string[] args)
		{
			if (handle == 0 && function == "auth_init")
			{
				return AuthInit(args);
			}
			if (handle == 0 && function == "open")
			{
				return Open(args);
			}
			if (account == null)
			{
				throw new JException(JErrorConstants.JE_REQUEST_INVALID);
			}
			if (handle != 0)
			{
				lock (account)
				{
					return DispatchObject(handle, function, args);
				}
			}
			switch (function)
			{
				case "close":
					closing = true;
					return None;
				case "get_date":
					return One(Conversions.Today());
				case "get_time":
					return One((int)DateTime.Now.TimeOfDay.TotalSeconds);
				case "get_version":
					return One("jrcs stand-in" + JDynArray.AM + "1.0");
				case "iconv":
					return One(Conversions.Convert(Arg(args, 0), Arg(args, 1), true));
				case "oconv":
					return One(Conversions.Convert(Arg(args, 0), Arg(args, 1), false));
				case "execute":
					return Execute(args, false);
				case "execute_and_store":
					return Execute(args, true);
				case "call":
					return Call(args);
			}
			lock (account)
			{
				string[] values = DataFunction(function, args) ?? TransactionFunction(function, args);
				if (values != null)
				{
					return values;
				}
			}
			throw new JException(JErrorConstants.JE_INVALID_FUNCTION_CALL);
		}

		/// <summary>
		/// Agrees the encryption levels and a key with Diffie-Hellman on the client's own group.
		/// </summary>
		private string[] AuthInit(string[] args)
		{
			if (!server.Encryption)
			{
				throw new JException(JErrorConstants.JE_INVALID_FUNCTION_CALL);
			}
			int levels = IntArg(args, 1);
			int agreed = ((levels & 0xFF) > 0 ? 1 : 0) | ((levels & 0xFF00) > 0 ? 0x100 : 0);
			DiffieHellmanManaged exchange = new DiffieHellmanManaged(JConnection.encModulus, JConnection.encGenerator, 512);
			byte[] shared = Pad(exchange.DecryptKeyExchange(Convert.FromHexString(Arg(args, 0))));
			key = new JEncryptedEncoder(SHA256.HashData(shared));
			encryptData = (agreed & 0x100) != 0;
			return new string[] { Convert.ToHexString(Pad(exchange.CreateKeyExchange())).ToLowerInvariant(), agreed.ToString() };
		}

		/// <summary>
		/// Left-pads a number to the 64 bytes of the group.
		/// </summary>
		private static byte[] Pad(byte[] number)
		{
			byte[] padded = new byte[64];
			Array.Copy(number, 0, padded, 64 - number.Length, number.Length);
			return padded;
		}

		/// <summary>
		/// Signs in: user, password, account, then options the stand-in does not use.
		/// </summary>
		private string[] Open(string[] args)
		{
			if (Arg(args, 0) != server.User || Arg(args, 1) != server.Password)
			{
				throw new JException(JErrorConstants.JE_INVALID_LOGIN);
			}
			account = server.GetAccount(Arg(args, 2));
			port = server.NextPort();
			return One(port);
		}

		private static string[] One(object value)
		{
			return new string[] { Convert.ToString(value, CultureInfo.InvariantCulture) };
		}

		/// <summary>
		/// The value at a position; a missing one is a wrong parameter count.
		/// </summary>
		private static string Arg(string[] args, int position)
		{
			if (position >= args.Length)
			{
				throw new JException(JErrorConstants.JE_INVALID_PARM_COUNT);
			}
			return args[position];
		}

		private static int IntArg(string[] args, int position)
		{
			int value;
			if (!int.TryParse(Arg(args, position), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
			{
				throw new JException(JErrorConstants.JE_INVALID_PARM_FORMAT);
			}
			return value;
		}
	}
}
