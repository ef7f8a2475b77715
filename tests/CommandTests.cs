/*
 * Tests of commands run through a JConnection, of terminal input and output, stored output read in
 * blocks, subroutine calls and transactions. Each test starts a server with StandIn.Start and
 * disposes it at the end, and most open their session through Customers. The Terminal handler
 * records every prompt and every piece of output, so tests can check what the server showed and
 * asked. Code and Keys turn a thrown JException or a select list into plain values for the
 * asserts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using jalroVex.jrcs;
using JrcsServer;
using Xunit;

namespace jalroVex.jrcs.Tests
{
	/// <summary>
	/// Commands, terminal I/O, stored output, subroutines and transactions.
	/// </summary>
	public class CommandTests
	{
		/// <summary>
		/// Keeps the terminal output and answers each prompt with a set text.
		/// </summary>
		private sealed class Terminal : JIOHandler
		{
			internal StringBuilder Shown = new StringBuilder();
			/// <summary>
			/// Each prompt adds its character limit here; the CLEAR-FILE test expects 1 for each
			/// Y/N question.
			/// </summary>
			internal List<int> Asked = new List<int>();
			/// <summary>
			/// The same text answers every prompt, whatever the limit, until a test assigns a new
			/// one.
			/// </summary>
			internal string Answer = "";

			public string Input(int maxChars)
			{
				Asked.Add(maxChars);
				return Answer;
			}

			public void Output(string chars)
			{
				Shown.Append(chars);
			}

			public string TermType
			{
				get { return "vt100"; }
			}
		}

		/// <summary>
		/// Assert.Throws fails the test unless the action throws exactly a JException, so the
		/// caller only ever sees that exception's error code.
		/// </summary>
		private static JErrorConstants Code(Action action)
		{
			return Assert.Throws<JException>(action).Code;
		}

		/// <summary>
		/// Opens a session and makes the file CUST with records C1 to C3.
		/// </summary>
		private static JConnection Customers(Server server, out JFile file)
		{
			JConnection conn = StandIn.Open(server);
			conn.Execute("CREATE-FILE CUST");
			file = conn.OpenFile("CUST");
			// Writing C3, then C2, then C1 lets tests tell sorted output (C1 first, as from
			// SSELECT) apart from the unsorted LIST output, which StoredOutputIsReadInBlocks
			// expects to start with C3.
			for (int i = 3; i > 0; i--)
			{
				file.Write("C" + i, new JDynArray("customer " + i));
			}
			return conn;
		}

		/// <summary>
		/// Enumerating the list reads it to its end.
		/// </summary>
		private static List<string> Keys(JSelectList list)
		{
			List<string> keys = new List<string>();
			foreach (string key in list)
			{
				keys.Add(key);
			}
			return keys;
		}

		[Fact]
		public void ExecuteGivesCaptureReturnStringAndListsBothWays()
		{
			using Server server = StandIn.Start();
			using JConnection conn = Customers(server, out JFile file);
			JExecuteResults selected = conn.Execute("SSELECT CUST", JExecFlags.EXEC_GET_CAPTURE | JExecFlags.EXEC_GET_RETURNSTRING | JExecFlags.EXEC_GET_RETURNLIST);
			Assert.Equal("3 Records selected\n", selected.CaptureString);
			// The capture keeps the trailing newline; the return string does not.
			Assert.Equal("3 Records selected", selected.ReturnString);
			JSelectList list = selected.ReturnList;
			// ReadNext takes C1 off the list, so LIST below sees only C2 and C3 and counts 2.
			Assert.Equal("C1", list.ReadNext());

			JExecuteResults listed = conn.Execute("LIST CUST", JExecFlags.EXEC_GET_CAPTURE, list);
			Assert.Equal("C2\nC3\n2 Records listed\n", listed.CaptureString);
			// Even after LIST has consumed the list it was given, the empty name still gives all
			// three keys in sorted order.
			Assert.Equal(new[] { "C1", "C2", "C3" }, Keys(conn.GetList("")));
		}

		[Fact]
		public void EachExecuteFlagFillsItsOwnField()
		{
			using Server server = StandIn.Start();
			using JConnection conn = Customers(server, out JFile file);
			// Setting a handler keeps this test's output off the console.
			conn.TermIOHandler = new Terminal();
			JExecuteResults capture = conn.Execute("COUNT CUST", JExecFlags.EXEC_GET_CAPTURE);
			Assert.Equal("3 Records counted\n", capture.CaptureString);
			// A result field stays null when its flag is not asked for.
			Assert.Null(capture.ReturnString);
			Assert.Null(capture.ReturnList);

			JExecuteResults returned = conn.Execute("WHATEVER", JExecFlags.EXEC_GET_RETURNSTRING);
			Assert.Equal("Verb WHATEVER not found", returned.ReturnString);
			Assert.Null(returned.CaptureString);

			JExecuteResults list = conn.Execute("SELECT CUST", JExecFlags.EXEC_GET_RETURNLIST);
			Assert.Null(list.ReturnString);
			Assert.Equal(3, Keys(list.ReturnList).Count);
			// COUNT makes no list, yet asking for one gives an empty list rather than null.
			Assert.Empty(Keys(conn.Execute("COUNT CUST", JExecFlags.EXEC_GET_RETURNLIST).ReturnList));
		}

		[Fact]
		public void TerminalOutputAndPromptsGoThroughTheHandler()
		{
			using Server server = StandIn.Start();
			using JConnection conn = Customers(server, out JFile file);
			Terminal terminal = new Terminal();
			conn.TermIOHandler = terminal;
			conn.Execute("COUNT CUST");
			Assert.Equal("3 Records counted\n", terminal.Shown.ToString());

			// With "N" the file keeps its records; with "Y" it is cleared.
			terminal.Answer = "N\n";
			conn.Execute("CLEAR-FILE CUST");
			Assert.Equal("customer 1", file.Read("C1").StringVal);
			terminal.Answer = "Y\n";
			conn.Execute("CLEAR-FILE CUST");
			Assert.Equal(JErrorConstants.JE_RECORD_NOT_FOUND, Code(() => file.Read("C1")));
			Assert.Equal(new[] { 1, 1 }, terminal.Asked);
			Assert.EndsWith("Clear file CUST (Y/N)? ", terminal.Shown.ToString());
		}

		[Fact]
		public void TheConsoleShowsOutputWhenNoHandlerIsSet()
		{
			using Server server = StandIn.Start();
			using JConnection conn = Customers(server, out JFile file);
			Assert.Null(conn.TermIOHandler);
			TextWriter console = Console.Out;
			StringWriter shown = new StringWriter();
			// Console.SetOut changes the writer for the whole process, so the finally block always
			// puts the old one back.
			Console.SetOut(shown);
			try
			{
				conn.Execute("COUNT CUST");
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("3 Records counted\n", shown.ToString());
		}

		[Fact]
		public void StoredOutputIsReadInBlocks()
		{
			using Server server = StandIn.Start();
			using JConnection conn = Customers(server, out JFile file);
			// The last argument sets the block size to 9; the last line of this test shows that
			// without it the size is 2048.
			JCapture capture = conn.ExecuteAndStore("LIST CUST", JExecFlags.EXEC_GET_CAPTURE, null, 9).Capture;
			Assert.Equal(9, capture.BlockSize);
			StringBuilder text = new StringBuilder();
			while (!capture.AtEnd)
			{
				text.Append(capture.NextBlock());
			}
			Assert.Equal("C3\nC2\nC1\n3 Records listed\n", text.ToString());
			// Reading past the end throws instead of giving an empty block.
			Assert.Equal(JErrorConstants.JE_CAPTURE_EXHAUSTED, Code(() => capture.NextBlock()));
			capture.Rewind();
			// After Rewind, a block of 3 characters gives exactly the first line, "C3\n".
			capture.BlockSize = 3;
			Assert.Equal("C3\n", capture.NextBlock());
			Assert.Equal(2048, conn.ExecuteAndStore("COUNT CUST", JExecFlags.EXEC_GET_CAPTURE).Capture.BlockSize);
		}

		[Fact]
		public void StoredOutputKeepsTheReturnStringApart()
		{
			using Server server = StandIn.Start();
			using JConnection conn = Customers(server, out JFile file);
			JExecuteResults results = conn.ExecuteAndStore("COUNT CUST", JExecFlags.EXEC_GET_RETURNSTRING);
			Assert.Equal("3 Records counted", results.ReturnString);
			// Only EXEC_GET_RETURNSTRING was asked for, yet the stored capture still holds the
			// output, newline included.
			Assert.Equal("3 Records counted\n", results.Capture.NextBlock());
		}

		[Fact]
		public void SubroutinesGiveBackTheirParameters()
		{
			using Server server = StandIn.Start();
			using JConnection conn = StandIn.Open(server);
			Terminal terminal = new Terminal();
			conn.TermIOHandler = terminal;
			conn.Call("WHO");
			// WHO writes the connection's port and TEST.
			Assert.Equal(conn.Port + " TEST\n", terminal.Shown.ToString());

			string[] parms = { "1" + JDynArray.VM + "2.5" + JDynArray.VM + "3", "" };
			conn.Call("SUM.VALUES", parms);
			// SUM.VALUES adds the values of the first parameter, 1 + 2.5 + 3 = 6.5, and puts the
			// sum into the second.
			Assert.Equal("6.5", parms[1]);
			JDynArray[] arrays = { new JDynArray("4" + JDynArray.AM + "5"), null };
			// The same call on JDynArray parameters adds attributes, 4 + 5 = 9, and fills in the
			// null second parameter.
			conn.Call("SUM.VALUES", arrays);
			Assert.Equal("9", arrays[1].StringVal);

			Assert.Equal(JErrorConstants.JE_SUBROUTINE_NOT_FOUND, Code(() => conn.Call("NONE")));
			// A call with the wrong number of parameters fails with the same code as an unknown
			// name.
			Assert.Equal(JErrorConstants.JE_SUBROUTINE_NOT_FOUND, Code(() => conn.Call("SUM.VALUES", new[] { "1" })));
		}

		[Fact]
		public void TransactionsKeepOrUndoTheirChanges()
		{
			using Server server = StandIn.Start();
			using JConnection conn = Customers(server, out JFile file);
			conn.StartTransaction(false, "keep");
			file.Write("C4", new JDynArray("customer 4"));
			conn.EndTransaction("keep");

			conn.StartTransaction(true, "undo");
			file.Delete("C1");
			file.Write("C2", new JDynArray("changed"));
			file.Write("C5", new JDynArray("new"));
			// Aborting undoes the delete, the change and the new record alike, while C4, written
			// in the transaction ended before, stays.
			conn.AbortTransaction("undo");
			Assert.Equal("customer 1", file.Read("C1").StringVal);
			Assert.Equal("customer 2", file.Read("C2").StringVal);
			Assert.Equal("customer 4", file.Read("C4").StringVal);
			Assert.Equal(JErrorConstants.JE_RECORD_NOT_FOUND, Code(() => file.Read("C5")));

			// Ending or aborting under a name that no transaction was started with fails, each
			// with its own code.
			Assert.Equal(JErrorConstants.JE_TRANSACTION_END_FAILED, Code(() => conn.EndTransaction("none")));
			Assert.Equal(JErrorConstants.JE_TRANSACTION_ABORT_FAILED, Code(() => conn.AbortTransaction("none")));
		}
	}
}
