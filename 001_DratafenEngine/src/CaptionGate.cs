namespace Dratafen.Engine;

/// <summary>A live caption gate: turns noisy repeated reads into settled captions.
/// Push timestamped reads; pull settled events. Events come out once, in order:
/// Accept(text, kind, dwell…), Gone(after).</summary>
public sealed class CaptionGate
{
    public readonly CaptionGateTimings T;

    public CaptionGate(CaptionGateTimings? t = null) { T = t ?? CaptionGateTimings.Ps; }

    /// <summary>The line on screen, with its vital signs. Settled when <c>Accept</c> fires.</summary>
    public readonly record struct Read(string Text, float ConfMin, float ConfMean, long At);

    /// <summary>What the gate announces.</summary>
    public abstract record Event
    {
        /// <summary>A line has settled and should be shown. <see cref="Kind"/> says why it was
        /// chosen.</summary>
        public sealed record Accept(string Text, string Kind, long DwellMs, int Reads, long FirstReadMs) : Event;

        /// <summary>The line left the frame. <see cref="AfterMs"/> is how long it had been absent.</summary>
        public sealed record Gone(long AfterMs) : Event;
    }

    string? _shown;                       // what is on screen now
    float _shownConf;
    long _shownAt = -1;
    long _lastSeenMs = -1;                // last frame the shown line (or a variant of it) appeared
    sealed record Cand(string Text, string Kind, long Dwell, long Since, long FirstRead, long LastRead, int Reads, float Conf);
    Cand? _cand;

    public string? Shown => _shown;
    public float ShownConf => _shownConf;
    public long ShownAt => _shownAt;
    public string? Pending => _cand?.Text;
    public string? PendingKind => _cand?.Kind;
    public long LastSeenMs => _lastSeenMs;

    // ---- engine's own timing -- how often the platform has run the capture
    readonly List<long> _readTimes = new();

    /// <summary>Median inter-step gap over the last nine steps -- a rate, so a run of thin gaps
    /// can't drag it down. -1 until there are two steps.
    ///
    /// This is the engine's own timing, measured rather than taken from a frame rate.</summary>
    public long CadenceMs
    {
        get
        {
            // Two reads give one gap. Fewer than two means no rate yet, so callers fall back to
            // the fixed timings.
            if (_readTimes.Count < 2) return -1;
            var gaps = _readTimes.Skip(1).Zip(_readTimes, (a, b) => a - b).OrderBy(g => g).ToList();
            // Upper median of the sorted gaps. With gaps 30, 40 and 200 it returns 40, so one slow
            // step does not move the rate.
            return gaps[gaps.Count / 2];
        }
    }

    /// <summary>The rule-1 window for the current rate: at least <see cref="CaptionGateTimings.WindowShortMs"/>,
    /// or a fixed multiple of the measured cadence where the grabber is slower.</summary>
    public long WindowShortMs => CadenceMs >= 0
        ? Math.Max(T.WindowShortMs, (long)(CadenceMs * T.WindowShortCadence))
        : T.WindowShortMs;

    /// <summary>The widest the rule-1 window is ever stretched to.</summary>
    public long WindowLongMs => CadenceMs >= 0
        ? Math.Max(T.WindowLongMs, (long)(CadenceMs * T.WindowLongCadence))
        : T.WindowLongMs;

    /// <summary>Dwell for a variant: a fixed multiple of the measured cadence, clamped.</summary>
    long VariantDwell => CadenceMs >= 0
        ? Num.Clamp((long)(CadenceMs * T.WindowShortCadence), T.VariantMinMs, T.VariantMaxMs)
        : T.VariantMinMs;

    public void Reset()
    { _shown = null; _shownAt = -1; _lastSeenMs = -1; _cand = null; _readTimes.Clear(); }

