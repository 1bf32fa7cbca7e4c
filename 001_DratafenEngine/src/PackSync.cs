/*
 * Keeps a local copy of one game's pack in step with the server. Start hooks the cache repo's
 * callbacks into the index, waits in the background for the cache restore, loads that snapshot
 * into the index, then runs Loop. Loop calls Sync and waits for the delay the backoff picks. Sync
 * fetches delta pages, applies each to both the cache and the index, and saves the cache when
 * lines merged. Counters, the etag and the wait are shared with Describe under _lock. A generation
 * number lets a loop from an earlier Start notice that it is stale.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dratafen.Engine;

/// <summary>
/// Keeps the game's pack local: a full load on start, then the changes since the last version
/// every second. Applied to the app's cache and to the <see cref="PackIndex"/>, which answers the lookups.
/// A failed sync backs off (up to 60 s); a 402 stops the sync.
/// </summary>
public sealed class PackSync
{
    /// <summary>The sync cadence.</summary>
    public const long EveryMs = 1000;

    public readonly PackIndex Index;
    private readonly string _gameId;
    private readonly ServerClient _server;
    private readonly CacheRepo _cacheRepo;
    private readonly LineCache _cache;
    private readonly SetupLog _setupLog;
    private readonly object _lock = new();
    /// <summary>
    /// -1 means no sync has completed yet, and Describe then shows "never".
    /// </summary>
    private long _lastSyncMs = -1;
    private readonly RetryBackoff _backoff = new((int)EveryMs, (int)EveryMs, 60_000);
    /// <summary>
    /// Describe reports backing off whenever this differs from EveryMs.
    /// </summary>
    private int _nextWaitMs = (int)EveryMs;
    private volatile bool _running;
    /// <summary>
    /// Start and Stop both increment this. A loop compares it with the value it captured, so an old
    /// loop exits even after a later Start sets _running back to true.
    /// </summary>
    private int _generation;
    private string? _etag;
    private int _syncs, _unchanged, _failures, _merged;
    private string? _lastError;
    private readonly Func<long> _now;
    private enum Outcome { Ok, Failed, Refused }
    private bool _refused;

    public PackSync(string gameId, ServerClient server, CacheRepo cacheRepo, LineCache cache,
        SetupLog setupLog, Func<long> now)
    {
        _gameId = gameId;
        _server = server;
        _cacheRepo = cacheRepo;
        _cache = cache;
        _setupLog = setupLog;
        _now = now;
        Index = new PackIndex(gameId);
    }

    /// <summary>
    /// Wire the app's persisted cache to the index, populate from it after restore, then sync every
    /// second. The first synchronous step only wires the events.
    /// </summary>
    public void Start()
    {
        _running = true;
        var gen = Interlocked.Increment(ref _generation);
        _cacheRepo.OnPackApplied = (g, pack) =>
        {
            // Packs applied for another game id are ignored.
            if (g == _gameId) Index.Merge(pack.Lines, pack.Deleted, pack.Version);
        };
        // A changed line goes into the index at once, before the next sync.
        _cacheRepo.OnLineChanged = line => Index.Merge(new[]
        {
            new PackLine(line.K, line.Src, line.Ar, line.V, line.Status, null, null),
        }, Array.Empty<string>(), null);
        var started = _now();
        _ = Task.Run(async () =>
        {
            // The lines come from the file the app already has, off this thread.
            await _cacheRepo.WhenRestored(_cache).ConfigureAwait(false);
            // Stop, or another Start, may have run while the restore was awaited.
            if (!_running || Volatile.Read(ref _generation) != gen) return;
            Index.Load(_cache.Snapshot());
            _setupLog.Add("pack", $"{Index.Count} lines from the local cache (version {Index.Version}) after {_now() - started} ms in the background; sync every {EveryMs} ms");
            await Loop(gen).ConfigureAwait(false);
        });
    }

    public void Stop()
    {
        _running = false;
        Interlocked.Increment(ref _generation);
        _cacheRepo.OnPackApplied = null;
        _cacheRepo.OnLineChanged = null;
    }

    private async Task Loop(int gen)
    {
        while (_running && Volatile.Read(ref _generation) == gen)
        {
            var outcome = await Sync().ConfigureAwait(false);
            int wait;
            // The lock is held because Describe reads _nextWaitMs. On Refused the wait keeps its
            // previous value.
            lock (_lock)
            {
                switch (outcome)
                {
                    case Outcome.Ok: _nextWaitMs = _backoff.Succeeded(); break;
                    case Outcome.Failed: _nextWaitMs = _backoff.Failed(); break;
                    case Outcome.Refused: _refused = true; break;
                }
                wait = _nextWaitMs;
            }
            if (outcome == Outcome.Refused)
            {
                _setupLog.Add("pack", "402 payment_required: the sync stops (the translation stops with it)");
                return;
            }
            await Task.Delay(wait).ConfigureAwait(false);
        }
    }

    private async Task<Outcome> Sync()
    {
        var pages = 0;
        var changed = false;
        try
        {
            while (_running)
            {
                // The larger of the two versions is used, so neither copy causes pages to be
                // fetched again. For example, cache 40 and index 42 ask for changes since 42.
                var since = Math.Max(_cache.Version, Index.Version);
                string? etag;
                lock (_lock) etag = _etag;
                var (pack, newEtag) = await _server.PackDelta(_gameId, since, etag).ConfigureAwait(false);
                // The returned etag replaces the stored one even when it is null.
                lock (_lock) _etag = newEtag;
                // A null pack is the 304 case. It ends this sync and still counts as Ok, which
                // resets the backoff.
                if (pack == null)
                {
                    lock (_lock) _unchanged++;           // 304: nothing new
                    break;
                }
                if (pack.Lines.Count > 0 || pack.Deleted.Count > 0)
                {
                    _cache.ApplyPack(pack);              // the cache follows the server
                    var merged = Index.Merge(pack.Lines, pack.Deleted, pack.Version);
                    lock (_lock) _merged += merged;
                    if (merged > 0)
                    {
                        changed = true;
                        _setupLog.Add("pack", $"+{merged} lines (version {pack.Version}); {Index.Count} in the index");
                    }
                }
                else Index.Merge(Array.Empty<PackLine>(), Array.Empty<string>(), pack.Version);
                // The cache version only ever moves upward.
                if (pack.Version > _cache.Version) _cache.Version = pack.Version;
                pages++;
                // With pages > 50, one sync fetches at most 51 pages, and the rest waits for the
                // next round.
                if (!pack.More || pages > 50) break;     // the server's `more` drives the next page
            }
            lock (_lock) { _syncs++; _lastSyncMs = _now(); _lastError = null; }
            // The cache is saved only when at least one line actually merged.
            if (changed) _cacheRepo.SaveIfDue(_cache);
            return Outcome.Ok;
        }
        catch (Exception ex)
        {
            lock (_lock) { _failures++; _lastError = Str.Take(ex.Message, 80); }
            // Only an ApiException with HTTP 402 refuses. Any other exception counts as a failure
            // and backs off.
            if ((ex as ApiException)?.Http == 402)
            {
                return Outcome.Refused;
            }
            return Outcome.Failed;
        }
    }

    public string Describe
    {
        get
        {
            lock (_lock)
            {
                // This shows the time since the last successful sync, because failures do not
                // update _lastSyncMs.
                var last = _lastSyncMs >= 0 ? $"{_now() - _lastSyncMs} ms ago" : "never";
                var s = $"pack: {Index.Count} lines · sync every {EveryMs} ms · last sync {last} · {_syncs} syncs ({_unchanged} unchanged, {_merged} lines merged)";
                if (_failures > 0) s += $" · {_failures} failed" + (_lastError != null ? $" (last: {_lastError})" : "");
                if (_refused) s += " · stopped by a 402";
                else if (_nextWaitMs != (int)EveryMs) s += $" · backing off, next try in {_nextWaitMs} ms";
                return s;
            }
        }
    }
}
