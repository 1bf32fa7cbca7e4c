using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratafen.Engine;

/// <summary>
/// Is what the screen is showing an English subtitle line, and is a quick Arabic line clean enough to use.
/// </summary>
public static class Reading {
    /// <summary>
    /// Below this, a reading is not trusted.
    /// </summary>
    public const float MinConfidence = 0.5f;

    /// <summary>Fewer Latin letters than this in a whole line is no line.</summary>
    private const int MinLatinLetters = 2;
    /// <summary>
    /// Only words of at least this many letters count toward the no-vowel share, so short words
    /// like "st" don't count.
    /// </summary>
    private const int VowelWordMinLetters = 3;
    /// <summary>
    /// If 60% or more of the counted words lack a vowel, the line is rejected; 3 of 5 is enough.
    /// </summary>
    private const double NoVowelRatio = 0.6;

    /// <summary>
    /// A line with enough longer words, too few of which are known English words, is a misreading.
    /// </summary>
    private const int UnknownWordsMinLetters = 3;
    /// <summary>
    /// The known-word share is only judged once a line has this many tokens of three letters or
    /// more.
    /// </summary>
    private const int UnknownWordsMinTokens = 5;
    /// <summary>
    /// With 5 tokens, 1 known gives 0.2, which is rejected, and 2 known gives exactly 0.4, which
    /// passes.
    /// </summary>
    private const double UnknownWordsMinKnownRatio = 0.4;

    /// <summary>
    /// A line that is a menu heading rather than a line of dialogue — like <c>File</c> or <c>Edit</c>.
    /// </summary>
    public const string Menu = "menu";

    /// <summary>
    /// More words than this is not a menu heading.
    /// </summary>
    private const int MenuMaxWords = 6;

    /// <summary>
    /// The Unicode Latin-script letter ranges, standing in for Swift's <c>\p{L}</c> on Latin-script text.
    /// </summary>
    internal const string LatinClass =
        @"A-Za-z" +
        @"\u00AA\u00BA\u00C0-\u00D6\u00D8-\u00F6\u00F8-\u024F" +
        @"\u0250-\u02AF\u1D00-\u1D25\u1D2C-\u1D5C\u1D62-\u1D65\u1D6B-\u1D77\u1D79-\u1DBE" +
        @"\u1E00-\u1EFF\u2071\u207F\u2090-\u209C" +
        @"\u212A\u212B\u2132\u214E\u2160-\u2188\u2C60-\u2C7F\uA722-\uA787" +
        @"\uA78B-\uA7FF\uAB30-\uAB5A\uAB5C-\uAB64\uFB00-\uFB06\uFF21-\uFF3A\uFF41-\uFF5A";

    /// <summary>A Latin leftover this short may be dropped from an Arabic line.</summary>
    private const int LeftoverMaxLetters = 4;
    /// <summary>A cleaned Arabic line must keep at least this share of its words.</summary>
    private const double QuickMinKept = 0.6;
    /// <summary>
    /// Marks a piece the engine could not read. CleanQuick turns it into a space before looking for
    /// Latin.
    /// </summary>
    private const string UnknownPiece = "⁇";
    public static string Label(this Reject r) => r switch {
        Reject.LowConfidence => "low OCR confidence",
        Reject.Diacritics => "letters with accents",
        Reject.TooFewLetters => "fewer than 2 Latin letters",
        Reject.NoVowels => "words without vowels",
        Reject.Junk => "mixed-case noise",
        Reject.UnknownWords => "unknown words",
        Reject.SoundTag => "sound tag",
        Reject.TitleLine => "title or legal line",
        _ => "garbled OCR",
    };
    /// <summary>
    /// Resources are looked up under the "Dratafen.Engine." prefix. A missing resource gives null
    /// rather than an exception.
    /// </summary>
    internal static string? ResourceText(string name) {
        using var stream = typeof(Reading).Assembly.GetManifestResourceStream("Dratafen.Engine." + name);
        if (stream == null) return null;
        using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Unlike EnglishWords, a missing list gives an empty result here instead of throwing.
    /// </summary>
    public static List<string> EnglishWordListLines() {
        string? text = ResourceText("english-words.txt");
        if (text == null) return new List<string>();
        return text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    }

    /// <summary>
    /// The lowercase English word list shipped with the engine.
    /// </summary>
    public static HashSet<string> EnglishWords => _englishWords.Value;
    private static readonly HashSet<string> NoVowelAllow = new() {
        "hmm", "hmmm", "mm", "mmm", "mhm", "shh", "shhh", "psst", "pst", "tsk", "brr", "grr", "zzz", "pfft", "hmph",
    };

    /// <summary>
    /// Built once, on first use. A missing word list throws here, so Known and Check cannot run
    /// without it.
    /// </summary>
    private static readonly System.Lazy<HashSet<string>> _englishWords = new(() => {
        string? text = ResourceText("english-words.txt");
        if (text == null) throw new System.InvalidOperationException("english-words.txt missing from the build");
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (string line in text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries)) {
            string w = line.Trim();
            if (w.Length > 0) set.Add(w);
        }
        return set;
    });

