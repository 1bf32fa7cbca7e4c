using System.Collections.Generic;
using System.Linq;

namespace Dratafen.Engine;

/// Fixed-window rolling sample with percentile readout. Negative samples are ignored.
/// All access goes through the instance lock.
public sealed class RollingStat
{
    readonly int _capacity;
    /// <summary>
    /// RemoveAt(0) drops the oldest sample, which is linear in the count but fine for the default
    /// window of 60.
    /// </summary>
    readonly List<long> _values = new();   // insertion order (Last() depends on it)
    readonly object _lock = new();

    public RollingStat(int capacity = 60) => _capacity = capacity;

    public void Add(long v)
    {
        if (v < 0) return;
        lock (_lock)
        {
            _values.Add(v);
            while (_values.Count > _capacity) _values.RemoveAt(0);
        }
    }

    /// Most recently added sample, or -1 when empty.
    public long Last() { lock (_lock) return _values.Count > 0 ? _values[^1] : -1; }

    /// p in [0,1] (0.50/0.80/0.95), -1 when empty.
    public long Percentile(double p)
    {
        lock (_lock)
        {
            if (_values.Count == 0) return -1;
            // It sorts a copy on every call, so the insertion order stays intact for Last().
            var sorted = _values.OrderBy(static x => x).ToList();
            // This is nearest-rank by truncation. For example, with 60 samples p=0.95 gives index
            // (59*0.95)=56.
            var idx = Num.Clamp((int)((sorted.Count - 1) * p), 0, sorted.Count - 1);
            return sorted[idx];
        }
    }

    public int Count { get { lock (_lock) return _values.Count; } }

    public void Clear() { lock (_lock) _values.Clear(); }
}
