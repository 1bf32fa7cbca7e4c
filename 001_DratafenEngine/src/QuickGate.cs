namespace Dratafen.Engine;

/// <summary>
/// Whether a line is given to the on-device translator. It answers one call at a time, so a line
/// that comes while a call is out is left to the server (busy); and while its recent calls ran
/// slow, the server goes first (slow). The timings come back through <see cref="Done"/>.
/// </summary>
public sealed class QuickGate
{
    public enum Why { Ask, Busy, Slow }

    /// <summary>The median of the last calls at or past this marks the translator slow.</summary>
    public const long SlowMs = 1500;
    /// <summary>How many of the latest call times the median is taken over.</summary>
    public const int Keep = 5;

    private readonly object _lock = new();
    private readonly List<long> _times = [];
    private int _inFlight;

    public bool Slow
    {
        get { lock (_lock) return SlowLocked(); }
    }

    private bool SlowLocked() => _times.Median() is { } m && m >= SlowMs;

    /// <summary>Asks, or says why not; an Ask counts as a call under way until Done.</summary>
    public Why Take()
    {
        lock (_lock)
        {
            if (_inFlight > 0) return Why.Busy;
            if (SlowLocked()) return Why.Slow;
            _inFlight++;
            return Why.Ask;
        }
    }

    /// <summary>The server gave nothing: the translator is asked whatever its state.</summary>
    public void TakeForFallback()
    {
        lock (_lock) _inFlight++;
    }

    /// <summary>A call ended, answered or failed, after <paramref name="ms"/>.</summary>
    public void Done(long ms)
    {
        lock (_lock)
        {
            _inFlight = Math.Max(0, _inFlight - 1);
            _times.Add(ms);
            if (_times.Count > Keep) _times.RemoveRange(0, _times.Count - Keep);
        }
    }
}
