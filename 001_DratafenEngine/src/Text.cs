using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dratafen.Engine;

/// <summary>
/// An already-compiled pattern is immutable and thread-safe, so every helper here keeps one in a static and
/// reads it back.
/// </summary>
public sealed class Re
{
    public readonly Regex R;

    // Swift's Regex.wholeMatch is anchored at the start and must be total, which no flag of .Net's Regex does.
    private readonly Regex _anchored;

    public Re(string pattern, bool ignoreCase = false)
    {
        var o = RegexOptions.Compiled | RegexOptions.CultureInvariant;
        if (ignoreCase)
        {
            o |= RegexOptions.IgnoreCase;
        }

        R = new Regex(pattern, o);
        // \G pins the match to the start offset, \z to the end, so the engine backtracks to a
        // total match; the group keeps an alternation in the pattern from escaping the anchors.
        _anchored = new Regex(@"\G(?:" + pattern + @")\z", o);
    }

    /// <summary>Swift <c>try? regex.wholeMatch(in: s)</c>.</summary>
    public bool Matches(string s)
    {
        // The anchors make any match total: "ab" in "abc" fails; the index and length tests restate
        // that.
        var m = _anchored.Match(s, 0);
        return m.Success && m.Index == 0 && m.Length == s.Length;
    }

    public bool Contains(string s) => R.IsMatch(s);

    /// <summary>Swift <c>try? regex.firstMatch(in: s)</c>, groups exactly as Swift's: every group, absent ones empty.</summary>
    public string[] Find(string s)
    {
        var m = R.Match(s);
        // Returns null, not an empty array, when nothing matches; callers must test for null.
        return m.Success ? Groups(m) : null;
    }

    /// <summary>Swift <c>try? regex.wholeMatch(in: s)</c>, groups exactly as Swift's.</summary>
    public string[] Entire(string s) => Matches(s) ? Groups(_anchored.Match(s, 0)) : null;

    public List<string[]> FindAll(string s) => R.Matches(s).Select(Groups).ToList();

    private static string[] Groups(Match m)
    {
        var g = new string[m.Groups.Count];
        for (var i = 0; i < g.Length; i++)
        {
            // Group 0 is the whole match; a group that did not take part yields "" so indices stay
            // fixed.
            g[i] = m.Groups[i].Success ? m.Groups[i].Value : "";
        }

        return g;
    }

    public string Replace(string s, Func<string[], string> f)
    {
        // Matches are found once, left to right and non-overlapping, on the original text.
        var ms = R.Matches(s);
        if (ms.Count == 0)
        {
            return s;
        }

        // Each replacement sees the text the expression was actually run against, not what an earlier one produced,
        // so what can rewrite is decided before anything is written. Edits are replaced from the end, which keeps
        // every match where the scan put it even when a replacement is a different length.
        var subs = ms.Select(m => f(Groups(m))).ToList();
        var sb = new StringBuilder(s);
        for (var i = ms.Count - 1; i >= 0; i--)
        {
            sb.Remove(ms[i].Index, ms[i].Length);
            sb.Insert(ms[i].Index, subs[i]);
        }

        return sb.ToString();
    }

    public string Replace(string s, string with) => Replace(s, _ => with);

    public List<string> Split(string s)
    {
        var parts = new List<string>();
        var start = 0;
        foreach (Match m in R.Matches(s))
        {
            // Zero-length separators split nothing. Adjacent scalars are never one Swift Character, so a separator
            // that matches the empty string between two of them would cut a word Swift does not cut.
            if (m.Length == 0)
            {
                continue;
            }

            // Text before the first separator is always a part, so a leading separator yields an
            // empty first part.
            parts.Add(s.Substring(start, m.Index - start));
            start = m.Index + m.Length;
        }

        // The tail is added even when empty, so a trailing separator yields an empty last part and
        // an empty input yields one empty part.
        parts.Add(s.Substring(start));
        return parts;
    }
}

