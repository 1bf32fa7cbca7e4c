using System;

namespace Dratafen.Engine;

/// <summary>What a text box looks like, measured off its own pixels. A hint is pale *and* colourless;
/// a bright scene, a highlighted button or a coloured bar is not both at once. The box is sampled on a
/// fixed grid of up to 24 x 192 points, and three numbers come out of it: the MEDIAN luma of the box,
/// and the mean luma and mean saturation of its brightest tenth – the letter strokes, not the backing
/// behind them.</summary>
public readonly record struct HintInk(double Lum, double Sat, int Med)
{
    public const int GridRows = 24;      // vertical probes over the box's height
    public const int GridCols = 192;     // horizontal probes, fixed rather than scaled to the span

    /// <summary>
    /// Returns null when the clipped box is narrower or shorter than 4 pixels, or when the stride
    /// is not positive.
    /// </summary>
    public static HintInk? Measure(int[] px, int stride, int x0, int y0, int x1, int y1)
    {
        if (stride <= 0) return null;
        int rows = px.Length / stride;
        // Clamp the box to the buffer: rows is the whole number of stride-wide rows px holds, so a
        // box running off any edge is cut rather than read out of range.
        int ax = Math.Max(0, x0), ay = Math.Max(0, y0), bx = Math.Min(stride, x1), by = Math.Min(rows, y1);
        int spanX = bx - ax, spanY = by - ay;
        if (spanX < 4 || spanY < 4) return null;
        int ny = Math.Min(GridRows, spanY), nx = Math.Min(GridCols, spanX);

        // Histogram, not list: a median needs a RANK, not a sort – a single bin walk to the middle is
        // exact, because every luma is an integer 0..255. Saturation is summed per luma bin alongside,
        // so the brightest bins can be averaged without a second pass over the pixels.
        var hist = new int[256];
        var sat = new int[256];
        for (int gy = 0; gy < ny; gy++)
        {
            // Each probe sits at the centre of its grid cell. With spanY 48 and ny 24, gy 0 lands
            // at ay + 48/48 = ay + 1, and gy 23 at ay + 47.
            int y = ay + (2 * gy + 1) * spanY / (2 * ny);
            int row = y * stride + ax;
            for (int gx = 0; gx < nx; gx++)
            {
                int pix = px[row + (2 * gx + 1) * spanX / (2 * nx)];
                int r = (pix >> 16) & 0xFF, g = (pix >> 8) & 0xFF, b = pix & 0xFF;
                // Integer luma with weights that add to 256, so white (255,255,255) gives exactly
                // 255 and the index always stays within 0..255.
                int luma = (77 * r + 150 * g + 29 * b) >> 8;
                hist[luma]++;
                // Saturation here is max minus min channel, 0 for any grey and up to 255 for a
                // pure primary.
                sat[luma] += Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
            }
        }
        int count = ny * nx;
        // At returns the first luma whose running count passes the rank q, so q must be below
        // count for a real bin to be found.
        int At(int q) { int c = 0; for (int v = 0; v < 256; v++) { c += hist[v]; if (c > q) return v; } return 255; }
        int med = At(count / 2);                      // median: luma where cumulative count passes half
        // Clamped to count - 1 so the rank stays inside the sample. With 4608 probes (24 x 192)
        // the rank is 4147.
        int top = At(Math.Min(count - 1, count * 90 / 100));   // 90th percentile: where the strokes start
        // Mean luma and mean saturation over every bin from the 90th percentile up.
        int topCount = 0, satSum = 0, brighter = 0;
        // The walk starts at the whole bin holding the 90th percentile, so more than a tenth of
        // the probes can be averaged when that bin is crowded.
        for (int luma = top; luma < 256; luma++) { topCount += luma * hist[luma]; satSum += sat[luma]; brighter += hist[luma]; }
        // At least one probe always lands in the top bin, so brighter is never 0 here; the Max
        // only guards the division.
        double topN = Math.Max(1, brighter);
        return new HintInk { Lum = topCount / topN, Sat = satSum / topN, Med = med };
    }
}
