namespace Dratafen.Engine;

/// The name you see at the start of a subtitle, either all caps or title case.
public static class Speakers
{
    private static readonly Re Caps = new(@"^([A-Z][A-Z0-9'.\- ]{1,23}[A-Z.]):\s+(\S.*)$");
    private static readonly Re Title = new(@"^([A-Z][a-z'\-]+(?: [A-Z][a-z'\-]+){0,2}):\s+(\S.*)$");

    /// Split a combined "NAME: arabic" line into (name, arabic). A name with digits
    /// and no letter, or one with nothing after it, is not taken as a speaker.
    public static (string? Speaker, string Text) Split(string text)
    {
        string t = text.Trim();
        // The all-caps pattern is tried before the title-case one.
        string[]? m = Caps.Entire(t) ?? Title.Entire(t);
        if (m == null) return (null, text);
        string speaker = m[1].Trim(), rest = m[2].Trim();
        string[] ss = Str.Chars(speaker);
        // A name made only of digits with no letter, such as a clock reading, is left as part of
        // the text.
        bool digits = ss.Any(TextUtil.IsDigit) && !ss.Any(Ch.IsLetter);
        // On failure the original untrimmed text comes back.
        return rest.Length == 0 || digits ? (null, text) : (speaker, rest);
    }

    /// Put a speaker back onto the Arabic the way the file will carry it: with no
    /// name the line goes out unlabelled.
    public static string Join(string? name, string arabic) => name == null ? arabic : name + ": " + arabic;
}
