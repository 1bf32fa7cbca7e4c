namespace Dratafen.Engine;

/// <summary>One translation index, swapped in whole on every merge.
/// Keys are <c>Normalize.Key(gameId, Normalize.Apply(text))</c>.</summary>
public sealed class PackIndex
{
  public readonly string GameId;
  /// <summary>
  /// Readers take the map under _lock and never see it mutated; Merge builds a copy and swaps the
  /// reference.
  /// </summary>
  Dictionary<string, Hit> _map = new();
  long _version;
  readonly object _lock = new();

  public PackIndex(string gameId) => GameId = gameId;

  public int Count { get { lock (_lock) return _map.Count; } }
  public long Version { get { lock (_lock) return _version; } }

  public string KeyFor(string text) => Normalize.Key(GameId, Normalize.Apply(text));
  public Hit? Lookup(string text) => LookupKey(KeyFor(text));
  public Hit? LookupKey(string k) { lock (_lock) return _map.TryGetValue(k, out var h) ? h : null; }

  /// <summary>Apply a drain: rows we have a translation for upsert, rows with
  /// an empty string remove, as do the deleted keys. Returns how
  /// many entries changed. Safe to call while lookups serve — readers see the
  /// old map until the swap lands.</summary>
  public int Merge(IReadOnlyList<PackLine> lines, IReadOnlyList<string> deleted, long? version = null)
  {
    // _mergeLock serialises merges so two copies cannot race and drop one another's rows; _lock is
    // held only briefly for reads and the swap.
    lock (_mergeLock)
    {
      if (lines.Count == 0 && deleted.Count == 0)
      {
        // An empty drain still advances the version, never lowering it.
        if (version is { } empty) lock (_lock) _version = Math.Max(_version, empty);
        return 0;
      }
      Dictionary<string, Hit> next;
      lock (_lock) next = new(_map);
      int changed = 0;
      foreach (var ln in lines)
      {
        if (ln.Ar.Length == 0) { if (next.Remove(ln.K)) changed++; continue; }
        var hit = new Hit(ln.K, ln.Ar, ln.Status);
        // Hit is a record, so equality compares values and an identical row is not counted as a
        // change.
        if (!next.TryGetValue(ln.K, out var cur) || cur != hit) { next[ln.K] = hit; changed++; }
      }
      foreach (var k in deleted) if (next.Remove(k)) changed++;
      lock (_lock)
      {
        _map = next;
        if (version is { } v) _version = Math.Max(_version, v);
      }
      return changed;
    }
  }

  readonly object _mergeLock = new();

  public void Load(CacheSnapshot s) => Merge(s.Lines, Array.Empty<string>(), s.Version);
  public sealed record Hit(string K, string Ar, string Status);
}

/// <summary>First hit wins, pack first; the source of the first hit rides
/// along — no walking every source a second time after the fact.</summary>
public sealed class CatLookup
{
  public readonly PackIndex? Pack;
  public readonly TranslationLRU Lru;

  public CatLookup(PackIndex? pack, TranslationLRU lru) { Pack = pack; Lru = lru; }
  public enum Source { Pack, Lru }

  public (string Translation, Source Source)? First(string text)
  {
    // The pack is consulted before the LRU, so a pack translation always wins.
    if (Pack is { } p && p.Lookup(text) is { } h) return (h.Ar, Source.Pack);
    if (Lru.Get(text) is { } c) return (c, Source.Lru);
    return null;
  }
}