public static class TextUtil
{
    /// <summary>
    /// Range test on one scalar value; it never looks at categories, so it is the same on every
    /// runtime.
    /// </summary>
    public static bool IsLatinLetter(int v) => (v >= 0x0041 && v <= 0x005A) || (v >= 0x0061 && v <= 0x007A)
                                               || v == 0x00AA || v == 0x00BA
                                               || (v >= 0x00C0 && v <= 0x00D6) || (v >= 0x00D8 && v <= 0x00F6) || (v >= 0x00F8 && v <= 0x02AF)
                                               || (v >= 0x1D00 && v <= 0x1D25) || (v >= 0x1D2C && v <= 0x1D5C) || (v >= 0x1D62 && v <= 0x1D65)
                                               || (v >= 0x1D6B && v <= 0x1D77) || (v >= 0x1D79 && v <= 0x1DBE) || (v >= 0x1E00 && v <= 0x1EFF)
                                               || v == 0x2071 || v == 0x207F || (v >= 0x2090 && v <= 0x209C)
                                               || v == 0x212A || v == 0x212B || v == 0x2132 || v == 0x214E
                                               || (v >= 0x2160 && v <= 0x2188) || (v >= 0x2C60 && v <= 0x2C7F)
                                               || (v >= 0xA722 && v <= 0xA787) || (v >= 0xA78B && v <= 0xA7FF)
                                               || (v >= 0xAB30 && v <= 0xAB5A) || (v >= 0xAB5C && v <= 0xAB64)
                                               || (v >= 0xFB00 && v <= 0xFB06)
                                               || (v >= 0xFF21 && v <= 0xFF3A) || (v >= 0xFF41 && v <= 0xFF5A);

    /// <summary>
    /// Covers the Arabic blocks and presentation forms, which also hold marks, digits and
    /// punctuation, not only letters.
    /// </summary>
    public static bool IsArabicLetter(int v) => (v >= 0x0600 && v <= 0x06FF) || (v >= 0x0750 && v <= 0x077F)
                                                                             || (v >= 0x08A0 && v <= 0x08FF)
                                                                             || (v >= 0xFB50 && v <= 0xFDFF) || (v >= 0xFE70 && v <= 0xFEFF);

    public static bool HasLatinLetter(string s)
    {
        foreach (var r in s.EnumerateRunes())
        {
            if (IsLatinLetter(r.Value))
            {
                return true;
            }
        }

        return false;
    }

    // A Character given as a string is an ASCII letter or digit only when it is that one char and nothing more.
    public static bool IsAsciiLower(string c) => c.Length == 1 && c[0] is >= 'a' and <= 'z';
    public static bool IsAsciiUpper(string c) => c.Length == 1 && c[0] is >= 'A' and <= 'Z';
    public static bool IsAsciiDigit(string c) => c.Length == 1 && c[0] is >= '0' and <= '9';

    // Exactly one scalar, and that one a decimal digit.
    public static bool IsDigit(string c)
    {
        // An empty string has no scalar and is not a digit.
        var e = c.EnumerateRunes().GetEnumerator();
        if (!e.MoveNext())
        {
            return false;
        }

        var r = e.Current;
        // Two scalars, such as a digit followed by a combining mark, fail even though they are one
        // Character.
        return !e.MoveNext() && Rune.GetUnicodeCategory(r) == UnicodeCategory.DecimalDigitNumber;
    }

    public static bool IsLetterOrDigit(string c) => Ch.IsLetter(c) || IsDigit(c);

    public static bool IsAsciiLower(char c) => c is >= 'a' and <= 'z';
    public static bool IsAsciiUpper(char c) => c is >= 'A' and <= 'Z';
    public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';

    public static bool IsAsciiAlnum(char c) => IsAsciiLower(c) || IsAsciiUpper(c) || IsAsciiDigit(c);

    public static List<string> Words(string s)
    {
        var res = new List<string>();
        var cur = new StringBuilder();
        // Splits on Characters, so a space followed by a combining mark is one whitespace
        // Character and still separates words.
        foreach (var c in Str.Chars(s))
        {
            if (Ch.IsWhitespace(c))
            {
                if (cur.Length > 0)
                {
                    res.Add(cur.ToString());
                    cur.Clear();
                }
            }
            else
            {
                cur.Append(c);
            }
        }

        if (cur.Length > 0)
        {
            res.Add(cur.ToString());
        }

        return res;
    }

    /// <summary>
    /// Keeps only ASCII a to z; uppercase letters are dropped, not lowered.
    /// </summary>
    public static string OnlyLettersAZ(string s) => new(s.Where(IsAsciiLower).ToArray());

    public static int[] Scalars(string s) => s.EnumerateRunes().Select(r => r.Value).ToArray();

    public static string Fmt(double v, int decimals) => v.ToString("F" + decimals, CultureInfo.InvariantCulture);
}

/// <summary>
/// Swift's Character and the String that goes with it. A "character" here means a Character, a user-perceived
/// character that may span several scalars (one flag emoji, one e + combining accent), so do not narrow this to one
/// char to make it faster.
/// </summary>
public static class Ch
{
    /// <summary>
    /// Gives U+0000 for an empty string; every caller checks the length first, so that value is
    /// never tested.
    /// </summary>
    private static Rune First(string c)
    {
        foreach (var r in c.EnumerateRunes())
        {
            return r;
        }

        return new Rune(0);
    }

