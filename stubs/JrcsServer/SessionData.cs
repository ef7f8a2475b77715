// Stand-in for the host database system that a jalroVex jrcs server runs on: a session's
// functions on files, records, select lists, secondary indexes and common areas.

using System.Collections.Generic;
using jalroVex.jrcs;

namespace JrcsServer
{
	internal sealed partial class Session
	{
		private Dictionary<int, object> handles = new Dictionary<int, object>();
		private int lastHandle;
		private Dictionary<string, object[]> commons = new Dictionary<string, object[]>();

		/// <summary>
		/// A select list: record keys, or for an index, entries of index key, record key and
		/// value position.
		/// </summary>
		private sealed class KeyList
		{
			internal Queue<string[]> Entries;
			internal bool Index;
		}

		private sealed class IndexRef
		{
			internal DataFile File;
			internal int Attribute;
		}

		private int NewHandle(object target)
		{
			handles[++lastHandle] = target;
			return lastHandle;
		}

		private int NewList(IEnumerable<string[]> entries, bool index)
		{
			return NewHandle(new KeyList { Entries = new Queue<string[]>(entries), Index = index });
		}

		private int NewList(List<string> keys)
		{
			return NewList(keys.ConvertAll(key => new string[] { key }), false);
		}

		/// <summary>
		/// The functions of the session object, handle 0, that work on the account's data.
		/// </summary>
		private string[] DataFunction(string function, string[] args)
		{
			switch (function)
			{
				case "open_file":
					return One(NewHandle(account.OpenFile(Arg(args, 0))));
				case "attach_common":
					return One(AttachCommon(IntArg(args, 0), args.Length > 1 ? args[1] : ""));
				case "get_list":
					List<string> saved;
					if (!account.Lists.TryGetValue(Arg(args, 0), out saved))
					{
						throw new JException(JErrorConstants.JE_LIST_NOT_FOUND);
					}
					return One(NewList(saved));
				case "delete_list":
					if (!account.Lists.Remove(Arg(args, 0)))
					{
						throw new JException(JErrorConstants.JE_LIST_NOT_FOUND);
					}
					return None;
			}
			return null;
		}

		/// <summary>
		/// Carries out a function on the file, list, index or common area with the given handle.
		/// </summary>
		private string[] DispatchObject(int handle, string function, string[] args)
		{
			object target;
			if (!handles.TryGetValue(handle, out target))
			{
				throw new JException(JErrorConstants.JE_INVALID_HANDLE);
			}
			if (function == "close")
			{
				handles.Remove(handle);
				return None;
			}
			string[] values = null;
			if (target is DataFile)
			{
				values = FileFunction((DataFile)target, function, args);
			}
			else if (target is KeyList)
			{
				values = ListFunction((KeyList)target, function, args);
			}
			else if (target is IndexRef && function == "select")
			{
				IndexRef index = (IndexRef)target;
				values = One(NewList(index.File.IndexEntries(index.Attribute, Arg(args, 0)), true));
			}
			else if (target is object[])
			{
				values = CommonFunction((object[])target, function, args);
			}
			else if (target is Capture)
			{
				values = CaptureFunction((Capture)target, function, args);
			}
			if (values == null)
			{
				throw new JException(JErrorConstants.JE_INVALID_FUNCTION_CALL);
			}
			return values;
		}

		private string[] FileFunction(DataFile file, string function, string[] args)
		{
			switch (function)
			{
				case "read":
					return One(ReadRecord(file, Arg(args, 0), IntArg(args, 1) == 1, IntArg(args, 2) == 1));
				case "readv":
					return One(Attribute(ReadRecord(file, Arg(args, 0), IntArg(args, 2) == 1, IntArg(args, 3) == 1), IntArg(args, 1)));
				case "read_named_field":
					return One(Attribute(ReadRecord(file, Arg(args, 0), IntArg(args, 2) == 1, IntArg(args, 3) == 1), FieldAttribute(file, Arg(args, 1))));
				case "write":
					WriteRecord(file, Arg(args, 0), Arg(args, 1), IntArg(args, 2) == 1);
					return None;
				case "writev":
					WriteAttribute(file, Arg(args, 0), Arg(args, 1), IntArg(args, 2), IntArg(args, 3) == 1);
					return None;
				case "write_named_field":
					WriteAttribute(file, Arg(args, 0), Arg(args, 1), FieldAttribute(file, Arg(args, 2)), IntArg(args, 3) == 1);
					return None;
				case "delete":
					account.CheckLock(this, file, Arg(args, 0));
					Keep(file, args[0]);
					if (!file.Records.Remove(args[0]))
					{
						throw new JException(JErrorConstants.JE_RECORD_NOT_FOUND);
					}
					return None;
				case "clear_file":
					file.Records.Clear();
					return None;
				case "release":
					if (!account.Unlock(this, file, Arg(args, 0)))
					{
						throw new JException(JErrorConstants.JE_RECORD_NOT_LOCKED);
					}
					return None;
				case "release_all":
					account.UnlockAll(this, file);
					return None;
				case "select":
				case "sselect":
					return One(NewList(SelectKeys(file, function == "sselect")));
				case "get_index":
					int attribute = IndexAttribute(file, Arg(args, 0));
					return One(args[0] + JDynArray.AM + attribute + JDynArray.AM + file.IndexEntries(attribute, "").Count);
				case "open_index":
					return One(NewHandle(new IndexRef { File = file, Attribute = IndexAttribute(file, Arg(args, 0)) }));
			}
			return null;
		}

