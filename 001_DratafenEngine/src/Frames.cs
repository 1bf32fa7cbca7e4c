namespace Dratafen.Engine;

/// Frame limits.
public static class Frames
{
    /// Biggest frame on either side.
    public const int MaxFrame = 8192;
    /// Biggest text we ship or accept.
    public const int MaxText = 500;
}
