/*
 * Stores a multivalue attribute value as a byte array. Strings are converted by writing each mark
 * character (any char from JDynArray.SVM through JDynArray.AM) as a single byte and encoding the
 * text between marks with the supplied Encoding, and they are read back the same way. Each
 * constructor that takes a value sets the bytes and the encoding tag first. InitEncoder then picks
 * the escaped or Base64 encoder that ToString uses.
 */
using System;
using System.Collections;
using System.Text;


namespace jalroVex.jrcs
{
	
	//
	// A MV attribute value or values
	//
	
	//
	// jalroVex Attribute / Value wrapper
	//

	internal sealed class JParm
	{
		/// <summary>
		/// Holds the value; null stands for an empty value, for which GetString and ToString return
		/// an empty string.
		/// </summary>
		private byte[] parmBytes;
		private JEncoding enc;
		private Encoding byteEnc;
		private JEncoder encoder;
		
		internal JParm(Encoding byteEnc)
		{
			parmBytes = null;
			this.byteEnc = byteEnc;
			InitEncoder();
		}

		internal JParm(String src, Encoding byteEnc)
		{
			this.byteEnc = byteEnc;
			SetString(src);
			InitEncoder();
		}
		
		internal JParm(String src, JEncoding encoding, Encoding byteEnc)
		{
			this.byteEnc = byteEnc;
			SetString(src, encoding);
			InitEncoder();
		}

		internal JParm(int src, Encoding byteEnc)
		{
			this.byteEnc= byteEnc;
			SetInt(src);
			InitEncoder();
		}
		
		internal JParm(int src, JEncoding encoding, Encoding byteEnc)
		{
			this.byteEnc = byteEnc;
			SetInt(src, encoding);
			InitEncoder();
		}

		internal JParm(byte[] src, Encoding byteEnc)
		{
			this.byteEnc = byteEnc;
			SetBytes(src);
			InitEncoder();
		}

		internal JParm(byte[] src, JEncoding encoding, Encoding byteEnc)
		{
			this.byteEnc = byteEnc;
			SetBytes(src, encoding);
			InitEncoder();
		}

		private void InitEncoder()
		{
			// Runs after the Set call in the value-taking constructors because it reads enc; for
			// any other encoding value, encoder stays null and ToString returns an empty string.
			if(enc == JEncoding.ET_ESCAPED)
				encoder = JEscapedEncoder.GetEncoder();
			else if(enc == JEncoding.ET_BASE64)
				encoder = JalroVex64Encoder.GetEncoder();
		}

		internal JEncoding Encoding { get { return enc; } }

		internal JEncoder Encoder { get { return encoder; } set { encoder = value; } }
		
		//
		// Public string access methods.
		// Translation between the parms as a compressed
		// byte array encoded in either Escaped or Base64
		//
		
