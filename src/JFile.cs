using System;

namespace jalroVex.jrcs
{
	/// <summary>
	/// A jalroVex file object.
	/// </summary>
	public sealed class JFile : IDisposable
	{
		/// <summary>
		/// This not-often-used constructor creates a file object from the indicated handle.
		/// </summary>
		/// <param name="handle">The file handle.</param>
		/// <param name="name">The name of the file associated with the specified handle.</param>
		/// <param name="conn">The connection that obtained the specified handle.</param>
		internal JFile(int handle, string name, JConnection conn)
		{
			// The object takes ownership of this server handle: Dispose or the finalizer sends a
			// close request for it. A null conn makes every later call throw
			// JE_OBJECT_ALREADY_RELEASED.
			this.handle = handle;
			this.name = name;
			this.conn = conn;
		}
		/// <summary>
		/// Discard the file.
		/// </summary>
		~JFile()
		{
			// Dispose never throws, so finalization cannot fail here. It does nothing once the
			// handle has been closed.
			Dispose();
		}
		/// <summary>
		/// Delete all records in the file.
		/// </summary>
		public void ClearFile()
		{
			// Every public call checks this first. After a successful Close, conn is null and this
			// throws JE_OBJECT_ALREADY_RELEASED.
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"clear_file", handle);
				// No reply value is read, so the expected count is 0. Calls that read reply[0]
				// pass 1.
				conn.GetConnector().ExecuteRequest(req, 0);
			}
			catch(JException e)
			{
				// Errors raised as JException keep their own code. The catch below turns any other
				// failure, including a NullReferenceException from a null argument, into
				// JE_OUT_OF_MEMORY.
				throw e;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}
		/// <summary>
		/// Delete a record from the file.
		/// </summary>
		/// <param name="key">The record ID.</param>
		public void Delete(string key)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"delete", handle);
				req.AddParm(new JParm(key, conn.HostCharacterEncoding));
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
		/// Get the file handle of a secondary index.
		/// </summary>
		/// <param name="indexName">The name of the index.</param>
		/// <returns>A dynamic array containing the index handle and other information.</returns>
		public JDynArray GetIndex(string indexName)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"get_index", handle);
				req.AddParm(new JParm(indexName, conn.HostCharacterEncoding));
				JReply reply = conn.GetConnector().ExecuteRequest(req, 1);
				// The single reply string holds the index handle and the other information. It is
				// wrapped whole and not split here.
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
		/// Obtain a file object for an existing secondary index.
		/// </summary>
		/// <param name="indexName">The name of the index.</param>
		/// <returns>A JIndex object representing the specified index.</returns>
		public JIndex openIndex(string indexName)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"open_index", handle);
				req.AddParm(new JParm(indexName, conn.HostCharacterEncoding));
				JReply reply = conn.GetConnector().ExecuteRequest(req, 1);
				// The index gets its own server handle and shares this connection. Closing this
				// file sends close only for the file handle, so the index must be disposed on its
				// own.
				int indexHandle = reply[0].GetInt();
				return new JIndex(indexHandle, conn);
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
		/// The path name associated with the file handle opened from BASIC. 
		/// </summary>
		public string Path
		{
			get
			{
				CheckConnection();

				// This is whatever name the creator passed. File objects obtained through
				// JCommon.GetFile carry an empty name. It still throws after Close.
				return name;
			}
		}
		/// <summary>
		/// Read a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="locked">true if the record should be locked when read.</param>
		/// <param name="wait">true if the program should wait for a lock to become available.</param>
		/// <returns>A dynamic array containing the record, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray Read(string key, bool locked, bool wait)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"read", handle);
				req.AddParm(new JParm(key, conn.HostCharacterEncoding));
				// The parameters are positional: key, lock flag, wait flag. Each flag is sent as 1
				// or 0.
				req.AddParm(new JParm(locked ? 1 : 0, conn.HostCharacterEncoding));
				req.AddParm(new JParm(wait ? 1 : 0, conn.HostCharacterEncoding));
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
		/// Read a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="locked">true if the record should be locked when read.</param>
		/// <returns>A dynamic array containing the record, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray Read(string key, bool locked)
		{
			// A locking read through this overload never asks to wait.
			return Read(key, locked, false);
		}
		/// <summary>
		/// Read a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <returns>A dynamic array containing the record, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray Read(string key)
		{
			return Read(key, false, false);
		}
		/// <summary>
		/// Read an attribute of a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="attrib">The attributes to return.</param>
		/// <param name="locked">true if the record should be locked when read.</param>
		/// <param name="wait">true if the program should wait for a lock to become available.</param>
		/// <returns>A dynamic array containing the attribute, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray ReadV(string key, int attrib, bool locked, bool wait)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"readv", handle);
				req.AddParm(new JParm(key, conn.HostCharacterEncoding));
				// attrib is sent as given, with no range check on this side.
				req.AddParm(new JParm(attrib, conn.HostCharacterEncoding));
				req.AddParm(new JParm(locked ? 1 : 0, conn.HostCharacterEncoding));
				req.AddParm(new JParm(wait ? 1 : 0, conn.HostCharacterEncoding));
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
		/// Read an attribute of a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="attrib">The attributes to return.</param>
		/// <param name="locked">true if the record should be locked when read.</param>
		/// <returns>A dynamic array containing the attribute, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray ReadV(string key, int attrib, bool locked)
		{
			return ReadV(key, attrib, locked, false);
		}
		/// <summary>
		/// Read an attribute of a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="attrib">The attributes to return.</param>
		/// <returns>A dynamic array containing the attribute, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray ReadV(string key, int attrib)
		{
			return ReadV(key, attrib, false, false);
		}
		/// <summary>
		/// Release the lock on a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		public void Release(String key)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"release", handle);
				req.AddParm(new JParm(key, conn.HostCharacterEncoding));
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
		/// Release all locks on the file.
		/// </summary>
		public void ReleaseAll()
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"release_all", handle);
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
		/// Select records according to a select index.
		/// </summary>
		public JSelectList Select()
		{
			// Select and SSelect differ only in the request name passed on.
			return PerformSelect("select");
		}
		/// <summary>
		/// Select record IDs according to a select index.
		/// </summary>
		public JSelectList SSelect()
		{
			return PerformSelect("sselect");
		}
		/// <summary>
		/// Write a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="data">The contents of the record.</param>
		/// <param name="unlock">true if the record should be unlocked after the write.</param>
		public void Write(string key, JDynArray data, bool unlock)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"write", handle);
				req.AddParm(new JParm(key, conn.HostCharacterEncoding));
				// data must be non-null. A null throws NullReferenceException, which the catch-all
				// reports as JE_OUT_OF_MEMORY.
				req.AddParm(new JParm(data.StringVal, conn.HostCharacterEncoding));
				req.AddParm(new JParm(unlock ? 1 : 0, conn.HostCharacterEncoding));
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
		/// Write a record. After the call the lock is released.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="data">The contents of the record.</param>
		public void Write(string key, JDynArray data)
		{
			// The short Read overloads default to taking no lock. This overload instead releases
			// the lock after writing.
			Write(key, data, true);
		}
		/// <summary>
		/// Writes a single attribute to an existing record. 
		/// </summary>
		/// <param name="key">Specifies the record ID of the record, in which the attribute is to be written.
		///  If this ID is not unique in the file, then the shortest matching ID will be used.</param>
		/// <param name="data">The dynamic array containing the data.</param>
		/// <param name="attrib">Specifies the attribute to be written to the record.</param>
		/// <param name="unlock">Specifies that if the record is locked then the lock will be released after the write has taken place.</param>
		public void WriteV(string key, JDynArray data, int attrib, bool unlock)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"writev", handle);
				req.AddParm(new JParm(key, conn.HostCharacterEncoding));
				req.AddParm(new JParm(data.StringVal, conn.HostCharacterEncoding));
				req.AddParm(new JParm(attrib, conn.HostCharacterEncoding));
				req.AddParm(new JParm(unlock ? 1 : 0, conn.HostCharacterEncoding));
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
		/// Writes a single attribute to an existing record. 
		/// </summary>
		/// <param name="key">Specifies the record ID of the record, in which the attribute is to be written.
		///  If this ID is not unique in the file, then the shortest matching ID will be used.</param>
		/// <param name="data">The dynamic array containing the data.</param>
		/// <param name="attrib">Specifies the attribute to be written to the record.</param>
		public void WriteV(string key, JDynArray data, int attrib)
		{
			WriteV(key, data, attrib, true);
		}
		/// <summary>
		/// Read a named field of a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="field">The field name.</param>
		/// <param name="locked">true if the record should be locked when read.</param>
		/// <param name="wait">true if the program should wait for a lock to become available.</param>
		/// <returns>A dynamic array containing the field, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray ReadNamedField(string key, string field, bool locked, bool wait)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"read_named_field", handle);
				req.AddParm(new JParm(key, conn.HostCharacterEncoding));
				req.AddParm(new JParm(field, conn.HostCharacterEncoding));
				req.AddParm(new JParm(locked ? 1 : 0, conn.HostCharacterEncoding));
				req.AddParm(new JParm(wait ? 1 : 0, conn.HostCharacterEncoding));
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
		/// Read a named field of a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="field">The field name.</param>
		/// <param name="locked">true if the record should be locked when read.</param>
		/// <returns>A dynamic array containing the field, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray ReadNamedField(string key, string field, bool locked)
		{
			return ReadNamedField(key, field, locked, false);
		}
		/// <summary>
		/// Read a named field of a record.
		/// </summary>
		/// <param name="key">The record ID.</param>
		/// <param name="field">The field name.</param>
		/// <returns>A dynamic array containing the field, or null if no
		///  record with the specified ID exists.</returns>
		public JDynArray ReadNamedField(string key, string field)
		{
			return ReadNamedField(key, field, false, false);
		}
		/// <summary>
		/// Writes a single named field to an existing record. 
		/// </summary>
		/// <param name="key">Specifies the record ID of the record, in which the attribute is to be written.</param>
		/// <param name="field">The named field.</param>
		/// <param name="data">The dynamic array containing the data.</param>
		/// <param name="unlock">Specifies that if the record is locked then the lock will be released after the write has taken place.</param>
		public void WriteNamedField(string key, string field, JDynArray data, bool unlock)
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"write_named_field", handle);
				req.AddParm(new JParm(key, conn.HostCharacterEncoding));
				// The request order is key, data, field, unlock, which differs from this method's
				// parameter order. Keep it as it is when editing.
				req.AddParm(new JParm(data.StringVal, conn.HostCharacterEncoding));
				req.AddParm(new JParm(field, conn.HostCharacterEncoding));
				req.AddParm(new JParm(unlock ? 1 : 0, conn.HostCharacterEncoding));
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
		/// Writes a single named field to an existing record. 
		/// </summary>
		/// <param name="key">Specifies the record ID of the record, in which the attribute is to be written.</param>
		/// <param name="field">The named field.</param>
		/// <param name="data">The dynamic array containing the data.</param>
		public void WriteNamedField(string key, string field, JDynArray data)
		{
			WriteNamedField(key, field, data, true);
		}
		/// <summary>
		/// Close a file handle.
		/// </summary>
		public void Close()
		{
			CheckConnection();

			try
			{
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					"close", handle);
				conn.GetConnector().ExecuteRequest(req, 0);
				// conn is cleared only after the close request returns. If the request throws, the
				// object stays open, and Dispose or the finalizer will try to close it again.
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
		// support functions
		//
		private JSelectList PerformSelect(string funcName)
		{
			CheckConnection();

			try
			{
				// funcName is "select" or "sselect". The reply holds a list handle. File selects
				// pass false to JSelectList, while JIndex.Select passes true.
				JRequest req = new JRequest(JRequestType.RQT_REQUEST,
					funcName, handle);
				JReply reply = conn.GetConnector().ExecuteRequest(req, 1);
				int iList = reply[0].GetInt();
				return new JSelectList(iList, false, conn);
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
		// internal properties
		//
		internal int Handle
		{
			get
			{
				// This has no connection check, so the number is still returned after Close.
				// JCommon.SetFile reads it.
				return handle;
			}
		}
		//
		// local functions
		//
		private void CheckConnection()
		{
			// A null conn is the only marker of a closed object.
			if(conn == null)
			{
				throw new JException(JErrorConstants.JE_OBJECT_ALREADY_RELEASED);
			}
		}
		public void Dispose()
		{
			try
			{
				// Calling Dispose after Close or a second time does nothing. All exceptions are
				// swallowed, which keeps the finalizer from throwing.
				if(conn != null)
				{
					Close();
					// This is reached only when Close succeeded. A failed close therefore leaves
					// the finalizer registered, and it tries again.
					GC.SuppressFinalize(this);
				}
			}
				// Ignore any exception!!!
			catch
			{
			}
		}
		private int handle;
		private string name;
		private JConnection conn;
	}
}
