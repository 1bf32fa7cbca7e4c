/*
 * Collects speed and outcome diagnostics for translated lines and turns them into text reports.
 * Callers push per-line SpeedEntry records, rejected and filtered readings, events, gate results
 * and sample times, and bump the public counters; every list and the gate array are touched only
 * under one lock, and the reading and time lists are capped. AcceptanceLine, Summary and
 * BoxOnlyLines compute medians and high percentiles over what is kept, and Export joins those
 * reports with the raw lists into one text. When Sink is set, entries, events and filtered lines
 * also go to the run log as they arrive.
 */
namespace Dratafen.Engine;

public sealed class SpeedLog
{
    /// <summary>
    /// Cap for the entry, rejected and filtered lists only; the time lists and events have their
    /// own fixed limits.
    /// </summary>
    private readonly int _capacity;
    public long ReplacedFrames;       // OCR frames dropped for a newer frame of the same line
    public long SkippedPeriodic;       // periodic re-reads skipped
    public long SpeculativeHits;       // speculative first-frame reads that made the stable read unnecessary
    public long FadeOuts;               // lines that ended as already-faded text
    /// <summary>
    /// Printed by Summary as reads held for a fade-in.
    /// </summary>
    public long FadeWaits;
    public long Rereads;                // stable reads after the speculative one
    public long BoxesSent;              // empty boxes sent
    /// <summary>
    /// Summary prints the detector line only when DetRequested is above zero, and adds
    /// DetUnavailable and DetConsole to it only when they are non-zero.
    /// </summary>
    public long DetRequested, DetConfirmed, DetRefused, DetStale,
                DetUnavailable, DetConsole;       // refused: no detected text / line gone / no detector / console screen
    /// <summary>
    /// Trimmed to the newest 500 by DetMs and read through Pct for the p50/p95 in Summary.
    /// </summary>
    private readonly List<long> _detTimes = new();// detector time per candidate
    public long TextStableReads;                           // reads counted as text-stable by the read gate
    public long ConfirmWaits;           // stable reads that had to wait for a second, confirming read
    public long AccuratePasses;          // passes that ran the accurate preset
    public long AccurateCorrections;     // accurate text that differed from the fast read
    public long OffBandScans;            // text found outside the dialogue band by a full-frame scan
    private readonly List<long> _offBandTimes = new();                          // OCR time of those full-frame scans
    /// <summary>
    /// Indexed by Gate as speculative*0-or-2 plus passed*1, so slot 0 is speculative fail, 1
    /// speculative pass, 2 stable fail and 3 stable pass.
    /// </summary>
    private long[] _gateCounts = new long[4];      // [spec pass, spec fail, stable pass, stable fail]
    public ILog? Sink { get; set; }    // the run log also gets each entry, event and filtered line
    /// <summary>
    /// Guards every list and the gate array; the public counters are only reset and read under it,
    /// by Clear and the report methods.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// One pair per distinct reason in first-seen order, with no cap, so it grows with the number
    /// of different reasons.
    /// </summary>
    private readonly List<(string Why, int N)> _boxOnlyWhy = new();
    private readonly List<long> _boxOnlyMs = new();     // visible-ms of empty boxes
    private readonly List<SpeedEntry> _entries = new();
    /// <summary>
    /// Newest first and capped at _capacity, the same as _filtered below.
    /// </summary>
    private readonly List<(long At, string Text, string Reason)> _rejected = new();
    private readonly List<(long At, string Text, string Reason)> _filtered = new();
    /// Bounded: old events drop.
    private readonly List<string> _events = new();

    /// Lines whose first Arabic took longer than this count as slow.
    public const long AcceptanceMs = 300;

    /// <summary>
    /// With capacity 0, every Add, AddRejected and AddFiltered leaves its list empty, because the
    /// trim loop removes what was just inserted.
    /// </summary>
    public SpeedLog(int capacity = 200)
    {
        _capacity = capacity;
    }

