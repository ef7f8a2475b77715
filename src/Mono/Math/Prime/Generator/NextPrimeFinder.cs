//
// PRIME GENERATOR : NextPrimeFinder
//

using System;
using Mono.Math;
using Mono.Math.Prime;

namespace Mono.Math.Prime.Generator
{
	[CLSCompliant(false)]
	internal class NextPrimeFinder : SequentialSearchPrimeGeneratorBase
	{
		/// <summary>
		/// Ignores bits; Context must hold the BigInteger to start from.
		/// </summary>
		protected override BigInteger GenerateSearchBase (int bits, object Context) 
		{
			if (Context == null)
				throw new ArgumentNullException ("Context");

			BigInteger BaseValue = new BigInteger ((BigInteger)Context); // clone
			// Makes the base odd: 10 becomes 11, while 11 stays 11.
			BaseValue.setBit(0);

			return BaseValue;
		}
	}
}
