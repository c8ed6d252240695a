// Stand-in for the licensing library's obfuscated online-validation parameters (ot), its delegates (pi,
// mx) and enums (cp, jg), not in the tree. The parameters are fixed on the refusing side: validate every
// time, one attempt, the first failure expires the licence and throws.
namespace Cylarel.Licensing
{
	using System;

	/// <summary>Asks whether to validate now.</summary>
	public delegate bool pi();

	/// <summary>Validates a product ID and activation key.</summary>
	public delegate bool mx(string asProductID, string asActivationKey);

	internal enum cp { EveryTime, EveryWeek, EveryMonth, EveryXDays, EveryXInterval }

	internal enum jg { QuitProgram, ThrowException }

	public sealed class ot
	{
		internal cp dji() { return cp.EveryTime; }				// interval
		internal int coz() { return 1; }						// EveryXDays: fewest days
		internal int djj() { return 2; }						// EveryXDays: most days + 1
		internal TimeSpan cox() { return TimeSpan.Zero; }		// EveryXInterval
		internal int cpa() { return 1; }						// attempts
		internal int djh() { return 1; }						// failures before expiry
		internal jg djg() { return jg.ThrowException; }			// on expiry
		internal string djf() { return string.Empty; }			// QuitProgram: expiration rule (unused)
		internal string coy() { return string.Empty; }			// QuitProgram: expiration value (unused)
	}
}