    /// Counts an empty box the overlay drew, by reason.
    public void BoxOnly(string why)
    {
        lock (_lock)
        {
            // A linear search is used because there are only a few distinct reasons; value tuples
            // in a list can't be changed in place, so a hit is replaced with a new pair carrying
            // N+1.
            var i = _boxOnlyWhy.FindIndex(x => x.Why == why);
            if (i >= 0)
            {
                _boxOnlyWhy[i] = (why, _boxOnlyWhy[i].N + 1);
            }
            else
            {
                _boxOnlyWhy.Add((why, 1));
            }
        }
    }

    /// Visible time of one empty box; the last 500 are kept.
    public void BoxOnlyVisible(long ms)
    {
        lock (_lock)
        {
            _boxOnlyMs.Add(ms);
            // Removing from the front drops the oldest and keeps arrival order.
            if (_boxOnlyMs.Count > 500)
            {
                _boxOnlyMs.RemoveAt(0);
            }
        }
    }


    /// One detector time; the last 500 are kept.
    public void DetMs(long ms)
    {
        lock (_lock)
        {
            _detTimes.Add(ms);
            if (_detTimes.Count > 500)
            {
                _detTimes.RemoveAt(0);
            }
        }
    }


    /// <summary>
    /// A rolling window like DetMs, but it keeps only the newest 200 full-frame scan times.
    /// </summary>
    public void OffBandMs(long ms)
    {
        lock (_lock)
        {
            _offBandTimes.Add(ms);
            if (_offBandTimes.Count > 200)
            {
                _offBandTimes.RemoveAt(0);
            }
        }
    }

    /// One read's outcome at the acceptance gate: `speculative` is true for a read
    /// taken from a single frame that may still be animating.
    public void Gate(bool speculative, bool passed)
    {
        lock (_lock)
        {
            // A speculative pass adds to slot 0+1=1 and a stable fail to slot 2+0=2; Summary reads
            // the pass counts from slots 1 and 3.
            _gateCounts[(speculative ? 0 : 2) + (passed ? 1 : 0)]++;
        }
    }

    /// English the worker saw but nobody showed, and why.
    public void AddRejected(long atEpochMs, string text, string reason)
    {
        lock (_lock)
        {
            // Inserting at 0 keeps newest first, so the trim below drops the oldest from the end.
            _rejected.Insert(0, (atEpochMs, text, reason));
            while (_rejected.Count > _capacity)
            {
                _rejected.RemoveAt(_rejected.Count - 1);
            }
        }
    }

    /// Keeps the last 20 events.
    public void AddEvent(string text)
    {
        lock (_lock)
        {
            // Unlike the other lists, events stay oldest first, and the trim removes from the
            // front.
            _events.Add(text);
            while (_events.Count > 20)
            {
                _events.RemoveAt(0);
            }
        }
        // Called after the lock is released, so writing to the run log never holds up other
        // callers.
        Sink?.Speed("event: " + text);
    }


    public List<(long At, string Text, string Reason)> RejectedNewestFirst()
    {
        // ToList copies under the lock, so the caller can iterate the copy while other threads
        // keep adding.
        lock (_lock) { return _rejected.ToList(); }
    }

    /// What the text filter dropped.
    public void AddFiltered(long atEpochMs, string text, string reason)
    {
        lock (_lock)
        {
            _filtered.Insert(0, (atEpochMs, text, reason));
            while (_filtered.Count > _capacity)
            {
                _filtered.RemoveAt(_filtered.Count - 1);
            }
        }
        Sink?.Speed($"text filter: {reason}  \"{Str.Take(text, 60)}\"");
    }

    public List<(long At, string Text, string Reason)> FilteredNewestFirst()
    {
        lock (_lock) { return _filtered.ToList(); }
    }

    /// <summary>
    /// Each new entry goes to the front; once the list is longer than _capacity, the oldest entries
    /// are cut from the end.
    /// </summary>
    public void Add(SpeedEntry e)
    {
        lock (_lock)
        {
            _entries.Insert(0, e);
            while (_entries.Count > _capacity)
            {
                _entries.RemoveAt(_entries.Count - 1);
            }
        }
        Sink?.Speed(e.Format());   // one line in the run log per entry
    }

