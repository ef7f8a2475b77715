// Stand-in for the Mentalis security library's DiffieHellmanManaged, which no package serves:
// only the members that JConnection calls, with the arithmetic done by System.Numerics.

using System.Numerics;
using System.Security.Cryptography;

namespace Org.Mentalis.Security.Cryptography
{
	/// <summary>
	/// Diffie-Hellman key agreement over a given group. Numbers travel as big-endian unsigned
	/// bytes.
	/// </summary>
	internal sealed class DiffieHellmanManaged
	{
		private BigInteger p;
		private BigInteger g;
		private BigInteger x;

		/// <summary>
		/// Creates a party with a fresh random secret of <paramref name="l"/> bits.
		/// </summary>
		/// <param name="p">The prime modulus.</param>
		/// <param name="g">The generator.</param>
		/// <param name="l">The length of the secret in bits.</param>
		public DiffieHellmanManaged(byte[] p, byte[] g, int l)
		{
			this.p = FromBytes(p);
			this.g = FromBytes(g);
			byte[] secret = RandomNumberGenerator.GetBytes((l + 7) / 8);
			x = FromBytes(secret) | BigInteger.One;
		}

		/// <summary>
		/// Gives this party's public value, g to the power of the secret, modulo p.
		/// </summary>
		public byte[] CreateKeyExchange()
		{
			return ToBytes(BigInteger.ModPow(g, x, p));
		}

		/// <summary>
		/// Gives the shared secret from the other party's public value.
		/// </summary>
		public byte[] DecryptKeyExchange(byte[] keyEx)
		{
			return ToBytes(BigInteger.ModPow(FromBytes(keyEx), x, p));
		}

		private static BigInteger FromBytes(byte[] value)
		{
			return new BigInteger(value, true, true);
		}

		private static byte[] ToBytes(BigInteger value)
		{
			return value.ToByteArray(true, true);
		}
	}
}
