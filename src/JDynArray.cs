namespace jalroVex.jrcs
{
	using System;
	using System.Collections;
	using System.Threading;
	using System.Text;
	using System.Runtime.Serialization;

	/// <summary>
	/// JDynArray is a dynamic array data structure.
	/// </summary>
	[Serializable]
	public sealed class JDynArray : ISerializable
	{
		[Flags]
		private enum DynArrayFlags
		{
			DAF_EMPTY = 0,
			DAF_INDEXED = 1,
			DAF_COMPACTED = 2
		}

		public const char AM = (char) 254;
		public const char VM = (char) 253;
		public const char SVM = (char) 252;

		private char[] delims = new char[] { AM, VM, SVM };
		private StringBuilder buf;
		private ArrayList rootIdx;
		private DynArrayFlags flags = DynArrayFlags.DAF_COMPACTED;

		private class Index
		{
			public string data;
			public int start;
			public int len;
			public JDynArray parent;

			public Index(int start, int len, JDynArray parent)
			{
				this.parent = parent;
				SetPos(start, len);
			}

			public Index(string src, JDynArray parent)
			{
				this.parent = parent;
				Assign(src);
			}

			public void Assign(string src)
			{
				data = src;
			}

			public int Length
			{
				get
				{
					if (data == null)
						return len;
					else
						return data.Length;
				}
			}

			public void AppendTo(StringBuilder destBuf)
			{
				if (data == null)
				{
					if (len > 0)
						destBuf.Append(parent.buf.ToString(start, len));
				}
				else
				{
					destBuf.Append(data);
				}
			}

			public string GetString()
			{
				if (data == null)
				{
					if (len > 0)
						return parent.buf.ToString(start, len);
					else
						return String.Empty;
				}
				else
				{
					return data;
				}
			}

			public void SetPos(int start, int len)
			{
				this.start = start;
				this.len = len;
				data = null;
			}
		}

		static LocalDataStoreSlot tupleIndex = Thread.AllocateDataSlot();
		static LocalDataStoreSlot transformVectorIndex = Thread.AllocateDataSlot();


		public JDynArray() 
		{
			Init();
		}

		public JDynArray(SerializationInfo info, StreamingContext context)
		{
			Init();
			string s = info.GetString("StringVal");
			Assign(s);
		}

		public JDynArray(string src) 
		{
			Init();
			Assign(src);
		}

		public JDynArray(JDynArray src)
		{
			Init();
			Assign(src);
		}

		private void Init()
		{
			try
			{
				buf = new StringBuilder();
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
			flags = DynArrayFlags.DAF_COMPACTED;
		}

		public void Assign(JDynArray src)
		{
			// Compact source first
			src.Compact();

			try
			{
				// Copy content
				buf = new StringBuilder(src.buf.ToString());
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
			flags = DynArrayFlags.DAF_COMPACTED;
			// The index is copied only when the source had one; a failed copy leaves this array
			// without an index, to be rebuilt from the buffer when needed.
			if ((src.flags & DynArrayFlags.DAF_INDEXED) != 0)
			{
				try
				{
					// Copy index
					ArrayList newVec = new ArrayList();
					CloneVector(src.rootIdx, newVec);
					rootIdx = newVec;
					flags |= DynArrayFlags.DAF_INDEXED;
				}
				catch
				{
				}
			}
		}

		public void Assign(string src)
		{
			try
			{
				// Make buffer
				buf = new StringBuilder(src);
				// Init index root
				rootIdx = new ArrayList();
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
			flags = DynArrayFlags.DAF_COMPACTED;
		}

		/// <summary>
		/// Counts the number of occurences of a delimiter character.
		/// </summary>
		/// <param name="delim">The delimiter character to search for.</param>
		/// <returns></returns>
		public int Count(char delim)
		{
			string strDelim = new string(delim, 1);
			return Count(strDelim);
		}

		/// <summary>
		/// Counts the number of occurences of a delimiter string.
		/// </summary>
		/// <param name="delim">The delimiter string to search for.</param>
		/// <returns></returns>
		public int Count(string delim)
		{
			bool empty = true;
			if ((flags & DynArrayFlags.DAF_INDEXED) != 0)
			{
				// empty if index root vector has no entries
				if (rootIdx.Count > 0)
					empty = false;
			}
			else
			{
				// empty if buffer empty
				if (buf.Length > 0)
					empty = false;
			}
			if (empty)
				return 0;
			// DCount counts entries, one more than the number of marks; Count reports the marks,
			// and returns 0 for an empty array rather than -1.
			return DCount(delim) - 1;
		}

		/// <summary>
		/// (Depreciated) Counts the number of occurences of a delimiter character.
		/// </summary>
		/// <param name="delim">The delimiter character to search for.</param>
		/// <returns></returns>
		public int DCount(char delim)
		{
			string strDelim = new string(delim, 1);
			return DCount(strDelim);
		}

		/// <summary>
		/// (Depreciated) Counts the number of occurences of a delimiter string.
		/// </summary>
		/// <param name="delim">The delimiter string to search for.</param>
		/// <returns></returns>
		public int DCount(string delim)
		{
			// A single-character attribute, value or subvalue mark is counted from the index tree;
			// any other delimiter is counted by scanning the compacted text.
			if (delim.Length == 1)
			{
				int dlevel = Array.IndexOf(delims, delim[0], 0, delims.Length);
				if (dlevel >= 0)
				{
					GenIndex();
					return DCountLevel(rootIdx, dlevel, 0);
				}
			}

			// First make buffer compact
			Compact();

			int pos = 0;
			int ret = 0;
			string bufStr = buf.ToString();
			int len = bufStr.Length;
			int delimLen = delim.Length;
			while (pos < len)
			{
				pos = bufStr.IndexOf(delim, pos);
				if (pos < 0)
					break;
				ret += 1;
				pos += delimLen;
			}
			// Non-empty text holds one more entry than it has delimiters; empty text counts as
			// zero.
			if (len > 0)
				ret += 1;

			return ret;
		}

		private int DCountLevel(ArrayList curVec, int level, int curLevel)
		{
			if (curLevel == level)
				return curVec.Count;

			int total = 0;
			// Add up counts of each subvector
			for (int i = 0; i < curVec.Count; i++)
			{
				object val = curVec[i];
				if (val != null && val is ArrayList)
				{
					ArrayList subVec = (ArrayList)val;
					int subCnt = DCountLevel(subVec, level, curLevel + 1);
					if (subCnt > 0)
					{
						// Sibling branches share their boundary: each branch after the first adds
						// one less than its own count, since the counts are joined rather than
						// summed.
						if (total > 0)
							total += (subCnt - 1);
						else
							total += subCnt;
					}
				}
			}
			// A non-empty branch with no entries at the requested deeper level still counts as
			// one, so an attribute without value marks counts as one value.
			if (curLevel < level && total == 0 && curVec.Count > 0)
			{
				total += 1;
			}
			return total;
		}

		/// <summary>
		/// Deletes the delimiter immediatly following the specified attribute, value
		/// and subvalue numbers.
		/// </summary>
		/// <param name="amc">The attribute number.</param>
		/// <param name="vmc">The optional value number.</param>
		/// <param name="svmc">The optional subvalue number.</param>
		public void Delete(int amc, int vmc, int svmc)
		{
			// Build tuple but skipping last plane
			int[] t = BuildTuple(amc, vmc, svmc);

			// Generate index
			GenIndex();

			if (amc == 0)
				return;

			int deepestPlane = t.Length - 1;
			object[] vecs = AllocTransformVector();

			object newData = null;

			// Strip trailing nulls
			for (; t[deepestPlane] == 0; deepestPlane--);

			if (deepestPlane < 0)
				deepestPlane++;

			// Refresh index
			GenIndex();

			// Root always starts at rootIdx object in root vector
			vecs[0] = rootIdx;

			// Set initial transformation vector
			for (int i = 0; i < deepestPlane; i++)
			{
				int attrib = t[i];
				if (attrib > 0)
				{
					attrib--;
					ArrayList idxVec = vecs[i] as ArrayList;
					if (idxVec != null && idxVec.Count > attrib)
						vecs[i+1] = idxVec[attrib];
				}
			}

			// Perform deletion
			for (int i = deepestPlane; i >= 0; i--)
			{
				int attrib = t[i];
				// Sort out objects
				if ((vecs[i] is Index) || (vecs[i] == null))
				{
					if (attrib == 1)
						newData = null;
					else
						return;
				}
				else if (vecs[i] is ArrayList)
				{
					ArrayList idxVec = vecs[i] as ArrayList;
					if (attrib > idxVec.Count)
						break;
					if (i == deepestPlane)
					{
						idxVec.RemoveAt(attrib - 1);
						flags &= ~DynArrayFlags.DAF_COMPACTED;
						// If one scalar or null is left after removal, it replaces the vector in
						// its parent; a single null left at the root is removed entirely so the
						// array becomes empty.
						if (idxVec.Count == 1)
						{
							if ((idxVec[0] is Index) || (idxVec[0] == null))
							{
								// Ugly hack to preserve current //
								// index behaviour
								if (i == 0 && (idxVec[0] == null))
								{
									idxVec.RemoveAt(0);
									continue;
								}
								newData = idxVec[0];
								continue;
							}
						}
						else if (idxVec.Count == 0)
						{
							newData = null;
							continue;
						}
						break;
					}
					else
					{
						// A parent left with only the shrunk child keeps collapsing upward; at the
						// root the child is either removed, when it is empty, or stored back in
						// place.
						if (attrib == 1 && idxVec.Count == 1)
						{
							if (i == 0)
							{
								flags &= ~DynArrayFlags.DAF_COMPACTED;
								if (newData == null)
									idxVec.RemoveAt(0);
								else
								{
									idxVec[attrib-1] = newData;
									return;
								}
							}
						}
						else
						{
							idxVec[attrib-1] = newData;
							flags &= ~DynArrayFlags.DAF_COMPACTED;
							return;
						}
					}
				}
			}
		}

		/// <summary>
		/// Deletes the delimiter immediatly following the specified attribute and value
		/// numbers.
		/// </summary>
		/// <param name="amc">The attribute number.</param>
		/// <param name="vmc">The optional value number.</param>
		public void Delete(int amc, int vmc)
		{
			Delete(amc, vmc, 0);
		}

		/// <summary>
		/// Deletes the delimiter immediatly following the specified attribute number.
		/// </summary>
		/// <param name="amc">The attribute number.</param>
		public void Delete(int amc)
		{
			Delete(amc, 0, 0);
		}

		/// <summary>
		/// Extracts the value from the attribute, value, and subvalue locations.
		/// The value's data is returned as a dynamic array.
		/// </summary>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="svmc">Subvalue number.</param>
		/// <returns></returns>
		public JDynArray ExtractDA(int amc, int vmc, int svmc)
		{
			try
			{
				return new JDynArray(Extract(amc, vmc, svmc));
			}
			catch (JException ex)
			{
				throw ex;
			}
			catch
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
		}

		/// <summary>
		/// Extracts the value from the attribute, and specified value locations.
		/// The value's data is returned as a dynamic array.
		/// </summary>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <returns></returns>
		public JDynArray ExtractDA(int amc, int vmc)
		{
			return ExtractDA(amc, vmc, 0);
		}

		/// <summary>
		/// Extracts the value from the specified attribute location.
		/// The value's data is returned as a dynamic array.
		/// </summary>
		/// <param name="amc">Attribute number.</param>
		/// <returns></returns>
		public JDynArray ExtractDA(int amc)
		{
			return ExtractDA(amc, 0, 0);
		}

		/// <summary>
		/// Extracts the value from the attribute, value, and subvalue locations.
		/// The value's data is returned as a string.
		/// </summary>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="svmc">Subvalue number.</param>
		/// <returns></returns>
		public string Extract(int amc, int vmc, int svmc)
		{
			// number tuple
			int[] t = BuildTuple(amc, vmc, svmc);
			ValidatePositive(t);

			// All positions zero gives the whole array.
			if (t[0] == 0)
				return StringVal;

			// prepare index
			GenIndex();

			ArrayList curVec = rootIdx;
			Index curIdx = null;

			// for attr, value and subvalue...
			for (int v = 0; v < 3; v++)
			{
				if (curIdx != null)
				{
					// A scalar reached above the deepest given level answers only position 1; any
					// other position is empty.
					if ((v == 2) || (t[v+1] == 0))
					{
						if (t[v] == 1)
							return curIdx.GetString();
						else
							return String.Empty;
					}
					else
					{
						if (t[v] != 1)
							break;
					}
				}
				else
				{
					StringBuilder branchBuf;
					object idxVal;
	
					if ((v == 2) || (t[v+1] == 0))
					{
						branchBuf = null;
						try
						{
							branchBuf = new StringBuilder();
						}
						catch
						{
							throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
						}
						// A missing or null position yields the empty string rather than an error.
						if (curVec.Count < t[v])
							break;
						idxVal = curVec[t[v]-1];
						if (idxVal == null)
							break;
						if (idxVal is ArrayList)
						{
							GetBranch(idxVal, v+1, branchBuf);
						}
						else
						{
							GetBranch(idxVal, v, branchBuf);
						}
						return branchBuf.ToString();
					}
					else
					{
						int attr = t[v];
						if (attr > curVec.Count)
							break;
						idxVal = curVec[attr-1];

						if (idxVal == null)
							break;

						if (idxVal is ArrayList)
						{
							// advance to next vector
							curVec = (ArrayList) idxVal;
						}
						else
						{
							curIdx = (Index) idxVal;
						}
					}
				}
			}

			// defaulting position returns string.empty
			return String.Empty;
		}

		/// <summary>
		/// Extracts the value from the attribute, and specified value locations.
		/// The value's data is returned as a string.
		/// </summary>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <returns></returns>
		public string Extract(int amc, int vmc)
		{
			return Extract(amc, vmc, 0);
		}

		/// <summary>
		/// Extracts the value from the specified attribute location.
		/// The value's data is returned as a string.
		/// </summary>
		/// <param name="amc">Attribute number.</param>
		/// <returns></returns>
		public string Extract(int amc)
		{
			return Extract(amc, 0, 0);
		}

		/// <summary>
		/// Extracts the value from the specified field number obtained from
		/// using the field delimiter character.
		/// The value's data is returned as a string.
		/// </summary>
		/// <param name="delim">Field delimiter.</param>
		/// <param name="fieldNo">Field number.</param>
		/// <returns></returns>
		public string Field(char delim, int fieldNo)
		{
			string strDelim = new string(delim, 1);
			return Field(strDelim, fieldNo);
		}

		/// <summary>
		/// Extracts the value from the specified field number obtained from
		/// using the field delimiter.
		/// The value's data is returned as a string.
		/// </summary>
		/// <param name="delim">Field delimiter.</param>
		/// <param name="fieldNo">Field number.</param>
		/// <returns></returns>
		public string Field(string delim, int fieldNo)
		{
			if (fieldNo < 1)
				throw new JException(JErrorConstants.JE_INVALID_PARM);

			// First make buffer compact
			Compact();

			int last = 0;
			int pos = 0;
			int cnt = 0;
			string bufStr = buf.ToString();

			while (last >= 0)
			{
				pos = last;
				last = bufStr.IndexOf(delim, pos);
				cnt++;
				if (fieldNo == cnt)
				{
					if (last >= 0)
					{
						// An empty field found between two delimiters falls through to the empty
						// result.
						if (last > pos)
							return bufStr.Substring(pos, last - pos);
						else
							break;
					}
					else
					{
						return bufStr.Substring(pos, bufStr.Length - pos);
					}
				}
				// Past the last delimiter there is no further field; otherwise move past the whole
				// delimiter.
				if (last < 0)
					break;
				last += delim.Length;
				if (last >= bufStr.Length)
					break;
			}
			return String.Empty;
		}

		/// <summary>
		/// Inserts a value from the specified source dynamic array to the attribute,
		/// value and subvalue locations.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		/// <param name="vmc">The value number.</param>
		/// <param name="svmc">The subvalue number.</param>
		public void InsertDA(JDynArray data, int amc, int vmc, int svmc)
		{
			Insert(data.StringVal, amc, vmc, svmc);
		}

		/// <summary>
		/// Inserts a value from the specified source dynamic array to the attribute and
		/// value locations.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		/// <param name="vmc">The value number.</param>
		public void InsertDA(JDynArray data, int amc, int vmc)
		{
			Insert(data, amc, vmc, 0);
		}

		/// <summary>
		/// Inserts a value from the specified source dynamic array to the attribute number.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		public void InsertDA(JDynArray data, int amc)
		{
			Insert(data, amc, 0, 0);
		}

		/// <summary>
		/// Inserts a value from the specified source dynamic array to the attribute,
		/// value and subvalue locations.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		/// <param name="vmc">The value number.</param>
		/// <param name="svmc">The subvalue number.</param>
		public void Insert(JDynArray data, int amc, int vmc, int svmc)
		{
			Insert(data.StringVal, amc, vmc, svmc);
		}

		/// <summary>
		/// Inserts a value from the specified source dynamic array to the attribute and
		/// value locations.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		/// <param name="vmc">The value number.</param>
		public void Insert(JDynArray data, int amc, int vmc)
		{
			Insert(data, amc, vmc, 0);
		}

		/// <summary>
		/// Inserts a value from the specified source dynamic array to the attribute number.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		public void Insert(JDynArray data, int amc)
		{
			Insert(data, amc, 0, 0);
		}

		/// <summary>
		/// Inserts a value from the specified string to the attribute,
		/// value and subvalue locations.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		/// <param name="vmc">The value number.</param>
		/// <param name="svmc">The subvalue number.</param>
		public void Insert(string data, int amc, int vmc, int svmc)
		{
			Transform(data, amc, vmc, svmc, inserter);
		}

		/// <summary>
		/// Inserts a value from the specified string to the attribute and
		/// value locations.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		/// <param name="vmc">The value number.</param>
		public void Insert(string data, int amc, int vmc)
		{
			Insert(data, amc, vmc, 0);
		}

		/// <summary>
		/// Inserts a value from the specified string to the attribute number.
		/// </summary>
		/// <param name="data">The data to be inserted.</param>
		/// <param name="amc">The attribute number.</param>
		public void Insert(string data, int amc)
		{
			Insert(data, amc, 0, 0);
		}

		/// <summary>
		/// The length of the dynamic array in many-mark format.
		/// </summary>
		public int Length
		{
			get
			{
				// When compacted, buf holds the full text; otherwise the length is derived from
				// the tree without building it.
				if ((flags & DynArrayFlags.DAF_COMPACTED) != 0)
					return buf.Length;
				else
					return GetBranchLen(rootIdx) - 1;
			}
		}

		/// <summary>
		/// Replaces a value with specified data from the attribute, value, and 
		/// subvalue positions using a dynamic array.
		/// </summary>
		/// <param name="data">Dynamic array containing data.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="svmc">Subvalue number.</param>
		public void ReplaceDA(JDynArray data, int amc, int vmc, int svmc)
		{
			Replace(data.StringVal, amc, vmc, svmc);
		}

		/// <summary>
		/// Replaces a value with specified data from the attribute and 
		/// value positions using a dynamic array.
		/// </summary>
		/// <param name="data">Dynamic array containing data.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		public void ReplaceDA(JDynArray data, int amc, int vmc)
		{
			Replace(data, amc, vmc, 0);
		}

		/// <summary>
		/// Replaces an attribute with specified data using a dynamic array.
		/// </summary>
		/// <param name="data">Dynamic array containing data.</param>
		/// <param name="amc">Attribute number.</param>
		public void ReplaceDA(JDynArray data, int amc)
		{
			Replace(data, amc, 0, 0);
		}

		/// <summary>
		/// Replaces a value with specified data from the attribute, value, and 
		/// subvalue positions.
		/// </summary>
		public void Replace(JDynArray data, int amc, int vmc, int svmc)
		{
			Replace(data.StringVal, amc, vmc, svmc);
		}

		/// <summary>
		/// Replaces a value with specified data from the attribute and 
		/// value positions.
		/// </summary>
		/// <param name="data">Dynamic array containing data.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		public void Replace(JDynArray data, int amc, int vmc)
		{
			Replace(data, amc, vmc, 0);
		}

		/// <summary>
		/// Replaces an attribute with specified data.
		/// </summary>
		/// <param name="data">Dynamic array containing data.</param>
		/// <param name="amc">Attribute number.</param>
		public void Replace(JDynArray data, int amc)
		{
			Replace(data, amc, 0, 0);
		}

		/// <summary>
		/// Replaces a value with specified data from the attribute, value, and 
		/// subvalue positions.
		/// </summary>
		/// <param name="data">String containing data.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="svmc">Subvalue number.</param>
		public void Replace(string data, int amc, int vmc, int svmc)
		{
			Transform(data, amc, vmc, svmc, replacer);
		}

		/// <summary>
		/// Replaces a value with specified data from the attribute and 
		/// value positions.
		/// </summary>
		/// <param name="data">String containing data.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		public void Replace(string data, int amc, int vmc)
		{
			Replace(data, amc, vmc, 0);
		}

		/// <summary>
		/// Replaces an attribute with specified data.
		/// </summary>
		/// <param name="data">String containing data.</param>
		/// <param name="amc">Attribute number.</param>
		public void Replace(string data, int amc)
		{
			Replace(data, amc, 0, 0);
		}

		/// <summary>
		/// Returns the dynamic array as many-marked term.
		/// </summary>
		public string StringVal
		{
			get
			{
				if ((flags & DynArrayFlags.DAF_COMPACTED) == 0)
					Compact();
				return buf.ToString();
			}
			set
			{
				Assign(value);
			}
		}

		/// <summary>
		/// Returns the dynamic array as a many-marked string term.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			try
			{
				return StringVal;
			}
			catch
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// Provides direct array access to the dynamic array data buffer.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public char this[int index] 
		{
			get 
			{
				Compact();
				if ((index < 0) || (index >= buf.Length))
					throw new IndexOutOfRangeException();
				return buf[index];
			}
			set
			{
				Compact();
				if ((index < 0) || (index >= buf.Length))
					throw new IndexOutOfRangeException();
				char old = buf[index];
				buf[index] = value;
				
				// If setting or overwriting a delimiter, discount indexing
				if ((Array.IndexOf(delims, value, 0, delims.Length) >= 0)
					|| (Array.IndexOf(delims, old, 0, delims.Length) >= 0))
				{
					flags &= ~DynArrayFlags.DAF_INDEXED;
				}
			}
		}

		/// <summary>
		/// Locates the string in the dynamic array.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <returns></returns>
		public int Locate(string searchStr) 
		{
			return DoLocate(searchStr, 0, 0, 1, false, null);
		}

		/// <summary>
		/// Locates the string in the dynamic array.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="order">Locate order.</param>
		/// <returns></returns>
		public int Locate(string searchStr, string order) 
		{
			return DoLocate(searchStr, 0, 0, 1, false, order);
		}

		/// <summary>
		/// Locates the string in the attribute.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="order">Locate order.</param>
		/// <returns></returns>
		public int Locate(string searchStr, int amc, string order) 
		{
			return DoLocate(searchStr, amc, 0, 1, false, order);
		}

		/// <summary>
		/// Locates the string in the specified attribute and value.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="order">Locate order.</param>
		/// <returns></returns>
		public int Locate(string searchStr, int amc, int vmc, string order) 
		{
			return DoLocate(searchStr, amc, vmc, 1, false, order);
		}

		/// <summary>
		/// Locates the string in the attribute from a start location.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="order">Locate order.</param>
		/// <param name="start">Start location.</param>
		/// <returns></returns>
		public int Locate(string searchStr, int amc, string order, int start) 
		{
			return DoLocate(searchStr, amc, 0, start, false, order);
		}

		/// <summary>
		/// Locates the string in the specified attribute and value from a start location.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="order">Locate order.</param>
		/// <param name="start">Start location.</param>
		/// <returns></returns>
		public int Locate(string searchStr, int amc, int vmc, string order, 
			int start) 
		{
			return DoLocate(searchStr, amc, vmc, start, false, order);
		}

		/// <summary>
		/// Locates the string in the dynamic array ignoring case.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <returns></returns>
		public int LocateIgnoreCase(string searchStr) 
		{
			return DoLocate(searchStr, 0, 0, 1, true, null);
		}

		/// <summary>
		/// Locates the string in the dynamic array ignoring case.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="order">Locate order.</param>
		/// <returns></returns>
		public int LocateIgnoreCase(string searchStr, string order) 
		{
			return DoLocate(searchStr, 0, 0, 1, true, order);
		}

		/// <summary>
		/// Locates the string in the attribute ignoring case.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="order">Locate order.</param>
		/// <returns></returns>
		public int LocateIgnoreCase(string searchStr, int amc, string order) 
		{
			return DoLocate(searchStr, amc, 0, 1, true, order);
		}

		/// <summary>
		/// Locates the string in the specified attribute and value ignoring case.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="order">Locate order.</param>
		/// <returns></returns>
		public int LocateIgnoreCase(string searchStr, int amc, int vmc, 
			string order) 
		{
			return DoLocate(searchStr, amc, vmc, 1, true, order);
		}

		/// <summary>
		/// Locates the string in the attribute ignoring case from a start location.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="order">Locate order.</param>
		/// <param name="start">Start location.</param>
		/// <returns></returns>
		public int LocateIgnoreCase(string searchStr, int amc, string order,
			int start) 
		{
			return DoLocate(searchStr, amc, 0, start, true, order);
		}

		/// <summary>
		/// Locates the string in the specified attribute and value ignoring case
		/// from a start location.
		/// </summary>
		/// <param name="searchStr">String to find.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="order">Locate order.</param>
		/// <param name="start">Start location.</param>
		/// <returns></returns>
		public int LocateIgnoreCase(string searchStr, int amc, int vmc,
			string order, int start) 
		{
			return DoLocate(searchStr, amc, vmc, start, true, order);
		}

		private int GetLocateOrder(string str) 
		{
			// The first letter of the order string sets the direction: D gives descending,
			// anything else ascending.
			char c = Char.ToUpper(str[0]);
			if (c == 'D')
				return -1;
			else	
				return 1;
		}

		private IComparer GetComparer(string str, bool ci) 
		{
			// The second letter chooses the comparison; M and unknown letters fall back to an
			// unordered left-string search in DoLocate.
			char c = Char.ToUpper(str[1]);
			int order = GetLocateOrder(str);
			switch (c) 
			{
				case 'N':
					return new NumericComparator(order);
				case 'L':
					return new StringLeftComparator(order, ci);
				case 'M':
					return null;
				case 'R':
					return new StringRightComparator(order, ci);
			}
			return null;
		}
		private int DoLocate(string searchStr, int amc, int vmc, int start, 
			bool ci, string type) 
		{
			int[] t = BuildTuple(amc, vmc, 0);
			ValidatePositive(t);
			IComparer c = null;
			bool unordered = false;
			if (type != null) 
			{
				string newType = type.Trim();
				if (newType.Length > 0) 
				{
					if (newType.Length != 2)
						throw new JException(
							JErrorConstants.JE_INVALID_PARM);
					c = GetComparer(newType, ci);
				}
			}
			if (c == null) 
			{
				c = new StringLeftComparator(1, ci);
				unordered = true;
			}

			object searchObj = searchStr;
			// For numeric order, text that does not parse is searched as 0.
			if (c is NumericComparator) 
			{
				try 
				{
					searchObj = Single.Parse(searchStr);
				}
				catch 
				{
					searchObj = 0F;
				}
			}

			GenIndex();
			object curObj = rootIdx;
			for (int v = 0; v < 2; v++) 
			{
				if (t[v] == 0)
					break;
				if (curObj is ArrayList) 
				{
					ArrayList al = (ArrayList)curObj;
					if ((t[v] - 1) < al.Count) 
					{
						curObj = al[t[v] - 1];
					}
					else 
					{
						return -1;
					}
				}
				else 
				{
					if (t[v] != 1) 
					{
						return -1;
					}
				}
			}
			if (curObj == null) 
			{
				return -1;
			}
			if (start < 1) 
			{
				throw new JException(JErrorConstants.JE_INVALID_PARM);
			}
			// A scalar target is searched as a one-entry list: 1 when it matches; otherwise -1
			// when unordered or when the scalar sorts after the search value, else -2 as the
			// insert point after it.
			if (curObj is Index) 
			{
				if (start > 1) 
				{
					// A scalar has only one entry, so a start after it finds nothing and returns
					// -start.
					return -start;
				}
				int pos = c.Compare(curObj, searchObj);
				if (pos == 0) 
				{
					return 1;
				}
				if (unordered) 
				{
					return -1;
				}
				if (pos > 0) 
				{
					return -1;
				}
				return -2;
			}
			if (unordered) 
			{
				return DoSearch((ArrayList)curObj, searchObj, c, start);
			}
			return DoBSearch((ArrayList)curObj, searchObj, c, start);
		}
		private int DoSearch(ArrayList vec, object searchStr, IComparer cmp,
			int start) 
		{
			for (int i = start - 1; i < vec.Count; i++) 
			{
				if (cmp.Compare(vec[i], searchStr) == 0) 
				{
					return i + 1;
				}
			}
			return -1;
		}
		private int DoBSearch(ArrayList vec, object searchStr, IComparer cmp,
			int start) 
		{
			int pos = start - 1;
			int rPos = vec.BinarySearch(pos, vec.Count - pos, searchStr, cmp);
			if (rPos >= 0) 
			{
				rPos += 1;
			}
			else 
			{
				// A miss returns minus the one-based insert position; for BinarySearch result ~2
				// (insert before index 2) this gives -3.
				rPos = -(~rPos + 1);
			}
			return rPos;
		}

		internal class NumericComparator : IComparer 
		{
			private int order;
			internal NumericComparator(int order) 
			{
				this.order = order;
			}
			public int Compare(object arg0, object arg1) 
			{
				if (arg0 == null || arg1 == null) 
				{
					return -1 * order;
				}
				object obj = null;
				float floatVal;
				int mult = 0;
				// The search value may come as either argument (BinarySearch and the linear search
				// pass it on different sides); mult flips the sign so that the result always
				// compares the stored entry against the search value.
				if (arg0 is System.Single) 
				{
					obj = arg1;
					floatVal = (float)arg0;
					mult = -1;
				}
				else 
				{
					obj = arg0;
					floatVal = (float)arg1;
					mult = 1;
				}
				float objFloatVal = 0F;
				if (obj is Index) 
				{
					try 
					{
						objFloatVal = Single.Parse(((Index)obj).GetString());
					}
					catch 
					{
						return mult * order;
					}
				}
				else 
				{
					return mult * order;
				}
				if (objFloatVal == floatVal) 
				{
					return 0;
				}
				if (objFloatVal > floatVal) 
				{
					return mult * order;
				}
				return -mult * order;
			}
		}
		internal class StringLeftComparator : IComparer 
		{
			private int order;
			private bool ci;
			internal StringLeftComparator(int order, bool ci) 
			{
				this.order = order;
				this.ci = ci;
			}
			public int Compare(object arg0, object arg1) 
			{
				if (arg0 == null || arg1 == null) 
				{
					return -1 * order;
				}
				object obj = null;
				string strVal = null;
				int mult = 0;
				if (arg0 is System.String) 
				{
					obj = arg1;
					strVal = (string)arg0;
					mult = -1;
				}
				else 
				{
					obj = arg0;
					strVal = (string)arg1;
					mult = 1;
				}
				string str;
				// A nested vector is compared by its first leaf entry; a null leaf sorts before
				// any value in the chosen direction.
				for (;;) 
				{
					if (obj is ArrayList) 
					{
						ArrayList tmpVec = (ArrayList) obj;
						if (tmpVec.Count > 0) 
						{
							obj = tmpVec[0];
						}
						if (obj == null) 
						{
							return -mult * order;
						}
						continue;
					}
					break;
				}
				str = ((Index)obj).GetString();
				return mult * order * String.Compare(str, strVal, ci);
			}
		}
		internal class StringRightComparator : IComparer 
		{
			private int order;
			private bool ci;
			internal StringRightComparator(int order, bool ci) 
			{
				this.order = order;
				this.ci = ci;
			}
			public int Compare(object arg0, object arg1) 
			{
				if (arg0 == null || arg1 == null) 
				{
					return -1 * order;
				}
				object obj = null;
				string strVal = null;
				int mult = 0;
				if (arg0 is System.String) 
				{
					obj = arg1;
					strVal = (string)arg0;
					mult = -1;
				}
				else 
				{
					obj = arg0;
					strVal = (string)arg1;
					mult = 1;
				}
				string str;
				for (;;) 
				{
					if (obj is ArrayList) 
					{
						ArrayList tmpVec = (ArrayList) obj;
						if (tmpVec.Count > 0) 
						{
							obj = tmpVec[0];
						}
						if (obj == null) 
						{
							return -mult * order;
						}
						continue;
					}
					break;
				}
				str = ((Index)obj).GetString();
				// Right-aligned order compares length first, so a longer entry is greater; equal
				// lengths fall back to string comparison.
				if (str.Length > strVal.Length)
				{
					return mult * order;
				}
				else if (strVal.Length > str.Length)
				{
					return - mult * order;
				}
				else
				{
					return mult * order * String.Compare(str, strVal, ci);
				}
			}
		}

		/// <summary>
		/// From the buffer, build the tree of index vectors for attributes,
		/// values and subvalues.
		/// </summary>
		private void GenIndex()
		{
			if ((flags & DynArrayFlags.DAF_INDEXED) == 0)
			{
				try
				{
					rootIdx = new ArrayList();
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
				if (buf.Length == 0)
				{
					flags |= DynArrayFlags.DAF_INDEXED;
					return;
				}
				// Slot k holds the open vector for level k (0 = attributes, 1 = values, 2 =
				// subvalues); a null slot means that level has no open vector yet and is created
				// lazily when a deeper mark is seen.
				ArrayList[] vecRoot = new ArrayList[] { rootIdx, null, null };
				int lastPos = 0;
				Index idx = null;
				int lastDelim = 0;
				// The loop runs one past the end so the text after the last mark is closed off as
				// if an attribute mark followed it; for "A" + VM + "B" this yields root [[A, B]].
				for (int pos = 0; pos <= buf.Length; pos++)
				{
					int foundDelim = lastDelim;
					if (pos < buf.Length)
					{
						char chr = buf[pos];
						foundDelim = Array.IndexOf(delims, chr, 0, delims.Length);
					}
					else
					{
						foundDelim = 0;
					}
					// A run of text becomes an Index over the buffer; an empty run (two marks in a
					// row, or a leading mark) is stored as a null entry, so positions are kept
					// without allocating.
					if (foundDelim != -1)
					{
						// Make index
						if (pos != lastPos)
						{
							try
							{
								idx = new Index(lastPos, pos - lastPos, this);
							}
							catch
							{
								throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
							}
						}
						else
						{
							idx = null;
						}

						lastPos = pos + 1;

						// Expand vector tree
						if (foundDelim >= lastDelim)
						{
							for (int j = 1; j <= foundDelim; j++)
							{
								if (vecRoot[j] == null)
								{
									// Create vector
									try
									{
										vecRoot[j] = new ArrayList();
									}
									catch
									{
										throw new JException(
											JErrorConstants.JE_OUT_OF_MEMORY);
									}
									vecRoot[j - 1].Add(vecRoot[j]);
								}
							}
							for (int j = foundDelim + 1; j < 3; j++)
							{
								vecRoot[j] = null;
							}
							vecRoot[foundDelim].Add(idx);
						}
						else
						{
							// A shallower mark closes deeper levels: the finished entry goes into
							// the deepest open vector, then the deeper slots are cleared so the
							// next entry starts a new branch.
							for (int j = 0; j <= lastDelim; j++)
							{
								if (j == 2 || vecRoot[j + 1] == null)
								{
									vecRoot[j].Add(idx);
									break;
								}
							}
							for (int j = foundDelim + 1; j < 3; j++)
							{
								vecRoot[j] = null;
							}
						}
						lastDelim = foundDelim;
					}
				}
				flags |= DynArrayFlags.DAF_INDEXED;
			}
		}

		/// <summary>
		/// From the root index vector, for each vector or index, write out
		/// the required delimiter or data so that the buffer is saturated with
		/// the correct dynamic array structure. 
		/// </summary>
		private void Compact()
		{
			if ((flags & DynArrayFlags.DAF_COMPACTED) == 0)
			{
				StringBuilder newBuf = null;
				try
				{
					newBuf = new StringBuilder();
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
				// The new text is built from the tree before buf is swapped, because each Index
				// still reads its old position from the current buf while it is copied.
				CompactLevel(rootIdx, 0, newBuf);
				flags |= DynArrayFlags.DAF_COMPACTED;
				buf = newBuf;
			}
		}

		/// <summary>
		/// Recursive method to deal with decompacting each vector.
		/// </summary>
		/// <param name="vec"></param>
		/// <param name="level"></param>
		/// <param name="destBuf"></param>
		private void CompactLevel(ArrayList vec, int level, 
			StringBuilder destBuf)
		{
			for (int i = 0; i < vec.Count; i++)
			{
				// A mark is written only between entries, never before the first or after the
				// last; null entries add no text but still add their separating mark.
				if (i > 0) 
				{
					// Delimiter refers to the offset (1 is the
					// highest possible for indicies)
					destBuf.Append(delims[level]);
				}
				object arrayObj = vec[i];
				if (arrayObj != null) 
				{
					if (arrayObj is ArrayList) 
					{
						ArrayList nextVec = (ArrayList)arrayObj;
						CompactLevel(nextVec, level + 1, destBuf);
					}
					else 
					{
						Index idx = (Index)arrayObj;
						int start = destBuf.Length;
						idx.AppendTo(destBuf);
						// After copying, the entry is pointed back into the new buffer and its own
						// string is dropped, so all entries share the rebuilt text again.
						idx.SetPos(start, idx.Length);
					}
				}
			}
		}

		/// <summary>
		/// The scratch vector is kept per thread and reused on every call, so its slots are cleared
		/// here to stop a previous call's nodes leaking into this one.
		/// </summary>
		private object[] AllocTransformVector()
		{
			object[] newVec = (object[]) Thread.GetData(transformVectorIndex);
			if (newVec == null)
			{
				newVec = new object[3];
				Thread.SetData(transformVectorIndex, newVec);
			}
			else
			{
				for (int i = 0; i < newVec.Length; i++)
				{
					newVec[i] = null;
				}
			}
			return newVec;
		}

		/// <summary>
		/// The returned array is shared per thread and is overwritten by the next call on that
		/// thread; callers must finish with it before calling BuildTuple again.
		/// </summary>
		private int[] BuildTuple(int amc, int vmc, int svmc)
		{
			int[] ret = (int[]) Thread.GetData(tupleIndex);
			if (ret == null)
			{
				ret = new int[3];
				Thread.SetData(tupleIndex, ret);
			}
			ret[0] = amc;
			ret[1] = vmc;
			ret[2] = svmc;
			for (int i = 0; i < ret.Length; i++) 
			{
				// A lower level may be given only when the level above is at least 1; for example
				// (0, 2, 0) is rejected, while (-1, 0, 0) is allowed.
				if (i > 0 && ret[i - 1] < 1 && ret[i] != 0) 
				{
					throw new JException(JErrorConstants.JE_INVALID_ATTRIBUTE_NUMBER);
				}
				// -1 means append after the last entry at that level; anything below -1 is
				// rejected.
				if (ret[i] < -1) 
				{
					throw new JException(JErrorConstants.JE_INVALID_ATTRIBUTE_NUMBER);
				}
			}
			return ret;
		}

		private void ValidatePositive(int[] tuple)
		{
			for (int i = 0; i < tuple.Length; i++)
			{
				if (tuple[i] < 0)
					throw new JException(JErrorConstants.JE_INVALID_ATTRIBUTE_NUMBER);
			}
		}

		/// <summary>
		/// Hierarchical insert or at attribute, value and subvalue positions.
		/// </summary>
		/// <param name="data">New data.</param>
		/// <param name="amc">Attribute number.</param>
		/// <param name="vmc">Value number.</param>
		/// <param name="svmc">Subvalue number.</param>
		/// <param name="trans">Transformation to apply at the deepest plane.</param>
		private void Transform(string data, int amc, int vmc, int svmc,
			BasicTransform trans)
		{
			// Build tuple but skipping last plane
			int[] t = BuildTuple(amc, vmc, svmc);
			// Planes are walked from the deepest given level back up to the root, rebuilding each
			// parent around the child built in the step before.
			int deepestPlane = t.Length - 1;

			// Transform vector to hold transformation
			object[] vecs = AllocTransformVector();

			// Empty data is stored as a null entry, just as GenIndex stores an empty run between
			// marks.
			object newData = data.Length > 0 ? new Index(data, this) : null;

			// Strip trailing nulls, stopping at the attribute plane
			for (; deepestPlane > 0 && t[deepestPlane] == 0; deepestPlane--);

			// All positions zero means the whole array is replaced by the data.
			if (deepestPlane == 0 && t[deepestPlane] == 0)
			{
				Assign(data);
				return;
			}

			// Build up vector graph
			GenIndex();

			// Root always starts at rootIdx object in root vector
			vecs[0] = rootIdx;

			// Set initial transformation vector
			for (int i = 0; i < deepestPlane; i++)
			{
				int attrib = t[i];
				if (attrib > 0)
				{
					attrib--;
					ArrayList idxVec = vecs[i] as ArrayList;
					if (idxVec != null)
					{
						if (idxVec.Count > attrib)
							vecs[i+1] = idxVec[attrib];
					}
					else if (attrib == 0)
					{
						// Move vecs down so that this element points to upper one
						vecs[i+1] = vecs[i];
					}
				}
			}

			// Insert array into data tree
			for (int i = deepestPlane; i >= 0; i--)
			{
				int attrib = t[i];

				// Process new value (null, scalar or vector)
				// where target pos is a null value
				if (vecs[i] == null)
				{
					// If at null object and scalar value == 0, don't do anything
					if (attrib < 2 && !(newData is ArrayList))
						continue;

					// We build upward from at least a scalar or create a vector.
					ArrayList newVec = new ArrayList(attrib);
					// Only the deepest plane applies the caller's insert or replace; every plane
					// above only puts the rebuilt child back into its slot.
					if (i == deepestPlane)
						trans.Transform(newVec, newData, attrib - 1, this);
					else
						replacer.Transform(newVec, newData, attrib - 1, this);
					newData = newVec;
				}
				else if (vecs[i] is Index)
				{
					// If at index and scalar value == 0, delete (if ret is not string)
					if (attrib == 0)
					{
						if ((newData is Index) || newData == null)
							continue;
						attrib = 1;
					}

					// Anchor-out
					if (attrib < 0)
					{
						// Create new vector anchoring out of current object
						ArrayList newVec = new ArrayList(2);
						newVec.Add(vecs[i]);
						newVec.Add(newData);
						newData = newVec;
						flags &= ~DynArrayFlags.DAF_COMPACTED;
					}
					else
					{
						// If at index and vec val size is one (no branching) and
						// its a replacement, just get out of current vector
						if (attrib == 1 && (newData is Index) && (trans is Replacer))
							continue;

						// Create a new vector, putting the original object in posn 0
						ArrayList newVec = new ArrayList(attrib);
						newVec.Add(vecs[i]);
						if (i == deepestPlane)
							trans.Transform(newVec, newData, attrib - 1, this);
						else
							replacer.Transform(newVec, newData, attrib - 1, this);
						newData = newVec;
					}
				}
				else // vecs[i] is vector
				{
					ArrayList vec = vecs[i] as ArrayList;

					// Check null plane
					if (attrib == 0)
					{
						// If scalar using setvalue or object, try to delete
						if ((newData is Index) || (newData == null))
						{
							continue;
						}
						else
						{
							// Vector (from split etc) - convert current into a scalar
							vec.Clear();
							vec.Add(newData);
							newData = vec;
							flags &= ~DynArrayFlags.DAF_COMPACTED;
						}
					}

					// Manage anchoring
					if (attrib < 0)
					{
						// Hang down
						vec.Add(newData);
						newData = vec;
						flags &= ~DynArrayFlags.DAF_COMPACTED;
					}
					else
					{
						// Check array is valid
						if (attrib == 1 && i > 0)
						{
							// There's no difference if scalar or sizeable vector !
							if (((newData is Index) || (newData == null)) && 
								(vec.Count < 1 || 
								(vec.Count < 2 && (!(vec[0] is ArrayList)))))
							{
								continue;
							}
						}

						// Insert at position (changes propagate back as scalar)
						if (i == deepestPlane)
							trans.Transform(vec, newData, attrib - 1, this);
						else
							replacer.Transform(vec, newData, attrib - 1, this);
						
						newData = vec;
					}
				}

				// Adjust up vector if only one entry
				if (newData is ArrayList) 
				{
					ArrayList upperVec = newData as ArrayList;
					if (upperVec.Count == 1 && (!(upperVec[0] is ArrayList))) 
					{
						newData = upperVec[0];
					}
				}
			}

			// Make index not valid if there are delimiters in 
			// the replacement data.
			bool compact = (data.IndexOfAny(delims) >= 0);

			// Compact now, then drop the index
			if (compact)
			{
				flags &= ~DynArrayFlags.DAF_COMPACTED;
				Compact();
				flags &= ~DynArrayFlags.DAF_INDEXED;
			}
		}

		/// <summary>
		/// Find out how long the un-compacted buffer will be.
		/// </summary>
		/// <param name="idxVec"></param>
		/// <returns></returns>
		private int GetBranchLen(ArrayList idxVec)
		{
			// Counts a mark after each entry (one for an empty vector); each nested vector
			// subtracts one so that a sub-branch does not add a second trailing mark, and Length
			// then removes the last one.
			int total = Math.Max(idxVec.Count, 1);
			// Go through each level (from root) recursively
			for (int i = 0; i < idxVec.Count; i++)
			{
				object val = idxVec[i];
				if (val != null)
				{
					if (val is ArrayList)
					{
						ArrayList subVec = (ArrayList)val;
						total += GetBranchLen(subVec);
						total--;
					}
					else
					{
						Index subIdx = (Index)val;
						total += subIdx.Length;
					}
				}
			}
			return total;
		}

		private void GetBranch(object obj, int level,
			StringBuilder destBuf)
		{
			if (obj is Index)
			{
				Index idx = (Index)obj;
				idx.AppendTo(destBuf);
			}
			else 
			{
				ArrayList vec = (ArrayList)obj;
				for (int i = 0; i < vec.Count; i++) 
				{
					object val = vec[i];
					if (val != null) 
					{
						// Recursively scan down the tree
						GetBranch(val, level + 1, destBuf);
					}
					if (i != (vec.Count - 1)) 
					{
						// Delimiter refers to the offset (1 is the
						// highest possible for indicies)
						destBuf.Append(delims[level]);
					}
				}
			}
		}
		
		private void CloneVector(ArrayList src, ArrayList dst)
		{
			for (int i = 0; i < src.Count; i++)
			{
				object srcVal = src[i];
				if (srcVal != null) 
				{
					if (srcVal is ArrayList) 
					{
						ArrayList newVec = new ArrayList();
						CloneVector((ArrayList)srcVal, newVec);
						dst.Add(newVec);
					}
					else 
					{
						Index oldIdx = (Index)srcVal;
						// Cloned entries keep their offsets; these match the copied buffer only
						// because the source was compacted before its text was copied.
						Index newIdx = new Index(oldIdx.start, oldIdx.len, this);
						dst.Add(newIdx);
					}
				}
				else 
				{
					dst.Add(null);
				}
			}
		}

		private void ExpandTo(ArrayList vec, int size)
		{
			// Add null objects to end
			int curSz = vec.Count;
			for (int i = curSz; i < size; i++)
			{
				vec.Add(null);
			}
		}
		
		private abstract class BasicTransform
		{
			public abstract void Transform(ArrayList curVec, object obj, 
				int attrib, JDynArray parent);
		}

		private class Inserter : BasicTransform
		{
			public override void Transform(ArrayList curVec, object obj, 
				int attrib, JDynArray parent)
			{
				try
				{
					if (curVec.Count <= attrib)
					{
						// Inserting past the end pads with null entries, which become empty
						// positions between marks when compacted.
						parent.ExpandTo(curVec, attrib + 1);
						curVec[attrib] = obj;
					}
					else
					{
						curVec.Insert(attrib, obj);
					}
					// Invalidate compacted buffer
					parent.flags &= ~DynArrayFlags.DAF_COMPACTED;
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
			}
		}

		private class Replacer : BasicTransform
		{
			public override void Transform(ArrayList curVec, object obj, 
				int attrib, JDynArray parent)
			{
				try
				{
					// If value nonexistant, set up
					if (curVec.Count <= attrib)
					{
						parent.ExpandTo(curVec, attrib + 1);
						parent.flags &= ~DynArrayFlags.DAF_COMPACTED;
					}
					// The compacted flag is cleared only when the slot really changes, so putting
					// back the same node keeps the cached text.
					if (curVec[attrib] != obj)
					{
						curVec[attrib] = obj;
						// Value saving
						parent.flags &= ~DynArrayFlags.DAF_COMPACTED;
					}
				}
				catch
				{
					throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
				}
			}
		}

		private static Inserter inserter = new Inserter();
		private static Replacer replacer = new Replacer();

		#region ISerializable Members

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Only the marked text is serialized; the index is rebuilt from it after
			// deserialization.
			Compact();
			info.AddValue("StringVal", StringVal, typeof(string));
		}

		#endregion
	}
}
