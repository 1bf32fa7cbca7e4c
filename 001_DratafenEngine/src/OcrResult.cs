namespace Dratafen.Engine;

/// <summary>One normalized OCR line with optional word boxes within the rect.</summary>
public sealed class OcrLine
{
    public string Text { get; }
    public PxRect Rect { get; }
    public float Confidence { get; }
    /// <summary>Optional word boxes of the line; empty when the engine gave none.</summary>
    public List<SecondBoxWord> Words { get; }
    public OcrLine(string text, PxRect rect, float confidence = 1.0f, List<SecondBoxWord> words = null)
    { Text = text; Rect = rect; Confidence = confidence; Words = words ?? new(); }
}

/// <summary>One read, flattened.</summary>
public sealed class OcrResult
{
    /// <summary>Surviving lines sorted by reading order (row, then left edge), each with its own rect.</summary>
    public List<OcrLine> Lines { get; }
    /// <summary>Lines joined with spaces in reading order.</summary>
    public string Text { get; }
    /// <summary>Row bands clustered from the surviving line rects.</summary>
    public List<PxRect> RowRects { get; }
    /// <summary>Union of surviving line rects, null when empty.</summary>
    public PxRect? Rect { get; }
    /// <summary>Number of reading rows, at least 1.</summary>
    public int Rows { get; }
    /// <summary>Mean confidence of the surviving lines; -1 when none survived.</summary>
    public float Score { get; }
    /// <summary>Lines dropped before row clustering because their confidence was under the floor.</summary>
    public List<(string Text, float Confidence)> Dropped { get; }
    /// <summary>Engine elapsed milliseconds returned beside the text.</summary>
    public long Ms { get; }

    private OcrResult(List<OcrLine> lines, string text, List<PxRect> rowRects, PxRect? rect,
        int rows, float score, List<(string, float)> dropped, long ms)
    {
        Lines = lines; Text = text; RowRects = rowRects; Rect = rect; Rows = rows;
        Score = score; Dropped = dropped; Ms = ms;
    }

    /// <summary>Drops lines under <paramref name="minConfidence"/>, clusters the rest into rows with <see cref="OcrInput.GroupRows"/> and orders them by row, then left edge.</summary>
    public static OcrResult Of(IEnumerable<OcrLine> raw, long ms = 0, float minConfidence = 0f)
    {
        var lines = new List<OcrLine>();
        var dropped = new List<(string, float)>();
        foreach (OcrLine l in raw)
            if (!Reading.Confident(l.Confidence, minConfidence)) dropped.Add((l.Text, l.Confidence));
            else lines.Add(l);
        // Rows are built only from the confident lines, so dropped lines never affect the row
        // bands.
        var rowBoxes = OcrInput.GroupRows(lines.Select(l => l.Rect).ToList());
        int rowOf(OcrLine a)
        { int i = rowBoxes.FindIndex(r => r.Top <= a.Rect.Top && a.Rect.Bottom <= r.Bottom + 1); return i < 0 ? 0 : i; }
        // The original index is the last tiebreak, so lines with the same row and left edge keep
        // their engine order.
        var ordered = lines.Select((l, i) => (l, i)).OrderBy(p => rowOf(p.l)).ThenBy(p => p.l.Rect.Left).ThenBy(p => p.i)
            .Select(p => p.l).ToList();
        string text = string.Join(" ", ordered.Select(l => l.Text));
        PxRect? rect = null;
        // The union covers every surviving line, whatever its row.
        foreach (OcrLine l in lines) rect = rect == null ? l.Rect : rect.Value.Union(l.Rect);
        float score = lines.Count == 0 ? -1f : lines.Sum(l => l.Confidence) / lines.Count;
        // Rows is at least 1 even when no line survived.
        return new OcrResult(ordered, text, rowBoxes, rect, Math.Max(1, rowBoxes.Count), score, dropped, ms);
    }

    /// <summary>
    /// Empty has no lines, a Score of -1, a null Rect and 1 row.
    /// </summary>
    public static readonly OcrResult Empty = Of(Array.Empty<OcrLine>());
}
