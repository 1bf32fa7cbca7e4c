namespace Dratafen.Engine;

/// <summary>
/// The session's setup log: engine lifecycle, pack sync, the second box, play and the overlay,
/// one tagged line each, the newest <c>capacity</c> kept. Every line also goes to <see cref="Sink"/>;
/// the export is what a diag upload carries, scrubbed of secrets and cut to its head and tail.
/// </summary>
public sealed class SetupLog
{
    private readonly IClock? _clock;
    private readonly int _capacity;
    private readonly object _lock = new();
    private readonly List<string> _lines = new();

    /// <summary>The run log also gets each line.</summary>
    public ILog? Sink { get; set; }

    /// <param name="clock">Stamps each line; null stamps with the wall clock.</param>
    public SetupLog(IClock? clock, int capacity = 200)
    {
        _clock = clock;
        _capacity = capacity;
    }

    /// <summary>One line under its tag (cat, pack, box2, play, engine, tv).</summary>
    public void Add(string tag, string line)
    {
        var text = $"[{tag}] {line}";
        var at = _clock?.NowMs() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_lock)
        {
            _lines.Add(SpeedEntry.Clock(at) + " " + text);
            if (_lines.Count > _capacity) _lines.RemoveRange(0, _lines.Count - _capacity);
        }
        // Outside the lock, as SpeedLog does, so a slow run log holds up no other writer.
        Sink?.Setup(text);
    }

    /// <summary>The header and every kept line, oldest first, scrubbed and cut to the diag cap.</summary>
    public string Export(string header)
    {
        var sb = new System.Text.StringBuilder(header + "\n");
        lock (_lock) { foreach (var l in _lines) sb.Append(l).Append('\n'); }
        return LogTrim.HeadAndTail(LogScrub.ScrubLog(sb.ToString()), DiagRequest.MaxText);
    }
}