		private static List<string> SelectKeys(DataFile file, bool sorted)
		{
			List<string> keys = new List<string>(file.Records.Keys);
			if (sorted)
			{
				keys.Sort(string.CompareOrdinal);
			}
			return keys;
		}

		private string ReadRecord(DataFile file, string key, bool locking, bool wait)
		{
			if (locking)
			{
				account.Lock(this, file, key, wait);
			}
			string record;
			if (!file.Records.TryGetValue(key, out record))
			{
				throw new JException(JErrorConstants.JE_RECORD_NOT_FOUND);
			}
			return record;
		}

		private void WriteRecord(DataFile file, string key, string record, bool unlock)
		{
			account.CheckLock(this, file, key);
			Keep(file, key);
			file.Records[key] = record;
			if (unlock)
			{
				account.Unlock(this, file, key);
			}
		}

		private void WriteAttribute(DataFile file, string key, string value, int attribute, bool unlock)
		{
			string old;
			file.Records.TryGetValue(key, out old);
			JDynArray record = new JDynArray(old ?? "");
			record.Replace(value, Attribute(attribute));
			WriteRecord(file, key, record.StringVal, unlock);
		}

		private static string Attribute(string record, int attribute)
		{
			return new JDynArray(record).Extract(Attribute(attribute));
		}

		private static int Attribute(int attribute)
		{
			if (attribute < 1)
			{
				throw new JException(JErrorConstants.JE_INVALID_ATTRIBUTE_NUMBER);
			}
			return attribute;
		}

		/// <summary>
		/// The attribute number of a dictionary item: attribute 1 "A" or "D", attribute 2 the
		/// number.
		/// </summary>
		private static int FieldAttribute(DataFile file, string field)
		{
			string item = null;
			if (file.Dictionary == null || !file.Dictionary.Records.TryGetValue(field, out item))
			{
				throw new JException(JErrorConstants.JE_DICTIONARY_ITEM_NOT_FOUND);
			}
			JDynArray definition = new JDynArray(item);
			int attribute;
			if ((definition.Extract(1) != "A" && definition.Extract(1) != "D") || !int.TryParse(definition.Extract(2), out attribute) || attribute < 1)
			{
				throw new JException(JErrorConstants.JE_INVALID_DICTIONARY_ITEM);
			}
			return attribute;
		}

		private static int IndexAttribute(DataFile file, string name)
		{
			int attribute;
			if (!file.Indexes.TryGetValue(name, out attribute))
			{
				throw new JException(JErrorConstants.JE_INDEX_OPEN_FAILED);
			}
			return attribute;
		}

		private string[] ListFunction(KeyList list, string function, string[] args)
		{
			switch (function)
			{
				case "read_next":
					if (list.Entries.Count > 0)
					{
						return list.Entries.Dequeue();
					}
					return list.Index ? new string[] { "", "", "0" } : new string[] { "" };
				case "save_list":
					List<string> keys = new List<string>();
					foreach (string[] entry in list.Entries)
					{
						keys.Add(entry[list.Index ? 1 : 0]);
					}
					account.Lists[Arg(args, 0)] = keys;
					return None;
			}
			return null;
		}

		/// <summary>
		/// A named area is the same block each time the session attaches it; no name gives a new
		/// one.
		/// </summary>
		private int AttachCommon(int count, string name)
		{
			object[] block;
			if (name.Length == 0 || !commons.TryGetValue(name, out block))
			{
				block = new object[count];
				if (name.Length > 0)
				{
					commons[name] = block;
				}
			}
			if (block.Length != count)
			{
				throw new JException(JErrorConstants.JE_COMMON_ATTACH_FAILED);
			}
			return NewHandle(block);
		}

		private string[] CommonFunction(object[] block, string function, string[] args)
		{
			int variable = IntArg(args, 0) - 1;
			if (variable < 0 || variable >= block.Length)
			{
				throw new JException(JErrorConstants.JE_INVALID_FIELD_NUMBER);
			}
			switch (function)
			{
				case "get_dynarray":
					if (block[variable] is DataFile)
					{
						throw new JException(JErrorConstants.JE_COMMON_TYPE_MISMATCH);
					}
					return One(block[variable] ?? "");
				case "set_dynarray":
					block[variable] = Arg(args, 1);
					return None;
				case "get_file":
					if (!(block[variable] is DataFile))
					{
						throw new JException(JErrorConstants.JE_COMMON_TYPE_MISMATCH);
					}
					return One(NewHandle(block[variable]));
				case "set_file":
					object file;
					if (!handles.TryGetValue(IntArg(args, 1), out file) || !(file is DataFile))
					{
						throw new JException(JErrorConstants.JE_INVALID_HANDLE);
					}
					block[variable] = file;
					return None;
			}
			return null;
		}
	}
}
