using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

/// <summary>
/// One cached line — the winning translation of one source string. <see cref="K"/> is the key.
/// <see cref="DurationMs"/> is the speaking time, null when unknown.
/// </summary>
public sealed record CachedLine(
    string K, string Src, string Ar, int V, string Status,
    int? DurationMs = null)
{
    /// <summary>True when the line's status is "provisional".</summary>
    public bool Provisional => Status == "provisional";
}

/// <summary>
/// One match that the caller may speak.
///
/// <see cref="Score"/> is how close the cached line is to the looked-up text. Exact is always 1.0.
/// </summary>
public sealed record CacheHit(CachedLine Line, double Score, bool Exact);

/// <summary>
/// One game's cache, as stored on disk.
/// </summary>
public sealed class CacheSnapshot
{
    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = "";

    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("lines")]
    public List<PackLine> Lines { get; set; } = new();

    public CacheSnapshot()
    {
    }

    public CacheSnapshot(string gameId, long version, List<PackLine> lines)
    {
        GameId = gameId;
        Version = version;
        Lines = lines;
    }
}

/// <summary>
/// The in-memory cache of one game's winning lines.
///
/// <para>
/// Keyed by <see cref="Normalize.Key"/>, so the same source line is one entry. <see cref="Lookup"/>
/// is two steps: an exact-key probe, then the trigram index with an edit-distance budget
/// (<see cref="Fuzzy"/>). Among the candidates the one with the fewest edits wins; on a tie the
/// first found stays.
/// </para>
/// </summary>
public sealed class LineCache
{
    public readonly string GameId;

    private readonly Dictionary<string, CachedLine> _lines = new();
    private readonly Dictionary<string, HashSet<int>> _index = new();
    private readonly Dictionary<string, HashSet<string>> _trigramsOf = new();
    private readonly Dictionary<string, int> _idOf = new();
    private readonly List<string> _keyOfId = new();

    /// <summary>
    /// One counter per known key, indexed by id — the candidate scan's tally, so repeat lookups
    /// run without a per-call dictionary. Reset to zero as the scan reads it, so it is
    /// always zero between calls. Under the cache lock.
    /// </summary>
    private int[] _counts = Array.Empty<int>();

    private readonly Dictionary<string, Meta> _meta = new();
    private readonly Dictionary<int, HashSet<string>> _byLen = new();

    /// <summary>
    /// The candidate scan stops enumerating trigrams once it has enough of them and the next one
    /// would take the tally past <see cref="CountBudget"/> entries; when the tally is at least
    /// <see cref="CountVsScan"/> times the lines in the length band, the band is scanned instead.
    /// </summary>
    private const int CountBudget = 3_000,
        CountVsScan = 16;

    /// <summary>Rows per critical section when loading, so lookups interleave with a long install.</summary>
    public const int Chunk = 32;

    /// <summary>Lines shorter than this are checked through the length band instead of the trigram
    /// index.</summary>
    public const int ShortLen = 16;

    private readonly bool _fuzzy;
    private readonly object _lock = new();

    private long _edits;
    private long _version;

    /// <summary>How long the last <see cref="Lookup"/> waited for the cache lock, and how long it then
    /// held it, in nanoseconds.</summary>
    public long LastLockWaitNs { get; private set; }

    public long LastLookupNs { get; private set; }

    public LineCache(string gameId, bool fuzzyIndex = true)
    {
        GameId = gameId;
        _fuzzy = fuzzyIndex;
    }

    /// <summary>The pack version this cache has merged up to.</summary>
    public long Version
    {
        get
        {
            lock (_lock) return _version;
        }

        set
        {
            lock (_lock) _version = value;
        }
    }

    /// <summary>Bumps on every insert or delete.</summary>
    public long Edits
    {
        get
        {
            lock (_lock) return _edits;
        }
    }

    public int Size
    {
        get
        {
            lock (_lock) return _lines.Count;
        }
    }

