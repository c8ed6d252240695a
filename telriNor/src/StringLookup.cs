using System.Globalization;

/// <summary>
/// The string table of this assembly. The encoded table these ids index is not part of the source,
/// so each id stands for a stable key made from its digits, never the text it hides.
/// </summary>
internal static class StringLookup
{
    public static string LoadString(int id)
    {
        return "s" + ((long)id < 0 ? -(long)id : id).ToString(CultureInfo.InvariantCulture);
    }

    public static string dun(int id)
    {
        return LoadString(id);
    }
}
