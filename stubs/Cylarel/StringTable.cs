// Stand-in for the licensing library's encoded string table (StringTable), not in the tree: it decodes
// nothing and returns a stable key made from the id's digits, never the hidden text.
namespace Cylarel.Licensing
{
	using System.Globalization;

	internal static class StringTable
	{
		internal static string Get(int aiId) { return "s" + aiId.ToString(CultureInfo.InvariantCulture); }
	}
}
