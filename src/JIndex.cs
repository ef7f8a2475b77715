using System;

namespace jalroVex.jrcs
{
	/// <summary>
	/// Represents a jalroVex secondary index. 
	/// <p>
	/// Secondary indices enable you to locate information in a table quickly. 
	/// Its values must be in a particular order (that is, the index must be sorted). 
	/// jalroVex supports a sorted list of field values, with associated record IDs in its secondary indices.      
	/// </p>
	/// </summary>
	public sealed class JIndex : IDisposable
	{
		/// <summary>
		/// This not-often-used constructor creates an index object from the indicated handle.
		/// </summary>
		/// <param name="handle">The index handle.</param>
		/// <param name="conn">The connection that obtained the specified handle.</param>
		internal JIndex(int handle, JConnection conn)
		{
			// The object takes ownership of this index handle. Dispose or the finalizer sends a
			// close request for it.
			this.handle = handle;
			this.conn = conn;
		}
		/// <summary>
		/// Discard the index.
		/// </summary>
		~JIndex()
		{
			Dispose();
		}
		/// <summary>
		/// Select records in a secondary index.
		/// </summary>
		/// <param name="start">Select records beginning at this value.</param>
		/// <returns>A select list of record IDs.</returns>
		public JSelectList Select(String start)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"select", handle);
				req.AddParm(new JParm(start, conn.HostCharacterEncoding));
				JReply reply = conn.GetConnector().ExecuteRequest(req, 1);
				int iList = reply[0].GetInt();
				// Index selects pass true here, while file selects pass false.
				return new JSelectList(iList, true, conn);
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
		/// <summary>
		/// Select all records in a secondary index.
		/// </summary>
		/// <returns>A select list of record IDs.</returns>
		public JSelectList Select()
		{
			return Select("");
		}
		/// <summary>
		/// Close an index handle.
		/// </summary>
		public void Close()
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"close", handle);
				conn.GetConnector().ExecuteRequest(req, 0);
				// conn is cleared only after the close request returns. A failed close leaves the
				// object open for another attempt.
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
		//
		// local functions
		//
		private void CheckConnection()
		{
			if(conn == null)
			{
				throw new JException(JErrorConstants.JE_OBJECT_ALREADY_RELEASED);
			}
		}
		/// <summary>
		/// Releases resources before object goes out of scope.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if(conn != null)
				{
					Close();
					// This is reached only when Close succeeded. A failure leaves the finalizer
					// registered to retry.
					GC.SuppressFinalize(this);
				}
			}
				// ignore any exception!!!
			catch
			{
			}
		}
		private JConnection conn;
		private int handle = -1;
	}
}
