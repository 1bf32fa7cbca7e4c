namespace Dratafen.Engine;

/// Capture-stream quality request.
public static class StreamQuality
{
    /// The requested pair for the monitor param: the fixed low-quality pair when asked for,
    /// the saved setting otherwise.
    public static (int w, int h) Requested(bool lowQuality, (int W, int H) saved)
        => lowQuality ? (1280, 720) : saved;
}
