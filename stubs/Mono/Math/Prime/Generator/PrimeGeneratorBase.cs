// Stand-in for Mono.Math.Prime.Generator.PrimeGeneratorBase from Mono's security library, which
// no package serves for this runtime: only the members that src/Mono's prime generators call,
// with a Miller-Rabin test on System.Numerics.

using System.Security.Cryptography;

namespace Mono.Math.Prime.Generator
{
	/// <summary>
	/// Base of the prime generators: the primality test they use, how sure it must be, and how
	/// far trial division goes.
	/// </summary>
	internal abstract class PrimeGeneratorBase
	{
		public virtual ConfidenceFactor Confidence
		{
			get { return ConfidenceFactor.Medium; }
		}

		public virtual PrimalityTest PrimalityTest
		{
			get { return MillerRabin; }
		}

		public virtual int TrialDivisionBounds
		{
			get { return 4000; }
		}

		public abstract BigInteger GenerateNewPrime(int bits);

		/// <summary>
		/// Miller-Rabin with random bases: 10, 20 or 40 rounds as the confidence rises.
		/// </summary>
		private static bool MillerRabin(BigInteger bi, ConfidenceFactor confidence)
		{
			System.Numerics.BigInteger n = bi.Value;
			if (n < 4)
				return n > 1;
			if (n.IsEven)
				return false;
			System.Numerics.BigInteger d = n - 1;
			int s = 0;
			while (d.IsEven)
			{
				d >>= 1;
				s++;
			}
			int rounds = 10 << (int)confidence;
			byte[] bytes = new byte[n.GetByteCount(true)];
			for (int round = 0; round < rounds; round++)
			{
				RandomNumberGenerator.Fill(bytes);
				System.Numerics.BigInteger a = new System.Numerics.BigInteger(bytes, true) % (n - 3) + 2;
				System.Numerics.BigInteger y = System.Numerics.BigInteger.ModPow(a, d, n);
				if (y.IsOne || y == n - 1)
					continue;
				int r = 1;
				for (; r < s; r++)
				{
					y = System.Numerics.BigInteger.ModPow(y, 2, n);
					if (y == n - 1)
						break;
				}
				if (r == s)
					return false;
			}
			return true;
		}
	}
}
