using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace jalroVex.jrcs
{
	/// <summary>
	/// The transport of a connection: writes each request to the server's socket and reads the
	/// reply to it.
	/// </summary>
	internal sealed class JConnector : IDisposable
	{
		private JIOHandler ioHandler;
		private int timeout;
		private uint keepAlive;
		private JConnection conn;
		private Socket sock;
		private JCMLReader reader;
		private JEncoder encoder;

		internal JConnector(JIOHandler ioHandler, int timeout, uint keepAlive, JConnection conn)
		{
			this.ioHandler = ioHandler;
			this.timeout = timeout;
			// Kept as given: nothing in the protocol carries it.
			this.keepAlive = keepAlive;
			this.conn = conn;
		}

		/// <summary>
		/// Connects to the server, trying each address of the host in turn, so that "localhost"
		/// reaches a server listening on 127.0.0.1 as well as on ::1.
		/// </summary>
		/// <param name="hostName">The name or address of the host.</param>
		/// <param name="portNumber">The port the server listens on.</param>
		internal void OpenConnection(string hostName, int portNumber)
		{
			try
			{
				foreach (IPAddress address in Dns.GetHostAddresses(hostName))
				{
					Socket candidate = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
					try
					{
						candidate.Connect(address, portNumber);
						sock = candidate;
						break;
					}
					catch (SocketException)
					{
						candidate.Close();
					}
				}
			}
			catch (SocketException)
			{
			}
			if (sock == null)
			{
				throw new JException(JErrorConstants.JE_CONN_CANNOT_ESTABLISH);
			}
			reader = new JCMLReader(sock, timeout, conn);
			reader.Encoder = encoder;
		}

		/// <summary>
		/// Sends a request and returns the server's reply to it. Terminal output that comes first
		/// goes to the TermIOHandler, and each prompt is answered with its Input.
		/// </summary>
		/// <exception cref="JException">Thrown with the server's code when the reply reports an
		/// error.</exception>
		internal JReply ExecuteRequest(JRequest request)
		{
			Send(request);
			JReply reply;
			while (true)
			{
				reply = reader.GetNextReply();
				if (reply == null)
				{
					throw new JException(JErrorConstants.JE_CONN_CLOSED_BY_HOST);
				}
				if (reply.GetReplyType() == JReplyType.RPT_OUTPUT)
				{
					ioHandler.Output(reply[0].GetString());
				}
				else if (reply.GetReplyType() == JReplyType.RPT_PROMPT)
				{
					// Data 1 is the longest answer the server takes, 0 for no limit.
					JRequest answer = new JRequest(JRequestType.RQT_TERMIN, "", 0);
					answer.AddParm(new JParm(ioHandler.Input(reply[0].GetInt()), conn.HostCharacterEncoding));
					Send(answer);
				}
				else
				{
					break;
				}
			}
			if (reply.GetCode() != 0)
			{
				throw new JException((JErrorConstants)reply.GetCode(), reply.GetMessage());
			}
			return reply;
		}

		/// <summary>
		/// Sends a request and returns the server's reply to it, which must hold at least
		/// <paramref name="n"/> values.
		/// </summary>
		internal JReply ExecuteRequest(JRequest request, int n)
		{
			JReply reply = ExecuteRequest(request);
			if (reply.GetParmCount() < n)
			{
				throw new JException(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT);
			}
			return reply;
		}

		private void Send(JRequest request)
		{
			request.Encoder = encoder;
			byte[] text = Encoding.UTF8.GetBytes(request.ToString());
			reader.StreamReader.BaseStream.Write(text, 0, text.Length);
		}

		internal JEncoder Encoder
		{
			set
			{
				encoder = value;
				if (reader != null)
				{
					reader.Encoder = value;
				}
			}
		}

		internal JIOHandler TermIOHandler
		{
			set
			{
				ioHandler = value;
			}
		}

		/// <summary>
		/// The time in seconds to wait for a reply; -1 waits for ever.
		/// </summary>
		internal int Timeout
		{
			set
			{
				timeout = value;
				if (reader != null)
				{
					((JSocketStream)reader.StreamReader.BaseStream).Timeout = value;
				}
			}
		}

		/// <summary>
		/// Closes the socket; the connector cannot be used afterwards.
		/// </summary>
		internal void CloseConnection()
		{
			if (sock != null)
			{
				sock.Close();
				sock = null;
			}
		}

		public void Dispose()
		{
			CloseConnection();
		}
	}
}
