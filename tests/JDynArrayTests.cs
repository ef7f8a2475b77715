/*
 * Tests JDynArray on its own, with no server: editing by attribute, value and subvalue position,
 * counting, locating, splitting on delimiters, serialization, and the rules for position numbers.
 * Each array is built from a text passed through M and checked through StringVal or extracted
 * parts, so each expected text shows exactly where the marks should fall after an edit.
 */
using System.IO;
using System.Runtime.Serialization;
using jalroVex.jrcs;
using Xunit;

namespace jalroVex.jrcs.Tests
{
	/// <summary>
	/// Dynamic arrays. In the texts below ^ stands for an attribute mark, ] for a
	/// value mark and \ for a subvalue mark.
	/// </summary>
	public class JDynArrayTests
	{
		/// <summary>
		/// DataTests also builds its texts with this method. A literal ^, ] or \ cannot be written
		/// through it.
		/// </summary>
		internal static string M(string s)
		{
			return s.Replace('^', JDynArray.AM).Replace(']', JDynArray.VM).Replace('\\', JDynArray.SVM);
		}

		[Fact]
		public void EditingExtractsReplacesInsertsAndDeletes()
		{
			JDynArray d = new JDynArray(M("a^b]c]d\\e^f"));
			Assert.Equal(M("b]c]d\\e"), d.Extract(2));
			Assert.Equal("c", d.Extract(2, 2));
			Assert.Equal("e", d.Extract(2, 3, 2));

			// Replace at (2,2) gives a^b]x]d\e^f. Insert at 1 then shifts every attribute up one,
			// so f becomes attribute 4 and Delete(4) removes it.
			d.Replace("x", 2, 2);
			d.Insert("new", 1);
			d.Delete(4);
			Assert.Equal(M("new^a^b]x]d\\e"), d.StringVal);

			// ReplaceDA sets attribute 1 to p]q. InsertDA puts z before b, giving z]b]x]d\e, and
			// Delete(3,2) removes b to leave z]x]d\e.
			d.ReplaceDA(new JDynArray(M("p]q")), 1);
			d.InsertDA(new JDynArray("z"), 3, 1);
			d.Delete(3, 2);
			Assert.Equal(M("p]q^a^z]x]d\\e"), d.StringVal);
			Assert.Equal(M("p]q"), d.ExtractDA(1).StringVal);
		}

		[Fact]
		public void MeasuringCountsFieldsAndLength()
		{
			JDynArray d = new JDynArray(M("a^b]c]d\\e^f"));
			// DCount counts items, which is the number of marks plus one, while Count counts only
			// the marks: two AMs give 3 and 2. Length 11 counts every character, marks included.
			Assert.Equal(3, d.DCount(JDynArray.AM));
			Assert.Equal(2, d.Count(JDynArray.AM));
			Assert.Equal(3, d.DCount(JDynArray.VM));
			Assert.Equal(2, d.DCount(JDynArray.SVM));
			Assert.Equal(11, d.Length);
			// The indexer is zero-based: d[0] is a and d[1] is the first AM, so d[2] is b.
			Assert.Equal('b', d[2]);
			Assert.Equal("b,c", new JDynArray("a;b,c;d").Field(';', 2));

			// Turning the AM at index 1 into a VM merges attributes 1 and 2 into a]b]c]d\e.
			// Writing x there then joins a and b into one value, axb.
			d[1] = JDynArray.VM;
			Assert.Equal("b", d.Extract(1, 2));
			d[1] = 'x';
			Assert.Equal("axb", d.Extract(1, 1));
			// Index 11 equals Length, one past the last valid index, 10.
			Assert.Throws<System.IndexOutOfRangeException>(() => d[11]);
		}

		[Fact]
		public void LocateFindsAndGivesInsertPositions()
		{
			JDynArray d = new JDynArray(M("x^b]d]f"));
			// A found value gives its position. A missing one gives the negative of its sorted
			// insert position: c belongs before d, so the result is -2. With an empty order, a
			// missing value gives -1 here.
			Assert.Equal(2, d.Locate("d", 2, "AL"));
			Assert.Equal(-2, d.Locate("c", 2, "AL"));
			Assert.Equal(3, d.Locate("f", 2, "AL", 3));
			Assert.Equal(-1, d.Locate("c", 2, ""));
			Assert.Equal(2, new JDynArray(M("x^y^z")).Locate("y"));
			Assert.Equal(-1, d.Locate("D", 2, ""));
			Assert.Equal(2, d.LocateIgnoreCase("D", 2, ""));
		}

		[Fact]
		public void SerializationKeepsTheMarkedText()
		{
			JDynArray d = new JDynArray(M("a^b]c\\d"));
			d.Replace("e", 3);
			DataContractSerializer serializer = new DataContractSerializer(typeof(JDynArray));
			MemoryStream stream = new MemoryStream();
			serializer.WriteObject(stream, d);
			stream.Position = 0;

			JDynArray copy = (JDynArray)serializer.ReadObject(stream);
			Assert.Equal(M("a^b]c\\d^e"), copy.StringVal);
			Assert.Equal("d", copy.Extract(2, 2, 2));
		}

