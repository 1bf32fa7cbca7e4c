namespace Dratafen.Engine;

using System.Diagnostics;

/// <summary>The shipped clock: wall clock at start plus monotonic elapsed. NTP steps must not look like content restarts.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Elapsed time comes from Stopwatch, so later system clock adjustments don't move NowMs. Only
    /// the starting offset comes from the wall clock.
    /// </summary>
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private readonly long _base = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Results are non-decreasing within one instance, but they can drift from the wall clock over
    /// a long run.
    /// </summary>
    public long NowMs() => _base + _elapsed.ElapsedMilliseconds;
}

/// <summary>A captured BGRA strip with a lazily decoded ARGB pixel cache.</summary>
public sealed class StripPixels
{
    private int[] _px;
    /// <summary>STRIP width in pixels: the rect width of the captured caption strip.</summary>
    public int Width { get; }
    /// <summary>STRIP height in pixels: the rect height of the captured caption strip.</summary>
    public int Height { get; }
    /// <summary>Bytes per row in <see cref="Bgra"/>: Width * 4 plus any alignment padding. Every reader must use Stride, never Width*4.</summary>
    public int Stride { get; }
    /// <summary>Raw BGRA pixel buffer, <c>Stride * Height</c> bytes.</summary>
    public byte[] Bgra { get; }
    /// <summary>Capture timestamp in ms.</summary>
    public long CaptureMs { get; }
    public StripPixels(int width, int height, int stride, byte[] bgra, long captureMs)
    { Width = width; Height = height; Stride = stride; Bgra = bgra; CaptureMs = captureMs; }
    /// <summary>
    /// These are short aliases that return the same values as Width and Height.
    /// </summary>
    public int W => Width; public int H => Height;

    /// <summary>ARGB pixels, decoded once and cached.</summary>
    public int[] Px => _px ??= DecodePx();
    private int[] DecodePx()
    {
        // The cache is tightly packed at Width per row, while the source rows may be padded to
        // Stride.
        var px = new int[Width * Height];
        for (int y = 0; y < Height; y++)
        {
            int src = y * Stride, dst = y * Width;
            for (int x = 0; x < Width; x++, src += 4)
                px[dst + x] = (Bgra[src + 3] << 24) | (Bgra[src + 2] << 16) | (Bgra[src + 1] << 8) | Bgra[src];
        }
        return px;
    }

    /// <summary>
    /// Integer crop of a rect (<c>scale &lt;= 1</c>) or a bilinearly upscaled one. Null on degenerate
    /// or out-of-bounds rects. The upscaled copy is fully opaque.
    /// </summary>
    public StripPixels Crop(PxRect r, int scale = 1)
    {
        int cw = r.Width, ch = r.Height;
        // Right and Bottom are treated as exclusive bounds, so a rect ending exactly at Width or
        // Height is still accepted.
        if (cw <= 0 || ch <= 0 || r.Left < 0 || r.Top < 0 || r.Right > Width || r.Bottom > Height) return null;

        if (scale <= 1)
        {
            var o = new byte[cw * ch * 4];
            for (int y = 0; y < ch; y++)
                Buffer.BlockCopy(Bgra, (r.Top + y) * Stride + r.Left * 4, o, y * cw * 4, cw * 4);
            return new StripPixels(cw, ch, cw * 4, o, CaptureMs);
        }

        int nw = cw * scale, nh = ch * scale;
        var bgra = new byte[nw * nh * 4];
        for (int y = 0; y < nh; y++)
        {
            // Sampling is centre-aligned. With scale 2, output x=1 maps to source 0.25, and the
            // clamp keeps the first output pixel at source 0.
            double sy = Math.Max(0, (y + 0.5) / scale - 0.5);
            // The neighbour index is clamped, so the last row and column repeat their edge pixel
            // instead of reading past the rect.
            int y0 = Math.Min(ch - 1, (int)sy), y1 = Math.Min(ch - 1, y0 + 1);
            double wy = sy - y0;
            for (int x = 0; x < nw; x++)
            {
                double sx = Math.Max(0, (x + 0.5) / scale - 0.5);
                int x0 = Math.Min(cw - 1, (int)sx), x1 = Math.Min(cw - 1, x0 + 1);
                double wx = sx - x0;
                int p00 = (r.Top + y0) * Stride + (r.Left + x0) * 4;
                int p01 = (r.Top + y0) * Stride + (r.Left + x1) * 4;
                int p10 = (r.Top + y1) * Stride + (r.Left + x0) * 4;
                int p11 = (r.Top + y1) * Stride + (r.Left + x1) * 4;
                int o = (y * nw + x) * 4;
                // Only the B, G and R channels are interpolated. Alpha is forced to 255 below, so
                // the source alpha is dropped.
                for (int ch2 = 0; ch2 < 3; ch2++)
                {
                    double top = Bgra[p00 + ch2] * (1 - wx) + Bgra[p01 + ch2] * wx;
                    double bot = Bgra[p10 + ch2] * (1 - wx) + Bgra[p11 + ch2] * wx;
                    bgra[o + ch2] = (byte)Math.Round(top * (1 - wy) + bot * wy);
                }
                bgra[o + 3] = 255;
            }
        }
        return new StripPixels(nw, nh, nw * 4, bgra, CaptureMs);
    }

    /// <summary>Tests construct synthetic strips directly.</summary>
    public static StripPixels FromArgb(int[] px, int w, int h, long captureMs)
    {
        var b = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            // Each int is unpacked as 0xAARRGGBB into B, G, R, A bytes, which is the reverse of
            // DecodePx.
            int c = px[i];
            b[i * 4] = (byte)(c & 0xFF); b[i * 4 + 1] = (byte)((c >> 8) & 0xFF);
            b[i * 4 + 2] = (byte)((c >> 16) & 0xFF); b[i * 4 + 3] = (byte)((c >> 24) & 0xFF);
        }
        return new StripPixels(w, h, w * 4, b, captureMs);
    }
}
