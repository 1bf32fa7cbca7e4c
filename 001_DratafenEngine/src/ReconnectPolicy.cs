using System;

namespace Dratafen.Engine;

/// Reconnect policy after a connection drops: keep attempting for a window before giving up,
/// with a fixed gap between attempts.
public sealed class ReconnectPolicy
{
    /// Outage time after which recovery is given up.
    public long WindowMs { get; set; } = 60_000;

    /// Gap handed out before each next attempt.
    public long RetryEveryMs { get; set; } = 3_000;

    /// Start of the current outage, or -1 when none is tracked.
    public long SinceMs { get; private set; } = -1;

    /// Consecutive failed attempts in this outage.
    public int Attempts { get; private set; }

    /// True while an outage recovery is being tracked.
    public bool Active => SinceMs >= 0;

    public void End() { SinceMs = -1; Attempts = 0; }

    /// After a failed attempt that ended at `now`: either wait `InMs` then start the next
    /// attempt (`Retry`), or give up because the outage window has elapsed (`GiveUp`).
    /// The outage clock starts at the first failure.
    public Next NextAt(long now)
    {
        // Attempts restarts with each new outage, so a caller must call End after a success or the
        // old outage clock keeps running.
        if (SinceMs < 0) { SinceMs = now; Attempts = 0; }   // first failed attempt: outage clock starts here
        // The elapsed time is captured before End clears SinceMs. Giving up also resets the
        // policy, so the next failure starts a new outage.
        if (now - SinceMs >= WindowMs) { var after = now - SinceMs; End(); return new Next.GiveUp(after); }
        Attempts++;
        return new Next.Retry(RetryEveryMs, Attempts);
    }

    public abstract record Next
    {
        /// Wait InMs, then start the next attempt.
        public sealed record Retry(long InMs, int Attempt) : Next;
        public sealed record GiveUp(long AfterMs) : Next;
    }

    /// The console is busy serving another client, judged from the quit text.
    public static bool ConsoleBusy(string quitText)
    {
        var low = quitText != null ? Str.Lower(quitText) : null;
        // The check is case-insensitive because it matches on the lowered text, and null quit text
        // counts as not busy.
        return low != null && (low.Contains("in use", StringComparison.Ordinal) || low.Contains("0x80108b10", StringComparison.Ordinal));
    }
}
