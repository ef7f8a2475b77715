/*
 * Converts bytes to and from text for CML data: Encode writes bytes below 32 or above 127 as \xHH,
 * doubles backslashes and writes <, > and & as XML entities, and Decode undoes the backslash
 * escapes with a small state machine. GetEncoder hands out one shared instance.
 */
namespace jalroVex.jrcs
{
using System;
using System.Text;

	/// <summary>
	///		This class will encode or decode a string using the custom escaped string system.
	/// </summary>
	sealed class JEscapedEncoder : JEncoder
	{
		private enum ParseState
		{
			EPS_INITIAL = 0,
			EPS_SLASH = 1,
			EPS_X = 2,
			EPS_HEX = 3
		}

		private static JEscapedEncoder enc = new JEscapedEncoder();

		private static char[] hexChar = new char[] {'0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f'};

		internal JEscapedEncoder() {}

		internal static JEncoder GetEncoder()
		{
			return enc;
		}

		public override byte[]  Decode(string src)
		{
			ParseState state = ParseState.EPS_INITIAL;
			char ch;
			int length = src.Length;
			// No escape yields more bytes than the chars it spans, so this length is enough; the
			// array is trimmed to d at the end.
			byte [] ret = new byte[length];
			int d = 0;
			byte [] hexBytes = new byte[3];
			uint code = 0, d2;
			for (int i = 0; i < length; i++) {
				ch = src[i];
				switch (state) {
					case ParseState.EPS_INITIAL :
						if (ch == '\\') {
							state = ParseState.EPS_SLASH;
						} else {
							ret[d++] = (byte) ch;
						}
						break;
					
					case ParseState.EPS_SLASH :
						if (ch == '\\') {
							state = ParseState.EPS_INITIAL;
							ret[d++] = (byte) '\\';
						} else if (Char.ToLower(ch) == 'x') {
							state = ParseState.EPS_X;
							hexBytes[0] = (byte) ch;
						} else {
							state = ParseState.EPS_INITIAL;
							ret[d++] = (byte) '\\';
							ret[d++] = (byte) ch;
						}
						break;
					
					case ParseState.EPS_X :
						// GetHex returns 255 for a non-hex char, so a value above 15 means an
						// invalid digit.
						code = GetHex(Char.ToLower(ch));
						if (code > 15) {
							state = ParseState.EPS_INITIAL;
							ret[d++] = (byte) '\\';
							ret[d++] = hexBytes[0];
							ret[d++] = (byte) ch;
						} else {
							state = ParseState.EPS_HEX;
							hexBytes[1] = (byte) ch;
						}
						break;
					
					case ParseState.EPS_HEX :
						d2 = GetHex(Char.ToLower(ch));
						// With a bad second digit all four chars pass through, e.g. \x4z stays as
						// four bytes.
						if (d2 > 15) {
							ret[d++] = (byte) '\\';
							for (int j = 0; j < 2; j++) {
								ret[d++] = hexBytes[j];
							}
							ret[d++] = (byte) ch;
						} else {
							// The high digit comes first: \x4F gives 4 << 4 | 15 = 79.
							code <<= 4;
							code |= d2;
							ret[d++] = (byte) code;
						}
						state = ParseState.EPS_INITIAL;
						break;
				}
			}
			// An escape cut off by the end of the input, such as a trailing \x4, adds no bytes.
			if (ret.Length > d) {
				byte [] decoded = new byte[d];
				Array.Copy(ret, 0, decoded, 0, d);
				ret = decoded;
			}
			return ret;
		}

		public override string Encode(byte [] src)
		{
			int length = src.Length;
			StringBuilder sb = new StringBuilder();
			sb.EnsureCapacity(length);
			
			for (int i = 0; i < length; i++) {
				char ch = (char)src[i];
				if (src[i] < 32 || src[i] > 127) {
					uint code = src[i];
					sb.Append("\\x");
					// Digits come from the lowercase table, so byte 10 becomes \x0a.
					sb.Append(hexChar[(code >> 4) & 0xf]);
					sb.Append(hexChar[code & 0xf]);
				} else {
					switch (ch) {
						case '<':
							sb.Append("&lt;");
							break;
						
						case '>':
							sb.Append("&gt;");
							break;
						
						case '&':
							sb.Append("&amp;");
							break;
						
						case '\\':
							sb.Append("\\\\");
							break;
						
						// Byte 127 and the other printable bytes are copied as they are.
						case '=':
						default:
							sb.Append(ch);
							break;
					}
				}
			}
			return sb.ToString();
		}

		private uint GetHex(char hexChar)
		{
			if (hexChar >= '0' && hexChar <= '9') {
				return (uint)(hexChar - '0');
			} else if (hexChar >= 'a' && hexChar <= 'f') {
				return (uint)(hexChar - 'a' + 10);
			} else {
				return 255;
			}
		}
	}
}