    /// <summary>
    /// Order matters: the first suffix that matches is the only one stripped.
    /// </summary>
    private static readonly string[] UnknownWordsSuffixes = { "'s", "'ll", "'d", "'re", "'ve", "'m", "n't" };

    public static List<string> WordTokens(string normalized) {
        var toks = new List<string>();
        foreach (string raw in normalized.Split(' ')) {
            // The curly apostrophe is only normalised for the suffix test. A word with no suffix
            // keeps its raw form.
            string deq = raw.Replace('’', '\'');
            string stripped = raw;
            foreach (string s in UnknownWordsSuffixes) {
                if (deq.EndsWith(s, System.StringComparison.Ordinal)) {
                    stripped = Str.DropLast(deq, Str.Count(s));
                    break;
                }
            }
            string letters = TextUtil.OnlyLettersAZ(stripped);
            // Tokens shorter than three letters are left out, so "I" and "an" never count toward
            // the known share.
            if (letters.Length >= UnknownWordsMinLetters) toks.Add(letters);
        }
        return toks;
    }

    /// <summary>
    /// What fraction of a line's words the reader knows — <see cref="Reject.UnknownWords"/>'s number. <c>null</c> on a line too short to
    /// have a share worth reading.
    /// </summary>
    public static double? KnownRatio(string normalized) {
        var toks = WordTokens(normalized);
        if (toks.Count < UnknownWordsMinTokens) return null;
        int known = toks.Count(Known);
        return (double)known / toks.Count;
    }
    private static readonly (string, string)[] StemEndings = {
        ("ies", "y"), ("es", ""), ("s", ""), ("ed", ""), ("ing", ""), ("ly", ""),
    };

    /// <summary>
    /// One inflection deeper: the first matching ending is stripped; <c>null</c> when nothing matches or the stem
    /// would be shorter than three letters.
    /// </summary>
    public static string? Stem(string token) {
        foreach (var (ending, repl) in StemEndings) {
            if (token.EndsWith(ending, System.StringComparison.Ordinal)) {
                string stem = Str.DropLast(token, Str.Count(ending)) + repl;
                // A stem under three letters is refused, so "is" does not become "i" and "us" does
                // not become "u".
                if (Str.Count(stem) < 3) return null;
                return stem;
            }
        }
        return null;
    }

    /// <summary><see cref="EnglishWords"/>, also by stem.</summary>
    public static bool Known(string token) {
        if (EnglishWords.Contains(token)) return true;
        if (Stem(token) is string stem && EnglishWords.Contains(stem)) return true;
        return false;
    }

    public static bool Confident(float confidence, float min = MinConfidence) {
        // A confidence of zero or below means the line was never scored, and such a line always
        // passes.
        if (confidence <= 0) return true; // unscored passes
        return confidence >= min;
    }

    /// <summary>
    /// Why a reading is not a usable English line, or <c>null</c> when it is.
    /// </summary>
    public static Reject? Check(string raw) {
        string normalized = Normalize.Apply(raw);
        var words = Str.SplitSpace(normalized);
        // Accents are tested first, so an accented line is reported as Diacritics even if other
        // checks would also fail.
        if (words.Any(Accented)) return Reject.Diacritics;

        int latin = 0;
        int vowelWords = 0;
        int noVowel = 0;
        foreach (string w in words) {
            string letters = TextUtil.OnlyLettersAZ(w);
            latin += letters.Length;
            if (letters.Length >= VowelWordMinLetters) {
                vowelWords++;
                // Interjections like "hmm" and "shh" are allowed to have no vowel. The letter y
                // counts as a vowel.
                if (!letters.Any(c => "aeiouy".Contains(c)) && !NoVowelAllow.Contains(letters)) noVowel++;
            }
        }
        if (latin < MinLatinLetters) return Reject.TooFewLetters;
        if (GarbageRules.SoundTag(normalized, words)) return Reject.SoundTag;
        if (GarbageRules.TitleLine(normalized)) return Reject.TitleLine;
        if (vowelWords > 0 && (double)noVowel / vowelWords >= NoVowelRatio) return Reject.NoVowels;
        // IsJunk is given the raw text, while the other checks get the normalised form.
        if (SubtitleQueueRules.IsJunk(raw)) return Reject.Junk;
        // A line too short for a share gives null and is not rejected here.
        if (KnownRatio(normalized) is double known && known < UnknownWordsMinKnownRatio) return Reject.UnknownWords;
        if (GarbageRules.Garbled(normalized, words)) return Reject.Garbled;
        return null;
    }

