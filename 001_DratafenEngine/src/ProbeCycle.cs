/*
 * Decides when to run recognition on a caption region from cheap frame hashes. ProbeHash reduces a
 * rectangle of packed RGB pixels to an FNV-style hash of an 8×32 grid of bright or dark cells.
 * ProbeScheduler compares successive hashes and fires on a change when the region is not animating
 * and enough time has passed, or on a periodic recheck; each firing records its time and hash.
 */
using System;

namespace Dratafen.Engine;

/// <summary>Change->debounce->OCR scheduling for one CC region.</summary>
public static class ProbeHash
{
    public const ulong FnvOffset = 14695981039346656037UL, FnvPrime = 1099511628211UL;
    public const int Rows = 8, Cols = 32, BrightLuma = 180;

    public static int Luma(int c)
    {
        int r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
        // The weights add up to 256, so the shift divides by 256 and pure white 0xFFFFFF gives
        // 255.
        return (77 * r + 150 * g + 29 * b) >> 8;
    }

    /// <summary>
    /// Samples every second row and column; a cell is bright when at least 10% of its samples reach
    /// BrightLuma, for example 4 of 40. Cells outside the image, or empty because the box is
    /// narrower than the grid, fold in a 0 bit.
    /// </summary>
    public static ulong Hash(int[] px, int w, int h, int x0, int y0, int x1, int y1)
    {
        var hash = FnvOffset;
        int bw = Math.Max(1, x1 - x0), bh = Math.Max(1, y1 - y0);
        for (int row = 0; row < Rows; row++)
        {
            int ry0 = y0 + row * bh / Rows, ry1 = y0 + (row + 1) * bh / Rows;
            for (int col = 0; col < Cols; col++)
            {
                int rx0 = x0 + col * bw / Cols, rx1 = x0 + (col + 1) * bw / Cols;
                int total = 0, bright = 0;
                for (int y = ry0; y < ry1 && y < h; y += 2)
                    for (int x = rx0; x < rx1 && x < w; x += 2)
                    {
                        total++;
                        if (Luma(px[y * w + x]) >= BrightLuma) bright++;
                    }
                ulong bit = total > 0 && bright * 10 >= total ? 1UL : 0UL;
                hash = (hash ^ bit) * FnvPrime;
            }
        }
        return hash;
    }
}

public sealed class ProbeScheduler
{
    public readonly CaptionGateTimings T;
    public int ChangingRun { get; private set; }
    public bool Animated => ChangingRun > T.AnimatedProbes;
    public int Triggers { get; private set; }
    public int Rechecks { get; private set; }
    public int AnimatedSkips { get; private set; }

    private ulong? _lastHash, _lastTriggerHash;
    private long _lastTriggerMs = -1, _lastOcrStartMs = -1;

    public ProbeScheduler(CaptionGateTimings t = null) => T = t ?? CaptionGateTimings.Ps;

    public bool Feed(ulong hash, long now, bool ocrBusy)
    {
        // ChangingRun is updated before the busy checks, so runs of animation are tracked on every
        // frame, not only on frames that could trigger.
        bool changedNow = _lastHash.HasValue && hash != _lastHash.Value;
        ChangingRun = changedNow ? ChangingRun + 1 : 0;
        _lastHash = hash;

        if (ocrBusy) return false;
        if (_lastOcrStartMs >= 0 && now - _lastOcrStartMs < T.OcrMinGapMs) return false;

        // A change is measured against the hash at the last trigger, so a caption that flickers
        // and returns to the triggered state does not fire.
        bool changedTrigger = _lastTriggerHash.HasValue && hash != _lastTriggerHash.Value;
        long gap = _lastTriggerMs < 0 ? long.MaxValue : now - _lastTriggerMs;
        bool trigger = false;
        // On the first feed there is no trigger hash, but the infinite gap exceeds RecheckMs, so
        // the first call fires as a recheck. Changes held back by animation or a short gap fire at
        // the next recheck and are counted as AnimatedSkips.
        if (changedTrigger && !Animated && gap >= T.MinTriggerGapMs) { trigger = true; Triggers++; }
        else if (gap >= T.RecheckMs) { trigger = true; if (changedTrigger) AnimatedSkips++; else Rechecks++; }

        if (trigger)
        {
            _lastTriggerMs = now;
            _lastOcrStartMs = now;
            _lastTriggerHash = hash;
        }
        return trigger;
    }

    public void OcrStarted(long now) => _lastOcrStartMs = now;
}
