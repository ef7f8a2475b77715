using System;

namespace jalroVex.jrcs
{

	/// <summary>
	/// Encodes/decodes a base 64 stream to be compatible with JCML.
	/// </summary>
	internal sealed class JalroVex64Encoder : JEncoder
	{
		private const string map64 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
		/// <summary>
		/// No per-call state is kept in fields, so GetEncoder hands every caller this one instance.
		/// </summary>
		private static JalroVex64Encoder enc = new JalroVex64Encoder();
		
		internal JalroVex64Encoder()
		{
			//Not public
		}
		
		/// <summary>
		/// Returns an instance of the class.  (Not public)
		/// </summary>
		internal static JEncoder GetEncoder()
		{
			return enc;
		}
		
		/// <summary>
		/// Decodes the base 64 data in 'src'.
		/// </summary>
		/// <param name="src">has to be non null. But can have 0 length.</param>
		/// <returns>the decoded data.</returns>
		public override byte[] Decode(System.String src)
		{
			// Null or empty input yields null, not an empty array.
			if (src == null || src.Length == 0)
				return null;
			uint[] quantum = new uint[4];
			int dest = 0;
			int sp = 0;
			int n = 0;
			int lim = src.Length;
			
			// strip off trailing '='s
			while (lim > 0 && src[lim - 1] == '=')
			{
				lim--;
			}
			
			// Allocate space for the resulting byte[]
			int len = lim / 4 * 3;
			if (lim % 4 > 0)
				len += 3;
			byte[] target = new byte[len];
			
			while (sp < lim)
			{
				n = 0;
				while ((sp < lim) && n < quantum.Length)
				{
					char ch = src[sp++];
					if ((ch >= 'A') && (ch <= 'Z'))
						quantum[n++] = (uint) (ch - 'A');
					else if ((ch >= 'a') && (ch <= 'z'))
						quantum[n++] = (uint) (ch - 'a') + 26;
					else if ((ch >= '0') && (ch <= '9'))
						quantum[n++] = (uint) (ch - '0') + 26 + 26;
					else if (ch == '+')
						quantum[n++] = 62;
					else if (ch == '/')
						quantum[n++] = 63;
					else
						// invalid characters count as zero
						quantum[n++] = 0;
				}
				
				// Short tail groups mirror Encode, not standard base 64. "QUC=" decodes to 0x41
				// 0x42 because the third character's low nibble is used unshifted. These cases
				// must stay in step with Encode.
				switch (n)
				{
					
					case 4: 
						target[dest++] = (byte) ((quantum[0] << 2) | (quantum[1] >> 4));
						target[dest++] = (byte) (((quantum[1] & 0x0F) << 4) | (quantum[2] >> 2));
						target[dest++] = (byte) (((quantum[2] & 0x03) << 6) | (quantum[3]));
						break;
					
					case 3: 
						target[dest++] = (byte) ((quantum[0] << 2) | (quantum[1] >> 4));
						target[dest++] = (byte) (((quantum[1] & 0x0F) << 4) | (quantum[2] & 0x0F));
						break;
					
					case 2: 
						target[dest++] = (byte) ((quantum[0] << 2) | (quantum[1] & 0x03));
						break;
					
					case 1: 
						target[dest++] = (byte) (quantum[0]);
						break;
					
					default: 
						break;
					
				}
			}
			
			byte[] result = new byte[dest];
			System.Array.Copy(target, 0, result, 0, dest);
			return result;
		}
		
		/// <summary>
		/// Encodes the data in "src" into base 64.
		/// </summary>
		/// <param name="src">has to be non null. But can have 0 length.</param>
		public override System.String Encode(byte[] src)
		{
			if (src == null || src.Length == 0)
			{
				return "";
			}
			
			System.Text.StringBuilder  buffer = new System.Text.StringBuilder();
			int loop = src.Length / 3;
			int pos = 0;
			int ch = 0;
			int p = 0;
			
			// One extra group of four covers the padded tail.
			buffer.EnsureCapacity((loop + 1) * 4);
			
			for (p = 0; p < loop; p++)
			{
				pos = p * 3;
				ch = 0;
				ch = src[pos] >> 2;
				buffer.Append(map64[ch]);
				ch = (((src[pos] & 0x3) << 4) | (src[pos + 1] >> 4)) & 0xFF;
				buffer.Append(map64[ch]);
				ch = (((src[pos + 1] & 0x0F) << 2) | (src[pos + 2] >> 6)) & 0xFF;
				buffer.Append(map64[ch]);
				ch = src[pos + 2] & 0x3F;
				buffer.Append(map64[ch]);
			}
			pos = (p) * 3;
			ch = 0;
			switch (src.Length % 3)
			{
				
				case 1: 
					ch = (src[pos] >> 2);
					buffer.Append(map64[ch]);
					ch = (src[pos] & 0x03);
					buffer.Append(map64[ch]);
					buffer.Append("==");
					break;
				
				// Two leftover bytes 0x41 0x42 give 16, 20 and 2, producing "QUC=". The last
				// character holds the low nibble unshifted.
				case 2: 
					ch = (src[pos] >> 2);
					buffer.Append(map64[ch]);
					ch = (((src[pos] & 0x03) << 4) | (src[pos + 1] >> 4)) & 0xFF;
					buffer.Append(map64[ch]);
					ch = src[pos + 1] & 0x0F;
					buffer.Append(map64[ch]);
					buffer.Append('=');
					break;
				default: 
					break;
				
			}
			return buffer.ToString();
		}
	}
}
