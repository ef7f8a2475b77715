using System;
using System.Collections;


namespace jalroVex.jrcs
{
	/// <summary>
	/// JSelectList contains the results of a structured select executed in jalroVex.
	/// </summary>
	public sealed class JSelectList : IDisposable, IEnumerable
	{
		/// <summary>
		/// JSelectListEnumerator iterates through the list, returning one
		/// item at a time.  In doing so it will advance the list to the next
		/// item.
		/// </summary>
		private class JSelectListEnumerator : IEnumerator
		{
			string curItem;

			JSelectList list;

			/// <summary>
			/// Constructor for the JSelectListEnumerator.
			/// </summary>
			/// <param name="list">The list to enumerate.</param>
			internal JSelectListEnumerator(JSelectList list)
			{
				// The enumerator shares the list's server-side position. Two enumerators over one
				// list advance the same cursor.
				this.list = list;
			}

			/// <summary>
			/// Resets the enumerator.  Resetting is not supported on simple
			/// select lists.
			/// </summary>
			/// <exception cref="System.NotSupportedException">
			/// On .NET implementations, resetting is not supported.
			/// </exception>
			public void Reset()
			{
				// Items are consumed on the server as they are read, so there is no position to
				// rewind to.
				throw new System.NotSupportedException("Reset is not supported by JRClient select lists");
			}

			/// <summary>
			/// Returns the current item in the list.
			/// </summary>
			/// <exception cref="System.InvalidOperationException">
			/// If an attempt is made to access the current item before calling
			/// MoveNext, on this list after it has already run out of items, or
			/// while it is at BOL.
			/// </exception>
			public object Current
			{
				get
				{
					// This also throws before the first MoveNext, while curItem is still null.
					if(curItem == null || list.EOL)
					{
						throw new System.InvalidOperationException();
					}
					return curItem;
				}
			}