    /// <summary>The stored line for a key, or null.</summary>
    public CachedLine Get(string k)
    {
        // Returns null when the key is absent, despite the non-nullable return type.
        lock (_lock) return _lines.TryGetValue(k, out var line) ? line : null!;
    }

    // ---------------- writes ----------------

    /// <summary>
    /// Merge one line. Only a strictly higher version replaces a stored line; a replacement
    /// without a duration keeps the stored line's.
    /// </summary>
    /// <remarks>
    /// <b>The trigram tokenisation happens before the lock is taken</b> — it is the
    /// dominant cost of an insert, and other threads need the lock meanwhile.
    /// </remarks>
    public bool Upsert(CachedLine line)
    {
        var tg = _fuzzy ? Trigrams(line.Src) : null;
        lock (_lock) return UpsertLocked(line, tg);
    }

    private bool UpsertLocked(CachedLine line, HashSet<string>? tg)
    {
        if (_lines.TryGetValue(line.K, out var prev))
        {
            // An equal version does not replace the stored line, so replaying the same pack
            // changes nothing and does not bump Edits.
            if (prev.V >= line.V) return false;
            // The old trigrams and length entry must go before the new ones are added, or the
            // index would still point at the old source text.
            Unindex(prev.K);
            var updated = line;
            // A replacement without a duration inherits the stored one, so a re-send without
            // timing data keeps the known speaking time.
            if (updated.DurationMs is null && prev.DurationMs is int d) updated = updated with { DurationMs = d };

            _lines[line.K] = updated;
        }
        else
        {
            _lines[line.K] = line;
        }

        _edits++;

        // With the fuzzy index off, only the line map is kept; the trigram, id and length
        // structures stay empty.
        if (tg is null) return true;

        _trigramsOf[line.K] = tg;
        // Ids are assigned once per key and kept across replacements and deletes, so re-indexing a
        // key reuses its slot in _counts.
        if (!_idOf.TryGetValue(line.K, out var id))
        {
            _keyOfId.Add(line.K);
            id = _keyOfId.Count - 1;
            _idOf[line.K] = id;
        }

        foreach (var t in tg) (_index.TryGetValue(t, out var ids) ? ids : _index[t] = new HashSet<int>()).Add(id);

        var len = Fuzzy.Length(line.Src);
        var meta = new Meta(len, Fuzzy.Digits(line.Src));
        _meta[line.K] = meta;
        (_byLen.TryGetValue(len, out var set) ? set : _byLen[len] = new HashSet<string>()).Add(line.K);
        return true;
    }

    /// <summary>
    /// Many lines with the trigram work done up front, <b>walked in <see cref="Chunk"/>-row
    /// critical sections</b> so a long install does not hold the lock throughout. Same winner as
    /// serial Upserts.
    /// </summary>
    public void UpsertAll(IReadOnlyList<CachedLine> all)
    {
        foreach (var chunk in Num.Chunked(all, Chunk))
        {
            // Trigrams are computed outside the lock; only the merge itself holds it.
            var prep = chunk.Select(l => (l, tg: _fuzzy ? Trigrams(l.Src) : null)).ToList();
            lock (_lock)
            {
                foreach (var (l, tg) in prep) UpsertLocked(l, tg);
            }
        }
    }

    /// <summary>Merge one shared line from a wire pack.</summary>
    public bool Upsert(PackLine p) =>
        Upsert(new CachedLine(p.K, p.Src, p.Ar, p.V, p.Status, p.DurationMs));

