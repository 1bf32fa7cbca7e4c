/*
 * Classifies single Unicode scalars as letters, digits, whitespace, lowercase or uppercase,
 * starting from .NET's Rune category and case tests. The lowercase and uppercase tests widen those
 * tests with fixed code-point ranges, checked through the inclusive In helper; the methods share
 * no state.
 */
namespace Dratafen.Engine;

internal static class ShapeUni
{
    /// <summary>
    /// Both bounds are inclusive, so In(0x02B8, 0x02B0, 0x02B8) is true.
    /// </summary>
    private static bool In(int u, int lo, int hi) => u >= lo && u <= hi;

    public static bool IsLetter(System.Text.Rune u)
    {
        var c = System.Text.Rune.GetUnicodeCategory(u);
        // Only the five letter categories count; marks and letter-numbers are rejected here.
        return c is System.Globalization.UnicodeCategory.UppercaseLetter
               or System.Globalization.UnicodeCategory.LowercaseLetter
               or System.Globalization.UnicodeCategory.TitlecaseLetter
               or System.Globalization.UnicodeCategory.ModifierLetter
               or System.Globalization.UnicodeCategory.OtherLetter;
    }

    public static bool IsDigit(System.Text.Rune u)
    {
        // Either test suffices, so a scalar outside DecimalDigitNumber still counts when
        // GetDigitValue reports a value of zero or more.
        return System.Text.Rune.GetUnicodeCategory(u) == System.Globalization.UnicodeCategory.DecimalDigitNumber
               || System.Globalization.CharUnicodeInfo.GetDigitValue(u.ToString(), 0) >= 0;
    }

    public static bool IsWhite(System.Text.Rune u) => System.Text.Rune.IsWhiteSpace(u);

    // Swift Character.isLowercase also counts letters that have no case of their own (ª º ˣ ʰ…), which is what makes
    // a lowercase continuation after one of them legible.
    public static bool IsLower(System.Text.Rune u)
    {
        if (System.Text.Rune.IsLower(u))
        {
            return true;
        }

        // Rune.IsLower covers only the LowercaseLetter category; the listed values extend it.
        var v = u.Value;
        return v == 0x00AA || v == 0x00BA
               || In(v, 0x02B0, 0x02B8) || In(v, 0x02C0, 0x02C1) || In(v, 0x02E0, 0x02E4)
               || v == 0x0345 || v == 0x037A || v == 0x10FC
               || In(v, 0x1D2C, 0x1D6A) || v == 0x1D78 || In(v, 0x1D9B, 0x1DBF)
               || v == 0x2071 || v == 0x207F || In(v, 0x2090, 0x209C) || In(v, 0x2170, 0x217F)
               || In(v, 0x24D0, 0x24E9) || In(v, 0x2C7C, 0x2C7D)
               || In(v, 0xA69C, 0xA69D) || v == 0xA770 || In(v, 0xA7F2, 0xA7F4) || In(v, 0xA7F8, 0xA7F9)
               || In(v, 0xAB5C, 0xAB5F) || v == 0xAB69;
    }

    public static bool IsUpper(System.Text.Rune u)
    {
        // As with IsLower, Rune.IsUpper alone decides first, and the inclusive ranges only add
        // scalars it rejects.
        return System.Text.Rune.IsUpper(u)
               || In(u.Value, 0x2160, 0x216F) || In(u.Value, 0x24B6, 0x24CF)
               || In(u.Value, 0x1F130, 0x1F149) || In(u.Value, 0x1F150, 0x1F169) || In(u.Value, 0x1F170, 0x1F189);
    }
}