    public List<SpeedEntry> NewestFirst()
    {
        lock (_lock) { return _entries.ToList(); }
    }

    public void Clear()
    {
        lock (_lock)
        {
            // Resets every list, counter and the gate array, but keeps Sink and _capacity.
            _entries.Clear(); _rejected.Clear(); _filtered.Clear(); _events.Clear();
            ReplacedFrames = 0; SkippedPeriodic = 0; SpeculativeHits = 0;
            ConfirmWaits = 0; AccuratePasses = 0; AccurateCorrections = 0;
            FadeOuts = 0; FadeWaits = 0; Rereads = 0; TextStableReads = 0;
            _gateCounts = new long[4]; OffBandScans = 0; _offBandTimes.Clear(); _boxOnlyWhy.Clear(); BoxesSent = 0; _boxOnlyMs.Clear(); DetRequested = DetConfirmed = DetRefused = DetStale = DetUnavailable = DetConsole = 0; _detTimes.Clear();
        }
    }

    /// <summary>
    /// Returns "median / p95" over the non-negative values, or a dash when none are left.
    /// </summary>
    private static string Pct(IEnumerable<long> vals)
    {
        // Negative values mean unset timings and are dropped before sorting.
        var a = vals.Where(x => x >= 0).OrderBy(x => x).ToList();
        if (a.Count == 0)
        {
            return "–";
        }

        // Lower-index percentiles: with 10 values, (9)/2=4 and (9*95)/100=8, so the 5th and 9th
        // smallest are shown.
        return $"{a[(a.Count - 1) / 2]} / {a[((a.Count - 1) * 95) / 100]}";
    }

    /// The line's first-Arabic time, from whichever path delivered it. -1 when
    /// neither time is set.
    private static long FirstArabicMs(LineTiming t)
    {
        // For example, provisional 180 and final 420 give 180, and provisional -1 with final 420
        // gives 420.
        var vals = new[] { t.ToProvisionalMs, t.ToFinalMs }.Where(x => x >= 0).ToList();
        return vals.Count == 0 ? -1 : vals.Min();
    }

    public string AcceptanceLine()
    {
        lock (_lock)
        {
            // Entries with no first-Arabic time at all are left out of both the percentiles and
            // the line count.
            var total = _entries.Select(e => FirstArabicMs(e.Timing)).Where(x => x >= 0)
                .OrderBy(x => x).ToList();
            if (total.Count == 0)
            {
                return "no line shown yet";
            }
            // Only times strictly above 300 count as slow, so exactly 300 ms passes.
            var slow = total.Count(x => x > AcceptanceMs);
            // With 11 times, p50 is index 5, p90 is index (10*90)/100=9, and max is the last
            // element of the sorted list.
            return $"p50 {total[(total.Count - 1) / 2]} · p90 {total[((total.Count - 1) * 90) / 100]} · " +
                   $"max {total[^1]} ms · {slow} of {total.Count} lines over {AcceptanceMs} ms";
        }
    }

