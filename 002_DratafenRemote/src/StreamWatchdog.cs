namespace Dratafen.Remote;

/// <summary>
/// How long we let the link stay broken before telling the user it's over. A broken
/// stretch is a wall-clock span, not a retry count.
/// </summary>
public sealed class StreamWatchdog
{
    /// <summary>Stall on Connecting — past this the console is treated as off/unreachable.</summary>
    public long ConnectingLimitMs { get; set; } = 60000;

    /// <summary>Stall after a silent Reconnecting.</summary>
    public long RetryConnectingLimitMs { get; set; } = 15000;

    /// <summary>
    /// Stall while Connected with no packets yet, or since the last packet once video has flowed;
    /// one limit serves both.
    /// </summary>
    public long NoVideoLimitMs { get; set; } = 15000;

    /// <summary>How long one broken stretch is allowed to last before it is declared over.</summary>
    public long WindowMs { get; set; } = 60000;

    /// <summary>When the current broken stretch began. -1 = no stretch in progress.</summary>
    public long LossSinceMs { get; private set; } = -1;

    /// <summary>0 on a fresh stretch.</summary>
    public int Attempts { get; private set; }

    /// <summary>
    /// Ends the broken stretch so the next loss starts a fresh window with the attempt count back
    /// at zero.
    /// </summary>
    public void Reset()
    {
        Attempts = 0;
        LossSinceMs = -1;
    }

    public abstract record Verdict
    {
        public sealed record None : Verdict;
        public sealed record Reconnect(string Reason, int Attempt) : Verdict;
        public sealed record GiveUp(string Reason) : Verdict;

        public static readonly Verdict Nothing = new None();
    }

    /// <summary>Records one loss: a reconnect while the stretch is younger than WindowMs,
    /// a give-up once it has lasted that long.</summary>
    public Verdict Lost(string reason, long nowMs)
    {
        // The first loss of a stretch stamps its start; a later loss only counts toward the window
        // already running.
        if (LossSinceMs < 0) { LossSinceMs = nowMs; Attempts = 0; }
        // Checked before counting, so with WindowMs 60000 a loss at 60000 ms after the first gives
        // up instead of retrying, and the stretch is cleared for next time.
        if (nowMs - LossSinceMs >= WindowMs) { Reset(); return new Verdict.GiveUp(reason); }
        Attempts++;
        return new Verdict.Reconnect(reason, Attempts);
    }

    /// <param name="coreDead">If set the worker has already died.</param>
    public Verdict Check(long nowMs, StreamState state, long sinceMs, long packets,
                         long lastPacketMs, string? coreDead)
    {
        string? problem = null;

        // A dead worker outranks every state check: it is reported whatever the state and elapsed
        // time.
        if (coreDead != null)
            problem = $"انقطع اتصال البث: {coreDead}";
        else
        {
            switch (state.Kind)
            {
                case StreamStateKind.Connecting:
                    // A negative sinceMs means no start time is known, so no timeout can fire.
                    if (sinceMs >= 0 && nowMs - sinceMs >= ConnectingLimitMs)
                        problem = $"ما رد البلايستيشن خلال {ConnectingLimitMs / 1000} ث";
                    break;

                case StreamStateKind.Reconnecting:
                    if (sinceMs >= 0 && nowMs - sinceMs >= RetryConnectingLimitMs)
                        problem = $"ما رد البلايستيشن خلال {RetryConnectingLimitMs / 1000} ث";
                    break;

                case StreamStateKind.Connected:
                    // No packet since connecting is timed from the state change; once packets
                    // exist the gap since the last one is timed instead.
                    if (packets == 0)
                    {
                        if (sinceMs >= 0 && nowMs - sinceMs >= NoVideoLimitMs)
                            problem = $"ما وصل فيديو خلال {NoVideoLimitMs / 1000} ث بعد الاتصال";
                    }
                    else
                    {
                        // Example: with NoVideoLimitMs 15000 and the last packet at 100000, a
                        // check at 115000 reports the stall.
                        if (lastPacketMs >= 0 && nowMs - lastPacketMs >= NoVideoLimitMs)
                        {
                            problem = $"توقف الفيديو {NoVideoLimitMs / 1000} ث";
                        }
                        else if (sinceMs >= 0 && nowMs - sinceMs >= 10000 &&
                                 lastPacketMs >= 0 && nowMs - lastPacketMs < 2000)
                        {
                            // Sustained flow: the broken stretch is over.
                            Reset();
                        }
                    }
                    // Healthy and unlisted states produce no problem and leave any open stretch
                    // untouched.
                    break;
            }
        }

        if (problem != null)
            return Lost(problem, nowMs);

        return Verdict.Nothing;
    }
}
