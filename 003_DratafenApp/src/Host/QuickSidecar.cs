/*
 * Runs the python process once from Start and talks to it through stdin and stdout. Translate
 * stores a completion source under a new id, writes one line under the gate and waits. OnLine, on
 * the output thread, sets ready on a line that has a ready field; any other line completes the
 * request named by its id with its ar string. Exit ends every waiting request with null and leaves
 * the state failed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Dratafen.Engine;

namespace Dratafen.App.Host;

/// <summary>
/// The quick translation model, run as a python sidecar from the quick folder
/// beside the app: its own bundled python if there is one, else python on the
/// path, running quick.py with the model folder next to it. One JSON line in per
/// request and one line out per reply, matched by id; a reply that takes longer
/// than the timeout counts as none. <see cref="Translate"/> is the whole contract.
/// </summary>
public sealed class QuickSidecar : IDisposable, IQuickTranslator
{
    /// <summary>
    /// A reply after 2500 ms returns null and its id is removed, so a later line for it completes
    /// nothing.
    /// </summary>
    private const int TimeoutMs = 2500;

    private readonly object _gate = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string?>> _pending = new();
    private Process? _proc;
    private int _next;
    /// <summary>
    /// Once _failed is set by a missing install, a start error or an exit, Start returns at once;
    /// nothing clears it.
    /// </summary>
    private bool _ready, _failed;

    /// <summary>
    /// Failed wins over ready, and ready wins over loading.
    /// </summary>
    public string State => _failed ? "failed" : _ready ? "ready" : _proc is not null ? "loading" : "off";
    public event Action<string>? StateChanged;

    public static string Dir => Path.Combine(Paths.AppDir, "quick");

    public static bool Installed =>
        File.Exists(Path.Combine(Dir, "quick.py")) && Directory.Exists(Path.Combine(Dir, "model"));

    public void Start()
    {
        lock (_gate)
        {
            if (_proc is not null || _failed) return;
            if (!Installed) { _failed = true; AppLog.Line("quick: not installed"); return; }
            var py = Path.Combine(Dir, "python", "python.exe");
            // -u keeps python's stdout unbuffered, so each reply line arrives when written.
            var psi = new ProcessStartInfo(File.Exists(py) ? py : "python",
                $"-I -u \"{Path.Combine(Dir, "quick.py")}\" \"{Path.Combine(Dir, "model")}\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardInputEncoding = new UTF8Encoding(false),
                WorkingDirectory = Dir,
            };
            try
            {
                _proc = Process.Start(psi)!;
                // The priority change may be refused; that is ignored.
                try { _proc.PriorityClass = ProcessPriorityClass.AboveNormal; } catch { }
                _proc.OutputDataReceived += (_, e) => OnLine(e.Data);
                _proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) AppLog.Line("quick: " + e.Data); };
                // Clears the process under the gate, then fails the waiters outside it.
                _proc.Exited += (s, _) => { AppLog.Line("quick: exited"); lock (_gate) { _proc = null; _ready = false; _failed = true; } (s as Process)?.Dispose(); Fail(); };
                _proc.EnableRaisingEvents = true;
                _proc.BeginOutputReadLine();
                _proc.BeginErrorReadLine();
                AppLog.Line("quick: started pid " + _proc.Id);
            }
            catch (Exception e) { AppLog.Line("quick: " + e.Message); _failed = true; }
        }
    }

    private void Fail()
    {
        // Awaiting Translate calls get null now instead of waiting out the timeout.
        foreach (var (id, tcs) in _pending) if (_pending.TryRemove(id, out var t)) t.TrySetResult(null);
        StateChanged?.Invoke(State);
    }

    private void OnLine(string? line)
    {
        if (string.IsNullOrEmpty(line)) return;
        JsonObject? o;
        try { o = JsonNode.Parse(line) as JsonObject; } catch { return; }
        if (o is null) return;
        if (o["ready"] is not null) { _ready = true; AppLog.Line("quick: ready (" + o.ToJsonString() + ")"); StateChanged?.Invoke(State); return; }
        // A line whose id has no pending entry, such as one that already timed out, is ignored.
        if (o["id"]?.GetValue<int>() is { } id && _pending.TryRemove(id, out var tcs))
            tcs.TrySetResult(o["ar"]?.GetValue<string>());
    }

    public async Task<string?> Translate(string text)
    {
        // Reads _proc once, so a concurrent exit cannot null it between the check and the write.
        var proc = _proc;
        if (!_ready || proc is null || string.IsNullOrWhiteSpace(text)) return null;
        var id = Interlocked.Increment(ref _next);
        // Continuations run off the stdout thread that calls TrySetResult, so a caller cannot
        // stall reading.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        var line = new JsonObject { ["id"] = id, ["text"] = text }.ToJsonString();
        try
        {
            // The gate keeps two requests' lines from interleaving.
            lock (_gate) { proc.StandardInput.WriteLine(line); proc.StandardInput.Flush(); }
        }
        catch { _pending.TryRemove(id, out _); return null; }
        // For example, a reply at 3000 ms loses to the 2500 ms delay, so Translate returns null.
        if (await Task.WhenAny(tcs.Task, Task.Delay(TimeoutMs)).ConfigureAwait(false) != tcs.Task)
        { _pending.TryRemove(id, out _); return null; }
        return await tcs.Task.ConfigureAwait(false);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Closes stdin before killing a process that is still running.
            try { _proc?.StandardInput.Close(); if (_proc is { HasExited: false }) _proc.Kill(); } catch { }
            _proc?.Dispose();
            _proc = null;
        }
    }
}
