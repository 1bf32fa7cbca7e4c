using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Globalization;

namespace Dratafen.App.Host;

/// <summary>Windows.Media.Ocr — the offline text reader. Bitmap-only, words with bounding boxes; one persistent engine.</summary>
public sealed record OcrWordBox(string Text, double X, double Y, double W, double H);
public sealed record OcrLineBox(string Text, IReadOnlyList<OcrWordBox> Words, double X, double Y, double W, double H);

public sealed class WinOcr
{
    private readonly OcrEngine? _engine;
    public string Language { get; }
    public bool Ready => _engine is not null;

    public WinOcr()
    {
        OcrEngine? engine = null;
        // Prefer an English recogniser; fall back to an installed English, French or German one.
        foreach (var tag in new[] { "en-US", "en-GB", "en" })
        {
            try
            {
                var lang = new Language(tag);
                if (OcrEngine.IsLanguageSupported(lang)) { engine = OcrEngine.TryCreateFromLanguage(lang); if (engine is not null) break; }
            }
            catch { }
        }
        // Only when no listed tag worked: the first installed recogniser whose tag starts with en,
        // fr or de; otherwise the engine stays null.
        engine ??= OcrEngine.AvailableRecognizerLanguages.Where(l => l.LanguageTag.StartsWith("en") || l.LanguageTag.StartsWith("fr") || l.LanguageTag.StartsWith("de")).Select(OcrEngine.TryCreateFromLanguage).FirstOrDefault(x => x is not null);
        _engine = engine;
        Language = engine?.RecognizerLanguage.LanguageTag ?? "none";
        AppLog.Line($"ocr: {Language}; installed: " + string.Join(",", OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag)));
    }
    public static string InstalledLanguages => string.Join(",", OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag));

    /// <summary>BGRA premultipliedAlpha-aware buffer → recognised lines. Cancellable.
    /// `mode` overrides DRATAFEN_OCR_MODE per call (0 full-res raw, 1 inverted grey, 2 inverted+2x,
    /// 3 raw+2x, 4 binary-170, 5 binary-200, 6 letters on black, 7 letters on black+2x,
    /// 8 any-colour letters on black, 9 letters on black then raw as fallback).</summary>
    public static int Mode = int.TryParse(Environment.GetEnvironmentVariable("DRATAFEN_OCR_MODE"), out var m) ? m : 9;
    public async Task<IReadOnlyList<OcrLineBox>> Read(byte[] bgra, int width, int height, CancellationToken ct = default, int? mode = null)
    {
        // With no engine or an image under 8 pixels on either side, an empty list is returned and
        // no recognition runs.
        if (_engine is null || width < 8 || height < 8) return Array.Empty<OcrLineBox>();
        int m = mode ?? Mode;
        // Letters on black first; the raw image only when that finds nothing.
        if (m == 9)
        {
            // Mode 6 finds nothing when no pixel is bright and near-neutral, so the untouched
            // buffer is read next.
            var raw = await Read(bgra, width, height, ct, 6).ConfigureAwait(false);
            return raw.Count > 0 ? raw : await ReadRaw(bgra, width, height, ct).ConfigureAwait(false);
        }
        double scale = 1;
        // Upscaling comes first so that the later filters run on the doubled image; boxes from it
        // are halved again below.
        if (m is 2 or 3 or 7) { (bgra, width, height) = Up2(bgra, width, height); scale = 0.5; }
        if (m is 1 or 2) bgra = GreyInvert(bgra); // inverted: dark glyphs on white once inverted
        if (m is 4 or 5) bgra = Binarize(bgra, m == 4 ? 170 : 200);
        if (m is 6 or 7) bgra = LettersOnBlack(bgra);
        if (m == 8) bgra = LettersOnBlack(bgra, anyColour: true); // any hue on black
        var lines = await ReadRaw(bgra, width, height, ct).ConfigureAwait(false);
        if (scale == 1) return lines;
        // Scale boxes back to caller coords.
        return lines.Select(l => new OcrLineBox(l.Text, l.Words.Select(w => new OcrWordBox(w.Text, w.X * scale, w.Y * scale, w.W * scale, w.H * scale)).ToList(), l.X * scale, l.Y * scale, l.W * scale, l.H * scale)).ToList();
    }
    /// <summary>Grey conversion with inverted luminance (dark glyphs on white).</summary>
    static byte[] GreyInvert(byte[] p)
    {
        var o = new byte[p.Length];
        for (int i = 0; i < p.Length; i += 4)
        {
            // Luminance weights 29+150+77 sum to 256, so the shift divides by 256; white
            // (255,255,255) gives 255, which inverts to 0.
            byte g = (byte)(255 - ((p[i] * 29 + p[i + 1] * 150 + p[i + 2] * 77) >> 8));
            o[i] = o[i + 1] = o[i + 2] = g; o[i + 3] = 255;
        }
        return o;
    }
    /// <summary>Threshold grey to black/white: pixels at or above the threshold become black, the rest white.</summary>
    static byte[] Binarize(byte[] p, int t)
    {
        var o = new byte[p.Length];
        for (int i = 0; i < p.Length; i += 4)
        {
            // Grey 180 against threshold 170 gives black and against 200 gives white, so mode 5
            // keeps only brighter strokes.
            byte g = (byte)(((p[i] * 29 + p[i + 1] * 150 + p[i + 2] * 77) >> 8) >= t ? 0 : 255);
            o[i] = o[i + 1] = o[i + 2] = g; o[i + 3] = 255;
        }
        return o;
    }
    /// <summary>Bright letters on BLACK: everything dark goes to black, bright pixels keep their
    /// brightness as grey — dark-BG bright-FG polarity with the page removed.</summary>
    static byte[] LettersOnBlack(byte[] p, bool anyColour = false)
    {
        // anyColour (mode 8): every bright pixel survives, whatever its saturation.
        var o = new byte[p.Length];
        for (int i = 0; i < p.Length; i += 4)
        {
            int b = p[i], g = p[i + 1], r = p[i + 2];
            int mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            // Grey (200,200,200) keeps 200; orange (255,140,0) has a spread of 255, so it is
            // zeroed unless anyColour is set.
            byte v = (mx >= 185 && (anyColour || (mx - mn) <= 60)) ? (byte)mx : (byte)0; // bright and near-neutral; any hue for 8
            o[i] = o[i + 1] = o[i + 2] = v; o[i + 3] = 255;
        }
        return o;
    }
    static (byte[] buf, int w, int h) Up2(byte[] p, int w, int h)
    {
        int w2 = w * 2, h2 = h * 2;
        var o = new byte[w2 * h2 * 4];
        for (int y = 0; y < h2; y++)
        {
            // Odd output rows average a source row with the next one, clamped at the last row;
            // even rows repeat a single row.
            int sy0 = Math.Min(h - 1, y >> 1), sy1 = Math.Min(h - 1, sy0 + (y & 1));
            for (int x = 0; x < w2; x++)
            {
                int sx0 = Math.Min(w - 1, x >> 1), sx1 = Math.Min(w - 1, sx0 + (x & 1));
                int i00 = (sy0 * w + sx0) * 4, i10 = (sy0 * w + sx1) * 4, i01 = (sy1 * w + sx0) * 4, i11 = (sy1 * w + sx1) * 4;
                int d = (y * w2 + x) * 4;
                // The sum of four samples plus 2, shifted by 2, is a rounded mean; 10+11+11+11
                // gives 11.
                for (int k = 0; k < 3; k++) o[d + k] = (byte)((p[i00 + k] + p[i10 + k] + p[i01 + k] + p[i11 + k] + 2) >> 2);
                o[d + 3] = 255;
            }
        }
        return (o, w2, h2);
    }
    private async Task<IReadOnlyList<OcrLineBox>> ReadRaw(byte[] bgra, int width, int height, CancellationToken ct)
    {
        // Only the first width*height*4 bytes are copied, so the buffer must hold at least that
        // many.
        using var bmp = SoftwareBitmap.CreateCopyFromBuffer(bgra.AsBuffer(0, width * height * 4), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        var res = await _engine!.RecognizeAsync(bmp).AsTask(ct).ConfigureAwait(false);
        var list = new List<OcrLineBox>(res.Lines.Count);
        foreach (var line in res.Lines)
        {
            var words = line.Words.Select(w => new OcrWordBox(w.Text, w.BoundingRect.X, w.BoundingRect.Y, w.BoundingRect.Width, w.BoundingRect.Height)).ToList();
            // Lines without words are dropped, since no box could be formed for them.
            if (words.Count == 0) continue;
            // The line box is the union of its word boxes, not the rectangle the engine gives for
            // the line.
            double x = words.Min(w => w.X), y = words.Min(w => w.Y), xr = words.Max(w => w.X + w.W), yb = words.Max(w => w.Y + w.H);
            list.Add(new OcrLineBox(line.Text, words, x, y, xr - x, yb - y));
        }
        return list;
    }
}
