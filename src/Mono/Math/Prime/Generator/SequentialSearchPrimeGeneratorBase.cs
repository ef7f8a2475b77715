using System;

namespace Mono.Math.Prime.Generator {
	/// <summary>
	/// This is just like a <see cref="PrimeGeneratorBase"/> exect that it uses the
	/// default implementation of GenerateNewPrime which calls procedures
	/// such as <see cref="GenerateSearchBase"/> and <see cref="IsPrimeAcceptable"/>
	/// </summary>
	/// <remarks>
	/// The default GenerateNewPrime procedure generates a BigInteger via <see cref="GenerateSearchBase"/>
	/// and then test all odd integers greater than it for primality, using Trial Divison via
	/// Small primes (see <see cref="PrimeGeneratorBase.SmallPrimeSqrt"/> and
	/// primality tests (see <see cref="PrimeGeneratorBase.PrimalityTest"/>). For
	/// each candidate (n) passing trial division, it calls <see cref="IsPrimeAcceptable"/> (n), ignoring n if
	/// this function returns false.
	/// </remarks>
	[CLSCompliant (false)]
	internal class SequentialSearchPrimeGeneratorBase : PrimeGeneratorBase {
		/// <summary>
		/// Supplies a search point for further seaching in <see cref="GenerateNewPrime"/>
		/// </summary>
		/// <param name="bits">
		/// A <see cref="System.Int32"/> indicating how many bits the resulting number should be. The
		/// last bit should always be set to 1
		/// </param>
		/// <param name="Context">
		/// User Specified Data
		/// </param>
		/// <returns>
		/// BigInteger to be used as a primality test base
		/// </returns>
		protected virtual BigInteger GenerateSearchBase (int bits, object Context)
		{
			BigInteger ret = BigInteger.genRandom (bits);
			// Forcing the low bit makes the base odd, so stepping by two only visits odd
			// candidates.
			ret.setBit (0);
			return ret;
		}

		/// <summary>
		/// Generates a probable prime of a specified bit size
		/// </summary>
		/// <param name="bits">
		/// A <see cref="System.Int32"/> indicating the number of bits that the
		/// resulting BigInteger should have.
		/// </param>
		/// <returns>
		/// A random probable prime of a specified success
		/// </returns>
		public override BigInteger GenerateNewPrime (int bits)
		{
			return GenerateNewPrime (bits, null);
		}

		/// <summary>
		/// Generates a probable prime of a specified bit size
		/// </summary>
		/// <param name="bits">
		/// A <see cref="System.Int32"/> indicating the number of bits that the
		/// resulting BigInteger should have.
		/// </param>
		/// <param name="Context">
		/// User specified data
		/// </param>
		/// <returns>
		/// A random probable prime of a specified success
		/// </returns>
		public virtual BigInteger GenerateNewPrime (int bits, object Context)
		{
			BigInteger ret = GenerateSearchBase (bits, Context);

			// product of the odd primes 3 through 29
			const uint firstPrimesProduct = 3234846615u;
			// The residue mirrors ret modulo the product, so the small-prime checks need only
			// 32-bit arithmetic instead of BigInteger division.
			uint residue = ret % firstPrimesProduct;

			int bound = TrialDivisionBounds;
			uint[] primes = BigInteger.smallPrimes;

			PrimalityTest test = this.PrimalityTest;

			// The search has no upper limit. It returns the first candidate that passes every
			// check.
			for (;;) {
				if (residue % 3u != 0u && residue % 5u != 0u && residue % 7u != 0u &&
				    residue % 11u != 0u && residue % 13u != 0u && residue % 17u != 0u &&
				    residue % 19u != 0u && residue % 23u != 0u && residue % 29u != 0u) {
					bool divisible = false;
					// The scan starts at index 9 and stops once a prime exceeds
					// TrialDivisionBounds. Divisors 3 through 29 were already handled by the
					// residue test.
					for (int i = 9; i < primes.Length && primes [i] <= bound; i++) {
						if (ret % primes [i] == 0u) {
							divisible = true;
							break;
						}
					}

					// The cheapest checks run first. The costly probabilistic test runs only for
					// candidates that IsPrimeAcceptable keeps.
					if (!divisible && IsPrimeAcceptable (ret, Context) && test (ret, Confidence))
						return ret;
				}

				// The residue stays below the product, so adding 2 cannot overflow uint. The wrap
				// keeps it equal to ret modulo the product as ret grows by 2.
				residue += 2u;
				if (residue >= firstPrimesProduct)
					residue -= firstPrimesProduct;
				ret.Incr2 ();
			}
		}

		/// <summary>
		/// Primality Test - As explained in <see cref="PrimeGeneratorBase.IsPrimeAcceptable"/>,
		/// this procedure can be used to determine whether a specific number should be skipped
		/// over. This is called after the Trial Division sieve and before the primality test
		/// </summary>
		/// <param name="bi">
		/// The BigInteger to test for primality
		/// </param>
		/// <param name="Context">
		/// User specified data (and what was previously specified in 
		/// methods such as <see cref="GenerateNewPrime"/>
		/// </param>
		/// <returns>
		/// true if the number should be tested further
		/// </returns>
		protected virtual bool IsPrimeAcceptable (BigInteger bi, object Context)
		{
			// The default accepts every candidate. Overrides can return false to skip one.
			return true;
		}
	}
}