    /// <summary>A combining accent, or a Latin letter outside plain <c>a–z</c>.</summary>
    private static bool Accented(string word) =>
        word.EnumerateRunes().Any(cp => cp.Value >= 0x0300 && cp.Value <= 0x036F
            || TextUtil.IsLatinLetter(cp.Value) && (cp.Value < 'a' || cp.Value > 'z'));

    /// <summary>A quick Arabic line is usable as it stands when it holds no Latin letter.</summary>
    public static bool QuickUsable(string? ar) {
        if (ar == null || Str.IsBlank(ar)) return false;
        return !Normalize.HasLatinLetter(ar);
    }

    /// <summary>
    /// A quick Arabic line with unreadable pieces and small Latin leftovers taken out; <c>null</c> when a real Latin
    /// word is in it, or too little Arabic is left.
    /// </summary>
    public static string? CleanQuick(string? ar) {
        if (ar == null || Str.IsBlank(ar)) return null;
        if (ar.Contains(UnknownPiece)) {
            // A piece the engine couldn't read — drop it and keep the rest.
            ar = Str.TrimStart(TidySpaces.Replace(ar.Replace(UnknownPiece, " "), " ").Trim(), c => "،,.:- ".Contains(c)).Trim();
            // If no Arabic letter remains once the piece is gone, the line is not used.
            if (!ar.EnumerateRunes().Any(u => TextUtil.IsArabicLetter(u.Value) && IsAlphabetic(u))) return null;
        }
        if (!Normalize.HasLatinLetter(ar)) return ar; // nothing Latin to clean

        // The word count is taken before stripping, so the 60% test compares against the original
        // length.
        int start = CountWords(ar);
        bool keep = true;
        // A single Latin run that cannot be removed rejects the whole line, even if other runs
        // could be dropped.
        string stripped = LatinRun.Replace(ar, g => {
            if (RemovableLeftover(g[0])) return "";
            keep = false;
            return g[0];
        });
        if (!keep) return null;

        string tidied = TidySpaces.Replace(stripped, " ");
        // A space before punctuation is removed, so "كلمة ," becomes "كلمة,".
        tidied = TidyBeforePunct.Replace(tidied, g => g[1]);
        // Repeated commas or colons left where a word was removed shrink to the first one.
        tidied = TidyDoublePunct.Replace(tidied, g => g[1]);
        tidied = Str.TrimStart(tidied.Trim(), c => "،,.:- ".Contains(c)).Trim();
        if (tidied.Length == 0 || Normalize.HasLatinLetter(tidied)) return null;
        if (!tidied.EnumerateRunes().Any(u => TextUtil.IsArabicLetter(u.Value) && IsAlphabetic(u))) return null;
        // With 10 words to begin with, at least 6 must remain.
        if (CountWords(tidied) < QuickMinKept * start) return null;
        return tidied;
    }

    /// <summary>Swift's alphabetic test: letters, letter numbers, and the Arabic combining marks it counts as
    /// alphabetic, which have no general category of their own to test.</summary>
    private static bool IsAlphabetic(System.Text.Rune u) {
        var category = System.Text.Rune.GetUnicodeCategory(u);
        if (category is
            System.Globalization.UnicodeCategory.UppercaseLetter
            or System.Globalization.UnicodeCategory.LowercaseLetter
            or System.Globalization.UnicodeCategory.TitlecaseLetter
            or System.Globalization.UnicodeCategory.ModifierLetter
            or System.Globalization.UnicodeCategory.OtherLetter
            or System.Globalization.UnicodeCategory.LetterNumber) return true;
        int v = u.Value;
        // These are Arabic combining marks that the checks here treat as alphabetic.
        if (v is >= 0x0610 and <= 0x061A or >= 0x064B and <= 0x0657 or >= 0x0659 and <= 0x065F or 0x0670
            or >= 0x06D6 and <= 0x06DC or >= 0x06E1 and <= 0x06E4 or >= 0x06E7 and <= 0x06E8 or 0x06ED) return true;
        return false;
    }

    /// <summary>
    /// Loads the English word list ahead of its first use.
    /// </summary>
    public static int Preload() => EnglishWords.Count;