			/// <summary>
			/// Moves the current item to the next item.
			/// </summary>
			/// <returns>False if there are no more items in the list, otherwise
			/// true.</returns>
			public bool MoveNext()
			{
				// EOL is true.  Another call is unnecessary.
				if(list.EOL)
				{
					return false;
				}

				curItem = list.ReadNext();
				// ReadNext returns an empty key once the list is exhausted. Clearing curItem makes
				// Current throw after the end instead of handing back an empty string.
				if( curItem == string.Empty )
				{
					curItem=null;
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// The connection that owns this list.
		/// </summary>
		private JConnection conn;

		/// <summary>
		/// The handle to this list.
		/// </summary>
		private int handle=-1;

		/// <summary>
		/// Whether or not the list is an index list.
		/// </summary>
		private bool isIndex;

		/// <summary>
		/// The current index key in the list.
		/// </summary>
		private string indexKey="";

		/// <summary>
		/// The current record key in the list.
		/// </summary>
		private string recordKey="";

		/// <summary>
		/// The number of VMs reported by the server for the current item.
		/// </summary>
		private int vmCount;

		/// <summary>
		/// beginning of select list flag
		/// </summary>
		private bool isBOL = true;

		/// <summary>
		/// end of select list flag
		/// </summary>
		private bool isEOL;


		/// <summary>
		/// Constructor for a JSelectList.
		/// </summary>
		/// <param name="handle">The handle to this list.</param>
		/// <param name="isIndex">Whether or not this list is an index list.</param>
		/// <param name="conn">The connection that owns this list.</param>
		internal JSelectList(int handle, bool isIndex, JConnection conn)
		{
			this.handle = handle;
			this.isIndex = isIndex;
			this.conn = conn;
		}

		/// <summary>
		/// Destructor for a JSelectList.
		/// </summary>
		~JSelectList()
		{
			// Dispose swallows every exception, so nothing is thrown out of the finalizer.
			Dispose();
		}

		/// <summary>
		/// Returns true if the select list is at the beginning.
		/// </summary>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		/// <value>Whether or not the select list is at the beginning.</value>
		public bool BOL
		{
			get
			{
				CheckConnection();
				return isBOL;
			}
		}

		/// <summary>
		/// Returns true if the select list is at the end.
		/// </summary>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		/// <value>Whether or not the select list is at the end.</value>
		public bool EOL
		{
			get
			{
				CheckConnection();
				return isEOL;
			}
		}

		/// <summary>
		/// Returns the index key for the current position in the list.
		/// </summary>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		/// <value>The index key for the current position in the list.</value>
		public string IndexKey
		{
			get
			{
				CheckConnection();
				if( isBOL )
				{
					throw new JException(JErrorConstants.JE_VALUE_UNAVAILABLE);
				}

				return indexKey;
			}
		}

		/// <summary>
		/// Returns whether or not the list is an index list.
		/// </summary>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		/// <value>Whether or not the list is an index list.</value>
		public bool IsIndex
		{
			get
			{
				CheckConnection();
				return isIndex;
			}
		}

		/// <summary>
		/// Gets the next key from the select list.
		/// </summary>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		/// <returns>The next key from the list.</returns>
		public string ReadNext()
		{
			CheckConnection();

			// Each list has its own mutex, so concurrent reads on one list cannot interleave their
			// updates of indexKey, recordKey and vmCount.
			modSync.WaitOne();

			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST,
					"read_next", handle);

				// The second argument is the number of reply values expected: 3 for an index list
				// (index key, record key, VM count), 1 for a plain list.
				JReply reply = conn.GetConnector().ExecuteRequest(request,
					(isIndex? 3 : 1));

				// Unpack the reply
				indexKey = reply[0].GetString();
				// For a plain list, recordKey and vmCount are not touched and keep their previous
				// values, "" and 0 unless set earlier.
				if( isIndex )
				{
					recordKey = reply[1].GetString();
					vmCount = reply[2].GetInt();
				}
				
				isBOL = false;

				// An empty index key is the server's end-of-list marker. isEOL is never cleared,
				// so MoveNext returns false from then on without asking the server again.
				if( indexKey.Length == 0 )
				{
					isEOL = true;
				}
				return indexKey;
			}
			catch( JException error )
			{
				// A JException is rethrown as it is. This keeps the general catch below from
				// relabelling it.
				throw error;
			}
			catch
			{
				// Any other failure is reported as JE_OUT_OF_MEMORY, and the original exception is
				// not kept.
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
			finally
			{
				modSync.ReleaseMutex();
			}
		}

		/// <summary>
		/// Returns the record key for the current position in the list.
		/// </summary>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		/// <value>The record key for the current position in the list.</value>
		public string RecordKey
		{
			get
			{
				CheckConnection();
				if( isBOL )
				{
					throw new JException(JErrorConstants.JE_VALUE_UNAVAILABLE);
				}

				return recordKey;
			}
		}

		/// <summary>
		/// Saves the list on the server with the specified name.
		/// </summary>
		/// <param name="listName">The name to save the list as.</param>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		public void SaveList(string listName)
		{
			CheckConnection();

			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST,
					"save_list", handle);

				// The name is encoded with the connection's host character encoding.
				request.AddParm(new JParm(listName, conn.HostCharacterEncoding));

				// A save request expects no reply values.
				conn.GetConnector().ExecuteRequest(request, 0);
			}
			catch( JException error )
			{
				throw error;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Returns the number of VMs that the server process consumed when the
		/// list was run.
		/// </summary>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		/// <value>
		/// The number of VMs that the server process consumed when the 
		/// list was run.
		/// </value>
		public int VMCount
		{
			get
			{
				CheckConnection();
				if( isBOL )
				{
					throw new JException(JErrorConstants.JE_VALUE_UNAVAILABLE);
				}

				return vmCount;
			}
		}

		/// <summary>
		/// Closes this list to free up the server resources it was using.
		/// </summary>
		/// <exception cref="JException">
		/// If this list has been logged off, or if the connection has been
		/// closed.
		/// </exception>
		public void Close()
		{
			CheckConnection();

			try
			{
				JRequest request = new JRequest(JRequestType.RQT_REQUEST,
					"close", handle);

				conn.GetConnector().ExecuteRequest(request, 0);
				// Clearing conn marks the list closed, and every later CheckConnection call
				// throws. It is cleared only after the server accepts the close, so a failed close
				// leaves the list usable and closable again.
				conn = null;
			}
			catch( JException error )
			{
				throw error;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Checks to make sure this list is still open.
		/// </summary>
		private void CheckConnection()
		{
			if( conn == null )
			{
				throw new JException(JErrorConstants.JE_OBJECT_ALREADY_RELEASED);
			}
		}

		/// <summary>
		/// Returns this list's handle.
		/// </summary>
		/// <value>The select list's handle.</value>
		internal int Handle
		{
			// The handle stays readable after Close, because no connection check is made here.
			get
			{
				return handle;
			}
		}

		/// <summary>
		/// Closes the select list if it is open, and suppresses
		/// finalization.
		/// </summary>
		public void Dispose()
		{
			try
			{
				// If the list is already closed, Dispose does nothing.
				if(conn != null)
				{
					Close();
					// This is reached only when Close succeeded. If Close throws, the empty catch
					// swallows it and the finalizer stays registered, so the close is tried again
					// during finalization.
					System.GC.SuppressFinalize(this);

				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Returns an enumerator that will iterate over the select list.
		/// Since enumeration semantics are destructive, each step advances
		/// the list by calling ReadNext.
		/// </summary>
		/// <returns>An enumerator that can be used to iterate the list until
		/// it is exhausted.</returns>
		public IEnumerator GetEnumerator()
		{
			// Here we return a custom enumerator object.
			return new JSelectListEnumerator(this);
		}

		private System.Threading.Mutex modSync = new System.Threading.Mutex();

	}
}
