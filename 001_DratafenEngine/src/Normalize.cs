using System.Globalization;
using System.Linq;
using System.Text;

namespace Dratafen.Engine;

/// OCR-text normalization + the per-line key. Must be deterministic and identical across every
/// consumer that keys on a normalized OCR subtitle line.
/// NFKC, lowercased, whitespace runs collapsed to one space, curly quotes and primes to
/// straight quotes, dashes and minus to "-", ellipsis to "...", then OCR fixes.
public static class Normalize
{
    // One whitespace predicate drives both the run-collapse and the split.
    internal static bool IsWhite(int v) => v is (>= 0x9 and <= 0xD) or 0x20 or 0x85 or 0xA0 or 0x1680
        or (>= 0x2000 and <= 0x200A) or (>= 0x2028 and <= 0x2029) or 0x202F or 0x205F or 0x3000;

    public static string Apply(string text)
    {
        // NFKC runs before lowering so that compatibility forms fold first. Changing either step
        // or their order changes every key.
        var n = SwiftLower.Lower(text.Normalize(NormalizationForm.FormKC));
        var sb = new System.Text.StringBuilder(n.Length);
        var pendingSpace = false;
        foreach (var rune in n.EnumerateRunes())
        {
            if (IsWhite(rune.Value)) { pendingSpace = true; continue; }
            // Leading and trailing whitespace is dropped, because a space is emitted only between
            // non-white runes.
            if (pendingSpace && sb.Length > 0) sb.Append(' ');
            pendingSpace = false;
            switch (rune.Value)
            {
                case 0x2018 or 0x2019 or 0x201B or 0x2032: sb.Append('\''); break;
                case 0x201C or 0x201D or 0x201E or 0x2033: sb.Append('"'); break;
                case 0x2013 or 0x2014 or 0x2212: sb.Append('-'); break;
                case 0x2026: sb.Append("..."); break;
                default: sb.Append(rune.ToString()); break;
            }
        }
        // OcrFix runs last, on the already-folded text.
        return OcrFix.Apply(sb.ToString());
    }

    /// sha256(gameId|"|"|normalized) over UTF-8 bytes, first 16 hex chars (scopes the key per game).
    public static string Key(string gameId, string normalized)
        => Hex.Encode(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(gameId + "|" + normalized))).Substring(0, 16);

    /// Key for a raw OCR line (normalizes first).
    public static string KeyOfRaw(string gameId, string raw) => Key(gameId, Apply(raw));

    public static bool HasLatinLetter(string s) => TextUtil.HasLatinLetter(s);
}

/// Lowercasing with the full case mappings for İ and Σ (final sigma by context);
/// everything else lowercases invariantly.
internal static class SwiftLower
{
    public static string Lower(string s)
    {
        var special = false;
        // Fast path: without İ or Σ, invariant lowering matches the full mapping.
        foreach (var ch in s) if (ch is '\u0130' or '\u03A3') { special = true; break; }
        if (!special) return s.ToLowerInvariant();
        var rs = s.EnumerateRunes().ToArray();
        var sb = new System.Text.StringBuilder(s.Length + 4);
        for (var idx = 0; idx < rs.Length; idx++)
        {
            var r = rs[idx];
            // İ lowers to two code points, i plus a combining dot, which is why the builder gets
            // extra capacity.
            if (r.Value == 0x130) sb.Append("i\u0307");
            else if (r.Value == 0x3A3) sb.Append(FinalSigma(rs, idx) ? 'ς' : 'σ');
            else sb.Append(Rune.ToLowerInvariant(r).ToString());
        }
        return sb.ToString();
    }

    static bool Cased(Rune r) => Rune.IsLetter(r)
        && (Rune.IsUpper(r) || Rune.IsLower(r) || Rune.GetUnicodeCategory(r) == UnicodeCategory.TitlecaseLetter);

    static bool CaseIgnorable(Rune r)
    {
        switch (Rune.GetUnicodeCategory(r))
        {
            case UnicodeCategory.NonSpacingMark: case UnicodeCategory.EnclosingMark:
            case UnicodeCategory.Format: case UnicodeCategory.ModifierLetter:
            case UnicodeCategory.ModifierSymbol: return true;   // Mn Me Cf Lm Sk
        }
        return r.Value is 0x27 or 0x2E or 0x3A or 0xB7 or 0x2019;
    }

    /// <summary>
    /// Σ becomes final ς when a cased letter precedes it and none follows, skipping case-ignorable
    /// runes on both sides.
    /// </summary>
    static bool FinalSigma(Rune[] rs, int i)
    {
        int j = i - 1;
        while (j >= 0 && CaseIgnorable(rs[j])) j--;
        if (j < 0 || !Cased(rs[j])) return false;
        j = i + 1;
        while (j < rs.Length && CaseIgnorable(rs[j])) j++;
        return j >= rs.Length || !Cased(rs[j]);
    }
}
