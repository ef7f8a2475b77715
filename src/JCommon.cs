using System;

namespace jalroVex.jrcs
{
	/// <summary>
	/// Represents an area of jalroVex common.
	/// </summary>
	public sealed class JCommon : IDisposable
	{
		/// <summary>
		/// This not-often-used constructor creates a common object from the indicated handle.
		/// </summary>
		/// <param name="handle">The common handle.</param>
		/// <param name="numvars">The number of variables in the common area.</param>
		/// <param name="conn">The connection that obtained the specified handle.</param>
		internal JCommon(int handle, int numvars, JConnection conn)
		{
			// The object takes ownership of this common handle. Dispose or the finalizer sends a
			// close request for it.
			this.handle = handle;
			this.numvars = numvars;
			this.conn = conn;
		}
		/// <summary>
		/// Discard the common.
		/// </summary>
		~JCommon()
		{
			Dispose();
		}
		/// <summary>
		/// Get a variable from common.
		/// </summary>
		/// <param name="index">The (1-based) index into the variables area.</param>
		/// <returns>A dynamic array containing the variable.</returns>
		public JDynArray GetDA(int index)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"get_dynarray", handle);
				// The index is sent as given. It is not checked against numvars here.
				req.AddParm(new JParm(index, conn.HostCharacterEncoding));
				JReply reply = conn.GetConnector().ExecuteRequest(req, 1);
				return new JDynArray(reply[0].GetString());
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
		/// Get a file handle from common.
		/// </summary>
		/// <param name="index">The (1-based) index into the variables area.</param>
		/// <returns>A jalroVex file object.</returns>
		public JFile GetFile(int index)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"get_file", handle);
				req.AddParm(new JParm(index, conn.HostCharacterEncoding));
				JReply reply = conn.GetConnector().ExecuteRequest(req, 1);
				int iHandle = reply[0].GetInt();
				// The new file object owns the returned handle and sends close for it when
				// disposed or finalized. Its Path is empty.
				return new JFile(iHandle, "", conn);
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
		/// Change a variable in common.
		/// </summary>
		/// <param name="index">The (1-based) index into the variables area.</param>
		/// <param name="dynArray">The new content for the variable.</param>
		public void SetDA(int index, JDynArray dynArray)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"set_dynarray", handle);
				req.AddParm(new JParm(index, conn.HostCharacterEncoding));
				req.AddParm(new JParm(dynArray.StringVal, conn.HostCharacterEncoding));
				conn.GetConnector().ExecuteRequest(req, 0);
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
		/// Change a variable in common to a jalroVex file handle.
		/// </summary>
		/// <param name="index">The (1-based) index into the variables area.</param>
		/// <param name="file">The jalroVex file to be used.</param>
		public void SetFile(int index, JFile file)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"set_file", handle);
				req.AddParm(new JParm(index, conn.HostCharacterEncoding));
				// file must be non-null; a null one is reported as JE_OUT_OF_MEMORY. Only its
				// handle number is sent, and the file object's own open state is not consulted.
				req.AddParm(new JParm(file.Handle, conn.HostCharacterEncoding));
				conn.GetConnector().ExecuteRequest(req, 0);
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
		/// Close a common handle.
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
				// object open, so Dispose can retry.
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
					// This is reached only when Close succeeded. After a failure the finalizer
					// stays registered and retries.
					GC.SuppressFinalize(this);
				}
			}
				// ignore any exception!!!
			catch
			{
			}
		}
		private int handle;
		private JConnection conn;
		private int numvars;
	}
}
