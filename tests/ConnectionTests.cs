/*
 * Tests of opening and closing a JConnection: encryption of the password and of data, the server's
 * date, time and version, conversions, the request timeout and the parsing of replies. Most tests
 * talk to a server from StandIn.Start. Wire puts a Peer from Peer.Tap between client and server
 * and inspects the messages the client sent. Peer.Answer sends fixed reply texts in turn, so the
 * client's handling of malformed replies can be checked.
 */
using System;
using System.Linq;
using jalroVex.jrcs;
using JrcsServer;
using Xunit;

namespace jalroVex.jrcs.Tests
{
	/// <summary>
	/// Signing in and out, encryption, server facts, conversions, timeout.
	/// </summary>
	public class ConnectionTests
	{
		/// <summary>
		/// Passes on the error code of the JException that the action must throw.
		/// </summary>
		private static JErrorConstants Code(Action action)
		{
			return Assert.Throws<JException>(action).Code;
		}

		[Fact]
		public void SignsInAndOut()
		{
			using Server server = StandIn.Start();
			JConnection first = StandIn.Open(server);
			int port;
			using (JConnection second = StandIn.Open(server))
			{
				port = second.Port;
				// Each open connection gets its own port.
				Assert.NotEqual(first.Port, port);
			}
			first.Close();
			// After Close, even reading Port throws.
			Assert.Equal(JErrorConstants.JE_CONN_NOT_ACTIVE, Code(() => { int p = first.Port; }));
			// Calling Dispose after Close does not throw.
			first.Dispose();
		}

		[Fact]
		public void EncryptsPasswordAndDataAsAgreed()
		{
			using Server server = StandIn.Start();
			// Each pair tells whether the password and the data went as plain text: both levels
			// REQUIRED hide both, password SUPPORTED with data OFF hides only the password, and
			// both OFF show both.
			Assert.Equal(new[] { false, false }, Wire(server, JEncryptionLevel.ENC_REQUIRED, JEncryptionLevel.ENC_REQUIRED));
			Assert.Equal(new[] { false, true }, Wire(server, JEncryptionLevel.ENC_SUPPORTED, JEncryptionLevel.ENC_OFF));
			Assert.Equal(new[] { true, true }, Wire(server, JEncryptionLevel.ENC_OFF, JEncryptionLevel.ENC_OFF));
		}

		/// <summary>
		/// Signs in with the given levels and converts a word, through a peer that keeps what the
		/// client sends; tells whether the password and the word crossed the wire as plain text.
		/// </summary>
		private static bool[] Wire(Server server, JEncryptionLevel password, JEncryptionLevel data)
		{
			using Peer tap = Peer.Tap(server.Port);
			using JConnection conn = new JConnection();
			// Data is set first because a fresh connection rejects password level OFF, as the next
			// test shows, so setting the password first would fail in the OFF, OFF case.
			conn.DataEncryptionLevel = data;
			conn.PasswordEncryptionLevel = password;
			conn.Open(StandIn.Host, tap.Port, "U", "P", "TEST");
			Assert.Equal("HELLO", conn.OConv("hello", "MCU"));
			string[] sent = tap.Sent;
			// auth_init is the first message exactly when the password level is not OFF.
			Assert.Equal(password != JEncryptionLevel.ENC_OFF, sent[0].Contains("<cmd>auth_init</cmd>"));
			string open = sent.Single(m => m.Contains("<cmd>open</cmd>"));
			string oconv = sent.Single(m => m.Contains("<cmd>oconv</cmd>"));
			// Text counts as plain only where it shows as an esc-encoded data element holding the
			// exact value.
			return new[] { open.Contains("<data enc=\"esc\">P</data>"), oconv.Contains("<data enc=\"esc\">hello</data>") };
		}

		[Fact]
		public void EncryptionLevelsAreFixedWhileConnectedAndMustFitTogether()
		{
			using Server server = StandIn.Start();
			using JConnection conn = new JConnection();
			// Password OFF does not fit with the level a fresh connection starts with.
			Assert.Equal(JErrorConstants.JE_INVALID_ENC_OPTION_COMBINATION, Code(() => conn.PasswordEncryptionLevel = JEncryptionLevel.ENC_OFF));
			conn.Open(StandIn.Host, server.Port, "U", "P", "TEST");
			// Once open, changing either level is refused with a different code from a mismatch.
			Assert.Equal(JErrorConstants.JE_REQUEST_INVALID, Code(() => conn.DataEncryptionLevel = JEncryptionLevel.ENC_OFF));
			Assert.Equal(JErrorConstants.JE_REQUEST_INVALID, Code(() => conn.PasswordEncryptionLevel = JEncryptionLevel.ENC_REQUIRED));
		}

		[Fact]
		public void RequiredEncryptionFailsAgainstAServerWithoutItWhileSupportedFallsBack()
		{
			using Server server = StandIn.Start(false);
			using JConnection conn = new JConnection();
			conn.DataEncryptionLevel = JEncryptionLevel.ENC_REQUIRED;
			// The failed Open leaves the connection free for a second try with SUPPORTED, which
			// then works without encryption.
			Assert.Equal(JErrorConstants.JE_SERVER_ENC_NOT_SUPPORTED, Code(() => conn.Open(StandIn.Host, server.Port, "U", "P", "TEST")));
			conn.DataEncryptionLevel = JEncryptionLevel.ENC_SUPPORTED;
			conn.Open(StandIn.Host, server.Port, "U", "P", "TEST");
			Assert.Equal("abc", conn.OConv("ABC", "MCL"));
		}

