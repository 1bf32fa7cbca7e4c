/*
 * Maps lowercased, trimmed text to a translation and keeps the keys in a list ordered from least
 * to most recently used, so Put can evict the oldest key when the cache is full. Every access runs
 * under one lock.
 */
using System.Collections.Generic;
using Dratafen.Engine;

namespace Dratafen.Engine;

/// <summary>
/// In-memory, least-recently-used cache of translations.
///
/// The key is lowercased and trimmed, so the same text with different case or
/// surrounding whitespace still hits.
/// </summary>
public sealed class TranslationLRU
{
    public readonly int Capacity;
    private readonly Dictionary<string, string> _map = new();
    private readonly List<string> _order = new();
    private readonly object _lock = new();

    public TranslationLRU(int capacity = 128) { Capacity = capacity; }

    public static string Key(string text) => Str.Lower(text).Trim();

    public string? Get(string text)
    {
        lock (_lock)
        {
            var k = Key(text);
            if (!_map.TryGetValue(k, out var hit)) return null;
            // Moving the key to the end of the list marks it most recently used, so a hit also
            // delays its eviction.
            _order.Remove(k); _order.Add(k);
            return hit;
        }
    }

    public void Put(string text, string arabic)
    {
        lock (_lock)
        {
            var k = Key(text);
            // Evicts only when adding a new key, because overwriting an existing key does not grow
            // the map. With capacity 2 holding a then b, putting c drops a.
            if (!_map.ContainsKey(k) && _map.Count >= Capacity && _order.Count > 0)
            {
                var old = _order[0];
                _order.RemoveAt(0);
                _map.Remove(old);
            }
            _map[k] = arabic;
            _order.Remove(k); _order.Add(k);
        }
    }

    public int Count { get { lock (_lock) return _map.Count; } }
}
