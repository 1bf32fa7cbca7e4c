using System;

namespace Dratafen.Engine;

/// Loss-rate weak network detector: each sample turns the cumulative lost count into a rate
/// per second; if that rate stays at or above `LossPerSecond` for `HoldMs` while the picture
/// is changing, the network is flagged weak. An unchanged picture forces the not-weak branch.
public sealed class WeakNetwork
{
    public double LossPerSecond { get; set; } = 2.0;
    public long HoldMs { get; set; } = 10_000;

    long _since = -1, _lastLost = -1, _lastMs = -1;
    public bool Weak { get; private set; }
    public double LastRate { get; private set; }

    public void Reset() { _since = -1; _lastLost = -1; _lastMs = -1; Weak = false; LastRate = 0; }

    /// One stats snapshot: cumulative lost count + whether the picture is moving.
    /// Returns the current weak verdict.
    public bool Feed(long nowMs, long lostTotal, bool pictureChanging)
    {
        var now = nowMs;
        // The first sample only seeds the baseline, and a clock that has not advanced leaves
        // LastRate unchanged, which avoids a divide by zero.
        if (_lastMs >= 0 && now > _lastMs)
            LastRate = Math.Max(0, lostTotal - _lastLost) * 1000.0 / (now - _lastMs);
        _lastMs = now;
        _lastLost = lostTotal;
        if (LastRate >= LossPerSecond && pictureChanging)
        {
            // The hold timer starts at the first bad sample and clears on any good or
            // still-picture sample.
            if (_since < 0) _since = now;
            Weak = now - _since >= HoldMs;
        }
        else { _since = -1; Weak = false; }
        return Weak;
    }
}
