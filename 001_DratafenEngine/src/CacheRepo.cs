using System.Text.Json;

namespace Dratafen.Engine;

/// <summary>
/// Disk copy behind the in-memory line caches: one snapshot stored per game,
/// rewritten at most every ten minutes and when live work stops.
/// </summary>
public sealed class CacheRepo
{
    public const long SaveEveryMs = 600_000;

    public string Status { get; private set; } = "idle";

    public Action<CachedLine> OnLineChanged { get; set; }

    /// <summary>Called after each pack page is applied to a cache.</summary>
    public Action<string, Pack> OnPackApplied { get; set; }

    readonly ServerClient _server;
    readonly IStore _store;
    readonly Func<long> _now;
    readonly Dictionary<string, LineCache> _caches = new();
    readonly object _lock = new();
    readonly Dictionary<string, Task> _restored = new();

    /// <summary>
    /// Per game: the edit count last known to be on disk (-1 when unknown) and
    /// when it was written.
    /// </summary>
    readonly Dictionary<string, (long Doing, long At)> _saved = new();

    public CacheRepo(ServerClient server, IStore store, Func<long> nowMs = null)
    {
        _server = server; _store = store;
        _now = nowMs ?? (() => Environment.TickCount64);
    }

    static string Key(string gameId) => "linecache_" + Uri.EscapeDataString(gameId);

    /// <summary>
    /// Returns the cache for a game at once. The first call restores the stored
    /// lines in the background and then syncs with the server.
    /// </summary>
    public LineCache Open(string gameId)
    {
        LineCache cache;
        TaskCompletionSource ready;
        lock (_lock)
        {
            if (_caches.TryGetValue(gameId, out var cached)) return cached;
            cache = new LineCache(gameId, false);
            _caches[gameId] = cache;
            ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _restored[gameId] = ready.Task;
            // The restore runs outside the lock; WhenRestored waits on ready, which completes
            // before the sync, so callers can read lines that came from disk before the server
            // answers.
            _ = Task.Run(async () =>
            {
                var had = 0;
                try
                {
                    var snap = ReadStored(gameId);
                    // A copy left under another game's key is not this game's lines.
                    if (snap != null && snap.GameId == gameId) had = cache.LoadStored(snap);
                }
                catch (Exception)
                {
                    // a broken stored cache must not stop the sync below
                }
                var after = cache.Edits;
                // The mark is -1 when edits arrived while restoring, so the next Save writes
                // instead of taking the disk copy as current.
                lock (_lock) _saved[gameId] = (after == had ? after : -1, _now());
                ready.TrySetResult();
                // Sync catches its own errors, so a failed sync never faults this task.
                await Sync(cache).ConfigureAwait(false);
            });
        }
        return cache;
    }

    /// <summary>Completes once the stored lines of the cache have been loaded.</summary>
    public Task WhenRestored(LineCache c)
    {
        lock (_lock) return _restored.TryGetValue(c.GameId, out var task) ? task : Task.CompletedTask;
    }

    public bool IsRestored(string gameId)
    {
        lock (_lock) return _saved.ContainsKey(gameId);
    }

    CacheSnapshot ReadStored(string gameId)
    {
        if (_store is IStreamStore s)
        {
            // The lines go straight off the file.
            using var src = s.OpenRead(Key(gameId));
            // When the stream store has no file, the plain Get below is tried as well.
            if (src != null) return JsonSerializer.Deserialize<CacheSnapshot>(src, ApiJson.Options);
        }
        var raw = _store.Get(Key(gameId));
        return raw == null ? null : ApiJson.Decode<CacheSnapshot>(raw);
    }

    /// <summary>Pulls the pages the server has since, from the last version we hold.</summary>
    public async Task Sync(LineCache c)
    {
        Status = "syncing";
        try
        {
            var since = c.Version;
            var pages = 0;
            Pack page;
            do
            {
                page = await _server.PackPage(c.GameId, since).ConfigureAwait(false);
                c.ApplyPack(page);
                OnPackApplied?.Invoke(c.GameId, page);
                pages++;
                since = page.Version;
            } while (page.More && pages <= 50);
            c.Version = since;
            Status = $"synced {c.Size} lines";
            SaveIfDue(c);
        }
        catch (Exception e)
        {
            Status = "sync failed: " + e.Message;
        }
    }

    public void SaveIfDue(LineCache c)
    {
        lock (_lock)
            if (_saved.TryGetValue(c.GameId, out var mark) && _now() - mark.At < SaveEveryMs) return;
        Save(c);
    }

    public void Save(LineCache c)
    {
        var edits = c.Edits;
        lock (_lock)
        {
            // All of its edits are already on disk - no second copy of it to make.
            if (!_saved.TryGetValue(c.GameId, out var mark)) return;
            if (mark.Doing == edits) { _saved[c.GameId] = (edits, _now()); return; }
        }
        try
        {
            var snap = c.Snapshot();
            // A plain file takes the snapshot straight from the cache, without ever
            // holding its lines as one string the size of the file.
            if (_store is IStreamStore s) s.Write(Key(c.GameId), t => JsonSerializer.Serialize(t, snap, ApiJson.Options));
            else _store.Set(Key(c.GameId), ApiJson.Encode(snap));
            lock (_lock) _saved[c.GameId] = (edits, _now());
        }
        catch (Exception)
        {
            // the next save retries; a store that still fails needs no more than that
        }
    }

    public int? MemoryLineCount(string gameId)
    {
        lock (_lock) return _caches.TryGetValue(gameId, out var c) ? c.Size : null;
    }

    public int ClearLocal(string gameId)
    {
        var held = MemoryLineCount(gameId);
        // With no live cache the stored file is decoded just to count its lines; an empty store
        // gives 0.
        var n = held ?? ApiJson.Decode<CacheSnapshot>(_store.Get(Key(gameId)))?.Lines.Count ?? 0;
        lock (_lock)
        {
            // A live cache is emptied in place and stays usable.
            if (_caches.TryGetValue(gameId, out var c))
            {
                c.Restore(new CacheSnapshot(gameId, 0, new()));
                // Empty, the cache must ask the server for everything again.
                c.Version = 0;
            }
        }
        _store.Set(Key(gameId), null);
        Status = $"cleared {n} lines";
        return n;
    }

    public void StartLive(LineCache c)
    {
    }

    public void StopLive()
    {
        List<LineCache> cur;
        lock (_lock) cur = _caches.Values.ToList();
        foreach (var c in cur) Save(c);
    }
}
