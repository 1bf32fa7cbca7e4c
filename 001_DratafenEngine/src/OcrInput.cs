namespace Dratafen.Engine;

/// <summary>Input-side rules for reading text back out of screenshots
/// (port of ../src/ocr-input.js).</summary>
public static class OcrInput
{
  /// <summary>How tall text must come out. Tesseract is tuned around ~300dpi
  /// (30-50px x-heights); an emulator canvas of 15-25px glyphs is simply
  /// illegible to it, upscaling or not.</summary>
  public const int MinTextPx = 32;
  /// <summary>
  /// Caps the upscaled strip width; ScaleFor never picks a factor that would exceed it.
  /// </summary>
  public const int MaxWidthPx = 4096;

  /// <summary>Image padding around text, in whole character cells / whole line
  /// heights. A uniform pixel margin is wrong on non-square pixels: the same
  /// padding is a sliver of air beside a handwriting face and most of a row.</summary>
  public const int CropPadCells = 6;
  public const int CropPadRows = 3;

  /// <summary>How far beyond a measured rect OCR may look, in text heights.
  /// Handwriting is set wider than its own box, so any read-back must search
  /// beyond it. Zone math never comes near the source text; only OCR uses this.</summary>
  public const double CropSideTextHeights = 2.5;
  /// <summary>
  /// CropSideTextHeights is for OCR read-back; ZoneSideTextHeights is zero, so zones add no side
  /// search.
  /// </summary>
  public const double ZoneSideTextHeights = 0;

  /// <summary>Integer blow-up for a strip whose text is lineHeightPx tall.
  /// Never below 1, never past MaxWidthPx wide.</summary>
  public static int ScaleFor(double lineHeightPx, int widthPx)
  {
    if (lineHeightPx <= 0 || widthPx <= 0) return 1;
    // Example: 12px text on an 800px strip gives ceil(32/12) = 3, capped at 3 and by 4096/800 = 5,
    // so scale 3. A 2000px strip caps it at 2.
    return Math.Min(Num.Clamp((int)Math.Ceiling(MinTextPx / lineHeightPx), 1, 3),
      Math.Max(1, MaxWidthPx / widthPx));
  }

  /// <summary>Mean height of the text lines in a luma field: per line, the
  /// bright rows it spans including the descender under the baseline. Lines
  /// are gap-separated and vary in height, so the strip's own bounds are
  /// useless as a measure. 0 when there is no text at all.</summary>
  public static double MeanLineRows(int[] luma, int w, int h, int threshold)
  {
    int runs = 0, rows = 0;
    bool wasLit = false;
    for (int y = 0; y < h; y++)
    {
      bool lit = false;
      // luma is row-major, w values per row; it must hold at least w*h values.
      int rowStart = y * w;
      for (int x = 0; x < w; x++)
        if (luma[rowStart + x] >= threshold) { lit = true; break; }
      // A run is a group of consecutive lit rows, so gaps between lines separate them. Example:
      // runs of 10 and 12 rows give 22/2 = 11.
      if (lit) { rows++; if (!wasLit) runs++; }
      wasLit = lit;
    }
    return runs > 0 ? (double)rows / runs : 0;
  }

  /// <summary>Text x-height of a <paramref name="stripH"/>-row strip whose
  /// bands are <paramref name="h"/> source rows each: mean lit-row height
  /// minus one for the descender, rescaled. 0 when there is no text at all.</summary>
  public static double TextHeightPx(int[] luma, int w, int h, int threshold, int stripH)
  {
    double rows = MeanLineRows(luma, w, h, threshold);
    // Floor of 0.5 keeps a one-row line from measuring zero. Example: 11 rows mean, h 44, stripH
    // 88 gives 10 x 2 = 20px.
    return rows <= 0 ? 0 : Math.Max(rows - 1, 0.5) * stripH / h;
  }

  /// <summary>A crop-space rectangle in the source frame.</summary>
  public static TextArea AreaOf(int left, int top, int width, int height,
    int rows, Box strip, int bandTop, int fullH, int srcW, int scale, int bandLeft = 0)
  {
    double K = scale;
    // Crop coordinates are scaled pixels; dividing by scale returns to band pixels, and band
    // offsets plus division by source size give a fraction of the strip.
    return new TextArea(strip.X + (bandLeft + left / K) / srcW * strip.W,
      strip.Y + (bandTop + top / K) / fullH * strip.H,
      width / K / srcW * strip.W, height / K / fullH * strip.H, rows);
  }

  /// <summary>Rows of a padded crop in the source frame, <c>rows</c> counted
  /// from the given padded lines. Null when there are none.</summary>
  public static TextArea? RowsArea(IReadOnlyList<PxRect> rows, Box strip,
    int bandTop, int fullH, int srcW, int scale, int bandLeft = 0) =>
    rows.Count == 0 ? null
      : TextArea.Of(rows.Select(r => AreaOf(r.Left, r.Top, r.Width, r.Height,
        1, strip, bandTop, fullH, srcW, scale, bandLeft).Box).ToList());

  /// <summary>Trim per-row brightness to the text's own extent plus
  /// <paramref name="pad"/> x its height: the hue band also catches
  /// antialiased fringe at the glyph edges, and that fringe must not be
  /// OCR'd as a line of its own. Null when nothing is lit.</summary>
  public static (int Top, int Bottom)? TrimRows(IReadOnlyList<int> brightPerRow, double pad = 0.15)
  {
    int first = -1, last = -1;
    for (int y = 0; y < brightPerRow.Count; y++)
      if (brightPerRow[y] > 0) { if (first < 0) first = y; last = y; }
    if (first < 0) return null;
    // Pad scales with the lit extent: rows 10 to 29 give 20 x 0.15 = 3 rows of slack each side,
    // clamped to the array.
    int slack = (int)Math.Ceiling((last - first + 1) * pad);
    return (Math.Max(0, first - slack), Math.Min(brightPerRow.Count - 1, last + slack));
  }

  /// <summary>Text lines that share a row band, one rect per band, in reading
  /// order. The lines of a three-line entry sit ~10px apart with ~35px of air
  /// between their own glyphs, so a three-line name would otherwise come out
  /// as six rows and a name shaped like a table.</summary>
  public static List<PxRect> GroupRows(IReadOnlyList<PxRect> lines)
  {
    var rows = new List<PxRect>();
    int bottom = int.MinValue;
    foreach (var line in lines.OrderBy(r => r.Top).ThenBy(r => r.Left))
    {
      // A line starting above the current band bottom by more than half its height joins the band;
      // bottom tracks the deepest line seen so far.
      if (rows.Count == 0 || line.Top >= bottom - line.Height / 2)
        rows.Add(line);
      else
        rows[^1] = rows[^1].Union(line);
      bottom = Math.Max(bottom, line.Bottom);
    }
    return rows;
  }
}