    public List<string> Summary()
    {
        lock (_lock)
        {
            // An empty report comes back when there are no entries, rejected or filtered readings
            // or events and ReplacedFrames is zero.
            if (_entries.Count == 0 && _rejected.Count == 0 && _filtered.Count == 0
                && _events.Count == 0 && ReplacedFrames == 0)
            {
                return new();
            }

            var lines = new List<string>();
            var firsts = _entries.Select(e => FirstArabicMs(e.Timing)).Where(x => x >= 0)
                .OrderBy(x => x).ToList();
            if (firsts.Count > 0)
            {
                // The same first-Arabic figures as AcceptanceLine, so the two must agree for the
                // same data.
                lines.Add($"English → Arabic on TV: p50 {firsts[(firsts.Count - 1) / 2]} · " +
                          $"p90 {firsts[((firsts.Count - 1) * 90) / 100]} · max {firsts[^1]} ms · " +
                          $"{firsts.Count(x => x > AcceptanceMs)} of {firsts.Count} lines over {AcceptanceMs} ms");
            }
            if (ConfirmWaits > 0 || AccuratePasses > 0)
            {
                lines.Add($"text stability: {ConfirmWaits} first reads waited for a confirming read · " +
                          $"accurate passes {AccuratePasses}, corrected the fast read " +
                          $"{AccurateCorrections}");
            }
            foreach (var ev in _events)
            {
                lines.Add("event: " + ev);
            }
            // Two views of the same entries: lines answered without the server,
            // and lines the server translated.
            foreach (var (name, rows) in new[]
            {
                ("cache", _entries.Where(e => e.Timing.TranslateMs < 0).ToList()),
                ("server", _entries.Where(e => e.Timing.TranslateMs >= 0).ToList()),
            })
            {
                // A group with no rows prints nothing, not even a count line.
                if (rows.Count == 0)
                {
                    continue;
                }
                // Entries with a negative TranslateMs go to the cache group and the rest to the
                // server group, so each entry counts in exactly one of them.
                lines.Add($"{name} lines: {rows.Count} · total p50/p95 {Pct(rows.Select(e => e.Timing.TotalMs))} ms");
                var by = "  cap " + Pct(rows.Select(e => e.Timing.CaptureMs)) +
                         " · wait " + Pct(rows.Select(e => e.Timing.SeenToOcrStart));
                // Each sub-breakdown in brackets is added only when at least one row has that
                // timing set, which keeps the line short when a stage is not measured.
                if (rows.Any(e => e.Timing.EnqueuedMs >= 0))
                {
                    by += $" (stable {Pct(rows.Select(e => e.Timing.StableMs))} · " +
                          $"queued behind OCR {Pct(rows.Select(e => e.Timing.QueuedMs))})";
                }
                by += " · ocr " + Pct(rows.Select(e => e.Timing.OcrMs));
                if (rows.Any(e => e.Timing.OcrDetMs >= 0))
                {
                    by += $" (det {Pct(rows.Select(e => e.Timing.OcrDetMs))} rec {Pct(rows.Select(e => e.Timing.OcrRecMs))})";
                }
                by += " · cache " + Pct(rows.Select(e => e.Timing.LookupMs));
                if (rows.Any(e => e.Timing.LockWaitUs >= 0))
                {
                    by += $" (lock µs {Pct(rows.Select(e => e.Timing.LockWaitUs))} · " +
                          $"lookup µs {Pct(rows.Select(e => e.Timing.LookupInnerUs))} · " +
                          $"check µs {Pct(rows.Select(e => e.Timing.CheckUs))})";
                }
                // ServerMs is nullable; a missing value becomes -1 so that Pct drops it.
                if (name == "server")
                {
                    by += $" · server {Pct(rows.Select(e => e.Timing.TranslateMs))} " +
                          $"(srv {Pct(rows.Select(e => e.Timing.ServerMs ?? -1L))})";
                }
                by += " · tv " + Pct(rows.Select(e => e.Timing.TvSendMs));
                lines.Add(by);
            }
            if (ReplacedFrames > 0 || SkippedPeriodic > 0)
            {
                lines.Add($"OCR frames dropped for a newer frame of the same line: {ReplacedFrames} · " +
                          $"periodic re-reads skipped: {SkippedPeriodic}");
            }
            if (SpeculativeHits > 0)
            {
                lines.Add($"speculative first-frame reads that made the stable read unnecessary: {SpeculativeHits}");
            }
            if (_gateCounts.Sum() > 0)
            {
                // Each pass count is shown against its own pass-plus-fail total, for example
                // speculative passed 7/10 when slot 1 is 7 and slot 0 is 3.
                lines.Add($"read gate: speculative passed {_gateCounts[1]}/{_gateCounts[0] + _gateCounts[1]} · " +
                          $"stable passed {_gateCounts[3]}/{_gateCounts[2] + _gateCounts[3]} · stable re-reads {Rereads} · " +
                          $"reads held for a fade-in {FadeWaits} · fade-outs {FadeOuts} · text-stable reads {TextStableReads}");
            }
            // early-box diagnostics: how the detector behind the empty box fared
            if (DetRequested > 0)
            {
                lines.Add($"early box: detector confirmed {DetConfirmed} of {DetRequested} candidates · " +
                          $"refused (no text) {DetRefused} · line gone first {DetStale}" +
                          (DetUnavailable > 0 ? $" · no detector {DetUnavailable}" : "") +
                          (DetConsole > 0 ? $" · console screen {DetConsole}" : "") +
                          $" · det p50/p95 {Pct(_detTimes)} ms");
            }
            if (OffBandScans > 0)
            {
                lines.Add($"text outside the band: {OffBandScans} full-frame scans, OCR p50/p95 {Pct(_offBandTimes)} ms");
            }
            // Entries that gave up are not counted, so the figure covers only lines that had no
            // early box for another reason.
            var noDraw = _entries.Count(e => e.Timing.BoxMs < 0 && !e.Timing.GaveUp);
            if (_entries.Count > 0)
            {
                lines.Add($"lines without an early box: {noDraw}/{_entries.Count}");
            }
            var roughCount = _entries.Count(e => e.Timing.QuickSuspect is not null);
            if (roughCount > 0)
            {
                lines.Add($"on-device translations with a non-Arabic word (shown anyway): {roughCount}");
            }
            // Menu readings are counted here and again in the per-reason totals of the next line.
            var menuCount = _rejected.Count(r => r.Reason == "menu");
            if (menuCount > 0)
            {
                lines.Add($"menu/UI text, not translated: {menuCount} readings");
            }
            if (_rejected.Count > 0)
            {
                // CountBy keeps reasons in the order of first appearance, and because _rejected is
                // newest first, the reason seen most recently comes first.
                lines.Add($"not English, not shown: {_rejected.Count} readings ({string.Join(" · ", CountBy(_rejected).Select(c => $"{c.Reason} {c.Count}"))})");
            }
            if (_filtered.Count > 0)
            {
                lines.Add($"text filter: {_filtered.Count} lines dropped ({string.Join(" · ", CountBy(_filtered).Select(c => $"{c.Reason} {c.Count}"))})");
            }
            var packCount = _entries.Count(e => e.Timing.Source == LineSource.Pack);
            if (packCount > 0)
            {
                lines.Add($"pack hits (professional translation, shown as final): {packCount}");
            }
            var fuzzyCount = _entries.Count(e => e.Timing.Source == LineSource.CacheFuzzy);
            if (fuzzyCount > 0)
            {
                lines.Add($"local fuzzy matches (cache / prefetched next lines, no server wait): {fuzzyCount}");
            }
            // TooLate entries are left out here and counted on their own below, so a line replaced
            // too late is not counted twice.
            var cancelled = _entries.Count(e => e.Timing.ReplacedBeforeShown && !e.Timing.TooLate);
            if (cancelled > 0)
            {
                lines.Add($"lines replaced in place before their Arabic went up (dropped, never stacked): {cancelled}");
            }
            var late = _entries.Count(e => e.Timing.TooLate);
            if (late > 0)
            {
                lines.Add($"lines whose Arabic was ready > 1.5 s after their English left (dropped): {late}");
            }
            // Entries that were replaced before showing are left out, so they count in the
            // cancelled line and not in this one.
            var unshown = _entries.Count(e => e.Timing.GaveUp && !e.Timing.ReplacedBeforeShown);
            if (unshown > 0)
            {
                lines.Add($"no Arabic in time (skipped, English left visible): {unshown}");
            }
            var unapplied = _entries.Count(e => e.Timing.QuickRejected);
            if (unapplied > 0)
            {
                lines.Add($"on-device translations with English left in them (not shown): {unapplied}");
            }
            // Only entries whose empty box was actually sent are included, and the line shows how
            // many there were.
            var noEmpty = _entries.Where(e => e.Timing.BoxMs >= 0).ToList();
            if (noEmpty.Count > 0)
            {
                lines.Add($"English seen → empty box sent p50/p95: {Pct(noEmpty.Select(e => e.Timing.BoxMs))} ms ({noEmpty.Count} lines)");
            }
            // Only entries that reached the TV through either path are included; Paired counts
            // lines shown together with another.
            var shownLines = _entries.Where(e => e.Timing.ProvisionalShownMs >= 0 || e.Timing.FinalShownMs >= 0).ToList();
            if (shownLines.Count > 0)
            {
                lines.Add($"seen → TV p50/p95: instant {Pct(shownLines.Select(e => e.Timing.ToProvisionalMs))} · " +
                          $"final {Pct(shownLines.Select(e => e.Timing.ToFinalMs))} · " +
                          $"queue {Pct(shownLines.Select(e => e.Timing.QueueWaitMs))} · " +
                          $"on TV {Pct(shownLines.Select(e => e.Timing.DisplayMs))} ms · " +
                          $"2 lines together: {shownLines.Count(e => e.Timing.Paired)}");
            }
            return lines;
        }
    }