		public String GetString()
		{
			if(parmBytes == null)
				return "";
			// Out-of-memory is caught before the general handler so it is reported as
			// JE_OUT_OF_MEMORY rather than as a format error.
			try { return GetRawString();
			}
			catch(OutOfMemoryException)
				{
			
			throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
			catch(Exception)
									{	
				// Conversion errors etc
			throw new JException(JErrorConstants.JE_INVALID_PARM_FORMAT);	
			}
		}
		
		public void SetString(String parm, JEncoding encoding)
		{
			try 	{ SetRawString(parm);
			 }
			catch(OutOfMemoryException)
				{
			
			throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
			catch(Exception)
									{	
				// Conversion errors etc
			throw new JException(JErrorConstants.JE_INVALID_PARM_FORMAT);	
			}

			// Reached only when conversion succeeded, so a failed set keeps the previous encoding
			// tag and bytes.
			enc = encoding;
		}
		
		public void SetString(String parm)
		{
			SetString(parm, JEncoding.ET_ESCAPED);
		}

		//
		// Integer access methods
		//

		public int GetInt()
		{
			String str = null;
			
			// A null parmBytes throws here on Length and is reported as JE_INVALID_PARM_FORMAT, as
			// is decoded text that is not a 32-bit integer, such as "12a".
			try
			{ str = byteEnc.GetString(parmBytes, 0, parmBytes.Length);
			}
			catch(Exception)
			{
				throw new JException(JErrorConstants.JE_INVALID_PARM_FORMAT);	
			}
			
			try
			{
				return Int32.Parse(str);
			}
			catch(Exception)
			{	
				throw new JException(JErrorConstants.JE_INVALID_PARM_FORMAT);	
			}
	
		}

		public void SetInt(int parm, JEncoding encoding)
		{
			// Any failure here is ignored, leaving parmBytes unchanged while enc is still updated
			// below.
			try
			{
				String parmStr = parm.ToString();
				parmBytes= byteEnc.GetBytes(parmStr);
			}
			catch(Exception)
				{  }

			enc = encoding;
		}

		public void SetInt(int parm)
		{
			SetInt(parm, JEncoding.ET_ESCAPED);
		}
	
		//
		// Public byte array access methods
		// Raw form rather that escaped or b64
		//

		public byte[] GetBytes()
		{
			if(parmBytes == null)
				return null;
			// Returns a copy so callers cannot alter the stored value through the returned array.
			byte[] result = new Byte[parmBytes.Length];
			Array.Copy(parmBytes, 0, result, 0, parmBytes.Length);
			return result;
		}

		public void SetBytes(byte[] parm, JEncoding encoding)
		{
			// A null input clears the value and returns before enc is set, so the encoding tag
			// keeps its prior value.
			if(parm == null)
			{
				parmBytes = null;
				return;
			}

			// Copies the input so later changes to the caller's array do not reach the stored
			// value; an allocation failure is reported as JE_OUT_OF_MEMORY.
			byte[] jParmBytes= null;
			try
			{
				jParmBytes = new byte[parm.Length];
			}
			catch(Exception)
			{
				throw new JException(JErrorConstants.JE_OUT_OF_MEMORY);
			}
			Array.Copy(parm, 0, jParmBytes, 0, parm.Length);
			parmBytes = jParmBytes;
			enc = encoding;
		}

		public void SetBytes(byte[] parm)
		{
			SetBytes(parm, JEncoding.ET_ESCAPED);
		}
		
		//
		// Internal methods to do character handling and string mapping
		//

		public override String ToString()
		{
			if(parmBytes == null)
				return "";
			if(encoder == null)
				return "";
			// Gives the escaped or Base64 text of the stored bytes, not the decoded string that
			// GetString returns.
			return encoder.Encode(parmBytes);
		}	
		
		//
		// Get the raw string, i.e. non encoded
		//
		
		private String GetRawString()
		{
			if(parmBytes == null || parmBytes.Length == 0)
				return "";

			StringBuilder builder = new StringBuilder();
			builder.EnsureCapacity(parmBytes.Length);
			int start = 0;
			int x = 0;
			// Decodes each run of non-mark bytes with byteEnc and appends each mark byte as the
			// char of the same value, reversing SetRawString.
			for(; x < parmBytes.Length; x++)
			{
				byte ch = parmBytes[x];
		
   				if(ch < JDynArray.SVM || ch > JDynArray.AM)
					continue;
				int count = x - start;
				if(count > 0)
					builder.Append(byteEnc.GetString(parmBytes, start, count));

				builder.Append((char) ch);
				start = x + 1;
			}

			// Decodes the run after the last mark, or the whole array when it has no marks.
			if(start < x)
			{
				int count = x - start;
				builder.Append(byteEnc.GetString(parmBytes, start, count));
			}

			return builder.ToString();
		}

		//
		// Set the raw string from a no-encoded source , all the mark converting
		// characters
		//
		private void SetRawString(String src)
		{
			if(src == null || src.Length < 1)
			{
				parmBytes = null;
				return;
			}
			// Collects encoded runs as byte arrays and marks as boxed bytes, in source order,
			// while counting bytes so the result can be sized exactly.
			ArrayList parmList = new ArrayList();

			char[] chars = src.ToCharArray();
			int markCount = 0;
			int byteLen = 0;
			int start = 0;

			int seg;

			for(int x = 0; x < src.Length; x++)
			{
				char ch = chars[x];
				if(ch < JDynArray.SVM || ch > JDynArray.AM)
					continue;
				markCount++;
				int count = x - start;
				if(count > 0)
				{
					byte[] buf = byteEnc.GetBytes(chars, start, count);
					byteLen += buf.Length;
					parmList.Add(buf);
				}
				// add the mark (single byte)
				parmList.Add((byte) ch);
				start = x + 1;
			}
			if(start < src.Length)
			{
                seg = src.Length - start;
                byte[] buf = byteEnc.GetBytes(chars, start, seg);
                byteLen += buf.Length;
				parmList.Add(buf);
			}
			chars = null;

			// Example: "ab", a mark, then "c" in a one-byte-per-char encoding give runs of 2 and 1
			// bytes, so byteLen 3 plus markCount 1 sizes a 4-byte array.
			byte[] jParmBytes = new byte[byteLen + markCount];
			int bIdx = 0;
			IEnumerator parmEnum = parmList.GetEnumerator();
			for(; parmEnum.MoveNext(); )
			{
				Object obj = parmEnum.Current;
				if(obj == null)
					continue;
				// A boxed byte is a mark and fills one slot; every other entry is an encoded run
				// copied whole.
				if(obj is byte)
				{
					// Mark copy
					jParmBytes[bIdx++] = (byte) obj;
					continue;	
				}
				byte[] buf = (byte[]) obj;
				Array.Copy(buf, 0, jParmBytes, bIdx, buf.Length);
				bIdx += buf.Length;
			}
			parmBytes = jParmBytes;
		}

	}
}
