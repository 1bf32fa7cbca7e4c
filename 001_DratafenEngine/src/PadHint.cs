using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dratafen.Engine;

/// <summary>
/// A line carrying ⟨button⟩ marks, masked for the request and unmasked after it: every mark becomes a number
/// from 9100 on, in encounter order, and its name takes that number's place in the result.
/// </summary>
public sealed record PadHint(string Masked, List<string> Names)
{
    public const string Unknown = "⟨?⟩";

    public const string Unsure = "⟨!⟩";

    public static string Mark(PadButton b) => "⟨" + b.RawValue() + "⟩";

    /// <summary>Collapses runs of spaces and trims the ends.</summary>
    private static string JoinSpaces(string s) => string.Join(" ", s.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    public static PadHint? Of(string text)
    {
        // A line that holds the unknown mark is not masked at all; the caller gets null.
        if (text.Contains(Unknown, StringComparison.Ordinal)) return null;
        var b = new StringBuilder();
        var names = new List<string>();
        var s = text;
        while (true)
        {
            var open = s.IndexOf('⟨');
            if (open < 0) break;
            var close = s.IndexOf('⟩', open);
            // An opening bracket without a closing one ends the scan and the rest is copied as is.
            if (close < 0) break;
            b.Append(s, 0, open);
            if (PadButtonExt.FromRaw(s.Substring(open + 1, close - open - 1)) is { } button)
            {
                // Numbers run 9100, 9101, … by position in Names, so the i-th name belongs to 9100
                // + i when unmasking.
                b.Append((9100 + names.Count).ToString(CultureInfo.InvariantCulture));
                names.Add(button.Arabic());
            }
            else b.Append(s, open, close - open + 1);
            s = s.Substring(close + 1);
        }
        b.Append(s);
        return new PadHint(b.ToString(), names);
    }

    public static string Plain(string text)
    {
        var s = text;
        while (true)
        {
            var open = s.IndexOf('⟨');
            if (open < 0) break;
            var close = s.IndexOf('⟩', open);
            if (close < 0) break;
            s = s.Remove(open, close - open + 1);
        }
        return JoinSpaces(s);
    }

    /// <summary>
    /// The icon line: each mark becomes its given name when there is one, otherwise a <c>{{gN}}</c>
    /// placeholder for its group, each group once, in encounter order; marks with neither are dropped.
    /// </summary>
    public static PadHint Icons(string text, IReadOnlyList<int?> groupOf, IReadOnlyList<string?>? names = null)
    {
        names ??= Array.Empty<string>();
        var b = new StringBuilder();
        var idx = 0;
        var seen = new HashSet<int>();
        var later = new List<string>();
        var s = text;
        while (true)
        {
            var open = s.IndexOf('⟨');
            if (open < 0) break;
            var close = s.IndexOf('⟩', open);
            if (close < 0) break;
            b.Append(s, 0, open);
            if (idx < names.Count && names[idx] is { } name)
            {
                b.Append((9100 + later.Count).ToString(CultureInfo.InvariantCulture));
                // Names are padded with spaces so they do not fuse with the words around them;
                // JoinSpaces removes the doubles.
                later.Add(" " + name + " ");
            }
            else if (idx < groupOf.Count && groupOf[idx] is { } g && seen.Add(g))
            {
                b.Append((9100 + later.Count).ToString(CultureInfo.InvariantCulture));
                later.Add(" {{g" + g.ToString(CultureInfo.InvariantCulture) + "}} ");
            }
            s = s.Substring(close + 1);
            idx++;
        }
        b.Append(s);
        // Names here holds the replacement text for each number, not bare button names.
        return new PadHint(JoinSpaces(b.ToString()), later);
    }

    /// <summary>Like <see cref="Unmask"/>, but a name whose number was lost is appended at the end; also says how many were.</summary>
    public (string, int) UnmaskOrAppend(string arabic)
    {
        var s = arabic;
        var missing = new List<string>();
        for (var i = 0; i < Names.Count; i++)
        {
            // The first spelling found wins; for 9100 that is "9100", then "9,100", "9٬100" and so
            // on, then the same in Arabic-Indic digits such as "٩١٠٠".
            var found = Spellings((9100 + i).ToString(CultureInfo.InvariantCulture)).Find(x => s.Contains(x, StringComparison.Ordinal));
            if (found != null) s = s.Replace(found, Names[i], StringComparison.Ordinal);
            else missing.Add(Names[i]);
        }
        // Lost names are appended in their order with no separator; the padding given by Icons
        // keeps them apart.
        s += string.Concat(missing);
        return (JoinSpaces(s), missing.Count);
    }

    /// <summary>The spellings a code may come back in: as is, or with a comma, an Arabic thousands separator, a period, a space, a narrow no-break space or a no-break space after its first digit — each also in Arabic-Indic digits.</summary>
    internal static List<string> Spellings(string code)
    {
        var ascii = code.ToCharArray();
        // Each ASCII digit is shifted into the Arabic-Indic range, so '9' becomes U+0669; the
        // codes here are always ASCII digits.
        var arabic = Array.ConvertAll(ascii, c => (char)(0x0660 + (c - '0')));
        var outs = new List<string>();
        foreach (var us in new[] { ascii, arabic })
        {
            outs.Add(new string(us));
            foreach (string sep in new[] { ",", "٬", ".", " ", "\u202F", "\u00A0" })
            {
                outs.Add(us[0] + sep + new string(us, 1, us.Length - 1));
            }
        }
        return outs;
    }

    /// <summary>Puts each name back where its number was; null if one of them is lost.</summary>
    public string? Unmask(string arabic)
    {
        var s = arabic;
        for (var i = 0; i < Names.Count; i++)
        {
            var found = Spellings((9100 + i).ToString(CultureInfo.InvariantCulture)).Find(x => s.Contains(x, StringComparison.Ordinal));
            // One lost number makes the whole result null rather than a line with a name missing.
            if (found == null) return null;
            s = s.Replace(found, Names[i], StringComparison.Ordinal);
        }
        return JoinSpaces(s);
    }
}
