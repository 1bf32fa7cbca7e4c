using System;
using Dratafen.Engine;

namespace Dratafen.Engine;

/// <summary>
/// Joins two original lines that continue one sentence, so they are translated together.
/// </summary>
/// <remarks>
/// Two lines are joined only under these conditions. The second line must arrive within
/// the join window. The first line must not end a sentence. The second line must start in
/// lowercase or with an ellipsis. The joined text must fit within the maximum length.
/// </remarks>
public static class SentenceJoin
{
    public static string? Join(string prev, long prevAt, string next, long nextAt,
                               CaptionGateTimings? t = null)
    {
        t ??= CaptionGateTimings.Ps;
        // A gap of exactly JoinWithinMs still joins; a negative gap (next stamped earlier) also
        // passes this check.
        if (nextAt - prevAt > t.JoinWithinMs) return null;

        var a = prev.Trim();
        var b = next.Trim();
        if (a.Length == 0 || b.Length == 0) return null;
        if (TextShape.EndsSentence(a)) return null;

        var cs = Str.Chars(b);
        // Only the first character decides case; a line opening with a digit or quote is not
        // joined unless it starts with an ellipsis.
        if (!Ch.IsLowercase(cs[0]) && !b.StartsWith("…", StringComparison.Ordinal)
            && !b.StartsWith("...", StringComparison.Ordinal)) return null;

        var joined = a + " " + b;
        // The limit counts the joined text including the single space added between the lines.
        if (Str.Count(joined) > t.JoinMaxChars) return null;
        return joined;
    }
}
