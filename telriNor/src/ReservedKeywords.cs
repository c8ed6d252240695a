/*
 * Holds a fixed table of 45 words loaded from StringLookup and offers two checks on a non-empty
 * string. One check tests the string against a case-insensitive pattern, also loaded from
 * StringLookup, and rejects a leading '@'. The other tests whether the string begins with any word
 * in the table. The static constructor fills the table once, before either check can run. Some
 * lookup ids appear more than once, so the collection holds repeated entries.
 */
#pragma warning disable 1591

using System;

internal static class ReservedKeywords
{
    public static readonly System.Collections.Generic.ICollection<string> Keywords;

    static ReservedKeywords()
    {
        string[] words = new string[45];
        words[0] = StringLookup.LoadString(-1634216513);
        words[1] = StringLookup.LoadString(-1634216573);
        words[2] = StringLookup.LoadString(-1634216553);
        words[3] = StringLookup.LoadString(-1634216552);
        words[4] = StringLookup.LoadString(-1634216465);
        words[5] = StringLookup.LoadString(-1634216463);
        words[6] = StringLookup.LoadString(-1634216512);
        words[7] = StringLookup.LoadString(-1634216489);
        words[8] = StringLookup.LoadString(-1634216914);
        words[9] = StringLookup.LoadString(-1634216909);
        words[10] = StringLookup.LoadString(-1634216956);
        words[11] = StringLookup.LoadString(-1634216939);
        words[12] = StringLookup.LoadString(-1634216858);
        words[13] = StringLookup.LoadString(-1634216844);
        words[14] = StringLookup.LoadString(-1634216890);
        words[15] = StringLookup.LoadString(-1634216876);
        words[16] = StringLookup.LoadString(-1634216787);
        words[17] = StringLookup.LoadString(-1634216783);
        words[18] = StringLookup.LoadString(-1634216818);
        words[19] = StringLookup.LoadString(-1634216813);
        words[20] = StringLookup.LoadString(-1634216730);
        words[21] = StringLookup.LoadString(-1634216728);
        words[22] = StringLookup.LoadString(-1634216709);
        words[23] = StringLookup.LoadString(-1634216753);
        words[24] = StringLookup.LoadString(-1634216737);
        words[25] = StringLookup.LoadString(-1634216157);
        words[26] = StringLookup.LoadString(-1634216144);
        words[27] = StringLookup.LoadString(-1634216190);
        words[28] = StringLookup.LoadString(-1634216169);
        words[29] = StringLookup.LoadString(-1634216165);
        words[30] = StringLookup.LoadString(-1634216082);
        words[31] = StringLookup.LoadString(-1634216078);
        words[32] = StringLookup.LoadString(-1634216125);
        words[33] = StringLookup.LoadString(-1634216110);
        words[34] = StringLookup.LoadString(-1634216783);
        words[35] = StringLookup.LoadString(-1634216031);
        words[36] = StringLookup.LoadString(-1634216016);
        words[37] = StringLookup.LoadString(-1634216050);
        words[38] = StringLookup.LoadString(-1634216047);
        words[39] = StringLookup.LoadString(-1634216787);
        words[40] = StringLookup.LoadString(-1634215966);
        words[41] = StringLookup.LoadString(-1634216125);
        words[42] = StringLookup.LoadString(-1634215960);
        words[43] = StringLookup.LoadString(-1634215943);
        words[44] = StringLookup.LoadString(-1634215990);
        // The array itself becomes the collection, so StartsWithKeyword tests the words in array
        // order.
        Keywords = words;
    }

    /// <summary>
    /// Null or empty input throws ArgumentNullException rather than returning false. A new Regex is
    /// built on every call.
    /// </summary>
    public static bool MatchesKeywordPattern(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new System.ArgumentNullException(StringLookup.LoadString(-1634215972));
        }
        System.Text.RegularExpressions.Regex pattern = new System.Text.RegularExpressions.Regex(StringLookup.LoadString(-1634216416), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Text starting with '@' is rejected even when the pattern matches. Input is known to be
        // non-empty here, so text[0] is in range.
        return pattern.IsMatch(text) && !(text[0] == '@');
    }

    /// <summary>
    /// Prefix match only: the text need not equal a word, and any longer text that begins with one
    /// counts. The comparison ignores case under the invariant culture, and the first hit returns
    /// true.
    /// </summary>
    public static bool StartsWithKeyword(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new System.ArgumentNullException(StringLookup.LoadString(-1634215972));
        }
        foreach (string keyword in Keywords)
        {
            if (text.StartsWith(keyword, System.StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
