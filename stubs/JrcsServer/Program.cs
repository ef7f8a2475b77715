// Stand-in for the host database system that a jalroVex jrcs server runs on, written from the
// client library's calls: a console program that serves the jrcs protocol on 127.0.0.1.

using System;
using System.Threading;
using jalroVex.jrcs;

namespace JrcsServer
{
	public static class Program
	{
		/// <summary>
		/// Options: --port N (0 takes a free port), --user U, --password P, --no-encryption.
		/// </summary>
		public static int Main(string[] args)
		{
			int port = JConnection.JRCS_PORT;
			string user = "";
			string password = "";
			bool encryption = true;
			for (int i = 0; i < args.Length; i++)
			{
				switch (args[i])
				{
					case "--port":
						port = int.Parse(args[++i]);
						break;
					case "--user":
						user = args[++i];
						break;
					case "--password":
						password = args[++i];
						break;
					case "--no-encryption":
						encryption = false;
						break;
					default:
						Console.Error.WriteLine("usage: JrcsServer [--port N] [--user U] [--password P] [--no-encryption]");
						return 2;
				}
			}
			Server server = new Server(port, user, password, encryption);
			server.Start();
			Console.WriteLine("Listening on 127.0.0.1 port " + server.Port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
