namespace Dratafen.Remote;

/// <summary>
/// The saved stream quality, with the low-quality cap applied.
/// </summary>
/// <remarks>
/// The cap overrides the saved quality entirely.
/// </remarks>
public static class StreamQuality
{
    /// <summary>
    /// Low quality forces 720 lines at 30 fps whatever is saved.
    /// </summary>
    public static (int Height, int Fps) Requested(bool lowQuality, (int Height, int Fps) saved) =>
        lowQuality ? (720, 30) : saved;
}
