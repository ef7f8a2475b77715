// Stand-in for Mono.Math.BigInteger from Mono's security library, which no package serves for
// this runtime: only the members that src/Mono's prime generators call, kept on a
// System.Numerics.BigInteger.

using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Mono.Math
{
	/// <summary>
	/// A mutable non-negative integer of any size.
	/// </summary>
	internal class BigInteger
	{
		/// <summary>
		/// The primes below 5000, in order, for trial division.
		/// </summary>
		public static readonly uint[] smallPrimes = Sieve(5000);

		internal System.Numerics.BigInteger Value;

		public BigInteger(BigInteger bi)
		{
			Value = bi.Value;
		}

		private BigInteger(System.Numerics.BigInteger value)
		{
			Value = value;
		}

		/// <summary>
		/// A random number of exactly <paramref name="bits"/> bits: its top bit is set.
		/// </summary>
		public static BigInteger genRandom(int bits)
		{
			byte[] random = RandomNumberGenerator.GetBytes((bits + 7) / 8);
			System.Numerics.BigInteger value = new System.Numerics.BigInteger(random, true, true);
			value &= (System.Numerics.BigInteger.One << bits) - 1;
			value |= System.Numerics.BigInteger.One << (bits - 1);
			return new BigInteger(value);
		}

		public void setBit(uint bitNum)
		{
			Value |= System.Numerics.BigInteger.One << (int)bitNum;
		}

		/// <summary>
		/// Adds two.
		/// </summary>
		public void Incr2()
		{
			Value += 2;
		}

		public static uint operator %(BigInteger bi, uint ui)
		{
			return (uint)(bi.Value % ui);
		}

		private static uint[] Sieve(int limit)
		{
			bool[] composite = new bool[limit];
			List<uint> primes = new List<uint>();
			for (int i = 2; i < limit; i++)
			{
				if (composite[i])
					continue;
				primes.Add((uint)i);
				for (int j = i * i; j < limit; j += i)
					composite[j] = true;
			}
			return primes.ToArray();
		}
	}
}
