/*
 * Swaps controller button glyphs and names for numbers before translation and restores them
 * afterwards. Unmask needs the token list that Mask returned, in the same order.
 */
using System.Globalization;

namespace Dratafen.Engine;

/// Keep button words out of translation.
public static class Prompts
{
    public const int Base = 9100;
    private static readonly Re Tokens = new(@"[△○×□✕◯▢⨯]|\b(?:R1|R2|R3|L1|L2|L3|OPTIONS|TOUCHPAD|TOUCH PAD|SHARE|CREATE)\b");

    /// The text with each button word replaced by a number, and the words in order.
    public sealed record Masked(string Text, List<string> Tokens);

    public static Masked Mask(string text)
    {
        var toks = new List<string>();
        string t = Tokens.Replace(text, g =>
        {
            // A repeated token reuses its number, so "R1 or R1 and ×" becomes "9100 or 9100 and
            // 9101".
            int i = toks.IndexOf(g[0]); if (i < 0) { toks.Add(g[0]); i = toks.Count - 1; }
            return (Base + i).ToString(CultureInfo.InvariantCulture);
        });
        return new Masked(t, toks);
    }

    public static string Unmask(string translated, IReadOnlyList<string> tokens)
    {
        if (tokens.Count == 0) return translated;
        string s = translated;
        for (int i = 0; i < tokens.Count; i++)
        {
            string a = (Base + i).ToString(CultureInfo.InvariantCulture);
            // Builds the same number in Arabic-Indic digits (U+0660 to U+0669), so either form is
            // restored.
            string e = new(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(a, c => (char)(0x0660 + (c - '0')))));
            s = s.Replace(a, tokens[i]).Replace(e, tokens[i]);
        }
        return s;
    }
}