    /// <summary>
    /// Counts by linear search over the distinct reasons, returning (reason, count) pairs in the
    /// order each reason first appears in xs.
    /// </summary>
    private static List<(string Reason, int Count)> CountBy(List<(long At, string Text, string Reason)> xs)
    {
        var counts = new List<(string, int)>();
        foreach (var r in xs)
        {
            var i = counts.FindIndex(c => c.Item1 == r.Reason);
            if (i >= 0)
            {
                counts[i] = (r.Reason, counts[i].Item2 + 1);
            }
            else
            {
                counts.Add((r.Reason, 1));
            }
        }
        return counts;
    }

    /// Empty-box diagnostics; Export puts them first.
    public List<string> BoxOnlyLines()
    {
        lock (_lock)
        {
            // nb is the total of all empty-box reasons, shown against BoxesSent, which callers
            // bump separately.
            var nb = _boxOnlyWhy.Sum(x => x.N);
            // Unlike Pct, negative values are not filtered out here, and an empty list shows "– /
            // –".
            var vms = _boxOnlyMs.OrderBy(x => x).ToList();
            return new()
            {
                $"box-only: {nb}/{BoxesSent} boxes" +
                    (nb > 0 ? " (" + string.Join(" · ", _boxOnlyWhy.Select(x => $"{x.Why} {x.N}")) + ")" : ""),
                $"box-only visible ms p50/p95: {(vms.Count == 0 ? "– / –" :
                    $"{vms[(vms.Count - 1) / 2]} / {vms[((vms.Count - 1) * 95) / 100]}")} ({vms.Count} empty boxes)"
            };
        }
    }

    /// Summary plus the full list, newest first — what a bug report carries.
    public string Export(string header)
    {
        // Each section takes its own snapshot under the lock, so an entry added between two calls
        // can appear in one section but not in another.
        var sb = new System.Text.StringBuilder(header + "\n");
        foreach (var line in BoxOnlyLines()) { sb.Append(line).Append('\n'); }
        foreach (var line in Summary()) { sb.Append(line).Append('\n'); }
        sb.Append('\n');
        // The raw entries follow a blank line after the reports, newest first, one formatted line
        // per entry.
        foreach (var e in NewestFirst()) { sb.Append(e.Format()).Append('\n'); }
        var rejected = RejectedNewestFirst();
        if (rejected.Count > 0)
        {
            sb.Append("\nNot English (never translated or shown):\n");
            foreach (var (at, text, reason) in rejected)
            {
                // Each rejected reading is written with its clock time, its reason and its text in
                // quotes, newest first.
                sb.Append($"{SpeedEntry.Clock(at)} {reason}  \"{Str.Take(text, 60)}\"\n");
            }
        }
        var filtered = FilteredNewestFirst();
        if (filtered.Count > 0)
        {
            sb.Append("\nText filter (dropped, never translated or shown):\n");
            foreach (var (at, text, reason) in filtered)
            {
                sb.Append($"{SpeedEntry.Clock(at)} {reason}  \"{Str.Take(text, 60)}\"\n");
            }
        }
        return sb.ToString();
    }
}
