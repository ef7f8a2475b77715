// Stand-in for the host database system that a jalroVex jrcs server runs on: a session's
// commands and their output, stored output, subroutines and transactions.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using jalroVex.jrcs;

namespace JrcsServer
{
	internal sealed partial class Session
	{
		// Output of the running command when it is captured; null sends it as terminal output.
		private StringBuilder captured;
		private string lastLine = "";
		// Before-images of the records written or deleted since the transaction started.
		private List<(DataFile File, string Key, string Before)> transaction;

		/// <summary>
		/// Stored output, read in blocks.
		/// </summary>
		private sealed class Capture
		{
			internal string Text;
			internal int Position;
			internal int BlockSize = 2048;
		}

		/// <summary>
		/// Runs a command: flags, command[, list handle]. Answers the capture text (or, when
		/// stored, the capture handle), the return string and the return list, as the flags ask.
		/// </summary>
		private string[] Execute(string[] args, bool store)
		{
			int flags = IntArg(args, 0);
			KeyList passed = null;
			if (args.Length > 2)
			{
				object list;
				lock (account)
				{
					handles.TryGetValue(IntArg(args, 2), out list);
				}
				passed = list as KeyList;
				if (passed == null)
				{
					throw new JException(JErrorConstants.JE_INVALID_HANDLE);
				}
			}
			StringBuilder output = (flags & 1) != 0 ? new StringBuilder() : null;
			captured = output;
			lastLine = "";
			List<string> built;
			try
			{
				built = RunCommand(Arg(args, 1), passed);
			}
			finally
			{
				captured = null;
			}
			List<string> values = new List<string>();
			lock (account)
			{
				if ((flags & 1) != 0)
				{
					values.Add(store ? NewHandle(new Capture { Text = output.ToString() }).ToString() : output.ToString());
				}
				if ((flags & 2) != 0)
				{
					values.Add(lastLine);
				}
				if ((flags & 4) != 0)
				{
					values.Add(NewList(built ?? new List<string>()).ToString());
				}
			}
			return values.ToArray();
		}

		/// <summary>
		/// Runs one command; gives the list of keys it built, if any.
		/// </summary>
		private List<string> RunCommand(string command, KeyList passed)
		{
			string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string verb = words.Length > 0 ? words[0].ToUpperInvariant() : "";
			List<string> keys;
			DataFile file;
			switch (verb)
			{
				case "SLEEP":
					Thread.Sleep(IntArg(words, 1) * 1000);
					return null;
				case "CREATE-FILE":
					lock (account)
					{
						account.CreateFile(Arg(words, 1));
					}
					return null;
				case "CREATE-INDEX":
					lock (account)
					{
						account.OpenFile(Arg(words, 1)).Indexes[Arg(words, 2)] = IntArg(words, 3);
					}
					return null;
				case "SELECT":
				case "SSELECT":
					lock (account)
					{
						keys = SelectKeys(account.OpenFile(Arg(words, 1)), verb == "SSELECT");
						account.Lists[""] = new List<string>(keys);
					}
					Print(keys.Count + " Records selected\n");
					return keys;
				case "LIST":
					lock (account)
					{
						keys = SelectKeys(account.OpenFile(Arg(words, 1)), false);
						if (passed != null)
						{
							keys.Clear();
							while (passed.Entries.Count > 0)
							{
								keys.Add(passed.Entries.Dequeue()[passed.Index ? 1 : 0]);
							}
						}
					}
					foreach (string key in keys)
					{
						Print(key + "\n");
					}
					Print(keys.Count + " Records listed\n");
					return null;
				case "COUNT":
					lock (account)
					{
						keys = SelectKeys(account.OpenFile(Arg(words, 1)), false);
					}
					Print(keys.Count + " Records counted\n");
					return null;
				case "CLEAR-FILE":
					lock (account)
					{
						file = account.OpenFile(Arg(words, 1));
					}
					if (Prompt("Clear file " + words[1] + " (Y/N)? ", 1).ToUpperInvariant() == "Y")
					{
						lock (account)
						{
							file.Records.Clear();
						}
					}
					return null;
				default:
					Print("Verb " + verb + " not found\n");
					return null;
			}
		}

