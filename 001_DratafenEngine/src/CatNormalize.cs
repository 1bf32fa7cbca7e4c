namespace Dratafen.Engine;

public sealed record CatOptions(bool UpscaleSmallText = false, bool ShowLateLines = false)
{
    public string Describe =>
        $"upscale 2x {(UpscaleSmallText ? "on" : "off")} · late lines {(ShowLateLines ? "on" : "off")}";
}

/// <summary>
/// Decides whether the image should be upscaled 2x before the OCR engine reads
/// it: from the measured size of the text. Until a size has been measured the
/// image is upscaled.
/// </summary>
public sealed class SmallTextUpscale
{
    /// <summary>Text below this height (CSS px) gets the 2x pass.</summary>
    public const double SmallPx = 14.0;

    double? _rowPx;                             // last measured text row height, CSS px

    /// <summary>1 = read the image as captured; 2 = read it upscaled 2x.</summary>
    public int Scale => _rowPx is { } px && px >= SmallPx ? 1 : 2;

    /// <summary>
    /// Read the typical glyph row height off a scan of the capture.
    /// <paramref name="scale"/> is the scale the scan ran at; <paramref name="rowHeightsPx"/>
    /// are in that scan's own pixels, and are compared in CSS px. An empty scan
    /// only drops the reading taken at scale 1.
    /// </summary>
    public void Read(IReadOnlyList<int> rowHeightsPx, int scale)
    {
        // An empty scan at scale 2 keeps the earlier reading, since upscaled text may simply have
        // been missed. An empty scan at scale 1 clears it, which sends the next read back to 2x.
        if (rowHeightsPx.Count == 0) { if (scale == 1) _rowPx = null; return; }

        var sorted = rowHeightsPx.OrderBy(x => x).ToList();
        // Upper median, so a few tall or tiny rows do not swing the decision.
        _rowPx = sorted[sorted.Count / 2] / (double)scale;   // median row, scaled back to CSS px
    }
}