		[Fact]
		public void PositionsTakeMinusOneToAppendAndRejectOtherTuples()
		{
			JDynArray d = new JDynArray(M("a^b]c"));
			// -1 appends at its level: x becomes a new attribute, y a new value of attribute 2,
			// and z a new subvalue of a.
			d.Replace("x", -1);
			d.Replace("y", 2, -1);
			d.Insert("z", 1, 1, -1);
			Assert.Equal(M("a\\z^b]c]y^x"), d.StringVal);

			// A 0 followed by a nonzero position, a negative other than -1, and -1 in Extract all
			// give JE_INVALID_ATTRIBUTE_NUMBER.
			Assert.Equal(JErrorConstants.JE_INVALID_ATTRIBUTE_NUMBER, Assert.Throws<JException>(() => d.Extract(0, 2)).Code);
			Assert.Equal(JErrorConstants.JE_INVALID_ATTRIBUTE_NUMBER, Assert.Throws<JException>(() => d.Replace("q", 1, 0, 2)).Code);
			Assert.Equal(JErrorConstants.JE_INVALID_ATTRIBUTE_NUMBER, Assert.Throws<JException>(() => d.Delete(-2)).Code);
			Assert.Equal(JErrorConstants.JE_INVALID_ATTRIBUTE_NUMBER, Assert.Throws<JException>(() => d.Extract(-1)).Code);
		}

		[Fact]
		public void ReplacingAndExtractingAtPositionZeroTakeTheWholeArray()
		{
			JDynArray d = new JDynArray(M("a^b"));
			Assert.Equal(M("a^b"), d.Extract(0));
			d.Replace(M("p]q"), 0);
			Assert.Equal(M("p]q"), d.StringVal);
			Assert.Equal("q", d.Extract(1, 2));
		}

		[Fact]
		public void EmptyAndLeadingMarksKeepTheirPositions()
		{
			// The two leading AMs make attributes 1 and 2 empty, and the trailing VM gives
			// attribute 3 two values. Replace at 5 adds an empty attribute 4 before x.
			JDynArray d = new JDynArray(M("^^c]"));
			Assert.Equal("", d.Extract(1));
			Assert.Equal("c", d.Extract(3, 1));
			Assert.Equal(3, d.DCount(JDynArray.AM));
			Assert.Equal(2, d.DCount(JDynArray.VM));

			d.Replace("x", 5);
			Assert.Equal(M("^^c]^^x"), d.StringVal);

			// An empty array counts zero for both DCount and Count, and an extract at any depth
			// returns an empty string rather than throwing.
			JDynArray empty = new JDynArray("");
			Assert.Equal(0, empty.DCount(JDynArray.AM));
			Assert.Equal(0, empty.Count(JDynArray.AM));
			Assert.Equal("", empty.Extract(1, 1, 1));
		}

		[Theory]
		[InlineData("b]d]f", "AL", "c", -2)]
		[InlineData("f]d]b", "DL", "c", -3)]
		[InlineData("2]10]33", "AN", "5", -2)]
		[InlineData("33]10]2", "DN", "5", -3)]
		[InlineData("9]10]100", "AR", "20", -3)]
		[InlineData("100]10]9", "DR", "20", -2)]
		[InlineData("100]10]9", "DR", "10", 2)]
		public void LocateOrdersGiveTheSortedInsertPosition(string values, string order, string search, int expected)
		{
			// A result is negative for an insert position and positive for a match. For example,
			// AN puts 5 between 2 and 10 to give -2, and DR finds 10 at value 2.
			Assert.Equal(expected, new JDynArray(M(values)).Locate(search, 1, order));
		}

		[Fact]
		public void LocateRulesForStartScalarsAndOrders()
		{
			JDynArray d = new JDynArray(M("b]d]f^m"));
			// Search begins at the start value: from 2 in attribute 1, b would be inserted at 2.
			// In attribute 2 (m), b gives -1 and z gives -2, and attribute 3, which does not
			// exist, gives -1.
			Assert.Equal(-2, d.Locate("b", 1, "AL", 2));
			Assert.Equal(-1, d.Locate("b", 2, "AL"));
			Assert.Equal(-2, d.Locate("z", 2, "AL"));
			Assert.Equal(-1, d.Locate("d", 3, "AL"));
			// The order must have two letters, and the start must be at least 1.
			Assert.Equal(JErrorConstants.JE_INVALID_PARM, Assert.Throws<JException>(() => d.Locate("d", 1, "A")).Code);
			Assert.Equal(JErrorConstants.JE_INVALID_PARM, Assert.Throws<JException>(() => d.Locate("d", 1, "AL", 0)).Code);
		}

		[Fact]
		public void FieldPastTheLastAndWithALongDelimiter()
		{
			JDynArray d = new JDynArray("a,b,,d");
			// An empty item between two commas and a position past the last item both give an
			// empty string. A delimiter of two characters counts as one separator.
			Assert.Equal("d", d.Field(",", 4));
			Assert.Equal("", d.Field(",", 3));
			Assert.Equal("", d.Field(",", 5));
			JDynArray colons = new JDynArray("a::b::c");
			Assert.Equal("b", colons.Field("::", 2));
			Assert.Equal("c", colons.Field("::", 3));
			Assert.Equal(JErrorConstants.JE_INVALID_PARM, Assert.Throws<JException>(() => d.Field(",", 0)).Code);
		}

		[Fact]
		public void LengthCountsTheMarksBeforeAndAfterAnEdit()
		{
			JDynArray d = new JDynArray(M("a^b"));
			// a^b has length 3. Replacing a with xyz adds 2 characters, making 5, and inserting q
			// at (2,2) adds q and a VM, making 7.
			Assert.Equal(3, d.Length);
			d.Replace("xyz", 1);
			Assert.Equal(5, d.Length);
			d.Insert("q", 2, 2);
			Assert.Equal(7, d.Length);
			Assert.Equal(d.StringVal.Length, d.Length);

			JDynArray emptied = new JDynArray("a");
			// Deleting the only attribute leaves no mark, so the length is 0.
			emptied.Delete(1);
			Assert.Equal(0, emptied.Length);
		}
	}
}
