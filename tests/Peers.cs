using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using JrcsServer;

namespace jalroVex.jrcs.Tests
{
	/// <summary>
	/// Starts the server stand-in in-process on a free loopback port, accepting user U, password P.
	/// </summary>
	internal static class StandIn
	{
		internal const string Host = "localhost";

		internal static Server Start(bool encryption = true)
		{
			Server server = new Server(0, "U", "P", encryption);
			server.Start();
			return server;
		}

		internal static JConnection Open(Server server, string account = "TEST")
		{
			JConnection conn = new JConnection();
			conn.Open(Host, server.Port, "U", "P", account);
			return conn;
		}
	}

	/// <summary>
	/// A peer on a free loopback port for one client: it either passes the traffic on to a server
	/// and keeps what the client sent, or answers the client's requests in turn with fixed replies.
	/// </summary>
	internal sealed class Peer : IDisposable
	{
		private TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private StringBuilder sent = new StringBuilder();

		private Peer()
		{
			listener.Start();
		}

		internal int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// The client's messages so far, split after each closing jcml tag.
		/// </summary>
		internal string[] Sent
		{
			get { lock (sent) { return sent.ToString().Split("</jcml>"); } }
		}

		internal static Peer Tap(int serverPort)
		{
			Peer peer = new Peer();
			Task.Run(() =>
			{
				Socket client = peer.listener.AcceptSocket();
				Socket server = new Socket(SocketType.Stream, ProtocolType.Tcp);
				server.Connect(IPAddress.Loopback, serverPort);
				Task.Run(() => peer.Copy(server, client, null));
				peer.Copy(client, server, peer.sent);
			});
			return peer;
		}

		internal static Peer Answer(params string[] replies)
		{
			Peer peer = new Peer();
			Task.Run(() =>
			{
				Socket client = peer.listener.AcceptSocket();
				byte[] buffer = new byte[4096];
				StringBuilder request = new StringBuilder();
				foreach (string reply in replies)
				{
					while (!request.ToString().Contains("</jcml>"))
					{
						request.Append(Encoding.UTF8.GetString(buffer, 0, client.Receive(buffer)));
					}
					request.Clear();
					client.Send(Encoding.UTF8.GetBytes(reply));
				}
			});
			return peer;
		}

		private void Copy(Socket from, Socket to, StringBuilder record)
		{
			byte[] buffer = new byte[4096];
			try
			{
				int n;
				while ((n = from.Receive(buffer)) > 0)
				{
					if (record != null)
					{
						lock (record) { record.Append(Encoding.UTF8.GetString(buffer, 0, n)); }
					}
					to.Send(buffer, 0, n, SocketFlags.None);
				}
				to.Shutdown(SocketShutdown.Send);
			}
			catch (SocketException)
			{
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
