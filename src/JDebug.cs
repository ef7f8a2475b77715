/*
 * Records traffic in three files in the temp directory: raw outgoing bytes, raw incoming bytes,
 * and a text log giving each transfer's time, file offset and byte counts. If any file fails to
 * open, all three streams end up null and both logging methods do nothing.
 */
using System;
using System.IO;

namespace jalroVex.jrcs
{

	internal class JDebug
	{
		private FileStream outS;
		private FileStream inS;
		private StreamWriter debugS;
		
		private JDebug()
		{
			try
			{
				outS = new FileStream(Path.Combine(Path.GetTempPath(), "jcml.out.log"), FileMode.Create, FileAccess.Write);
				inS = new FileStream(Path.Combine(Path.GetTempPath(), "jcml.in.log"), FileMode.Create, FileAccess.Write);
				debugS = new StreamWriter(Path.Combine(Path.GetTempPath(), "jrclient.log"), false);
			}
			catch
			{
				// Streams opened before the failure are closed, not left holding their files.
				if (outS != null)
					outS.Close();
				if (inS != null)
					inS.Close();
				outS = null;
				inS = null;
				debugS = null;
			}
		}
		
		internal void  LogOutgoing(byte[] output, int offset, int count, int sent)
		{
			// Any logging exception is swallowed, so a failed write never reaches the caller.
			try
			{
				if (outS != null)
				{
					// The offset is read before writing, so the text entry points to where this
					// chunk starts in the raw file.
					long filePos = outS.Position;
					outS.Write(output, offset, count);
					debugS.WriteLine("{0}: Sent outgoing JCML, file offset: {1}, bytes requested: {2}, bytes sent: {3}", DateTime.Now, filePos, count, sent);
					outS.Flush();
					debugS.Flush();
				}
			}
			catch
			{
			}
		}
		
		internal void  LogIncoming(byte[] input, int offset, int count, int received)
		{
			try
			{
				if (inS != null)
				{
					long filePos = inS.Position;
					// Only the bytes actually received are stored. A zero or negative count writes
					// nothing but is still logged.
					if (received > 0)
					{
						inS.Write(input, offset, received);
					}
					debugS.WriteLine("{0}: Received incoming JCML, file offset: {1}, bytes requested: {2}, bytes received: {3}", DateTime.Now, filePos, count, received);
					inS.Flush();
					debugS.Flush();
				}
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// This is null when the constructor failed to open the files.
		/// </summary>
		internal StreamWriter Log
		{
			get
			{
				return debugS;
			}
			
		}
	}
}
