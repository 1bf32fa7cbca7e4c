/*
 * Cleans and screens recognized caption text before it is used. CatNormalize turns a raw read into
 * one single-spaced string, with control and format characters, standalone glyph tokens and some
 * digit-for-letter misreads removed, and compares two lines loosely. LineFilters drops a whole
 * read that is too long, and drops single lines that look like links, clocks, tags, controller
 * prompts, symbol runs or overlong text. SystemUiDetector counts shell-menu phrases and prices in
 * each batch and keeps a time-based pause window, while TextShape judges sentence endings and
 * whether two texts are recognition variants or extensions of one another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dratafen.Engine;

public static class CatNormalize
{
    /// <summary>
    /// Only a capital Q followed by one of these exact endings, as a whole word, is matched; the
    /// endings are captured as group 1 for the replacement in Apply.
    /// </summary>
    static readonly Re QWords = new(@"\bQ(uns|uys|uards|uess|uides|uilty|uts)\b");
    static readonly Re Spaces = new(@"\s+");

    public static string Apply(string raw)
    {
        // Composing to NFC first means a base letter and its combining accent are judged as one
        // rune where a composed form exists.
        var s = raw.Normalize(System.Text.NormalizationForm.FormC);
        var code = new StringBuilder();
        foreach (var r in s.EnumerateRunes())
        {
            int v = r.Value;
            var cat = System.Text.Rune.GetUnicodeCategory(r);
            // C0 controls, DEL, C1 controls and format characters become spaces rather than being
            // deleted, so words they sat between stay apart; the whitespace collapse that follows
            // merges the resulting runs.
            if (v < 0x20 || (v >= 0x7F && v <= 0x9F) || cat == System.Globalization.UnicodeCategory.Format)
                code.Append(' ');
            else
                code.Append(r.ToString());
        }
        var t = Spaces.Replace(code.ToString(), " ").Trim();
        // A glyph is dropped only when it is a whole token on its own, so "a*b" survives while "a
        // * b" becomes "a b".
        var tokens = Str.SplitSpace(t).Where(tok => !GlyphTokens.Contains(tok)).ToList();
        t = string.Join(" ", tokens);
        // The capital Q is rewritten to a lowercase g in front of the captured ending, e.g. "Quns"
        // becomes "guns" and "Quilty" becomes "guilty".
        t = QWords.Replace(t, g => "g" + g[1]);
        return string.Join(" ", Str.SplitSpace(t).Select(FixDigitsInWord));
    }

    static readonly HashSet<string> GlyphTokens = new() {
        "*", "•", "·", "©", "®", "@", "#", "°", "~", "^", "|", "+", "=", "_", "\\", "/", "<", ">",
        "△", "□", "○", "✕", "×", "◯", "▢", "⨯" };

    /// <summary>
    /// Only words with at least three letters are touched; each 0, 1 or 5 next to a letter becomes
    /// O/o, I/l or S/s, taking its case from that letter, left neighbour first. "He1lo" gives
    /// "Hello", "C0DE" gives "CODE", and "1st" stays as it is because it has only two letters.
    /// </summary>
    public static string FixDigitsInWord(string w)
    {
        var c = Str.Chars(w);
        int letters = c.Count(Ch.IsLetter);
        if (letters < 3 || !c.Any(x => x == "0" || x == "1" || x == "5")) return w;
        // Replacements go into a copy, so neighbour checks always see the original characters: in
        // "ab00" the first 0 becomes "o" but the second has only a digit on its left, giving
        // "abo0".
        var o = (string[])c.Clone();
        for (int i = 0; i < c.Length; i++)
        {
            if (c[i] != "0" && c[i] != "1" && c[i] != "5") continue;
            string left = i > 0 ? c[i - 1] : null;
            string right = i + 1 < c.Length ? c[i + 1] : null;
            string neighbor = left != null && Ch.IsLetter(left) ? left : right != null && Ch.IsLetter(right) ? right : null;
            if (neighbor == null) continue;
            bool upper = Ch.IsUppercase(neighbor);
            o[i] = c[i] switch
            {
                "0" => upper ? "O" : "o",
                "1" => upper ? "I" : "l",
                _ => upper ? "S" : "s",
            };
        }
        return string.Concat(o);
    }

    /// <summary>
    /// Lines are compared in lower case, and a line of fewer than 24 scalars loses one trailing
    /// period first, so "Go." equals "go", while a longer line ending in a period does not equal
    /// the same line without it.
    /// </summary>
    public static bool Equal(string a, string b)
    {
        string Key(string s)
        {
            var t = Str.Lower(s);
            if (Str.ScalarCount(t) < 24 && t.EndsWith('.')) t = t[..^1];
            return t;
        }
        return Key(a) == Key(b);
    }
}

/// <summary>Caption-shape filters. Kept pure so they unit-test without the engine.</summary>
public static class LineFilters
{
    /// <summary>
    /// Matches controller button names as whole words, face-button glyphs, and circled Latin
    /// letters or circled numbers 1 to 20.
    /// </summary>
    static readonly Re Prompt = new(@"(?:\b(?:R1|R2|R3|L1|L2|L3|RB|LB|RT|LT|RS|LS)\b|[△□○✕×◯▢⨯]|[\u24B6-\u24E9\u2460-\u2473])");

    static readonly Re Urlish = new(
        @"(?:https?://|www\.|\b[\w.-]+@[\w.-]+\.[a-z]{2,}\b|\b[\w-]+\.(?:com|net|org|io|tv|gg|info|co|me|app)\b|\b\d{1,2}:\d{2}(?::\d{2})?\b|(?:^|\s)#\w+)",
        true);

    public static bool IsPrompt(string line) => Prompt.Contains(line);
    public static bool IsUrlClockOrTag(string line) => Urlish.Contains(line);

    // Lines made mostly of symbols or icon glyphs are not caption text.
    const string Punct = "'’\"“”,.!?…;:-–—()";
    /// <summary>
    /// Only U+0020 spaces are left out of the count, and fewer than three remaining runes never
    /// count as heavy. The line is heavy when symbols make up more than 40%: 5 of 10 gives 50 &gt;
    /// 40 and is heavy, while 4 of 10 gives 40 &gt; 40 and is not.
    /// </summary>
    public static bool IsSymbolHeavy(string line)
    {
        var runes = line.EnumerateRunes().Where(r => r.Value != 32).ToList();
        if (runes.Count < 3) return false;
        int symbol = runes.Count(u => !IsLetterScalar(u)
            && System.Text.Rune.GetUnicodeCategory(u) != UnicodeCategory.DecimalDigitNumber
            && !Punct.Contains(u.ToString()));
        return symbol * 10 > runes.Count * 4;
    }

    /// <summary>
    /// Combining marks count as letters so that marks stored as separate runes, as in decomposed
    /// accents, are not counted as symbols.
    /// </summary>
    internal static bool IsLetterScalar(System.Text.Rune u)
    {
        var c = System.Text.Rune.GetUnicodeCategory(u);
        return c is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter or UnicodeCategory.OtherLetter
            or UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark;
    }

    /// <summary>Trim, drop empties, drop URLs/clocks/tags, prompt tokens, symbol
    /// lines and over-long lines. A read over ReadMaxChars is discarded whole.</summary>
    public static System.Collections.Generic.List<string> Filter(System.Collections.Generic.IEnumerable<string> lines,
                                                                 CaptionGateTimings t = null)
    {
        t ??= CaptionGateTimings.Ps;
        var nonEmpty = lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // The length limit is checked on the whole joined read before any per-line filter, so one
        // overlong read yields an empty list even if some of its lines would pass on their own.
        if (Str.Count(string.Join(" ", nonEmpty)) > t.ReadMaxChars) return new();
        return nonEmpty
            .Where(l => !IsUrlClockOrTag(l) && !IsSymbolHeavy(l)
                        && Str.ScalarCount(l) <= t.LineMaxCodePoints)
            .Where(l => !IsPrompt(l))
            .ToList();
    }
}

/// <summary>Scene in the system shell — the store, a game library, trophies.
/// A hit PAUSES translation for a while (sitting batches out) rather than
/// permanently gating — a wrong guess then delays translation, it never
/// discards it.</summary>
public sealed class SystemUiDetector
{
    public readonly CaptionGateTimings T;
    public static readonly string[] Phrases =
    {
        "playstation store", "game base", "trophies", "game library", "your collection",
        "ps plus", "playstation plus", "control center", "game help", "media gallery",
        "explore", "add to cart", "wish list", "free to play", "settings", "notifications",
        "switcher", "power options", };
    static readonly Re Price = new(@"(?:[$€£]\s?\d+(?:[.,]\d{2})?|\b\d+(?:[.,]\d{2})?\s?(?:SAR|USD|EUR|GBP|TL|ر\.س)\b)", true);

    public long LastHitMs { get; private set; } = -1;
    public int Pauses { get; private set; }

    public SystemUiDetector(CaptionGateTimings t = null) => T = t ?? CaptionGateTimings.Ps;

    /// <summary>
    /// Every phrase found as a substring of a lowercased line adds one hit, so "PlayStation Plus
    /// Settings" scores 2 and "explored" still matches "explore". A line containing any price adds
    /// one more.
    /// </summary>
    public static int Hits(System.Collections.Generic.IEnumerable<string> lines)
    {
        int n = 0;
        foreach (var l in lines)
        {
            var low = Str.Lower(l);
            n += Phrases.Count(p => low.Contains(p, StringComparison.Ordinal));
            if (Price.Contains(l)) n++;
        }
        return n;
    }

    /// <summary>Feed one batch's recognized text; updates the pause window.</summary>
    public bool Feed(System.Collections.Generic.IEnumerable<string> lines, long now)
    {
        if (Hits(lines) >= T.SystemUiMinHits)
        {
            // Pauses counts separate windows: a hit inside an open window only moves LastHitMs
            // forward and extends that window, and a hit at or after its end starts a new one.
            if (LastHitMs < 0 || now - LastHitMs >= T.SystemUiPauseMs) Pauses++;
            LastHitMs = now;
        }
        return Paused(now);
    }

    /// <summary>
    /// The window is half-open and ends SystemUiPauseMs after the latest hit; before any hit the
    /// detector is never paused.
    /// </summary>
    public bool Paused(long now) => LastHitMs >= 0 && now - LastHitMs < T.SystemUiPauseMs;
}

/// <summary>Sentence-shape and similarity checks, pure so they unit-test.</summary>
public static class TextShape
{
    static readonly System.Collections.Generic.HashSet<string> Ends =
        new() { ".", "!", "?", "…" };
    static readonly System.Collections.Generic.HashSet<string> SoftEnds =
        new() { ",", ";", ":", "-", "–", "—" };
    static readonly System.Collections.Generic.HashSet<string> Negations =
        new() { "not", "no", "never", "cannot" };

    /// <summary>
    /// Trailing closing quotes and brackets are stripped before the last character is checked, so
    /// "Stop!\"" and "(Wait.)" both end a sentence.
    /// </summary>
    public static bool EndsSentence(string s)
    {
        var cs = Str.Chars(s.Trim()).ToList();
        while (cs.Count > 0 && "\"'”’»)]".Contains(cs[^1])) cs.RemoveAt(cs.Count - 1);
        return cs.Count > 0 && Ends.Contains(cs[^1]);
    }
    /// <summary>
    /// Unlike EndsSentence, no closing quotes are stripped, so "wait,\"" does not end softly.
    /// </summary>
    public static bool EndsSoft(string s)
    {
        var cs = Str.Chars(s.Trim());
        return cs.Length > 0 && SoftEnds.Contains(cs[^1]);
    }

    /// <summary>Ends at a sentence boundary, long enough, and letters make up a
    /// large enough share of it.</summary>
    public static bool CompleteSentence(string s, CaptionGateTimings t = null)
    {
        t ??= CaptionGateTimings.Ps;
        int total = Str.ScalarCount(s);
        if (total < t.CompleteMinChars || !EndsSentence(s)) return false;
        // Letters, counted with combining marks, are compared against all scalars, including
        // spaces and punctuation.
        int letters = s.EnumerateRunes().Count(u => LineFilters.IsLetterScalar(u));
        return letters >= t.CompleteLetterShare * total;
    }

    /// <summary>The digits in order.</summary>
    public static string Digits(string s) => string.Concat(Str.Chars(s).Where(Ch.IsNumber));

    /// <summary>
    /// Only letters and the ASCII apostrophe are kept, so "Don't!" becomes "don't" and is recorded
    /// as "n't", while a curly apostrophe breaks that match. Being a set, "not, not" gives the same
    /// result as "not".
    /// </summary>
    public static HashSet<string> Negation(string s)
    {
        var out_ = new HashSet<string>();
        foreach (var w in TextUtil.Words(Str.Lower(s)))
        {
            var ch = Str.Chars(w).Where(x => Ch.IsLetter(x) || x == "'");
            var clean = string.Concat(ch);
            if (Negations.Contains(clean) || clean.EndsWith("n't", StringComparison.Ordinal))
                out_.Add(clean.EndsWith("n't", StringComparison.Ordinal) ? "n't" : clean);
        }
        return out_;
    }

    /// <summary>
    /// Computes edit distance over lowercased characters using two rows that are swapped after each
    /// row, so prev holds the last finished row; for example "Cat" against "cut" gives 1.
    /// </summary>
    public static int Levenshtein(string a, string b)
    {
        var A = Str.Chars(Str.Lower(a));
        var B = Str.Chars(Str.Lower(b));
        if (A.Length == 0) return B.Length;
        if (B.Length == 0) return A.Length;
        var prev = new int[B.Length + 1];
        var cur = new int[B.Length + 1];
        for (int j = 0; j <= B.Length; j++) prev[j] = j;
        for (int i = 1; i <= A.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= B.Length; j++)
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + (A[i - 1] == B[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return prev[B.Length];
    }

    /// <summary>
    /// Requires equal word counts and exactly one differing position, and that the distinct
    /// characters the two differing words share number at least half the longer word:
    /// "tissue"/"lissue" share i, s, u, e, and 4×2 ≥ 6 passes.
    /// </summary>
    public static bool OneWordDifferent(string a, string b)
    {
        var wa = TextUtil.Words(Str.Lower(a));
        var wb = TextUtil.Words(Str.Lower(b));
        if (wa.Count != wb.Count) return false;
        var diff = Enumerable.Range(0, wa.Count).Where(i => wa[i] != wb[i]).ToList();
        if (diff.Count != 1) return false;
        var A = Str.Chars(wa[diff[0]]);
        var B = Str.Chars(wb[diff[0]]);
        return new HashSet<string>(A).Intersect(B).Count() * 2 >= Math.Max(A.Length, B.Length);
    }

    /// <summary>Same digits, same negations, and only a small difference — the edits
    /// recognition makes ("the tissue" reading as "the lissue").</summary>
    public static bool IsVariant(string read, string shown)
    {
        // Digits and negations are checked first, so "10" against "18" or "can" against "can't" is
        // never a variant, even at edit distance 1.
        if (Digits(read) != Digits(shown)) return false;
        if (!Negation(read).SetEquals(Negation(shown))) return false;
        return Levenshtein(read, shown) <= 2 || OneWordDifferent(read, shown);
    }

    /// <summary>The longer text says what the shorter one said, plus more.</summary>
    public static bool Extends(string longer, string shorter)
    {
        var a = Str.Lower(longer);
        // Trailing punctuation and spaces are trimmed from the shorter text only, so "Wait." is
        // extended by "wait, there's more". The match is on characters, so "go" is also extended
        // by "gone".
        var b = Str.TrimEnd(Str.Lower(shorter), c => ".,!?… ".Contains(c));
        return b.Length > 0 && Str.Count(a) > Str.Count(b) && a.StartsWith(b, StringComparison.Ordinal);
    }
}