    /// <summary>
    /// Merge a prefetched next line. A stored line at the same or a higher version only takes the
    /// new duration; otherwise the line is merged with its source normalized. Lines without a key
    /// or a translation are ignored.
    /// </summary>
    public void UpsertPrefetched(NextLine n)
    {
        // Lines with an empty key or translation are dropped without any change.
        if (n.K.Length == 0 || n.Ar.Length == 0) return;
        var src = Normalize.Apply(n.Src);
        var tg = _fuzzy ? Trigrams(src) : null;
        lock (_lock)
            if (_lines.TryGetValue(n.K, out var have) && have.V >= n.V)
            {
                // Only the duration is refreshed here; this path does not bump Edits or touch the
                // index.
                if (n.DurationMs is int d && d != have.DurationMs)
                    _lines[n.K] = have with { DurationMs = d };
            }
            else
            {
                UpsertLocked(new CachedLine(n.K, src, n.Ar, n.V, n.Status, n.DurationMs), tg);
            }
    }

    /// <summary>Remove one entry entirely; used when a shared translation is deleted.</summary>
    public void Delete(string k)
    {
        lock (_lock)
        {
            if (!_lines.Remove(k)) return;
            _edits++;
            Unindex(k);
        }
    }

    private void Unindex(string k)
    {
        if (_meta.Remove(k, out var meta) && _byLen.TryGetValue(meta.Len, out var set))
        {
            set.Remove(k);
            if (set.Count == 0) _byLen.Remove(meta.Len);
        }

        // Both the trigram set and the id are needed to unhook the key from the index; empty
        // posting sets are removed.
        if (!_trigramsOf.Remove(k, out var trigrams) || !_idOf.TryGetValue(k, out var id)) return;
        foreach (var t in trigrams)
            if (_index.TryGetValue(t, out var ids))
            {
                ids.Remove(id);
                if (ids.Count == 0) _index.Remove(t);
            }
    }

    /// <summary>Apply one wire pack: rows merge, deleted rows go.</summary>
    public void ApplyPack(Pack p)
    {
        // Rows are merged before deletes, so a key that is both sent and deleted in one pack ends
        // up deleted.
        UpsertAll(p.Lines.Select(l => new CachedLine(l.K, l.Src, l.Ar, l.V, l.Status, l.DurationMs)).ToList());
        foreach (var k in p.Deleted) Delete(k);
    }

    // ---------------- lookup ----------------

    /// <summary>
    /// Exact-key probe first, then the fuzzy index. <paramref name="normalized"/> must already be
    /// <see cref="Normalize.Apply"/>-normalized.
    /// </summary>
    public CacheHit? Lookup(string normalized, double threshold)
    {
        var t0 = Stopwatch.GetTimestamp();
        lock (_lock)
        {
            var acquired = Stopwatch.GetTimestamp();
            // Converts Stopwatch ticks to nanoseconds, because the tick length depends on
            // Stopwatch.Frequency.
            LastLockWaitNs = (long)((acquired - t0) * (1_000_000_000.0 / Stopwatch.Frequency));
            try
            {
                return LookupLocked(normalized, threshold);
            }
            finally
            {
                LastLookupNs = (long)((Stopwatch.GetTimestamp() - acquired) * (1_000_000_000.0 / Stopwatch.Frequency));
            }
        }
    }

