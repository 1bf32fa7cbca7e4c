/*
 * Repairs OCR'd text token by token: it turns q back into g in known words, reads digit-heavy
 * tokens as numbers, and turns digits back into the letters they were mistaken for. Apply and
 * ApplyRaw both split their input into runs and send each run to FixToken. Apply takes lowercase
 * ASCII letters and digits; ApplyRaw takes mixed-case runs, lowercases them for FixToken and then
 * restores the original casing character by character. Both return the original string instance
 * when no token changes.
 */
using System.Text;

namespace Dratafen.Engine;

/// <summary>Word-aware OCR cleanup (../src/ocr-fix.js).</summary>
public static class OcrFix
{
  public const int NormalizationVersion = 2;

  public const int NumberMinDigits = 2;

  public const int WordMaxDigits = 4;

  public const int WordMinLetters = 2;

  public static readonly Dictionary<string, string> QToG = new()
  {
    ["qun"] = "gun", ["quns"] = "guns", ["quy"] = "guy", ["quys"] = "guys",
    ["quard"] = "guard", ["quards"] = "guards", ["quarded"] = "guarded", ["quarding"] = "guarding",
    ["quardian"] = "guardian", ["quardians"] = "guardians",
    ["quess"] = "guess", ["quesses"] = "guesses", ["quessed"] = "guessed", ["quessing"] = "guessing",
    ["quide"] = "guide", ["quides"] = "guides", ["quided"] = "guided", ["quiding"] = "guiding",
    ["quilty"] = "guilty", ["qut"] = "gut", ["quts"] = "guts", ["quitar"] = "guitar", ["quitars"] = "guitars",
    ["quarantee"] = "guarantee", ["quarantees"] = "guarantees", ["quaranteed"] = "guaranteed",
  };

  public static readonly Dictionary<char, char> NumberLookalikes = new()
  {
    ['i'] = '1', ['l'] = '1', ['o'] = '0',
  };

  public static readonly Dictionary<char, char[]> DigitLetters = new()
  {
    ['0'] = new[] { 'o' }, ['1'] = new[] { 'i', 'l' }, ['5'] = new[] { 's' },
  };

  public static readonly HashSet<string> ShortWords = new()
  {
    "am", "an", "as", "at", "be", "by", "do", "go", "he", "if", "in", "is", "it",
    "me", "my", "no", "of", "oh", "ok", "on", "or", "so", "to", "up", "us", "we",
  };

  public static readonly string[] NumberSuffixes =
  {
    "st", "nd", "rd", "th", "am", "pm", "mm", "cm", "km", "kg", "lb", "lbs", "ft",
    "hz", "mhz", "ghz", "gb", "mb", "kb", "tb", "ml", "mg", "oz", "hp", "xp", "fps",
    "min", "mins", "sec", "secs", "hr", "hrs", "yr", "yrs",
  };

  /// <summary>
  /// Matches a run of digits that ends in exactly one unit or ordinal suffix, such as "5th" or
  /// "60fps", so that a number with its unit is never respelled as a word.
  /// </summary>
  static readonly Re SuffixedNumber = new("^[0-9]+(" + string.Join("|", NumberSuffixes) + ")$");

  static bool IsTokenChar(char c) => TextUtil.IsAsciiLower(c) || TextUtil.IsAsciiDigit(c);

  static bool IsTok(string c) => c.Length == 1 && IsTokenChar(c[0]);

  /// <summary>Rewrite the text, fixing every word this module can read.
  /// Returns the same string when nothing changes.</summary>
  public static string Apply(string text)
  {
    var cs = Str.Chars(text);
    var sb = new StringBuilder(text.Length);
    bool changed = false;
    for (int i = 0; i < cs.Length;)
    {
      // Any character outside lowercase ASCII letters and digits, uppercase included, is copied
      // through as is and ends the current token.
      if (!IsTok(cs[i])) { sb.Append(cs[i]); i++; continue; }
      int e = i;
      while (e < cs.Length && IsTok(cs[e])) e++;
      var tok = string.Concat(cs[i..e]);
      var fixed_ = FixToken(tok);
      if (fixed_ != tok) changed = true;
      sb.Append(fixed_);
      i = e;
    }
    return changed ? sb.ToString() : text;
  }

