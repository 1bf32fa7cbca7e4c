namespace Dratafen.Engine;

/// <summary>Post-OCR normalization (Dratafen.OcrText): collapse whitespace,
/// trim stray edges, fix digit/letter confusion in number-like tokens.</summary>
public static class OcrText
{
  static readonly Dictionary<string, string> DigitLookalike = new()
  {
    ["I"] = "1", ["l"] = "1", ["O"] = "0", ["o"] = "0",
  };

  static readonly Re NumberWord = new(@"^(\d+(st|nd|rd|th|s|am|pm|mm|cm|km|kg|k|m|d|x|g|ft|lb|lbs)|\d+x\d+|\d{1,2}[:.]\d{2}(am|pm)?|no\.\d+)$", true);
  static readonly Re CodeWord = new(@"^[A-Za-z]{1,3}-?\d{1,4}$");
  static readonly Re ZeroNoise = new(@"^[0O]{2,}$");

  static bool IsEdgePunct(string c) => !TextUtil.IsLetterOrDigit(c);

  /// <summary>Split one token into its leading punctuation, its core, and its
  /// trailing punctuation. Edge punctuation is shape, not reading: it says a
  /// number is a price or a time ([$6.00). Judging the number without
  /// it is what stops the price being thrown away.</summary>
  static (string Lead, string Core, string Trail) Core(string token)
  {
    var chars = Str.Chars(token);
    int first = Array.FindIndex(chars, c => !IsEdgePunct(c));
    // An all-punctuation token becomes all lead with an empty core.
    if (first < 0) return (token, "", "");
    int last = Array.FindLastIndex(chars, c => !IsEdgePunct(c));
    return (string.Concat(chars[..first]), string.Concat(chars[first..(last + 1)]), string.Concat(chars[(last + 1)..]));
  }

  /// <summary>The token read as a plain number, or null when it is not one.
  /// Every character has to be a digit or a shape OCR confuses for one.</summary>
  public static string? AsNumber(string core)
  {
    if (core.Length == 0) return null;
    var cs = Str.Chars(core);
    int digits = cs.Count(TextUtil.IsAsciiDigit);
    // At least half the characters must be real digits: "l0" passes, "lO1" does not.
    if (digits == 0 || digits * 2 < cs.Length) return null;
    if (!cs.All(c => TextUtil.IsAsciiDigit(c) || DigitLookalike.ContainsKey(c))) return null;
    return string.Concat(cs.Select(c => DigitLookalike.TryGetValue(c, out var d) ? d : c));
  }

  /// <summary>A token mixing letters and digits that reads neither as a
  /// number, a number with a unit, nor a short code.</summary>
  public static bool IsMixedJunk(string core)
  {
    var cs = Str.Chars(core);
    if (!cs.Any(Ch.IsLetter) || !cs.Any(TextUtil.IsDigit)) return false;
    if (AsNumber(core) != null) return false;
    if (NumberWord.Matches(core) || CodeWord.Matches(core)) return false;
    return true;
  }

  public static string Clean(string raw0)
  {
    // Word-grammar readings first: q↔g and digit/letter noise inside tokens.
    var raw = OcrFix.ApplyRaw(raw0);
    var tokens = TextUtil.Words(raw.Trim());
    if (tokens.Count == 0) return raw;
    bool changed = false;
    // Number reading governs tokens with edge punctuation too: it reads the core,
    // reinserts the punctuation, and leaves it alone when it finds none.
    for (int i = 0; i < tokens.Count; i++)
    {
      var (lead, core, trail) = Core(tokens[i]);
      var cs = Str.Chars(core);
      // Only tokens holding both a lookalike and a real digit are rewritten, so plain words like
      // "Oil" are never touched.
      if (!cs.Any(DigitLookalike.ContainsKey) || !cs.Any(TextUtil.IsAsciiDigit)) continue;
      if (AsNumber(core) is { } number)
      {
        tokens[i] = lead + number + trail;
        changed = true;
      }
    }
    // Junk is stripped only from the ends; interior tokens stay so a sentence is not cut apart.
    while (tokens.Count > 0 && IsMixedJunk(Core(tokens[0]).Core)) { tokens.RemoveAt(0); changed = true; }
    while (tokens.Count > 0)
    {
      string last = Core(tokens[^1]).Core;
      // A trailing run like "000" counts as noise only when another token remains.
      if (!IsMixedJunk(last) && !(tokens.Count > 1 && ZeroNoise.Matches(last))) break;
      tokens.RemoveAt(tokens.Count - 1);
      changed = true;
    }
    // Rejoining with single spaces also collapses the original spacing, which is why unchanged
    // text returns raw.
    return changed ? string.Join(" ", tokens) : raw;
  }
}
