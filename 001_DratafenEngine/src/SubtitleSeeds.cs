namespace Dratafen.Engine;

/// <summary>
/// The built-in subtitle places, by game id, that a game's shape memory starts from before the
/// server's seed or its own learning. None is built in yet, so every game starts from nothing.
/// </summary>
public static class SubtitleSeeds
{
    static readonly Dictionary<string, Func<SubtitleShape.Saved>> Table = new();

    /// <summary>A fresh copy of the game's built-in place, or null when it has none.</summary>
    public static SubtitleShape.Saved? Saved(string gameId) =>
        Table.TryGetValue(gameId, out var make) ? make() : null;
}

/// <summary>The overlay's area for a line: thin rows dropped, and a block only one row tall drawn as one line.</summary>
public static class SubtitlePlace
{
    /// <summary>A row under this share of the tallest row is a sliver: a stray mark, not a line.</summary>
    public const double SliverShare = 0.5;

    /// <summary>The area without its sliver rows; an area with fewer than two rows, or all of them
    /// alike, comes back as it is.</summary>
    public static TextArea WithoutSlivers(TextArea a)
    {
        if (a.Rects is not { Count: > 1 } rects) return a;
        var tallest = rects.Max(r => r.H);
        var kept = rects.Where(r => r.H >= SliverShare * tallest).ToList();
        if (kept.Count == rects.Count || TextArea.Of(kept) is not { } t) return a;
        t.RowH = a.RowH;
        return t;
    }

    /// <summary>An area of several lines that is no taller than one and a half rows goes back to one
    /// line over its whole box. Null when nothing is left to draw.</summary>
    public static TextArea? OneLine(TextArea a)
    {
        if (a.W <= 0 || a.H <= 0) return null;
        var rowH = a.RowH ?? a.Rows.Max(r => r.H);
        if (a.Lines <= 1 || a.H > 1.5 * rowH) return a;
        return new TextArea(a.X, a.Y, a.W, a.H, 1, [a.Box], a.RowH);
    }
}

/// <summary>The queue's own test for lines that are noise rather than subtitle text.</summary>
public static class SubtitleQueueRules
{
    /// <summary>
    /// Mixed-case noise: more than half of the line's words (two letters or more) have a capital
    /// after a small letter, as OCR makes of textures and logos ("tHe fLoOr"), not as names do.
    /// </summary>
    public static bool IsJunk(string text)
    {
        int words = 0, noisy = 0;
        foreach (var word in TextUtil.Words(text))
        {
            var letters = Str.Chars(word).Where(Ch.IsLetter).ToList();
            if (letters.Count < 2) continue;
            words++;
            var firstLower = letters.FindIndex(Ch.IsLowercase);
            if (firstLower >= 0 && letters.Skip(firstLower + 1).Any(Ch.IsUppercase)) noisy++;
        }
        return noisy > 0 && noisy * 2 > words;
    }
}
