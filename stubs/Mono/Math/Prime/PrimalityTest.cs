// Stand-in for the primality test types of Mono's security library, which no package serves for
// this runtime: only what src/Mono's prime generators use.

namespace Mono.Math.Prime
{
	/// <summary>
	/// How sure a primality test must be; higher levels run more rounds.
	/// </summary>
	internal enum ConfidenceFactor
	{
		Low,
		Medium,
		High
	}

	/// <summary>
	/// Tells whether a number is a probable prime.
	/// </summary>
	internal delegate bool PrimalityTest(BigInteger bi, ConfidenceFactor confidence);
}
