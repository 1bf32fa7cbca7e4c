namespace Dratafen.Engine;

/// Whether a drawn box may be swapped: only when nothing is shown yet.
public static class NoSwap
{
    /// <summary>
    /// A shown empty string counts as shown and blocks a swap; only null accepts.
    /// </summary>
    public static bool Accepts(string shown) => shown == null;
}
