/*
 * Finds the first word in an Arabic caption that is neither in an embedded dictionary nor a
 * sound-alike of a capitalised name from the matching English line. Suspect splits the Arabic into
 * tokens and skips short ones. Known folds spelling variants with Norm and strips at most one
 * prefix and one suffix before each dictionary lookup. LooksLikeName compares consonant skeletons
 * of the token and of each English name.
 */
using System.Text;

namespace Dratafen.Engine;

public static class ArabicWords
{
    public const int MinLetters = 4;

    /// <summary>
    /// Reading this triggers the one-time load, which throws InvalidOperationException when the
    /// resource is missing.
    /// </summary>
    public static HashSet<string> Words => _words.Value;

    /// <summary>
    /// Loads the embedded dictionary at a point the host chooses, so the first
    /// lookup does not pay for it.
    /// </summary>
    public static int Preload() => Words.Count;

    public static string Norm(string w)
    {
        var s = new StringBuilder(w.Length);
        foreach (var r in w.EnumerateRunes())
        {
            var u = r.Value;
            // Harakat, superscript alef and tatweel are dropped so vocalised and plain spellings
            // compare equal.
            if (u is >= 0x064B and <= 0x065F or 0x0670 or 0x0640) continue;
            switch (u)
            {
                // Alefs with hamza and alef wasla fold to bare alef, alef maqsura and yeh with
                // hamza to yeh, and teh marbuta to heh, so one dictionary entry covers these
                // spellings.
                case 0x0623 or 0x0625 or 0x0671: s.Append('ا'); break;
                case 0x0622: s.Append('ا'); break;
                case 0x0649 or 0x0626: s.Append('ي'); break;
                case 0x0629: s.Append('ه'); break;
                case 0x0624: s.Append('و'); break;
                default: s.Append(r); break;
            }
        }
        return s.ToString();
    }

    static bool IsArabicLetter(Rune u)
    {
        var v = u.Value;
        // Harakat, superscript alef and tatweel are marks, not letters, as in Norm.
        return v is ((>= 0x0621 and <= 0x064A) and not 0x0640) or 0x0671;
    }

    public static bool Known(string token)
    {
        var t = Norm(token);
        if (Words.Contains(t)) return true;
        var heads = new List<string> { t };
        foreach (var p in Prefixes)
        {
            // Prefixes are tried longest first, and only the first match is stripped, provided two
            // letters remain: for والكتاب, وال matches before و and leaves كتاب.
            if (t.StartsWith(p, StringComparison.Ordinal) && Str.Count(t) - Str.Count(p) >= 2)
            {
                var r = t[p.Length..];
                if (Words.Contains(r)) return true;
                heads.Add(r);
                break;
            }
        }
        // Both the whole word and the stripped stem get one suffix try, using only the first
        // suffix in list order that matches.
        foreach (var head in heads)
            foreach (var s in Suffixes)
                if (head.EndsWith(s, StringComparison.Ordinal) && Str.Count(head) - Str.Count(s) >= 2)
                {
                    if (Words.Contains(head[..^s.Length])) return true;
                    break;
                }
        return false;
    }

    /// <summary>Lower-cased Latin consonant skeleton of a name; vowels carry no weight.</summary>
    static string LatinSkeleton(string name)
    {
        var chars = Str.Chars(Str.Lower(name));
        var sb = new StringBuilder();
        for (var i = 0; i < chars.Length; i++)
        {
            // Digraphs are read first, so Khalid gives kld, the same as خالد.
            var pair = i + 1 < chars.Length ? chars[i] + chars[i + 1] : "";
            if (pair is "th" or "sh" or "ch" or "ph" or "gh" or "kh")
            {
                sb.Append(pair == "th" ? 't' : pair is "sh" or "ch" ? 's' : pair == "ph" ? 'f' : 'k');
                i++;
                continue;
            }
            var c = chars[i];
            if (c.Length == 1 && "aeiouy".Contains(c[0])) continue;
            if (c is "c" or "k" or "q") sb.Append('k');
            else if (c is "z" or "s" or "x") sb.Append('s');
            else if (c is "v" or "f" or "p") sb.Append('f');
            else if (c is "w" or "h") continue;
            else if (c is "j" or "g") sb.Append('g');
            else if (TextUtil.IsAsciiLower(c)) sb.Append(c);
        }
        // Runs of a repeated consonant collapse to one, so Abbas and عباس both give bs.
        return Dedupe.Replace(sb.ToString(), m => m[1]);
    }

