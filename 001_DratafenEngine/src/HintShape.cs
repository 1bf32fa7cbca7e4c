using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratafen.Engine;

/// <summary>What each row reads, computed once per page: its letter-row height and its hint ink.
/// Everything downstream – the styles learned, the verdicts – reads this, not the pixels.</summary>
public readonly record struct HintRow(string Text, bool Named, HintInk? Ink, int LetterRows);

/// <summary>What a game's hints look like, learned from what it has shown us – and from nothing else.
///
/// When a row is known to be a hint – it names a button, reads as a sentence, or is drawn pale and
/// colourless well above its own backing – we remember how tall its letters are and how bright and
/// saturated its ink is. A later line *of the same shape* is the same as something confirmed. A line
/// of a *different* shape is not what this game's hints look like.
///
/// In memory only: nothing is persisted, and `Reset` clears what was learned.</summary>
public sealed class HintShape
{
    public const int MaxStyles = 4;  // a game has a few hint looks; bounded so a misread cannot grow it

    private readonly List<Style> _styles = new();

    public IReadOnlyList<Style> Styles => _styles;
    public void Reset() => _styles.Clear();

    // The words of a text: whitespace-separated runs that hold at least one letter or digit. Shared by
    // the sentence tests, which must agree on where a word starts and ends for their counts to match.
    public static List<string> Words(string t) =>
        t.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => Str.Chars(w).Any(c => Ch.IsLetter(c) || Ch.IsNumber(c))).ToList();

    // How much of it reads as lower case – the whole text, not the first line of it.
    public static double LowerShare(string t)
    {
        int letters = 0, lower = 0;
        foreach (var c in Str.Chars(t)) if (Ch.IsLetter(c)) { letters++; if (Ch.IsLowercase(c)) lower++; }
        return letters == 0 ? 0 : (double)lower / letters;
    }

    // Letters of a script we cannot read – kana, hangul, hanzi – mean the words are there and the
    // text is someone else's: the scene, not the hint. Latin up to its extensions reads; beyond is foreign.
    public static bool Foreign(string t) =>
        t.EnumerateRunes().Any(u => u.Value > 0x024F && IsAlphabetic(u));

    // The letter categories, plus letter-like numbers.
    private static bool IsAlphabetic(System.Text.Rune u)
    {
        var c = System.Text.Rune.GetUnicodeCategory(u);
        return c is System.Globalization.UnicodeCategory.UppercaseLetter
            or System.Globalization.UnicodeCategory.LowercaseLetter
            or System.Globalization.UnicodeCategory.TitlecaseLetter
            or System.Globalization.UnicodeCategory.ModifierLetter
            or System.Globalization.UnicodeCategory.OtherLetter
            or System.Globalization.UnicodeCategory.LetterNumber;
    }

    // This reads the *shape* a sentence cannot escape:
    //   an imperative opening ("Head to ...", "Get a ...", "Meet ...", "Take the train") – a verb that
    //     tells you what to DO, from a list of verbs hints open with;
    //   a long sentence – four words with an ending on them, or six without, which is how a hint
    //     explains itself and how a button label never does;
    //   a short capitalised sentence of three words with an ending on it.
    public static readonly HashSet<string> Terminal = new() { ".", "!", "?", "…" };
    public static readonly HashSet<string> Verbs = new(
        "press hold tap use push pull move go head find follow talk get take pick open enter reach return search kill defeat escape meet\nspeak look investigate collect destroy drive climb jump wait leave check examine select choose release rotate click tilt swipe aim shoot equip\nswitch lock run sprint walk protect save help rescue steal deliver lose chase locate explore approach interact activate complete survive defend\nboard exit unlock read inspect stay keep bring buy sell craft upgrade ride mount draw throw crouch dodge block attack fire reload grab drop\nhide sneak swim dive fly land park stop start continue skip confirm cancel view zoom scroll change turn step stand sit visit eliminate obtain\nacquire gather clear secure access hack scan track tag mark call answer listen watch try learn double quickly repeatedly".Split(new[]{' ', '\n', '\r'}, StringSplitOptions.RemoveEmptyEntries));
    public static bool SentenceLike(string t)
    {
        var w = Words(t); int n = w.Count;
        if (n < 2 || LowerShare(t) < 0.6) return false;     // all-caps names and short labels are the button
        var first = string.Concat(Str.Chars(w[0]).Where(Ch.IsLetter)).ToLowerInvariant();
        string[] cs = Str.Chars(t.Trim(new[]{' ', '\t'}));
        bool punct = cs.Length > 0 && Terminal.Contains(cs[cs.Length - 1]);
        if (Verbs.Contains(first)) return true;   // an imperative, even a two-word one ("Walk fast.") – a verb
                                                  // opening the text is what an order looks like
        if (n >= 4 && (punct || n >= 6)) return true;       // a sentence still has an ending on it
        if (n == 3 && punct && Ch.IsUppercase(Str.Chars(w[0])[0])) return true;   // "Red herring found."
        return false;
    }

    // Marked text names a button when it carries any mark other than the bare "⟨!⟩" and "⟨?⟩".
    public static bool NamedButton(string textWithMarks)
    {
        string rest = textWithMarks;
        while (true)
        {
            int open = rest.IndexOf('⟨');
            if (open < 0) return false;
            int close = rest.IndexOf('⟩', open);
            if (close < 0) return false;
            string mark = rest.Substring(open, close - open + 1);
            if (mark != "⟨!⟩" && mark != "⟨?⟩") return true;
            rest = rest.Substring(close + 1);
        }
    }

    /// <summary>
    /// The tolerance is 15% of the style's letter height, rounded, with a floor of 2 rows: a height
    /// of 20 allows ±3, and a height of 10 allows ±2.
    /// </summary>
    private static int Tol(int h) => Math.Max(2, (15 * h + 50) / 100);
    private bool Match(HintRow r)
    {
        if (r.Ink is not { } ink) return false;
        // Both the 0.3 cut and the test below must agree with Learn, or a style would never match
        // the rows that taught it.
        bool allCaps = HintShape.LowerShare(r.Text) < 0.3;  // a name, not a sentence
        foreach (var s in _styles)
        {
            if (Math.Abs(r.LetterRows - s.H) > Tol(s.H)) continue;
            if (allCaps && !s.Caps) continue;               // capitals only match a style that has shown them
            // The row may be up to 45 luma darker and up to 25 saturation more coloured than the
            // style's strongest ink; anything beyond that is a different look.
            if (ink.Lum < s.Lum - 45 || ink.Sat > s.Sat + 25) continue;
            return true;
        }
        return false;
    }

    private void Learn(HintRow r)
    {
        if (r.Ink is not { } ink) return;
        bool allCaps = HintShape.LowerShare(r.Text) < 0.3;
        for (int i = 0; i < _styles.Count; i++)
        {
            // A row joins the first style whose height is within tolerance, even when a later
            // style would be a closer fit.
            if (Math.Abs(r.LetterRows - _styles[i].H) > Tol(_styles[i].H)) continue;
            // Same letters, different strength: join, taking the largest measure seen,
            // so the style never closes against a line it has itself confirmed.
            var s = _styles[i];
            s.Lum = Math.Max(s.Lum, ink.Lum);
            s.Sat = Math.Max(s.Sat, ink.Sat);
            s.Caps |= allCaps; s.Rows++;   // a name somewhere stays allowed – the same face names as it speaks
            return;
        }
        // Each new height starts its own style with a count of 1.
        _styles.Add(new Style(r.LetterRows, ink.Lum, ink.Sat, allCaps, 1));
        if (_styles.Count > MaxStyles)
        {
            // Drop the weakest-supported look (ties fall to the earliest, never the one just added),
            // keeping the set bounded.
            int drop = 0;
            // The loop stops before the last index, so the style just added can never be the one
            // dropped. On ties the earliest style goes, because only a strictly smaller N moves
            // the pick.
            for (int i = 1; i < _styles.Count - 1; i++) if (_styles[i].Rows < _styles[drop].Rows) drop = i;
            _styles.RemoveAt(drop);
        }
    }

    /// <summary>A page's rows each earn a verdict, and an observed one teaches what to hold the rest to.</summary>
    public List<Verdict> Read(IReadOnlyList<HintRow> rows)
    {
        var verdict = new Verdict?[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Foreign text is rejected before anything else and never teaches a style, even when
            // it names a button.
            if (HintShape.Foreign(r.Text)) { verdict[i] = Verdict.Foreign; continue; }
            if (r.Named) verdict[i] = Verdict.Button;
            else if (SentenceLike(r.Text)) verdict[i] = Verdict.Sentence;
            else if (r.Ink is { } ink)
            {
                // What a hint IS: pale and colourless, its strokes standing well over the median pixel
                // of its own box – either bright and clearly above the backing, or far above it.
                if (HintShape.LowerShare(r.Text) >= 0.5 && HintShape.Words(r.Text).Count >= 2 && ink.Sat <= 30)
                    if (ink.Lum >= 200 && ink.Lum - ink.Med >= 50 || ink.Lum - ink.Med >= 100)
                        verdict[i] = Verdict.Overlay;
            }
            // Rows are learned in page order, so a style taught by an earlier row is already in
            // place for every later row in the second pass.
            if (verdict[i] is not null) Learn(r);   // known to be a hint, so known shape: teach it
        }
        // The second pass judges the rest against everything this page has taught, including
        // styles learned from rows after them.
        for (int i = 0; i < rows.Count; i++)
            verdict[i] ??= Match(rows[i]) ? Verdict.Style : _styles.Count == 0 ? Verdict.Unknown : Verdict.Unlike;
        return verdict.Select(v => v!.Value).ToList();
    }

    public string Describe =>
        _styles.Count == 0 ? "no hint seen yet"
        : string.Join(" · ", _styles.Select(s =>
            $"letters {s.H} rows, luma up to {(int)s.Lum}{(s.Caps ? ", capitals too" : "")} ({s.Rows} rows)"));

    /// <summary>The measured look of a hint: its letter height, its brightest ink, its most saturated
    /// ink, whether capitals-only rows were seen in it, and how many rows taught it.</summary>
    public sealed class Style
    {
        public int H;          // letter rows the style renders at – the font size it was observed at
        public double Lum;     // the brightest ink seen in this style
        public double Sat;     // the most saturated ink seen in this style
        public bool Caps;      // capitals-only rows have been seen in this style
        public int Rows;
        public Style(int h, double lum, double sat, bool caps, int rows) { H = h; Lum = lum; Sat = sat; Caps = caps; Rows = rows; }
    }

    public enum Verdict { Button, Sentence, Overlay, Style, Foreign, Unlike, Unknown }
}
public static class HintShapeVerdictExt
{
    // One-line reasons for the verdicts that are scene text; every other verdict reads as its own name.
    public static bool Pass(this HintShape.Verdict v) => v <= HintShape.Verdict.Style;
    public static string RawValue(this HintShape.Verdict v) => v.ToString().ToLowerInvariant();
    public static string Reason(this HintShape.Verdict v) => v switch
    {
        HintShape.Verdict.Foreign => "scene text: letters of another script",
        HintShape.Verdict.Unlike => "scene text: not drawn like this box's hints",
        HintShape.Verdict.Unknown => "scene text: not a hint, and this box's hints are not known yet",
        _ => v.RawValue(),
    };
}
