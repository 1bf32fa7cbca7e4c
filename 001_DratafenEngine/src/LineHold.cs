/*
 * Decides how a newly read line relates to the line being held, which is made of one or more
 * parts. Classify runs the checks in ByRules first and, only when they answer New, compares
 * word-level edit distance against the joined parts. ByRules works on word lists from Tokens. A
 * match gives Same, a shorter text found inside the held words gives Shrink or Partial, and a
 * longer text that starts with the held words gives Append with the raw leftover text.
 */
namespace Dratafen.Engine;

/// Does a line that just arrived belong on the line already being held?
public static class LineHold
{
    /// <summary>
    /// Threshold for Similarity in Classify; a ratio of exactly 0.8 already counts as the same.
    /// </summary>
    public const double Similar = 0.8;

    public abstract record Decision
    {
        public sealed record Same(string Why) : Decision;
        public sealed record Partial : Decision;
        public sealed record Append(string Extra) : Decision;
        /// <summary>
        /// From and To are part indices, with To exclusive, taken from the offset table in ByRules.
        /// </summary>
        public sealed record Shrink(int From, int To) : Decision;
        public sealed record New : Decision;
        public static readonly Decision NewLine = new New();
        public static readonly Decision PartialRead = new Partial();
    }

    /// When the rules call it new, a line close enough to the whole held line, and
    /// not an extension of it, still counts as the same.
    public static Decision Classify(string text, IReadOnlyList<string> parts)
    {
        Decision d = ByRules(text, parts);
        if (d is not Decision.New || parts.Count == 0) return d;
        string whole = string.Join(" ", parts);
        if (TextShape.Extends(text, whole)) return d;
        return Similarity(text, whole) >= Similar ? new Decision.Same("similar") : d;
    }

    public static double Similarity(string a, string b)
    {
        string x = string.Join(" ", Tokens(a)), y = string.Join(" ", Tokens(b));
        if (x.Length == 0 || y.Length == 0) return 0;
        // The distance is divided by the larger Str.Count; for example, a distance of 2 against a
        // longer length of 10 gives 0.8, which meets Similar.
        return 1.0 - (double)TextShape.Levenshtein(x, y) / Math.Max(Str.Count(x), Str.Count(y));
    }

    private static Decision ByRules(string text, IReadOnlyList<string> parts)
    {
        if (parts.Count == 0) return Decision.NewLine;
        string whole = string.Join(" ", parts);
        string? none = Same(text, whole);
        if (none != null) return new Decision.Same(none);
        List<string> a = Tokens(text), b = Tokens(whole);
        if (a.Count == 0 || b.Count == 0) return Decision.NewLine;
        if (a.Count < b.Count)
        {
            if (RunIn(b, a) is not { } at) return Decision.NewLine;
            // Shrink to the parts the text covers, when it covers whole parts.
            if (parts.Count >= 2)
            {
                // o[i] is the word offset where part i starts. For parts "a b", "c", "d e" it is
                // [0, 2, 3, 5], so text "c d e" found at 2 with 3 words gives Shrink(1, 3).
                var o = new int[parts.Count + 1];
                for (int i = 0; i < parts.Count; i++) o[i + 1] = o[i] + Tokens(parts[i]).Count;
                int from = Array.IndexOf(o, at), to = Array.IndexOf(o, at + a.Count);
                // Both ends must fall on part boundaries, and covering every part does not count
                // as a shrink.
                if (from >= 0 && to >= 0 && to > from && (from != 0 || to != parts.Count))
                    return new Decision.Shrink(from, to);
            }
            // A match of one word, or of fewer than a third of the held words, is treated as
            // unrelated.
            return a.Count < 2 || a.Count * 3 < b.Count ? Decision.NewLine : Decision.PartialRead;
        }
        if (a.Count > b.Count && Near(a.Take(b.Count).ToList(), b))
        {
            string parted = b[^1], whole2 = a[b.Count - 1];
            // The held line's last word is a strict prefix of the new word, so the held line was
            // cut mid-word and the text is a fresh reading, not an addition.
            if (whole2 != parted && whole2.StartsWith(parted, StringComparison.Ordinal)) return Decision.NewLine;
            string? extra = RawAfter(text, b.Count);
            return extra == null ? Decision.NewLine : new Decision.Append(extra);
        }
        return Decision.NewLine;
    }

    /// Is text the same as what is held, and why?
    public static string? Same(string a, string b)
    {
        if (CatNormalize.Equal(a, b)) return "equal";
        if (TextShape.IsVariant(a, b)) return "variant";
        List<string> x = Tokens(a), y = Tokens(b);
        if (x.Count == 0 || y.Count == 0) return null;
        if (x.SequenceEqual(y)) return "punctuation";
        string? it = TextShape.IsVariant(string.Join(" ", x), string.Join(" ", y)) ? "variant without punctuation" : null;
        return it;
    }

    private static bool Near(IReadOnlyList<string> a, IReadOnlyList<string> b)
        => a.SequenceEqual(b) || TextShape.IsVariant(string.Join(" ", a), string.Join(" ", b));

    /// Where the words of t run inside b: an exact run first, else a near one.
    internal static int? RunIn(List<string> b, List<string> t)
    {
        // Exact runs are tried at every start before any near run, and the earliest start wins.
        for (int s = 0; s + t.Count <= b.Count; s++)
            if (b.Skip(s).Take(t.Count).SequenceEqual(t)) return s;
        for (int s = 0; s + t.Count <= b.Count; s++)
            if (Near(b.Skip(s).Take(t.Count).ToList(), t)) return s;
        return null;
    }

    /// Words: lowercased runs of letters, digits and apostrophes, the curly
    /// apostrophe folded to straight and apostrophes trimmed off the ends.
    public static List<string> Tokens(string s)
        => Str.SplitSpaceKeep(s).SelectMany(Pieces).ToList();

    /// <summary>
    /// Categories up to OtherLetter are the five letter categories, so combining marks and
    /// non-decimal numbers split words.
    /// </summary>
    private static bool IsLetterOrDigit(System.Text.Rune u)
        => System.Text.Rune.GetUnicodeCategory(u) <= System.Globalization.UnicodeCategory.OtherLetter
        || System.Text.Rune.GetUnicodeCategory(u) == System.Globalization.UnicodeCategory.DecimalDigitNumber;

    private static List<string> Pieces(string w)
    {
        var o = new List<string>();
        var sb = new System.Text.StringBuilder();
        void cut() { string tok = Str.Trim(sb.ToString(), f => f == "'"); if (tok.Length > 0) o.Add(tok); sb.Clear(); }
        foreach (System.Text.Rune r in Str.Lower(w).Replace("’", "'").EnumerateRunes())
        {
            if (IsLetterOrDigit(r) || r.Value == '\'') sb.Append(r.ToString());
            else cut();
        }
        cut();
        return o;
    }

    private static string? RawAfter(string text, int n)
    {
        var parts = Str.SplitSpaceKeep(text);
        int done = 0;
        for (int k = 0; k < parts.Count; k++)
        {
            // Counts words chunk by chunk; when the count hits n exactly, the remaining chunks,
            // joined and trimmed, are the extra text.
            done += Pieces(parts[k]).Count;
            if (done == n)
            {
                string rest = string.Join(" ", parts.Skip(k + 1)).Trim();
                return rest.Length == 0 ? null : rest;
            }
            // The nth word ends inside a chunk, so there is no clean split. For example, with n =
            // 2, "Hello, world-wide fans" jumps from 1 to 3 at "world-wide".
            if (done > n) return null;
        }
        return null;
    }
}
