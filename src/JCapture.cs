/*
 * Wraps a server-side capture, identified by an integer handle, and reads it in sequential blocks
 * through requests sent over the owning connection's connector. Each member first checks that the
 * connection is still held, then builds a request that names an operation and the handle, and
 * executes it. Close sends "close" and drops the connection reference, after which every member
 * except Dispose throws JE_OBJECT_ALREADY_RELEASED.
 */
using System;

namespace jalroVex.jrcs
{
	/// <summary>
	/// JCapture class is added to effectively transfer large files or records
	/// in sequential chunks.
	/// </summary>
	public sealed class JCapture : IDisposable
	{
		internal JCapture(int handle, JConnection conn)
		{
			this.handle = handle;
			this.conn = conn;
		}

		/// <summary>
		/// Closes the server-side capture if the object was never disposed.
		/// </summary>
		~JCapture()
		{
			Dispose();
		}

		/// <summary>
		/// Used to retrieve the next block of data in the capture object from the server.
		/// </summary>
		/// <returns>Captured block of data.</returns>
		public string NextBlock()
		{
			// Any failure other than a JException is rethrown as JE_OUT_OF_MEMORY, the same as in
			// every member below.
			CheckConnection();
			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,"next_block",handle);
				JReply rpl = conn.GetConnector().ExecuteRequest(req,1);
				return rpl[0].GetString();
			}
			catch(JException e)
			{
				throw e;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		public int BlockSize
		{
			get
			{
				CheckConnection();
				try
				{
					JRequest req = new JRequest(JRequestType.RQT_REQUEST,"get_block_size",handle);
				    JReply rpl = conn.GetConnector().ExecuteRequest(req,1);
					return rpl[0].GetInt();
				}
				catch(JException e)
				{
					throw e;
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
			}
			set
			{
				CheckConnection();
				try
				{
					JRequest req = new JRequest(JRequestType.RQT_REQUEST,"set_block_size",handle);
					// The new size is sent as one parameter, encoded with the connection's host
					// character encoding.
					req.AddParm(new JParm(value,conn.HostCharacterEncoding));
					conn.GetConnector().ExecuteRequest(req,0);
				}
				catch(JException e)
				{
					throw e;
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
			}
		}

		public bool AtEnd
		{
			get
			{
				CheckConnection();
				try
				{
					JRequest req = new JRequest(JRequestType.RQT_REQUEST,"at_end",handle);
					JReply rpl = conn.GetConnector().ExecuteRequest(req,1);
					// The server reports the end state as an integer, and only 1 counts as true.
					return rpl[0].GetInt() == 1;
				}
				catch(JException e)
				{
					throw e;
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
			}
		}

		public void Rewind()
		{
			CheckConnection();
			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,"rewind",handle);
				conn.GetConnector().ExecuteRequest(req,0);
			}
			catch(JException e)
			{
				throw e;
			}
			catch
			{	
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		private void CheckConnection()
		{
			if(conn == null)
			{ throw new JException(JErrorConstants.JE_OBJECT_ALREADY_RELEASED); }
		}

		public void Close()
		{
			CheckConnection();
			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,"close",handle);
				conn.GetConnector().ExecuteRequest(req,0);
				// This is cleared only after the close request succeeds, so after a failed close a
				// later Dispose or the finalizer will try again.
				conn = null;
			}
			catch(JException e)
			{
				throw e;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		public void Dispose()
		{
			try
			{
				if(conn != null) 
				{
					// Errors from Close are swallowed so that Dispose and the finalizer never
					// throw, and finalization is suppressed only after a successful close.
					Close();
					GC.SuppressFinalize(this);
				}
			}
			catch
			{	}
		}
		
		private int handle;
		private JConnection conn;
	}
}