    public List<Event> Feed(Read r)
    {
        var outs = new List<Event>();
        var text = r.Text.Trim();
        // A blank read drops the pending candidate but does not count as a step, so blank frames
        // never enter the cadence. It also leaves _lastSeenMs alone, so the shown line ages toward
        // Gone.
        if (text.Length == 0) { _cand = null; return outs; }
        _readTimes.Add(r.At);
        // Keeps at most nine timestamps, which gives at most eight gaps for the median.
        if (_readTimes.Count > 9) _readTimes.RemoveAt(0);
        if (_shown is not null && CatNormalize.Equal(text, _shown))
        {
            // the same line as what is on screen -- reset only, nothing changes.
            _lastSeenMs = r.At;
            // Seeing the shown line again discards any competing candidate, so a flicker of other
            // text must start its dwell over.
            _cand = null;
            return outs;
        }
        if (_cand is { } c)
        {
            if (CatNormalize.Equal(text, c.Text))                                    // same candidate
                _cand = c with { Reads = c.Reads + 1, LastRead = r.At, Conf = Math.Max(c.Conf, r.ConfMean) };
            else if (TextShape.Extends(text, c.Text) && r.At - c.LastRead <= T.ExtendsWithinMs)
                _cand = new Cand(text, "growing", T.GrowingMs, r.At, c.FirstRead, r.At, 1, r.ConfMean);
            else if (Str.Count(c.Text) >= T.LongLineChars && TextShape.Levenshtein(text, c.Text) <= 2)
                _cand = new Cand(text, "small edit, long line", T.SmallEditLongLineMs, r.At, c.FirstRead, r.At, 1, r.ConfMean);
            else if (TextShape.OneWordDifferent(text, c.Text))
                _cand = new Cand(text, "one-word edit", T.OneWordEditMs, r.At, c.FirstRead, r.At, 1, r.ConfMean);
            else
                _cand = NewCandidate(text, r);
        }
        else
        {
            _cand = NewCandidate(text, r);
        }
        // a variant counts as the source alive
        if (_shown is not null && _cand?.Kind is "variant" or "higher confidence")
            _lastSeenMs = r.At;
        outs.AddRange(Accept(r.At));
        return outs;
    }

    Cand NewCandidate(string text, Read r)
    {
        if (_shown is not null && TextShape.IsVariant(text, _shown))
        {
            // Needs both a high minimum and a mean above the shown confidence plus the gain. A
            // single weak glyph then blocks a re-accept.
            if (r.ConfMin >= T.HigherConfidenceMin && r.ConfMean >= _shownConf + T.HigherConfidenceGain)
                return new Cand(text, "higher confidence", T.HigherConfidenceMs, r.At, r.At, r.At, 1, r.ConfMean);
            return new Cand(text, "variant", VariantDwell, r.At, r.At, r.At, 1, r.ConfMean);
        }
        if (TextShape.CompleteSentence(text, T))
            return new Cand(text, "complete sentence", T.CompleteSentenceMs, r.At, r.At, r.At, 1, r.ConfMean);
        if (_shown is null)
            return new Cand(text, "nothing shown", Math.Max(T.NothingShownMs, T.StableMs), r.At, r.At, r.At, 1, r.ConfMean);
        return new Cand(text, "new line", Math.Max(T.NewLineMs, T.StableMs), r.At, r.At, r.At, 1, r.ConfMean);
    }

    List<Event> Accept(long now)
    {
        if (_cand is not { } c) return new List<Event>();
        var dwell = now - c.Since;
        // settled once the dwell has passed, or once repeated reads span the long window
        if (!(dwell >= c.Dwell || (c.Reads >= 2 && now - c.FirstRead >= WindowLongMs))) return new List<Event>();
        // Accepting a new line replaces the shown one directly. No Gone is raised for the line it
        // displaced.
        _shown = c.Text;
        _shownConf = c.Conf;
        _shownAt = now;
        _lastSeenMs = now;
        _cand = null;
        return new List<Event> { new Event.Accept(c.Text, c.Kind, dwell, c.Reads, c.FirstRead) };
    }

    /// <summary>Check whether a candidate has settled / the shown line has gone missing.</summary>
    public List<Event> Tick(long now)
    {
        var outs = Accept(now);
        if (_shown is not null && _lastSeenMs >= 0)
        {
            var miss = now - _lastSeenMs;
            // Gone is held back while a candidate is pending, but only until PendingKeepMs. After
            // that a stuck candidate cannot hold the old line forever.
            var pending = _cand is not null && miss < T.PendingKeepMs;   // a near-match is still on its way
            if (miss >= T.GoneAfterMs && !pending)
            {
                outs.Add(new Event.Gone(miss));
                // _shownConf is left as it was. It is only read again after a new Accept
                // overwrites it.
                _shown = null; _shownAt = -1; _lastSeenMs = -1;
            }
        }
        return outs;
    }
}
