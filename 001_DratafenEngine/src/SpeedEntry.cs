/*
 * Holds one diagnosed line's display time, its LineTiming record and the text that was read, and
 * Format turns them into a single readable line. Format walks the timing fields in a fixed order:
 * source, capture and wait, box, OCR, normalization, cache, server, TV send and total, then what
 * the viewer saw and trailing notes. Optional sections are appended only when their fields carry
 * values. Negative times mean a stage did not complete and print as a dash. Clock, Ms, Us, Area
 * and pm do the per-value formatting with invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Dratafen.Engine;

/// <summary>
/// One diagnosed line: when it was shown, its timing, and the text that
/// was read.
/// </summary>
public sealed class SpeedEntry
{
    /// <summary>
    /// Milliseconds since the Unix epoch when the line was shown; Clock renders it as a time of
    /// day.
    /// </summary>
    public readonly long AtEpochMs;
    public readonly LineTiming Timing;
    public readonly string Text;

    public SpeedEntry(long atEpochMs, LineTiming timing, string text)
    {
        AtEpochMs = atEpochMs;
        Timing = timing;
        Text = text;
    }

    internal static string Clock(long epochMs)
    {
        // Converted to the machine's local zone, and formatted with invariant culture so the
        // separators never follow the user's locale.
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToLocalTime();
        return dt.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Human-readable one-liner: when shown, source, and the cost of each
    /// stage. "–" means the stage didn't complete.
    /// </summary>
    public string Format()
    {
        var t = Timing;
        var clock = Clock(AtEpochMs);
        // Any source value not listed prints "?" instead of throwing.
        var src = t.Source switch
        {
            LineSource.CacheExact => "CACHE",
            LineSource.CacheFuzzy => "LOCAL-FUZZY",
            LineSource.Server => "SERVER",
            LineSource.ServerCached => "SRV-CACHE",
            LineSource.LiveUpdate => "LIVE",
            LineSource.Fingerprint => "SIG",
            LineSource.Pack => "PACK",
            _ => "?",
        };
        var sb = new StringBuilder($"{clock} {src}");
        sb.Append($" | cap {Ms(t.CaptureMs)}");
        sb.Append($" · wait {Ms(t.SeenToOcrStart)}");
        // The stable/queued detail appears only when the line was enqueued; the dropped-frame
        // count joins the same parenthesis only when it is positive.
        if (t.EnqueuedMs >= 0)
        {
            sb.Append(" (stable " + Ms(t.StableMs) + " queued " + Ms(t.QueuedMs) +
                      (t.ReplacedFrames > 0 ? $" · {t.ReplacedFrames} frames dropped)" : ")"));
        }

        if (t.BoxMs >= 0) sb.Append($" · box {t.BoxMs}");
        else sb.Append(" · NO BOX");
        if (t.Speculative) sb.Append(" · spec");
        if (t.SpecCorrected) sb.Append(" (corrected)");
        if (t.OcrCorrections.Count > 0)
            sb.Append(" · ocr corrected " + string.Join(", ", t.OcrCorrections));
        if (t.OcrStacked) sb.Append(" · ocr stacked");
        if (t.OcrPass != null) sb.Append($" · ocr {t.OcrPass}");
        if (t.ServerPending) sb.Append(" · server pending");
        if (t.OcrScore > 0) sb.Append(" · score " + Str.F(t.OcrScore, 2));
        if (t.SigDistance >= 0)
            sb.Append(" · sig " + Str.F(t.SigDistance, 2) + (t.SigMiss ? " MISS" : ""));
        sb.Append($" · ocr {Ms(t.OcrMs)}");
        if (t.OcrDetMs >= 0 || t.OcrRecMs >= 0) sb.Append($" (det {Ms(t.OcrDetMs)} rec {Ms(t.OcrRecMs)})");
        else if (t.OcrEngine != null) sb.Append($" ({t.OcrEngine})");
        // When a Trace is present the NormalizeMs slot is labelled "gate", otherwise "norm".
        sb.Append(t.Trace != null ? " · gate " + Ms(t.NormalizeMs) : " · norm " + Ms(t.NormalizeMs));
        sb.Append($" · cache {Ms(t.LookupMs)}");
        // The inner breakdown is shown only when LockWaitUs was measured; Us divides by 1000, so
        // 2500 µs is passed to Str.F as 2.5.
        if (t.LockWaitUs >= 0)
        {
            sb.Append($" (check {Us(t.CheckUs)} lock {Us(t.LockWaitUs)} lookup {Us(t.LookupInnerUs)}");
            if (t.GcMs >= 0) sb.Append($" gc {t.GcMs}");
            sb.Append(')');
        }

        if (t.TranslateMs >= 0)
        {
            sb.Append($" · server {Ms(t.TranslateMs)}");
            var parts = new List<string>();
            if (t.ServerMs is { } srv)
            {
                parts.Add($"srv {srv}");
                // Network time is the round trip minus the server's own time, e.g. TranslateMs 180
                // and ServerMs 120 give net 60; it is skipped when the server reports more than
                // the round trip.
                if (t.TranslateMs >= srv) parts.Add($"net {t.TranslateMs - srv}");
            }

            // A reused connection prints "warm", a new one its DNS and connect times.
            if (t.Net is { } nt)
                parts.Add(nt.ProtocolName + (nt.IpFamily != null ? " " + nt.IpFamily : "") +
                          (nt.Reused ? " warm" : $" new(dns {nt.DnsMs} conn {nt.ConnectMs})"));
            if (t.Net is { } net) parts.Add($"ttfb {net.TtfbMs}");
            if (parts.Count > 0) sb.Append(" (" + string.Join(" · ", parts) + ")");
        }

        sb.Append($" · tv {Ms(t.TvSendMs)}");
        sb.Append($" = {Ms(t.TotalMs)} ms");
        // The viewer section appears only if at least one of these four display timings was
        // recorded.
        if (t.ProvisionalShownMs >= 0 || t.FinalShownMs >= 0 || t.QuickMs >= 0 || t.DisplayMs >= 0)
        {
            // What the viewer saw: detect → show instant → swap in final
            // → (queue → tv) picture on screen.
            var seen = new List<string> { "detected " + Ms(t.OcrDoneMs - t.FirstSeenMs) };
            // The on-device time is added only when QuickMs is non-negative; a rejected quick
            // result is noted as having had English.
            seen.Add("instant " + Ms(t.ToProvisionalMs) +
                     (t.QuickMs < 0 ? "" : $" (on-device {t.QuickMs}{(t.QuickRejected ? ", had English: not shown" : "")})"));
            seen.Add("final " + Ms(t.ToFinalMs));
            if (t.QueueWaitMs > 0) seen.Add($"queue {t.QueueWaitMs}");
            if (t.DisplayMs >= 0) seen.Add($"on TV {t.DisplayMs}" + (t.Paired ? " (2 lines)" : ""));
            // When the TV actually drew it; a text mismatch is flagged.
            if (t.TvDrawnMs >= 0)
                seen.Add($"TV drew it at {t.TvDrawnMs}{(t.DrawnTextOk == false ? " (OTHER TEXT)" : "")}");
            // Only the first matching drop reason is reported, in this order of precedence.
            if (t.TooLate) seen.Add("too late (English gone > 0.3 s): dropped");
            else if (t.ReplacedBeforeShown) seen.Add("replaced before shown: dropped");
            else if (t.GaveUp) seen.Add("no Arabic: skipped");
            sb.Append(" | " + string.Join(" · ", seen));
        }

        // Text longer than 40 characters, as counted by Str.Count, becomes its first 39 plus an
        // ellipsis, so the quoted snippet is at most 40.
        sb.Append("  \"" + (Str.Count(Text) > 40 ? Str.Take(Text, 39) + "…" : Text) + "\"");
        if (t.Note != null) sb.Append($"  [{t.Note}]");
        if (t.Trace != null) sb.Append("  | " + t.Trace);
        // Geometry note, only when an ink or cover area is present.
        if (t.InkArea != null || t.CoverArea != null)
            sb.Append($"  | ink {Area(t.InkArea)} · ocr {Area(t.OcrArea)} · cover {Area(t.CoverArea)}");
        if (t.QuickRejectedText is { } qr)
            sb.Append($"  on-device had English: \"{Str.Take(qr, 60)}\"");
        if (t.QuickSuspect is { } qs) sb.Append($"  quick suspect: {qs}");
        return sb.ToString();
    }

    /// <summary>
    /// Zero prints as "0"; only negative values become the dash.
    /// </summary>
    private static string Ms(long v) => v >= 0 ? v.ToString(CultureInfo.InvariantCulture) : "–";
    private static string Us(long v) => v >= 0 ? Str.F(v / 1000.0, 1) : "–";

    private static string Area(TextArea? a)
    {
        if (a is not { } ta) return "–";
        // The rect list is added only when there are at least two rects.
        return B(ta.Box) + ((ta.Rects?.Count ?? 0) <= 1 ? "" : " [" + string.Join(" ", ta.Rects!.Select(B)) + "]");

        static string B(Box r) => $"{pm(r.X)},{pm(r.Y)},{pm(r.W)},{pm(r.H)}";
    }

    /// <summary>
    /// Each coordinate goes through Str.F with 3 as its second argument.
    /// </summary>
    internal static string pm(double v) => Str.F(v, 3);
}