		/// <summary>
		/// Prints text: into the capture when there is one, else to the client's terminal.
		/// </summary>
		private void Print(string text)
		{
			lastLine = text.TrimEnd('\n');
			if (captured != null)
			{
				captured.Append(text);
			}
			else
			{
				Send("termout", 0, "", new string[] { text });
			}
		}

		/// <summary>
		/// Prints a question and asks the client for an answer of at most longest characters
		/// (0: no limit), which comes back as a termin message.
		/// </summary>
		private string Prompt(string question, int longest)
		{
			Print(question);
			Send("prompt", 0, "", new string[] { longest.ToString() });
			string message = ReadMessage();
			if (message == null)
			{
				throw new IOException("The client went away at a prompt.");
			}
			string[] answers = Values(XDocument.Parse(message, LoadOptions.PreserveWhitespace).Root);
			string answer = answers.Length > 0 ? answers[0].TrimEnd('\r', '\n') : "";
			return longest > 0 && answer.Length > longest ? answer.Substring(0, longest) : answer;
		}

		private string[] CaptureFunction(Capture capture, string function, string[] args)
		{
			switch (function)
			{
				case "next_block":
					if (capture.Position >= capture.Text.Length)
					{
						throw new JException(JErrorConstants.JE_CAPTURE_EXHAUSTED);
					}
					string block = capture.Text.Substring(capture.Position, Math.Min(capture.BlockSize, capture.Text.Length - capture.Position));
					capture.Position += block.Length;
					return One(block);
				case "get_block_size":
					return One(capture.BlockSize);
				case "set_block_size":
					int size = IntArg(args, 0);
					if (size < 1)
					{
						throw new JException(JErrorConstants.JE_INVALID_PARM);
					}
					capture.BlockSize = size;
					return None;
				case "at_end":
					return One(capture.Position >= capture.Text.Length ? 1 : 0);
				case "rewind":
					capture.Position = 0;
					return None;
			}
			return null;
		}

		/// <summary>
		/// Calls a subroutine standing in for cataloged code: SUM.VALUES(values, total) or WHO().
		/// Answers the parameters after the call.
		/// </summary>
		private string[] Call(string[] args)
		{
			string name = Arg(args, 0);
			string[] parms = args[1..];
			if (name == "SUM.VALUES" && parms.Length == 2)
			{
				decimal total = 0;
				foreach (string value in parms[0].Split(new char[] { JDynArray.AM, JDynArray.VM, JDynArray.SVM }))
				{
					decimal number = 0;
					if (value.Length > 0 && !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
					{
						throw new JException(JErrorConstants.JE_INVALID_PARM_FORMAT);
					}
					total += number;
				}
				parms[1] = total.ToString(CultureInfo.InvariantCulture);
				return parms;
			}
			if (name == "WHO" && parms.Length == 0)
			{
				Print(port + " " + account.Name + "\n");
				return parms;
			}
			throw new JException(JErrorConstants.JE_SUBROUTINE_NOT_FOUND);
		}

		private string[] TransactionFunction(string function, string[] args)
		{
			switch (function)
			{
				case "start_transaction":
					transaction = new List<(DataFile, string, string)>();
					return None;
				case "end_transaction":
					if (transaction == null)
					{
						throw new JException(JErrorConstants.JE_TRANSACTION_END_FAILED);
					}
					transaction = null;
					return None;
				case "abort_transaction":
					if (transaction == null)
					{
						throw new JException(JErrorConstants.JE_TRANSACTION_ABORT_FAILED);
					}
					for (int i = transaction.Count - 1; i >= 0; i--)
					{
						if (transaction[i].Before == null)
						{
							transaction[i].File.Records.Remove(transaction[i].Key);
						}
						else
						{
							transaction[i].File.Records[transaction[i].Key] = transaction[i].Before;
						}
					}
					transaction = null;
					return None;
			}
			return null;
		}

		/// <summary>
		/// Keeps a record's before-image while a transaction is open.
		/// </summary>
		private void Keep(DataFile file, string key)
		{
			if (transaction != null)
			{
				string before;
				file.Records.TryGetValue(key, out before);
				transaction.Add((file, key, before));
			}
		}
	}
}
