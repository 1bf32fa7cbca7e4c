using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratafen.Engine;

/// <summary>Spellings of the controller's buttons: masking in the request and unmasking in the result (<see cref="PadHint"/>) both read from here.</summary>
public static class PadButtonExt
{
    /// <summary>The button's raw name: L1/L2/L3/R1/R2/R3 as written, the other buttons in lower case.</summary>
    public static string RawValue(this PadButton b) => b switch
    {
        PadButton.L1 => "L1", PadButton.L2 => "L2", PadButton.L3 => "L3",
        PadButton.R1 => "R1", PadButton.R2 => "R2", PadButton.R3 => "R3",
        PadButton.Cross => "cross", PadButton.Circle => "circle", PadButton.Triangle => "triangle", PadButton.Square => "square",
        PadButton.Options => "options",
        _ => "touchpad",
    };

    /// <summary>Reverse of <see cref="RawValue"/>.</summary>
    public static PadButton? FromRaw(string raw)
    {
        // A linear scan over the enum; every spelling that RawValue gives maps back to exactly one
        // button.
        foreach (PadButton b in Enum.GetValues(typeof(PadButton)))
        {
            if (b.RawValue() == raw) return b;
        }
        return null;
    }

    /// <summary>The name a player reads in Arabic: the shoulder buttons keep L1…R3, the others take their Arabic names.</summary>
    public static string Arabic(this PadButton b) => b switch
    {
        PadButton.L1 or PadButton.L2 or PadButton.L3 or PadButton.R1 or PadButton.R2 or PadButton.R3 => b.RawValue(),
        PadButton.Cross => "إكس",
        PadButton.Circle => "دائرة",
        PadButton.Triangle => "مثلث",
        PadButton.Square => "مربع",
        PadButton.Options => "OPTIONS",
        _ => "لوحة اللمس",
    };
}

/// <summary>
/// Reads controller buttons out of single tokens and tells badge-like tokens apart.
/// </summary>
public static class PadNames
{
    private static readonly HashSet<string> EdgePunct = new() { "(", ")", "[", "]", ":", ",", ".", ";", "!", "?", "\"", "'", "’", "“", "”" };

    public static readonly HashSet<string> GlyphLetters = new HashSet<string> { "x", "X", "o", "O", "0" };

    public static readonly HashSet<string> GlyphSigns = new HashSet<string> { "®", "©", "@", "⊗", "⊙", "◎", "○", "◯", "△", "▲", "□", "▢", "■", "×", "✕", "⨯", "☐", "◻" };

    /// <summary>The button a token names, with the brackets in front and what follows it: OPTIONS, TOUCHPAD, or L/R (either case) with 1, 2 or 3.</summary>
    public static (PadButton Button, string Lead, string Tail)? Named(string token)
    {
        var c = Str.Chars(token);
        var p = 0;
        while (p < c.Length && (c[p] == "(" || c[p] == "[")) p++;
        var lead = string.Concat(c.Take(p));
        var rest = c.Skip(p).ToArray();

        if (rest.Length >= 7 && string.Concat(rest.Take(7)) == "OPTIONS")
            return (PadButton.Options, lead, string.Concat(rest.Skip(7)));
        if (rest.Length >= 8 && string.Concat(rest.Take(8)) == "TOUCHPAD")
            return (PadButton.Touchpad, lead, string.Concat(rest.Skip(8)));
        // Fewer than two characters cannot hold a side and a digit, so "L" alone names nothing.
        if (rest.Length < 2) return null;

        var side = rest[0];
        var digit = rest[1];
        var extra = rest.Skip(2).ToArray();
        var tail = string.Concat(extra);
        // Only punctuation may follow the button.
        if (extra.Length > 0 && !EdgePunct.Contains(extra[0])) return null;

        var lSide = side == "L" || side == "R";
        var sSide = side == "l" || side == "r";
        if (!(lSide || sSide)) return null;
        string? n = null;
        if (digit == "1" || digit == "2" || digit == "3") n = digit;
        // After an upper-case side, i, I, l and | are read as 1.
        else if (lSide && (digit == "i" || digit == "I" || digit == "l" || digit == "|")) n = "1";
        if (n == null) return null;
        // A lower-case side is raised first, because the raw names are stored in capitals.
        var b = PadButtonExt.FromRaw((sSide ? side.ToUpperInvariant() : side) + n);
        if (b == null) return null;
        return (b.Value, lead, tail);
    }

    /// <summary>A token of signs only: no letter or digit once the edge punctuation is set aside.</summary>
    public static bool IsSign(string token)
    {
        var sig = Str.Chars(token).Where(c => !EdgePunct.Contains(c)).ToList();
        // Punctuation alone gives an empty list and is not a sign token.
        return sig.Count > 0 && !sig.Any(c => Ch.IsLetter(c) || Ch.IsNumber(c));
    }

    /// <summary>A single letter or digit, the edge punctuation aside.</summary>
    public static bool IsLone(string token)
    {
        var sig = Str.Chars(token).Where(c => !EdgePunct.Contains(c)).ToList();
        return sig.Count == 1 && (Ch.IsLetter(sig[0]) || Ch.IsNumber(sig[0]));
    }

    /// <summary>The edge punctuation in front, the middle, and the edge punctuation after — <c>(L1.</c> becomes ( + L1 + .</summary>
    public static (string Lead, string Core, string Tail) Split(string token)
    {
        var c = Str.Chars(token);
        var s = 0;
        var e = c.Length;
        while (s < e && EdgePunct.Contains(c[s])) s++;
        while (e > s && EdgePunct.Contains(c[e - 1])) e--;
        return (string.Concat(c.Take(s)), string.Concat(c.Skip(s).Take(e - s)), string.Concat(c.Skip(e)));
    }

    /// <summary>A token that names no button and whose middle is two or three digits, capitals or '_', with a digit and a capital (or a '_') among them.</summary>
    public static bool BadgeJunk(string token)
    {
        // A token that names a button is never junk, even when it fits the badge shape, such as
        // "R2".
        if (Named(token) != null) return false;
        var core = Str.Chars(Split(token).Core);
        if (core.Length < 2 || core.Length > 3) return false;
        var hasNum = false;
        var hasCap = false;
        foreach (var ch in core)
        {
            // An underscore counts as both a digit and a capital, so "A_" and "_1" both pass.
            if (ch == "_") { hasNum = true; hasCap = true; }
            else if (Ch.IsNumber(ch)) hasNum = true;
            else if (Ch.IsLetter(ch) && Ch.IsUppercase(ch)) hasCap = true;
            else return false;
        }
        return hasNum && hasCap;
    }
}
