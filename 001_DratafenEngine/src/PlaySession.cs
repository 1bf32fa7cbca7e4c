namespace Dratafen.Engine;

/// <summary>Per-session sequence: total order inside one session (monotonic). Thread-safe.</summary>
public sealed class PlaySession {
    public readonly string Id;

    private long _next = 1;
    private readonly object _lock = new();

    public PlaySession(string id) { Id = id; }

    /// <summary>Next session_seq (starts at 1).</summary>
    public long Take() {
        lock (_lock) return _next++;
    }

    /// <summary>Resume guard: raise the counter to at least <paramref name="lastSeq"/>+1.</summary>
    public void AtLeast(long lastSeq) {
        // Only ever raises the counter, so resuming with an older lastSeq can never reuse a number
        // already handed out.
        lock (_lock) { if (_next <= lastSeq) _next = lastSeq + 1; }
    }

    /// <summary>
    /// Takes the first 16 hex characters of a fresh GUID, i.e. 64 random bits.
    /// </summary>
    public static PlaySession Random() => new(Guid.NewGuid().ToString("N").ToLowerInvariant()[..16]);
}
