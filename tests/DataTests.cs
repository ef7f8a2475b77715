/*
 * Runs file records, dictionary-named fields, record locks, select lists, indexes and common
 * blocks through a client connection against a server that each test starts for itself. Each test
 * calls Customers to open a session, create CUST and write C2, C1 and C3 in that order, so key
 * order in results comes from sorting rather than from write order. Texts go through M so that ^,
 * ] and \ become marks. Code turns an expected JException into its error code so that each failure
 * case is a single comparison.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using jalroVex.jrcs;
using JrcsServer;
using Xunit;

namespace jalroVex.jrcs.Tests
{
	/// <summary>
	/// Records, named fields, locks, select lists, indexes and common.
	/// </summary>
	public class DataTests
	{
		/// <summary>
		/// Uses JDynArrayTests.M so that both test classes write marked texts the same way.
		/// </summary>
		private static string M(string s)
		{
			return JDynArrayTests.M(s);
		}

		/// <summary>
		/// Assert.Throws needs exactly JException, so a subclass, another exception or no exception
		/// fails the test before any code is returned.
		/// </summary>
		private static JErrorConstants Code(Action action)
		{
			return Assert.Throws<JException>(action).Code;
		}

		/// <summary>
		/// Opens a session on the server and makes the file CUST with three records.
		/// </summary>
		private static JFile Customers(Server server, out JConnection conn)
		{
			// The caller owns conn and disposes it in its own using block, inside the server's
			// using block, so the session ends before the server stops.
			conn = StandIn.Open(server);
			conn.Execute("CREATE-FILE CUST");
			JFile file = conn.OpenFile("CUST");
			// C2 and C3 hold two value-marked cities in attribute 2, which the index test relies
			// on.
			file.Write("C2", new JDynArray(M("Bob^Paris]Rome^20")));
			file.Write("C1", new JDynArray(M("Ann^Oslo^10")));
			file.Write("C3", new JDynArray(M("Cy^Lima]Oslo^30")));
			return file;
		}

		[Fact]
		public void RecordsAreReadWrittenAndDeleted()
		{
			using Server server = StandIn.Start();
			JFile file = Customers(server, out JConnection conn);
			using (conn)
			{
				// Checks that characters such as < & >, non-ASCII letters and several kinds of
				// mark survive the write and read round trip.
				string odd = M("<a & b> \\\\ c]é\u00ff^x\\y");
				file.Write("ODD", new JDynArray(odd));
				Assert.Equal(odd, file.Read("ODD").StringVal);
				Assert.Equal("CUST", file.Path);
				Assert.Equal(M("Paris]Rome"), file.ReadV("C2", 2).StringVal);

				// WriteV replaces only attribute 3, so Ann and Oslo stay as Customers wrote them.
				file.WriteV("C1", new JDynArray("11"), 3);
				Assert.Equal(M("Ann^Oslo^11"), file.Read("C1").StringVal);
				file.Delete("C2");
				Assert.Equal(JErrorConstants.JE_RECORD_NOT_FOUND, Code(() => file.Read("C2")));
				// A second handle on CUST sees the same stored data: C3 is still there after C2
				// was deleted.
				Assert.Equal("Cy", conn.OpenFile("CUST").ReadV("C3", 1).StringVal);

				// After ClearFile the handle stays usable, because the next Read reports not-found
				// rather than released.
				file.ClearFile();
				Assert.Equal(JErrorConstants.JE_RECORD_NOT_FOUND, Code(() => file.Read("C1")));
				Assert.Equal(JErrorConstants.JE_FILE_OPEN_FAILED, Code(() => conn.OpenFile("NONE")));

				file.Close();
				Assert.Equal(JErrorConstants.JE_OBJECT_ALREADY_RELEASED, Code(() => file.Read("C3")));
			}
		}

		[Fact]
		public void NamedFieldsGoThroughTheDictionary()
		{
			using Server server = StandIn.Start();
			JFile file = Customers(server, out JConnection conn);
			using (conn)
			{
				// Dictionary items are written to DICT CUST. Field 1 holds a type letter (A and D
				// work, X is rejected) and field 2 an attribute number, so CITY reads attribute 2
				// and AGE writes attribute 3.
				JFile dictionary = conn.OpenFile("DICT CUST");
				dictionary.Write("CITY", new JDynArray(M("A^2")));
				dictionary.Write("AGE", new JDynArray(M("D^3")));
				dictionary.Write("BAD", new JDynArray(M("X^2")));

				Assert.Equal(M("Lima]Oslo"), file.ReadNamedField("C3", "CITY").StringVal);
				file.WriteNamedField("C1", "AGE", new JDynArray("12"));
				Assert.Equal(M("Ann^Oslo^12"), file.Read("C1").StringVal);
				Assert.Equal(JErrorConstants.JE_DICTIONARY_ITEM_NOT_FOUND, Code(() => file.ReadNamedField("C1", "NONE")));
				Assert.Equal(JErrorConstants.JE_INVALID_DICTIONARY_ITEM, Code(() => file.ReadNamedField("C1", "BAD")));
			}
		}

		[Fact]
		public void LocksKeepOtherSessionsOutUntilReleased()
		{
			using Server server = StandIn.Start();
			JFile file = Customers(server, out JConnection conn);
			using (conn)
			using (JConnection other = StandIn.Open(server))
			{
				JFile otherFile = other.OpenFile("CUST");
				// Read with true takes a lock for this session. C2 is locked as well for the
				// Release checks below.
				file.Read("C1", true);
				file.Read("C2", true);
				Assert.Equal(JErrorConstants.JE_RECORD_LOCKED, Code(() => otherFile.Read("C1", true)));
				Assert.Equal(JErrorConstants.JE_RECORD_LOCKED, Code(() => otherFile.Write("C1", new JDynArray("x"))));
				// ReadV without a lock still works on a record that another session has locked.
				Assert.Equal("Ann", otherFile.ReadV("C1", 1).StringVal);

				// The third argument makes the read wait for the lock instead of failing, and the
				// 300 ms timeout confirms that it is still blocked.
				Task<JDynArray> waiting = Task.Run(() => otherFile.Read("C1", true, true));
				Assert.False(waiting.Wait(300));
				// This write ends the session's lock on C1, so the waiting read takes the lock and
				// returns the new value.
				file.Write("C1", new JDynArray("changed"), true);
				Assert.Equal("changed", waiting.Result.StringVal);

				file.Release("C2");
				// Releasing a record that is not locked is an error, so a second Release of the
				// same key fails.
				Assert.Equal(JErrorConstants.JE_RECORD_NOT_LOCKED, Code(() => file.Release("C2")));
				file.Read("C3", true);
				// ReleaseAll drops the C3 lock, which lets the other session lock both C3 and C2.
				file.ReleaseAll();
				otherFile.Read("C3", true);
				otherFile.Read("C2", true);
			}
		}

		[Fact]
		public void SelectListsAreReadSavedAndFetched()
		{
			using Server server = StandIn.Start();
			JFile file = Customers(server, out JConnection conn);
			using (conn)
			{
				// SSelect sorts the keys, so C1 comes first even though C2 was written first. BOL
				// stays true until the first ReadNext.
				JSelectList sorted = file.SSelect();
				Assert.True(sorted.BOL);
				Assert.Equal("C1", sorted.ReadNext());
				Assert.False(sorted.BOL);
				// SaveList stores only the keys not yet read, so REST holds C2 and C3.
				sorted.SaveList("REST");
				Assert.Equal("C2", sorted.ReadNext());
				Assert.Equal("C3", sorted.ReadNext());
				// EOL is still false after the last key is read. Only the ReadNext that returns an
				// empty string sets it.
				Assert.False(sorted.EOL);
				Assert.Equal("", sorted.ReadNext());
				Assert.True(sorted.EOL);

				List<string> keys = new List<string>();
				foreach (string key in conn.GetList("REST"))
				{
					keys.Add(key);
				}
				Assert.Equal(new[] { "C2", "C3" }, keys);

				List<string> all = new List<string>();
				// Select promises no order, so the keys are sorted before they are compared.
				foreach (string key in file.Select())
				{
					all.Add(key);
				}
				all.Sort();
				Assert.Equal(new[] { "C1", "C2", "C3" }, all);

				conn.DeleteList("REST");
				Assert.Equal(JErrorConstants.JE_LIST_NOT_FOUND, Code(() => conn.GetList("REST")));
				sorted.Close();
				Assert.Equal(JErrorConstants.JE_OBJECT_ALREADY_RELEASED, Code(() => sorted.ReadNext()));
			}
		}

		[Fact]
		public void EnumeratorEndsWithTheList()
		{
			using Server server = StandIn.Start();
			JFile file = Customers(server, out JConnection conn);
			using (conn)
			{
				// A new enumerator has no current item. Three MoveNext calls succeed for the three
				// keys, the fourth returns false, and later calls keep returning false.
				System.Collections.IEnumerator items = file.SSelect().GetEnumerator();
				Assert.Throws<InvalidOperationException>(() => items.Current);
				Assert.True(items.MoveNext());
				Assert.Equal("C1", items.Current);
				Assert.True(items.MoveNext());
				Assert.True(items.MoveNext());
				Assert.False(items.MoveNext());
				Assert.Throws<InvalidOperationException>(() => items.Current);
				Assert.False(items.MoveNext());
			}
		}

		[Fact]
		public void IndexesGiveEachValueInOrder()
		{
			using Server server = StandIn.Start();
			JFile file = Customers(server, out JConnection conn);
			using (conn)
			{
				conn.Execute("CREATE-INDEX CUST BYCITY 2");
				Assert.Equal(M("BYCITY^2^5"), file.GetIndex("BYCITY").StringVal);

				// Select("Oslo") starts at Oslo and gives one entry per value, ordered by value
				// and then by key. VMCount is the value position: Oslo is value 2 of C3's
				// Lima]Oslo.
				JSelectList entries = file.openIndex("BYCITY").Select("Oslo");
				Assert.True(entries.IsIndex);
				// IndexKey has no value until the first ReadNext.
				Assert.Equal(JErrorConstants.JE_VALUE_UNAVAILABLE, Code(() => { string k = entries.IndexKey; }));
				List<string> seen = new List<string>();
				// ReadNext returns the record key, and an empty string ends the loop.
				while (entries.ReadNext().Length > 0)
				{
					seen.Add(entries.IndexKey + " " + entries.RecordKey + " " + entries.VMCount);
				}
				Assert.Equal(new[] { "Oslo C1 1", "Oslo C3 2", "Paris C2 1", "Rome C2 2" }, seen);
				Assert.Equal(JErrorConstants.JE_INDEX_OPEN_FAILED, Code(() => file.openIndex("NONE")));
			}
		}

		[Fact]
		public void CommonHoldsValuesAndFiles()
		{
			using Server server = StandIn.Start();
			JFile file = Customers(server, out JConnection conn);
			using (conn)
			{
				// Attaching the same name and size again reaches the same slots, while
				// AttachCommon(2) with no name gives a separate block whose slot 1 is empty.
				JCommon common = conn.AttachCommon(2, "SHARED");
				common.SetDA(1, new JDynArray(M("a]b")));
				common.SetFile(2, file);
				JCommon again = conn.AttachCommon(2, "SHARED");
				Assert.Equal(M("a]b"), again.GetDA(1).StringVal);
				Assert.Equal("Ann", again.GetFile(2).ReadV("C1", 1).StringVal);
				Assert.Equal("", conn.AttachCommon(2).GetDA(1).StringVal);

				// Slots run from 1 to the size. A slot set with a dynamic array cannot be read as
				// a file, or the other way round.
				Assert.Equal(JErrorConstants.JE_INVALID_FIELD_NUMBER, Code(() => common.GetDA(3)));
				Assert.Equal(JErrorConstants.JE_COMMON_TYPE_MISMATCH, Code(() => common.GetDA(2)));
				Assert.Equal(JErrorConstants.JE_COMMON_TYPE_MISMATCH, Code(() => common.GetFile(1)));
				// Attaching SHARED with a different size than before fails.
				Assert.Equal(JErrorConstants.JE_COMMON_ATTACH_FAILED, Code(() => conn.AttachCommon(3, "SHARED")));
			}
		}
	}
}