		[Fact]
		public void GivesTheServersDateTimeAndVersion()
		{
			using Server server = StandIn.Start();
			using JConnection conn = StandIn.Open(server);
			// Date counts days from the base date in this line, which is day 0, as the "0"
			// conversion in ConvertsBothWays also shows.
			Assert.Equal((DateTime.Today - new DateTime(1967, 12, 31)).Days, conn.Date);
			// Time counts seconds since midnight, at most 86399, and must be within 5 seconds of
			// the local clock.
			Assert.InRange(conn.Time, 0, 86399);
			Assert.InRange(Math.Abs(conn.Time - DateTime.Now.TimeOfDay.TotalSeconds), 0, 5);
			Assert.NotEqual("", conn.jalroVexVersion.Extract(1));
		}

		[Fact]
		public void ConvertsBothWays()
		{
			using Server server = StandIn.Start();
			using JConnection conn = StandIn.Open(server);
			Assert.Equal("31 DEC 1967", conn.OConv("0", "D"));
			Assert.Equal("21533", conn.IConv("14 DEC 2026", "D"));
			// MD2 puts in two decimal places: 12345 becomes 123.45, and IConv scales back to
			// 12345.
			Assert.Equal("123.45", conn.OConv("12345", "MD2"));
			Assert.Equal("12345", conn.IConv("123.45", "MD2"));
			// The conversion applies to each value of a multivalue, keeping the value mark.
			Assert.Equal("ABC" + JDynArray.VM + "D", conn.IConv("abc" + JDynArray.VM + "d", "MCU"));
			// A code the server does not know fails with JE_INVALID_PARM.
			Assert.Equal(JErrorConstants.JE_INVALID_PARM, Code(() => conn.OConv("1", "QQ")));
		}

		[Fact]
		public void TimeoutCountsSeconds()
		{
			using Server server = StandIn.Start();
			using JConnection conn = StandIn.Open(server);
			conn.Timeout = 3;
			conn.Execute("SLEEP 1");
			conn.Timeout = 1;
			// The timeout is in seconds: SLEEP 1 passes under 3, SLEEP 3 fails under 1.
			Assert.Equal(JErrorConstants.JE_REQUEST_TIMED_OUT, Code(() => conn.Execute("SLEEP 3")));
			conn.Timeout = 5;
			// After a timeout the same connection keeps working once the limit is raised.
			Assert.Equal("ABC", conn.OConv("abc", "MCU"));
		}

		[Fact]
		public void CallsNeedOneOpenConnection()
		{
			using Server server = StandIn.Start();
			using JConnection conn = new JConnection();
			Assert.Equal(JErrorConstants.JE_CONN_NOT_ACTIVE, Code(() => { int d = conn.Date; }));
			// A wrong password leaves the connection closed, so the next Open can still succeed.
			Assert.Equal(JErrorConstants.JE_INVALID_LOGIN, Code(() => conn.Open(StandIn.Host, server.Port, "U", "wrong", "TEST")));
			conn.Open(StandIn.Host, server.Port, "U", "P", "TEST");
			// A second Open on an open connection fails rather than reconnecting.
			Assert.Equal(JErrorConstants.JE_CONN_ALREADY_ACTIVE, Code(() => conn.Open(StandIn.Host, server.Port, "U", "P", "TEST")));
			Assert.True(conn.Port > 0);
		}

		[Theory]
		[InlineData("<jcml type=\"reply\"><stat id=\"0\"></stat><port>1</port></jcml>", JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT)]
		[InlineData("<jcml><stat id=\"0\"></stat><data enc=\"esc\">1</data></jcml>", JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT)]
		[InlineData("<jcml type=\"reply\"><stat id=\"x\"></stat><data enc=\"esc\">1</data></jcml>", JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT)]
		[InlineData("<jcml type=\"reply\"><stat id=\"0\"></stat><data enc=\"rot13\">1</data></jcml>", JErrorConstants.JE_PARSE_INVALID_ENCODING)]
		public void RejectsMalformedReplies(string reply, JErrorConstants expected)
		{
			using Peer peer = Peer.Answer(reply);
			using JConnection conn = new JConnection();
			// Both levels OFF keep Open to plain messages, so the fixed reply texts can answer
			// them directly.
			conn.DataEncryptionLevel = JEncryptionLevel.ENC_OFF;
			conn.PasswordEncryptionLevel = JEncryptionLevel.ENC_OFF;
			Assert.Equal(expected, Code(() => conn.Open(StandIn.Host, peer.Port, "U", "P", "TEST")));
		}

		[Fact]
		public void ReadsOnAfterAMalformedReplyAndTakesSelfClosingData()
		{
			using Peer peer = Peer.Answer(
				"<jcml type=\"reply\"><stat id=\"0\"></stat><data enc=\"esc\">5</data></jcml>",
				"<jcml type=\"reply\"><stat id=\"x\"></stat><data enc=\"esc\">1</data></jcml>",
				"<jcml type=\"reply\"><stat id=\"0\"></stat><data enc=\"esc\">ABC</data></jcml>",
				"<jcml type=\"reply\"><stat id=\"0\"></stat><data enc=\"esc\"/></jcml>",
				"<jcml type=\"reply\"><stat id=\"0\"></stat></jcml>");
			using JConnection conn = new JConnection();
			conn.DataEncryptionLevel = JEncryptionLevel.ENC_OFF;
			conn.PasswordEncryptionLevel = JEncryptionLevel.ENC_OFF;
			conn.Open(StandIn.Host, peer.Port, "U", "P", "TEST");
			// A reply with a non-numeric status fails only this call; the next call reads the next
			// reply and succeeds.
			Assert.Equal(JErrorConstants.JE_PARSE_INVALID_REPLY_FORMAT, Code(() => conn.OConv("abc", "MCU")));
			Assert.Equal("ABC", conn.OConv("abc", "MCU"));
			// A self-closing data element gives an empty string.
			Assert.Equal("", conn.OConv("", "MCU"));
		}
	}
}
