/*
 * Runs Windows OCR on a pixel strip for the engine, packing the rows first when they carry
 * padding. Each recognized line and its words become engine types with whole-pixel boxes and a
 * fixed line confidence of 1.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dratafen.Engine;

namespace Dratafen.App.Host
{
    /// <summary>Windows.Media.Ocr behind the engine's IOcrReader.</summary>
    public sealed class WinOcrReader : IOcrReader
    {
        private readonly WinOcr _ocr;
        public WinOcrReader(WinOcr ocr) { _ocr = ocr; }
        public string Name => "winocr";

        public async Task<OcrResult> Read(StripPixels strip, CancellationToken ct)
        {
            var t0 = Environment.TickCount64;
            // WinOcr wants tightly packed BGRA; a stride that is just width*4 is the common case.
            var packed = strip.Stride == strip.Width * 4 ? strip.Bgra : Pack(strip);
            var words = await _ocr.Read(packed, strip.Width, strip.Height, ct).ConfigureAwait(false);
            var lines = System.Linq.Enumerable.Select(words, l => new OcrLine(
                l.Text, R(l.X, l.Y, l.W, l.H), 1f,
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(l.Words,
                    w => new SecondBoxWord(w.Text, R(w.X, w.Y, w.W, w.H))))));
            return OcrResult.Of(lines, Environment.TickCount64 - t0, 0f);
        }

        /// <summary>
        /// Floors the start and ceils the end so the box covers every touched pixel, and passes
        /// right and bottom edges: x 10.4 with width 5.2 gives 10 to 16.
        /// </summary>
        private static PxRect R(double x, double y, double w, double h)
            => new((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Ceiling(x + w), (int)Math.Ceiling(y + h));

        private static byte[] Pack(StripPixels s)
        {
            var dst = new byte[s.Width * s.Height * 4];
            for (var y = 0; y < s.Height; y++)
                Buffer.BlockCopy(s.Bgra, y * s.Stride, dst, y * s.Width * 4, s.Width * 4);
            return dst;
        }
    }
}
