using System;
using System.Threading;
using System.Threading.Tasks;
using Dratafen.Engine;

namespace Dratafen.App.Host
{
    /// <summary>
    /// Frames come from whichever page is current; this asks for it at every grab instead of
    /// holding one.
    /// </summary>
    public sealed class PageFrameSource : IFrameSource
    {
        private readonly Func<PageLink?> _page;
        public PageFrameSource(Func<PageLink?> page) { _page = page; }

        public async Task<StripPixels?> Grab(Box box, double scale, CancellationToken ct)
        {
            // The page is looked up on every grab, so a page swapped in since the last grab is the
            // one read.
            var page = _page();
            // With no page there is no frame, and the caller gets null, not an exception.
            if (page is null) return null;
            var frame = await page.Grab(box.X, box.Y, box.W, box.H, scale, ct).ConfigureAwait(false);
            // Rows are tightly packed, so the stride is width*4. A capture time of zero or less is
            // replaced with the current time in Unix milliseconds.
            return frame is null ? null
                : new StripPixels(frame.Width, frame.Height, frame.Width * 4, frame.Bgra,
                    frame.CaptureMs > 0 ? frame.CaptureMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
    }
}
