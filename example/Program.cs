using System;
using jalroVex.jrcs;

namespace Example
{
	/// <summary>
	/// Signs in to a jrcs server, prints its facts, converts a value both ways, lists a file it
	/// makes through a captured command and signs out.
	/// Arguments: host, port, user, password, account.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 5)
			{
				Console.Error.WriteLine("usage: example HOST PORT USER PASSWORD ACCOUNT");
				return 2;
			}
			using (JConnection conn = new JConnection())
			{
				conn.Open(args[0], int.Parse(args[1]), args[2], args[3], args[4]);
				Console.WriteLine("Port: " + conn.Port);
				int date = conn.Date;
				string shown = conn.OConv(date.ToString(), "D");
				Console.WriteLine("Date: " + date + " = " + shown + " = " + conn.IConv(shown, "D"));
				Console.WriteLine("Time: " + conn.Time);
				Console.WriteLine("Version: " + conn.jalroVexVersion.Extract(1) + " " + conn.jalroVexVersion.Extract(2));
				conn.Execute("CREATE-FILE EXAMPLE");
				using (JFile file = conn.OpenFile("EXAMPLE"))
				{
					file.Write("1", new JDynArray("one"));
					file.Write("2", new JDynArray("two"));
				}
				Console.Write(conn.Execute("LIST EXAMPLE", JExecFlags.EXEC_GET_CAPTURE).CaptureString);
				conn.Close();
			}
			return 0;
		}
	}
}
