// Stand-in for the host database system that a jalroVex jrcs server runs on: what an account
// keeps in memory, shared by its sessions.

using System;
using System.Collections.Generic;
using jalroVex.jrcs;

namespace JrcsServer
{
	/// <summary>
	/// An account's files, saved lists and record locks. Sessions work on it while holding its
	/// monitor, and wait on it for a lock.
	/// </summary>
	internal sealed class Account
	{
		internal readonly string Name;
		internal readonly Dictionary<string, DataFile> Files = new Dictionary<string, DataFile>();
		internal readonly Dictionary<string, List<string>> Lists = new Dictionary<string, List<string>>();
		private readonly Dictionary<(DataFile, string), Session> locks = new Dictionary<(DataFile, string), Session>();

		internal Account(string name)
		{
			Name = name;
		}

		internal DataFile OpenFile(string name)
		{
			DataFile file;
			if (!Files.TryGetValue(name, out file))
			{
				throw new JException(JErrorConstants.JE_FILE_OPEN_FAILED);
			}
			return file;
		}

		/// <summary>
		/// Makes a file and its dictionary, which opens as "DICT name".
		/// </summary>
		internal void CreateFile(string name)
		{
			DataFile dictionary = new DataFile(null);
			Files["DICT " + name] = dictionary;
			Files[name] = new DataFile(dictionary);
		}

		/// <summary>
		/// Locks a record for a session; another session's lock gives JE_RECORD_LOCKED, or with
		/// wait, waits until it goes.
		/// </summary>
		internal void Lock(Session session, DataFile file, string key, bool wait)
		{
			Session owner;
			while (locks.TryGetValue((file, key), out owner) && owner != session)
			{
				if (!wait)
				{
					throw new JException(JErrorConstants.JE_RECORD_LOCKED);
				}
				System.Threading.Monitor.Wait(this);
			}
			locks[(file, key)] = session;
		}

		/// <summary>
		/// Fails with JE_RECORD_LOCKED when another session holds the record's lock.
		/// </summary>
		internal void CheckLock(Session session, DataFile file, string key)
		{
			Session owner;
			if (locks.TryGetValue((file, key), out owner) && owner != session)
			{
				throw new JException(JErrorConstants.JE_RECORD_LOCKED);
			}
		}

		/// <summary>
		/// Releases a session's lock on a record; false when it holds none.
		/// </summary>
		internal bool Unlock(Session session, DataFile file, string key)
		{
			Session owner;
			if (!locks.TryGetValue((file, key), out owner) || owner != session)
			{
				return false;
			}
			locks.Remove((file, key));
			System.Threading.Monitor.PulseAll(this);
			return true;
		}

		/// <summary>
		/// Releases a session's locks in one file, or in all files when file is null.
		/// </summary>
		internal void UnlockAll(Session session, DataFile file)
		{
			foreach (KeyValuePair<(DataFile, string), Session> held in new List<KeyValuePair<(DataFile, string), Session>>(locks))
			{
				if (held.Value == session && (file == null || held.Key.Item1 == file))
				{
					locks.Remove(held.Key);
				}
			}
			System.Threading.Monitor.PulseAll(this);
		}
	}

	/// <summary>
	/// A file: its records by key, its secondary indexes (name to attribute number) and its
	/// dictionary.
	/// </summary>
	internal sealed class DataFile
	{
		internal readonly Dictionary<string, string> Records = new Dictionary<string, string>();
		internal readonly Dictionary<string, int> Indexes = new Dictionary<string, int>();
		internal readonly DataFile Dictionary;

		internal DataFile(DataFile dictionary)
		{
			Dictionary = dictionary;
		}

		/// <summary>
		/// One entry per value of the attribute: index key, record key and the value's position;
		/// those whose index key is at least start, by index key then record key.
		/// </summary>
		internal List<string[]> IndexEntries(int attribute, string start)
		{
			List<string[]> entries = new List<string[]>();
			foreach (KeyValuePair<string, string> record in Records)
			{
				JDynArray values = new JDynArray(record.Value);
				int count = new JDynArray(values.Extract(attribute)).DCount(JDynArray.VM);
				for (int position = 1; position <= count; position++)
				{
					string value = values.Extract(attribute, position);
					if (value.Length > 0 && string.CompareOrdinal(value, start) >= 0)
					{
						entries.Add(new string[] { value, record.Key, position.ToString() });
					}
				}
			}
			entries.Sort((a, b) => a[0] != b[0] ? string.CompareOrdinal(a[0], b[0]) : string.CompareOrdinal(a[1], b[1]));
			return entries;
		}
	}
}
