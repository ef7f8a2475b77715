using System;
using System.Security.Cryptography;

namespace jalroVex.jrcs
{
	/// <summary>
	/// Encodes/Decodes an encrypted stream to be compatible with JCML.
	/// </summary>
	internal class JEncryptedEncoder : JEncoder
	{
		private RijndaelManaged symmetricKey;
		private byte[] key;
		JalroVex64Encoder base64 = new JalroVex64Encoder();

		internal JEncryptedEncoder(byte[] key)
		{
			// Only the first 16 bytes of key are used. A shorter key makes Array.Copy throw.
			byte[] bkey = new byte[16];
			System.Array.Copy(key, bkey, bkey.Length);
			symmetricKey = new RijndaelManaged();
			symmetricKey.Padding = PaddingMode.PKCS7;
			symmetricKey.Mode = CipherMode.CBC;
			this.key = bkey;
		}
		
		/// <summary>
		/// Decodes the encrypted data in 'src'.
		/// </summary>
		/// <param name="src">has to be non null. But can have 0 length.</param>
		/// <returns>the decrypted data.</returns>
		public override byte[] Decode(string src)
		{
			byte[] encrypted = base64.Decode(src);
			if (encrypted == null || encrypted.Length == 0)
			{
				return new byte[0];
			}
			// The wire format is the IV followed by the ciphertext. With the default 128-bit
			// block, the IV is the first 16 bytes.
			int size = symmetricKey.BlockSize / 8;
			if (encrypted.Length < size)
			{
				return new byte[0];
			}
			byte[] iv = new byte[size];
			System.Array.Copy(encrypted, iv, iv.Length);
			ICryptoTransform decryptor = symmetricKey.CreateDecryptor(key, iv);
			return decryptor.TransformFinalBlock(encrypted, iv.Length, encrypted.Length - iv.Length);
		}
		
		
		/// <summary>
		/// Encodes the data in "src" into encrypted data.
		/// </summary>
		/// <param name="src">has to be non null. But can have 0 length.</param>
		public override string Encode(byte[] src)
		{
			if (src.Length == 0)
			{
				return "";
			}
			byte[] iv = null;

			// The lock keeps each GenerateIV call paired with its own IV read on the shared
			// instance.
			lock (symmetricKey)
			{
				symmetricKey.GenerateIV();
				iv = symmetricKey.IV;
			}

			ICryptoTransform encryptor = symmetricKey.CreateEncryptor(key, iv);
			byte[] encrypted = encryptor.TransformFinalBlock(src, 0, src.Length);
			// For example, 20 plaintext bytes pad to 32; adding a 16-byte IV gives 48 bytes, which
			// is 64 base64 characters.
			byte[] returnBytes = new byte[encrypted.Length + iv.Length];
			System.Array.Copy(iv, returnBytes, iv.Length);
			System.Array.Copy(encrypted, 0, returnBytes, iv.Length, encrypted.Length);
			return base64.Encode(returnBytes);
		}
	}
}
