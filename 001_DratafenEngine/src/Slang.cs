using System.Linq;

namespace Dratafen.Engine;

/// <summary>
/// Slang and dropped-g spellings written out in full, so they are said as words.
/// </summary>
public static class Slang {
    /// <summary>Word-final only — <c>goin'</c> becomes <c>going</c>.</summary>
    private static readonly Re DroppedG = new(@"(?<![A-Za-z])([A-Za-z]{2,}in)['’](?![A-Za-z])", false);

    /// <summary>Longest forms before shorter ones they contain.</summary>
    private static readonly (Re, string)[] Words = new[] {
        ("goddamnit", "damn it"), ("goddammit", "damn it"), ("goddamn", "damn it"), ("goddam", "damn it"),
        ("c'mon", "come on"), ("gonna", "going to"), ("wanna", "want to"), ("gotta", "got to"), ("ain't", "is not"),
        ("y'all", "you all"), ("lemme", "let me"), ("gimme", "give me"), ("dunno", "don't know"),
        ("kinda", "kind of"), ("sorta", "sort of"), ("outta", "out of"),
    }.Select(p => (new Re("(?<![A-Za-z'’])" + p.Item1.Replace("'", "['’]") + "(?![A-Za-z])", true), p.Item2)).ToArray();

    /// <summary>
    /// Dropped-g endings are fixed before the word table, so "goin'" is already "going" when the
    /// table runs.
    /// </summary>
    public static string Standardize(string text) {
        string value = DroppedG.Replace(text, g => {
            string endchar = g[1];
            string[] chars = Str.Chars(g[1]);
            // The added g takes its case from the last letter before the apostrophe, so "GOIN'"
            // becomes "GOING".
            return endchar + (Ch.IsUppercase(chars[chars.Length - 1]) ? "G" : "g");
        });
        // The entries run in table order, so longer forms must come first or a shorter form inside
        // them would match first.
        foreach (var (re, to) in Words) value = re.Replace(value, g => MatchCase(g[0], to));
        return value;
    }

    /// <summary>SHOUTED in is SHOUTED out; leads with a capital leads with one.</summary>
    private static string MatchCase(string found, string to) {
        var chars = Str.Chars(found);
        // A single letter never counts as shouted, so a one-letter capital only capitalises the
        // first letter.
        if (chars.Length > 1 && chars.All(c => !Ch.IsLetter(c) || Ch.IsUppercase(c))) return Str.Upper(to);
        return Ch.IsUppercase(chars[0]) && to.Length != 0 ? Str.Upper(Str.Chars(to)[0]) + to.Substring(Str.Chars(to)[0].Length) : to;
    }
}