    private CacheHit? LookupLocked(string normalized, double threshold)
    {
        if (normalized.Length == 0) return null;
        if (_lines.TryGetValue(Normalize.Key(GameId, normalized), out var exact))
            return new CacheHit(exact, 1.0, Exact: true);
        // A threshold of 1 or more means only exact matches count.
        if (threshold >= 1 || !_fuzzy) return null;

        var len = Fuzzy.Length(normalized);
        // Uses the longest length in the band. If even that allows no edits, no fuzzy candidate
        // can pass, so the scan is skipped.
        if (Fuzzy.ServerMaxEdits((int)(len * 1.25), threshold) <= 0) return null;
        var digits = Fuzzy.Digits(normalized);

        CachedLine? best = null;
        int bestEdits = int.MaxValue, bestLen = 0;
        foreach (var k in Candidates(normalized, len, threshold))
        {
            if (!_meta.TryGetValue(k, out var meta)) continue;
            if (!Fuzzy.LengthClose(len, meta.Len)) continue;
            // Digit content must match exactly, so lines that differ only in a number are never
            // treated as the same.
            if (meta.Digits != digits) continue;
            if (!_lines.TryGetValue(k, out var line)) continue;
            if (Fuzzy.NegationFlip(line.Src, normalized)) continue;
            // The budget is taken from the longer of the two lengths, the same base the score
            // uses.
            var budget = Fuzzy.ServerMaxEdits(Math.Max(len, meta.Len), threshold);
            if (budget <= 0) continue;
            var ed = Fuzzy.EditDistance(line.Src, normalized, budget);
            // The strict < keeps the first candidate found on a tie.
            if (ed <= budget && ed < bestEdits)
            {
                bestEdits = ed;
                best = line;
                bestLen = meta.Len;
            }
        }

        return best is null
            ? null
            : new CacheHit(best!, 1 - bestEdits / (double)Math.Max(len, bestLen), Exact: false);
    }

    private List<string> Candidates(string normalized, int len, double threshold)
    {
        // The length band is ±25%. For example, len 20 gives 15..25, the same range
        // LengthCandidates scans.
        var lo = (int)Math.Ceiling(len * 0.75);
        var hi = (int)Math.Floor(len * 1.25);

        // Short inputs stay unindexed: a few characters produce mostly trigrams every line has.
        if (len < ShortLen) return LengthCandidates(lo, hi);

        var trigrams = Trigrams(normalized);
        var maxEdits = Fuzzy.ServerMaxEdits((int)(len * 1.25), threshold);
        // Each edit can destroy up to 3 trigrams. With no more than 3·maxEdits+1 trigrams, the
        // floor below would be 1 or less and filter nothing.
        var scanAt = 3 * maxEdits + 1;
        // Too few trigrams to filter on: scan the length band.
        if (trigrams.Count == 0 || scanAt >= trigrams.Count) return LengthCandidates(lo, hi);

        // Rarest first; stop once enough trigrams are taken and the next would exceed the budget.
        var ordered = trigrams.OrderBy(t => _index.TryGetValue(t, out var s) ? s.Count : 0).ToList();
        var enumerated = new List<string>();
        var entries = 0;
        foreach (var t in ordered)
        {
            var size = _index.TryGetValue(t, out var ids) ? ids.Count : 0;
            // At least 2·scanAt trigrams are always taken before the budget may stop the loop,
            // which keeps the floor positive.
            if (enumerated.Count >= 2 * scanAt && entries + size > CountBudget) break;
            enumerated.Add(t);
            entries += size;
        }

        // A line within maxEdits edits shares at least this many of the taken trigrams. For
        // example, 20 taken with maxEdits 2 gives a floor of 14.
        var floor_ = enumerated.Count - 3 * maxEdits;

        // When the tally would cost more than scanning the length band, scan the band.
        var expected = 0;
        for (var l = lo; l <= hi; l++)
            expected += _byLen.TryGetValue(l, out var at) ? at.Count : 0;
        // For example, 3,000 tally entries against a band of 150 lines: 3,000 ≥ 16·150 = 2,400, so
        // the band is scanned instead.
        if (entries >= CountVsScan * expected) return LengthCandidates(lo, hi);

        // One array write per pair instead of hashing per shot.
        if (_counts.Length < _keyOfId.Count) _counts = new int[_keyOfId.Count + 1024];
        var hit = new List<int>();
        foreach (var t in enumerated)
            if (_index.TryGetValue(t, out var ids))
                foreach (var id in ids)
                {
                    _counts[id]++;
                    // Each id is recorded once, on its first count, so the pass below visits and
                    // resets every touched slot.
                    if (_counts[id] == 1) hit.Add(id);
                }

        var result = new List<string>();
        foreach (var id in hit)
        {
            if (_counts[id] >= floor_) result.Add(_keyOfId[id]);
            // Resets every touched slot, including rejected ones, so _counts is all zero when the
            // next lookup starts.
            _counts[id] = 0;
        }

        return result;
    }