    /// <summary>Consonant skeleton of an Arabic word, its Latin transliteration written out.</summary>
    static string ArabicSkeleton(string word)
    {
        var sb = new StringBuilder();
        foreach (var ch in Str.Chars(Norm(word)))
        {
            if (ch == null || ch.Length != 1) continue;
            switch (ch[0])
            {
                // Hamza, alef, heh, waw and yeh carry no consonant here, and letters with no case,
                // such as ع and ح, are dropped too.
                case 'ء' or 'آ' or 'أ' or 'ؤ' or 'إ' or 'ئ' or 'ا' or 'ه' or 'و' or 'ى' or 'ي':
                    continue;
                case 'ب': sb.Append('b'); break;
                case 'ت' or 'ث' or 'ط': sb.Append('t'); break;
                case 'ج' or 'غ': sb.Append('g'); break;
                case 'خ' or 'ق' or 'ك': sb.Append('k'); break;
                case 'د' or 'ذ' or 'ض': sb.Append('d'); break;
                case 'ر': sb.Append('r'); break;
                case 'ز' or 'س' or 'ش' or 'ص': sb.Append('s'); break;
                case 'ف': sb.Append('f'); break;
                case 'ل': sb.Append('l'); break;
                case 'م': sb.Append('m'); break;
                case 'ن': sb.Append('n'); break;
            }
        }
        return Dedupe.Replace(sb.ToString(), m => m[1]);
    }

    public static bool LooksLikeName(string token, IReadOnlyList<string> names)
    {
        var sk = ArabicSkeleton(token);
        // The article's l is removed so that a name written with ال compares on the name's own
        // consonants.
        if (sk.StartsWith('l') && Norm(token).StartsWith("ال", StringComparison.Ordinal)) sk = sk[1..];
        if (sk.Length == 0) return false;
        return names.Any(n =>
        {
            var nk = LatinSkeleton(n);
            var dist = Fuzzy.EditDistance(sk, nk, 1);
            // One edit is allowed only when the longer skeleton has four or more consonants, and
            // an empty English skeleton never matches.
            return nk.Length > 0 && !(dist > (Math.Max(sk.Length, nk.Length) >= 4 ? 1 : 0));
        });
    }

    public static List<string> NamesIn(string english)
    {
        // Trailing apostrophes go first, then a possessive 's, so Omar's becomes Omar.
        return NameRe.FindAll(english).Select(m =>
            Str.RemoveSuffix(Str.RemoveSuffix(Str.TrimEnd(m[0], c => c == "'" || c == "’"), "'s"), "’s"))
            .Where(n => Str.Count(n) >= 2).ToList();
    }

    public static string Suspect(string arabic, string english)
    {
        var names = NamesIn(english);
        foreach (var tok in TokenSplit.Split(arabic))
        {
            if (tok.Length == 0) continue;
            // Marks are not counted, so harakat cannot lift a short word past MinLetters.
            var letters = tok.EnumerateRunes().Count(IsArabicLetter);
            if (letters < MinLetters) continue;
            if (!Known(tok) && !LooksLikeName(tok, names)) return tok;
        }
        return null;
    }

    static readonly Lazy<HashSet<string>> _words = new(() =>
    {
        var raw = Reading.ResourceText("arabic-words.txt")
            ?? throw new InvalidOperationException("arabic-words.txt missing from the build");
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = line.Trim();
            // Trimming also removes a trailing carriage return.
            if (w.Length > 0) set.Add(w);
        }
        return set;
    });

    static readonly string[] Prefixes = { "وبال", "وال", "بال", "فال", "كال", "لل", "ال", "و", "ف", "ب", "ل", "ك", "س" };
    static readonly string[] Suffixes = { "كما", "هما", "تما", "تم", "هم", "هن", "كم", "كن", "نا", "ها", "ني", "ك", "ه", "ي", "ا", "ون", "ين", "ان", "ات" };
    static readonly Re Dedupe = new(@"(.)\1+");
    static readonly Re NameRe = new(@"[A-Z][a-zA-Z'’]+");
    /// <summary>
    /// Characters other than Arabic letters, harakat, superscript alef, tatweel and alef wasla
    /// separate tokens, so punctuation and Latin text split words.
    /// </summary>
    static readonly Re TokenSplit = new(@"[^\u0621-\u065F\u0670\u0640\u0671]+");
}
