namespace Dratafen.Engine;

/// <summary>
/// One OCR line as the shape model sees it: its text, its place and size as fractions of the
/// frame, its look, and its drawing (<see cref="LineDraw"/>): the stroke heights in 1080-line
/// pixels, the light strokes among them, and the screen row each height stands on.
/// </summary>
public sealed record ShapeLine(string Text, double X, double Y, double W, double H,
    LineLook? Look, double[]? Draw, double[]? Light, int[]? Base)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    public double Cy => Y + H / 2;
}

/// <summary>
/// How a line's letters look, measured off its own pixels on the same grid as <see cref="HintInk"/>:
/// <c>Lum</c> is the mean luma of the brightest tenth (the letter strokes) and <c>Con</c> how far
/// that stands above the median luma (the backing behind them), never below 0.
/// </summary>
public readonly record struct LineLook(
    [property: System.Text.Json.Serialization.JsonPropertyName("lum")] double Lum,
    [property: System.Text.Json.Serialization.JsonPropertyName("con")] double Con)
{
    /// <summary>Null when the clipped box is under 4 pixels either way, or the stride is not positive.</summary>
    public static LineLook? Measure(int[] px, int stride, int x0, int y0, int x1, int y1)
    {
        if (HintInk.Measure(px, stride, x0, y0, x1, y1) is not { } ink) return null;
        return new LineLook(ink.Lum, Math.Max(0, ink.Lum - ink.Med));
    }
}

/// <summary>
/// A line's drawing: every column's vertical ink runs, counted by height. Ink is a pixel at least
/// <see cref="InkStep"/> luma away from the line's median, lighter (<c>Light</c>) or darker. Heights
/// and rows are scaled by <c>mag</c> to a 1080-line screen, so the same lettering counts at the same
/// height whatever the capture size; <c>Base[h]</c> is the screen row (from <c>baseY</c>, the box's
/// top) that the runs of height h end on most often.
/// </summary>
public sealed record LineDraw(double[] Both, double[] Light, int[] Base)
{
    public const int InkStep = 48;

    public static LineDraw? Profile(int[] px, int stride, int x0, int y0, int x1, int y1, double mag, double baseY)
    {
        if (stride <= 0 || mag <= 0) return null;
        int rows = px.Length / stride;
        int ax = Math.Max(0, x0), ay = Math.Max(0, y0), bx = Math.Min(stride, x1), by = Math.Min(rows, y1);
        int spanX = bx - ax, spanY = by - ay;
        if (spanX < 4 || spanY < 4) return null;

        var luma = new int[spanX * spanY];
        var hist = new int[256];
        for (int y = 0; y < spanY; y++)
            for (int x = 0; x < spanX; x++)
            {
                int pix = px[(ay + y) * stride + ax + x];
                int l = (77 * ((pix >> 16) & 0xFF) + 150 * ((pix >> 8) & 0xFF) + 29 * (pix & 0xFF)) >> 8;
                luma[y * spanX + x] = l;
                hist[l]++;
            }
        int med = 0;
        for (int c = 0; med < 256; med++) { c += hist[med]; if (c * 2 > luma.Length) break; }

        int size = (int)Math.Ceiling(spanY * mag) + 1;
        var both = new double[size];
        var light = new double[size];
        var ends = new Dictionary<int, int>[size];
        for (int x = 0; x < spanX; x++)
        {
            int start = -1, kind = 0;
            for (int y = 0; y <= spanY; y++)
            {
                int k = 0;
                if (y < spanY)
                {
                    int d = luma[y * spanX + x] - med;
                    k = d >= InkStep ? 1 : d <= -InkStep ? -1 : 0;
                }
                if (k == kind) continue;
                if (kind != 0)
                {
                    int h = Math.Min(size - 1, (int)Math.Round((y - start) * mag));
                    both[h]++;
                    if (kind > 0) light[h]++;
                    var at = ends[h] ??= [];
                    int row = (int)Math.Round(baseY + (ay + y) * mag);
                    at[row] = at.GetValueOrDefault(row) + 1;
                }
                start = y; kind = k;
            }
        }
        var @base = new int[size];
        for (int h = 0; h < size; h++)
            @base[h] = ends[h] is { } at ? at.OrderByDescending(e => e.Value).ThenBy(e => e.Key).First().Key : -1;
        return new LineDraw(both, light, @base);
    }

    /// <summary>The height with the most runs, past the first four (too short to be a stroke);
    /// ties go to the lower height.</summary>
    public static int Peak(double[] draw)
    {
        int m = Math.Min(4, draw.Length - 1);
        for (int i = m + 1; i < draw.Length; i++)
            if (draw[i] > draw[m]) m = i;
        return m;
    }
}