  public static string FixToken(string token)
  {
    // 1. Explicit overrides win.
    if (QToG.TryGetValue(token, out var qOverride)) return qOverride;

    var cs = token.ToCharArray();
    int digits = cs.Count(TextUtil.IsAsciiDigit);

    // 2. A word drawn mostly out of 1/0/i/l/o is a number.
    if (digits >= 2 && digits * 2 >= cs.Length && !(cs.Length > 0 && cs[0] == 'o')
        && cs.All(c => TextUtil.IsAsciiDigit(c) || NumberLookalikes.ContainsKey(c)))
    {
      return new string(cs.Select(c => NumberLookalikes.TryGetValue(c, out var n) ? n : c).ToArray());
    }

    // 3. Reading a digit as a letter generates spellings.
    int letters = cs.Count(TextUtil.IsAsciiLower);
    // Respelling only runs for tokens that have letters and between 1 and 4 digits.
    if (letters == 0 || digits == 0 || digits > WordMaxDigits) return token;
    // Only 0, 1 and 5 have letter readings, so any other digit keeps the token as it is.
    if (cs.Any(c => TextUtil.IsAsciiDigit(c) && !DigitLetters.ContainsKey(c))) return token;
    // A token of 3 or more characters needs at least 2 letters, so "a10" is kept.
    if (cs.Length >= 3 && letters < WordMinLetters) return token;
    if (SuffixedNumber.Matches(token)) return token;
    var spellings = new List<string> { "" };
    foreach (char c in cs)
    {
      // Each mapped digit multiplies the spellings by its number of options. For example, "he1p"
      // yields "heip" and "help".
      spellings = DigitLetters.TryGetValue(c, out var options)
        ? spellings.SelectMany(s => options.Select(op => s + op)).ToList()
        : spellings.Select(s => s + c).ToList();
    }
    var seen = new HashSet<string>();
    var candidates = spellings.Where(s => seen.Add(s)).Where(Acceptable).ToList();
    // Exactly one distinct acceptable spelling is used. Zero matches or an ambiguous set keeps the
    // token.
    return candidates.Count == 1 ? candidates[0] : token;
  }

  /// <summary>
  /// Two-letter spellings must be in ShortWords, and longer ones must pass Reading.Known. Single
  /// letters are never accepted.
  /// </summary>
  static bool Acceptable(string spelling) =>
    spelling.Length == 2 ? ShortWords.Contains(spelling) : spelling.Length >= 3 && Reading.Known(spelling);

  /// <summary>Apply <see cref="FixToken"/> to the WordIndex token grammar
  /// (runs of [A-Za-z0-9]) inside the index's own string, reinserting the
  /// surrounding punctuation and spacing untouched. Returns the same string
  /// when nothing changes.</summary>
  public static string ApplyRaw(string raw)
  {
    static bool Alnum(string n) => n.Length == 1 && TextUtil.IsAsciiAlnum(n[0]);
    var chars = Str.Chars(raw);
    var sb = new StringBuilder(raw.Length);
    bool changed = false;
    for (int i = 0; i < chars.Length;)
    {
      if (!Alnum(chars[i])) { sb.Append(chars[i]); i++; continue; }
      int e = i;
      while (e < chars.Length && Alnum(chars[e])) e++;
      var run = string.Concat(chars[i..e]).ToCharArray();
      var folded = new string(run).ToLowerInvariant().ToCharArray();
      var fixedTok = FixToken(new string(folded)).ToCharArray();
      // The result is compared with the lowercased run, so a change of case alone never counts as
      // a fix.
      if (!fixedTok.SequenceEqual(folded))
      {
        changed = true;
        // A run with at least 2 uppercase letters and no lowercase ones is treated as all caps.
        // For example, "B0X" becomes "BOX" if "box" is the single accepted spelling.
        bool upper = run.Count(TextUtil.IsAsciiUpper) >= 2 && !run.Any(TextUtil.IsAsciiLower);
        for (int k = 0; k < run.Length; k++)
        {
          char src = run[k], rep = fixedTok[k];
          // Positions that the fix did not alter keep their original character and case.
          if (rep == folded[k]) { sb.Append(src); continue; }
          sb.Append(TextUtil.IsAsciiUpper(src) || (upper && TextUtil.IsAsciiLower(rep)) ? char.ToUpperInvariant(rep) : rep);
        }
      }
      else sb.Append(run);
      i = e;
    }
    return changed ? sb.ToString() : raw;
  }
}