    // Each test looks at the first scalar of the Character; an empty one is none of these.
    public static bool IsLetter(string c) => c.Length > 0 && Rune.IsLetter(First(c));
    public static bool IsUppercase(string c) => c.Length > 0 && Rune.IsUpper(First(c));
    public static bool IsLowercase(string c) => c.Length > 0 && Rune.IsLower(First(c));
    public static bool IsNumber(string c) => c.Length > 0 && Rune.IsNumber(First(c));
    public static bool IsWhitespace(string c) => c.Length > 0 && Rune.IsWhiteSpace(First(c));
    public static bool IsPunctuation(string c) => c.Length > 0 && Rune.IsPunctuation(First(c));
}

public static class Str
{
    /// <summary>
    /// Below U+0300 there are no combining marks or surrogates, so every char is its own Character;
    /// CR LF is one case this shortcut splits in two.
    /// </summary>
    private static bool Simple(string s)
    {
        foreach (var u in s)
        {
            if (u >= 0x300)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Swift's <c>[Character]</c>: what <c>Array(s)</c> holds, one user-perceived character per element.</summary>
    public static string[] Chars(this string s)
    {
        if (Simple(s))
        {
            var res = new string[s.Length];
            for (var i = 0; i < s.Length; i++)
            {
                res[i] = s[i].ToString();
            }

            return res;
        }

        var list = new List<string>();
        // Text elements approximate Swift's grapheme clusters; where the two disagree the counts
        // below disagree too.
        var e = StringInfo.GetTextElementEnumerator(s);
        while (e.MoveNext())
        {
            list.Add((string)e.Current);
        }

        return list.ToArray();
    }

    /// <summary>Swift <c>s.count</c>.</summary>
    public static int Count(string s) => Simple(s) ? s.Length : new StringInfo(s).LengthInTextElements;

    /// <summary>Swift <c>s.unicodeScalars.count</c>.</summary>
    public static int ScalarCount(string s)
    {
        var n = 0;
        foreach (var _ in s.EnumerateRunes())
        {
            n++;
        }

        return n;
    }

    /// <summary>Swift <c>s.prefix(n)</c>, which counts Characters and keeps at least everything there is.</summary>
    public static string Take(string s, int n)
    {
        if (n <= 0)
        {
            return "";
        }

        if (Simple(s))
        {
            return s.Length > n ? s.Substring(0, n) : s;
        }

        var ch = Chars(s);
        // Returns the original string whole when it is not longer than n, so no copy is made.
        return ch.Length > n ? string.Concat(ch.Take(n)) : s;
    }

    /// <summary>Swift <c>s.suffix(n)</c>.</summary>
    public static string TakeLast(string s, int n)
    {
        // A negative n gives Skip past the end, and so an empty string.
        var ch = Chars(s);
        return ch.Length > n ? string.Concat(ch.Skip(ch.Length - n)) : s;
    }

    /// <summary>Swift <c>s.dropLast(n)</c>.</summary>
    public static string DropLast(string s, int n)
    {
        var ch = Chars(s);
        // A negative n gives Take of more than exists, and so the whole string.
        return string.Concat(ch.Take(Math.Max(0, ch.Length - n)));
    }

    public static string Trimmed(this string s) => s.Trim();

    /// <summary>Kotlin's trim(predicate), over Characters.</summary>
    public static string Trim(string s, Func<string, bool> pred)
    {
        // A list is built once and trimmed in place; the predicate sees whole Characters, never
        // lone scalars.
        var ch = Chars(s).ToList();
        while (ch.Count > 0 && pred(ch[0]))
        {
            ch.RemoveAt(0);
        }

        while (ch.Count > 0 && pred(ch[^1]))
        {
            ch.RemoveAt(ch.Count - 1);
        }

        return string.Concat(ch);
    }

    /// <summary>The other two helpers the Kotlin string library has, trim one end only.</summary>
    public static string TrimEnd(string s, Func<string, bool> pred)
    {
        var ch = Chars(s).ToList();
        while (ch.Count > 0 && pred(ch[^1]))
        {
            ch.RemoveAt(ch.Count - 1);
        }

        return string.Concat(ch);
    }

    public static string TrimStart(string s, Func<string, bool> pred)
    {
        var ch = Chars(s).ToList();
        while (ch.Count > 0 && pred(ch[0]))
        {
            ch.RemoveAt(0);
        }

        return string.Concat(ch);
    }

    /// <summary>Kotlin removePrefix / removeSuffix.</summary>
    public static string RemovePrefix(string s, string p) => s.StartsWith(p, StringComparison.Ordinal) ? s.Substring(p.Length) : s;

    public static string RemoveSuffix(string s, string p) => s.EndsWith(p, StringComparison.Ordinal) ? s.Substring(0, s.Length - p.Length) : s;

    /// <summary>Kotlin's substringBefore, missing delimiter gives the whole string.</summary>
    public static string SubstringBefore(string s, char c)
    {
        var i = s.IndexOf(c);
        return i < 0 ? s : s.Substring(0, i);
    }

    public static string SubstringAfter(string s, char c, string missing = null)
    {
        var i = s.IndexOf(c);
        // With no delimiter the default gives the whole string, as Kotlin does; a given missing
        // value replaces it.
        return i < 0 ? missing ?? s : s.Substring(i + 1);
    }

    /// <summary>
    /// An empty string is blank, because All over no elements is true.
    /// </summary>
    public static bool IsBlank(string s) => Chars(s).All(Ch.IsWhitespace);

    /// <summary>Swift hasPrefix / hasSuffix.</summary>
    public static bool HasPrefix(this string s, string p) => s.StartsWith(p, StringComparison.Ordinal);
    public static bool HasSuffix(this string s, string p) => s.EndsWith(p, StringComparison.Ordinal);

    public static string Lower(this string s) => s.ToLowerInvariant();
    public static string Upper(this string s) => s.ToUpperInvariant();

    /// <summary>
    /// Only the space char separates; tabs and other whitespace stay inside the parts.
    /// </summary>
    public static List<string> SplitSpace(string s) => s.Split([' '], StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>Swift split(separator:) with omittingEmptySubsequences false.</summary>
    public static List<string> SplitSpaceKeep(string s) => s.Split([' '], StringSplitOptions.None).ToList();

    /// <summary>Js / Swift shortest round-trip double spelling (Python repr).</summary>
    public static string SwiftDouble(double v)
    {
        if (double.IsNaN(v))
        {
            return "nan";
        }

        if (double.IsInfinity(v))
        {
            return v > 0 ? "inf" : "-inf";
        }

        // "R" gives the round-trip spelling in the invariant culture, so the decimal point is
        // always a dot.
        var t = v.ToString("R", CultureInfo.InvariantCulture);
        if (t.Contains('E'))
        {
            var p = t.Split('E');
            var e = int.Parse(p[1], CultureInfo.InvariantCulture);
            // The exponent gets a sign and at least two digits: 1E-07 becomes 1e-07 and 1E+300
            // becomes 1e+300.
            return p[0] + "e" + (e < 0 ? "-" : "+") + Math.Abs(e).ToString("00", CultureInfo.InvariantCulture);
        }

        // Integral values get ".0", so 3 becomes "3.0".
        return t.Contains('.') ? t : t + ".0";
    }

    /// <summary>Swift <c>String(format: "%.Nf", x)</c> with a double.</summary>
    public static string F(double v, int decimals) => v.ToString("F" + decimals, CultureInfo.InvariantCulture);
}

public static class Num
{
    /// <summary>
    /// When lo is greater than hi the result is hi.
    /// </summary>
    public static int Clamp(this int v, int lo, int hi) => Math.Min(hi, Math.Max(lo, v));
    public static long Clamp(this long v, long lo, long hi) => Math.Min(hi, Math.Max(lo, v));
    public static double Clamp(this double v, double lo, double hi) => Math.Min(hi, Math.Max(lo, v));

    /// <summary>Swift FloatingPoint.rounded() default: x.5 away from zero.</summary>
    public static double Rounded(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>Kotlin's sortedList()[size / 2]; an empty list gives null.</summary>
    public static T? Median<T>(this IEnumerable<T> xs) where T : struct, IComparable<T>
    {
        var s = xs.ToList();
        if (s.Count == 0)
        {
            return null;
        }

        s.Sort();
        // With an even count this is the upper middle element: for 1, 2, 3, 4 it gives 3, not 2.5.
        return s[s.Count / 2];
    }

    public static List<List<T>> Chunked<T>(IReadOnlyList<T> xs, int n)
    {
        var res = new List<List<T>>();
        // The last chunk holds the remainder: 5 items with n 2 give sizes 2, 2, 1. An n of zero or
        // less never advances and never ends.
        for (var i = 0; i < xs.Count; i += n)
        {
            // Skip restarts from the front each time, so the cost grows with the square of the
            // length.
            res.Add(xs.Skip(i).Take(n).ToList());
        }

        return res;
    }
}