    public static bool IsMenu(string raw) {
        var line = raw.Trim();
        // Any sentence punctuation means the line is dialogue, not a menu heading.
        if (line.Length == 0 || Str.Chars(line).Any(SentencePunct.Contains)) return false;
        // A bare symbol — "&" in "Send & Receive" — doesn't count as a word.
        var words = TextUtil.Words(line).Where(w => Str.Chars(w).Any(Ch.IsLetter)).ToList();
        if (words.Count == 0 || words.Count > MenuMaxWords) return false;
        var letters = words.SelectMany(w => Str.Chars(w).Where(Ch.IsLetter)).ToList();
        // A heading that is all capitals with two or more letters counts as a menu whatever its
        // words are.
        if (letters.Count >= 2 && letters.All(Ch.IsUppercase)) return true;
        for (int i = 0;  i < words.Count; i++) {
            var w = words[i];
            if (!Ch.IsUppercase(Str.Chars(w).First(Ch.IsLetter))) {
                // Only as a middle word — "Save as", "File or", "Help and", "View from" are still a
                // menu opening.
                if (i > 0 && MinorWords.Contains(string.Concat(Str.Chars(Str.Lower(w)).Where(Ch.IsLetter)))) continue;
                return false;
            }
        }
        return true;
    }

    private static readonly HashSet<string> SentencePunct = new() { ".", ",", "?", "!", "…", ":", ";" };
    private static readonly HashSet<string> MinorWords = new() {
        "a", "an", "the", "and", "or", "of", "to", "in", "on", "at", "for", "with", "by", "from", "as", "vs",
    };

    public static string? NotSubtitle(string raw) {
        var line = raw.Trim();
        if (line.Length == 0) return null;
        if (YearRange.Contains(line)) return "not subtitle: year range";
        if (Trademark.Contains(line)) return "not subtitle: trademark";
        if (Remastered.Contains(line)) return "not subtitle: title";
        if (OnlyBracketed.Matches(line)) return "not subtitle: sound tag";
        var letters = Str.Chars(line).Where(Ch.IsLetter).ToList();
        // Capitals only count as a title when there are four or more letters and no
        // sentence-ending mark.
        if (letters.Count >= 4 && letters.All(Ch.IsUppercase) && !SentenceEnd.Contains(line)) return "not subtitle: title in capitals";
        return null;
    }

    /// <summary>
    /// A Latin run that can be dropped from an Arabic line: four letters or fewer, any digit, an apostrophe, or
    /// letters that make no known word.
    /// </summary>
    public static bool RemovableLeftover(string run) {
        string lettersOnly = string.Concat(Str.Chars(run).Where(Ch.IsLetter));
        // Short runs and runs with a digit are always removable, whether or not they are known
        // words.
        if (Str.Count(lettersOnly) <= LeftoverMaxLetters || Str.Chars(run).Any(TextUtil.IsDigit)) return true;
        if (Str.Lower(run).Replace('’', '\'').Contains('\'')) return true;
        // A longer run made only of letters is kept, which rejects the line, only when it is a
        // known English word.
        return !Known(Str.Lower(lettersOnly));
    }

    private static int CountWords(string s) => TextUtil.Words(s).Count(w => Str.Chars(w).Any(Ch.IsLetter));

    /// <summary>
    /// Matches a year followed by a second year or a short year, such as "1998-2003" or "1998–03".
    /// </summary>
    private static readonly Re YearRange = new(@"\b(19|20)\d{2}\s*[-–—~]\s*((19|20)?\d{1,2})", false);
    private static readonly Re Trademark = new(@"[™©®℗℠]|\(c\)|\(r\)|\(tm\)", true);
    private static readonly Re Remastered = new(@"\bremaster(ed)?\b", true);
    private static readonly Re OnlyBracketed = new(@"^\s*(?:[(\[{<][^)\]}>]*[)\]}>]\s*)+$", false);
    private static readonly Re SentenceEnd = new(@"[.!?…]", false);
    /// <summary>
    /// The run must hold at least one Latin letter. Digits and apostrophes only stick to it, and
    /// are never a run on their own.
    /// </summary>
    private static readonly Re LatinRun = new(@"[" + LatinClass + @"0-9'’]*[" + LatinClass + @"][" + LatinClass + @"0-9'’]*", false);
    private static readonly Re TidySpaces = new(@"\s+", false);
    private static readonly Re TidyBeforePunct = new(@"\s+([،,.!?؟…:])", false);
    private static readonly Re TidyDoublePunct = new(@"([،,:])(\s*[،,:])+", false);

    public enum Reject {
        LowConfidence,
        Diacritics,
        TooFewLetters,
        NoVowels,
        Junk,
        UnknownWords,
        SoundTag,
        TitleLine,
        Garbled,
    }
}
