// Stand-in for the host database system that a jalroVex jrcs server runs on: the listener, one
// thread a connection, and the data each account keeps in memory.

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JrcsServer
{
	/// <summary>
	/// Listens on 127.0.0.1 and serves each connection on a thread of its own.
	/// </summary>
	public sealed class Server : IDisposable
	{
		private TcpListener listener;
		private Dictionary<string, Account> accounts = new Dictionary<string, Account>();
		private int lastPort;

		internal readonly string User;
		internal readonly string Password;
		internal readonly bool Encryption;

		static Server()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		/// <summary>
		/// Prepares a server that accepts one user and password.
		/// </summary>
		/// <param name="port">The port to listen on; 0 takes a free one.</param>
		/// <param name="encryption">false answers auth_init as a server without encryption.</param>
		public Server(int port, string user, string password, bool encryption)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			User = user;
			Password = password;
			Encryption = encryption;
		}

		/// <summary>
		/// The port the server listens on, once started.
		/// </summary>
		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			listener.Start();
			Thread accepter = new Thread(Accept);
			accepter.IsBackground = true;
			accepter.Start();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					Socket client = listener.AcceptSocket();
					Thread thread = new Thread(new Session(this, client).Run);
					thread.IsBackground = true;
					thread.Start();
				}
			}
			catch (Exception)
			{
				// The listener was stopped, perhaps before this thread began to accept.
			}
		}

		/// <summary>
		/// Gives each new session its port number.
		/// </summary>
		internal int NextPort()
		{
			return Interlocked.Increment(ref lastPort);
		}

		/// <summary>
		/// The data of an account, shared by all its sessions.
		/// </summary>
		internal Account GetAccount(string name)
		{
			lock (accounts)
			{
				Account account;
				if (!accounts.TryGetValue(name, out account))
				{
					account = new Account(name);
					accounts[name] = account;
				}
				return account;
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
