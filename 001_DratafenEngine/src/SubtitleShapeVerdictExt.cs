namespace Dratafen.Engine;

/// <summary>
/// What a subtitle shape verdict means: whether the line is kept, its raw spelling and a readable reason.
/// </summary>
public static class SubtitleShapeVerdictExt
{
    /// <summary>Keep the line.</summary>
    public static bool Pass(this SubtitleShape.Verdict v)
    {
        // Any verdict not listed here passes, so a new rejecting verdict must also be added to
        // this list or it will keep its lines.
        return v is not (SubtitleShape.Verdict.OtherHeight or SubtitleShape.Verdict.OtherPlace or SubtitleShape.Verdict.OtherRow or SubtitleShape.Verdict.OtherLook or SubtitleShape.Verdict.Unproven or SubtitleShape.Verdict.NotSpeech or SubtitleShape.Verdict.OtherDraw);
    }

    /// <summary>The verdict's raw value: its name with a lowercase first letter.</summary>
    public static string RawValue(this SubtitleShape.Verdict v)
    {
        var n = v.ToString();
        // Throws on an empty name; an undefined numeric value formats as its digits, so "-1" stays
        // "-1" and "12" stays "12".
        return char.ToLowerInvariant(n[0]) + n.Substring(1);
    }

    /// <summary>
    /// The readable reason for a rejection; verdicts without one fall back to their raw value.
    /// </summary>
    public static string Reason(this SubtitleShape.Verdict v)
    {
        return v switch
        {
            SubtitleShape.Verdict.OtherHeight => "taller than the subtitles",
            SubtitleShape.Verdict.OtherPlace => "outside the subtitles' place",
            SubtitleShape.Verdict.OtherRow => "outside the subtitles' rows",
            SubtitleShape.Verdict.OtherLook => "letters unlike the subtitles'",
            SubtitleShape.Verdict.Unproven => "short line before the subtitles are known",
            SubtitleShape.Verdict.NotSpeech => "not speech (a plate, a code, a sign or a button hint)",
            SubtitleShape.Verdict.OtherDraw => "drawn unlike the subtitles' letters",
            _ => v.RawValue(),
        };
    }
}