    private List<string> LengthCandidates(int lo, int hi)
    {
        var result = new List<string>();
        for (var l = lo; l <= hi; l++) if (_byLen.TryGetValue(l, out var set)) result.AddRange(set);
        return result;
    }

    // ---------------- persistence ----------------

    /// <summary>The whole cache as one snapshot.</summary>
    public CacheSnapshot Snapshot()
    {
        long version;
        List<CachedLine> lines;
        lock (_lock)
        {
            version = _version;
            // The lines are copied under the lock; building the PackLines happens after it is
            // released.
            lines = _lines.Values.ToList();
        }

        return new CacheSnapshot(GameId, version, lines.Select(l =>
            new PackLine(l.K, l.Src, l.Ar, l.V, l.Status, l.DurationMs, new List<string>())).ToList());
    }

    /// <summary>
    /// Load a stored snapshot, adding only keys the cache does not hold yet, then adopt its
    /// version if that is higher. Returns the number of lines added.
    /// </summary>
    public int LoadStored(CacheSnapshot s)
    {
        // A snapshot for another game is refused before anything changes.
        if (s.GameId != GameId) throw new ArgumentException("another game's snapshot");
        var added = 0;
        foreach (var chunk in Num.Chunked(s.Lines, Chunk))
        {
            var prep = chunk.Select(l =>
                (line: new CachedLine(l.K, l.Src, l.Ar, l.V, l.Status, l.DurationMs),
                    tg: _fuzzy ? Trigrams(l.Src) : null)).ToList();
            lock (_lock)
                foreach (var (line, tg) in prep)
                    if (!_lines.ContainsKey(line.K) && UpsertLocked(line, tg)) added++;
        }

        lock (_lock)
            if (s.Version > _version) _version = s.Version;
        return added;
    }

    /// <summary>
    /// Replace the cache outright with a snapshot. Sets the version too.
    /// </summary>
    public void Restore(CacheSnapshot s)
    {
        if (s.GameId != GameId) throw new ArgumentException("another game's snapshot");
        // The clear and the reload are separate critical sections, so a lookup in between can see
        // an empty or partly loaded cache. Edits is not reset.
        lock (_lock)
        {
            _lines.Clear();
            _index.Clear();
            _trigramsOf.Clear();
            _meta.Clear();
            _byLen.Clear();
            // Clearing the id maps restarts ids from zero; _counts keeps its size and stays all
            // zero.
            _idOf.Clear();
            _keyOfId.Clear();
        }

        UpsertAll(s.Lines.Select(l => new CachedLine(l.K, l.Src, l.Ar, l.V, l.Status, l.DurationMs)).ToList());
        // The version is set only after all rows are in, and it is set even when it is lower than
        // the current one.
        Version = s.Version;
    }

    // ---------------- trigrams ----------------

    /// <summary>
    /// Distinct 3-character windows of <c>" " + text + " "</c>, with characters as split by
    /// <see cref="Str.Chars"/>.
    /// </summary>
    public static HashSet<string> Trigrams(string s)
    {
        // The padding marks word boundaries at both ends. For example, "ab" becomes " ab " and
        // gives " ab" and "ab ".
        var cs = Str.Chars(" " + s + " ");
        var set = new HashSet<string>();
        // Input that yields fewer than 3 characters after padding gives an empty set, which
        // Candidates answers with a length-band scan.
        if (cs.Length < 3) return set;
        for (var i = 0; i <= cs.Length - 3; i++) set.Add(cs[i] + cs[i + 1] + cs[i + 2]);
        return set;
    }

    /// <summary>Cached per-entry facts for the candidate filters.</summary>
    private readonly record struct Meta(int Len, string Digits);

}
