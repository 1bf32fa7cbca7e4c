using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Dratafen.App.Host;

/// <summary>A captured frame, already in blue-green-red order.</summary>
public sealed record Grabbed(byte[] Bgra, int Width, int Height, long CaptureMs);

/// <summary>A messages channel, a pixel-grab exchange, and the shared frame buffer for this app.</summary>
public sealed class PageLink
{
    public string Name { get; }
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pending = new();
    readonly SemaphoreSlim _grabGate = new(1, 1);
    readonly System.Windows.Threading.Dispatcher _ui;
    readonly Func<CoreWebView2?> _view;
    readonly CoreWebView2Environment _env;
    CoreWebView2SharedBuffer? _buffer;            // frames written in place
    IntPtr _bufPtr;
    int _next;

    public event Action<string>? TvReceived;

    /// <summary>4K RGBA, the first allocation, made once: the largest frame a source can send.</summary>
    const int BufferBytes = 3840 * 2160 * 4;

    public PageLink(string name, System.Windows.Threading.Dispatcher ui, CoreWebView2Environment env, Func<CoreWebView2?> view)
    { Name = name; _ui = ui; _env = env; _view = view; }

    public void Attach()
    {
        var v = _view();
        if (v is null) return;
        // The buffer is made once. Each Attach posts that same buffer to the current page again.
        if (_buffer is null)
        {
            _buffer = _env.CreateSharedBuffer(BufferBytes);
            _bufPtr = _buffer.Buffer;
        }
        try { v.PostSharedBufferToScript(_buffer, CoreWebView2SharedBufferAccess.ReadWrite, "{\"type\":\"frames\"}"); }
        catch (Exception e) { AppLog.Line(Name + ": shared buffer: " + e.Message); }
    }

    /// <summary>True when the message belonged here.</summary>
    public bool Handle(JsonObject m)
    {
        var t = m["type"]?.GetValue<string>();
        if (t == "grabbed")
        {
            // A reply whose id is no longer pending, such as one arriving after a timeout, is not
            // consumed here, and the method returns false.
            if (m["id"] is JsonValue v && v.TryGetValue<int>(out var id) && _pending.TryRemove(id, out var tcs)) { tcs.TrySetResult(m); return true; }
        }
        if (t == "tv" && m["msg"] is { } msg) { TvReceived?.Invoke(msg.ToJsonString()); return true; }
        if (t == "source.log") { AppLog.Line($"{Name}: {m["text"]}"); return true; }
        return false;
    }

    /// <summary>The page renders the finished frame beside the text it came with, and the shared area is copied exactly once, here.</summary>
    public async Task<Grabbed?> Grab(double x, double y, double w, double h, double scale, CancellationToken ct)
    {
        // Only one grab runs at a time, because every frame lands in the same shared buffer.
        await _grabGate.WaitAsync(ct).ConfigureAwait(false);
        var id = Interlocked.Increment(ref _next);
        try
        {
            // Continuations run asynchronously, so completing from Handle does not run the rest of
            // Grab inline on the message thread.
            var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[id] = tcs;
            var json = new JsonObject { ["type"] = "grab", ["id"] = id, ["box"] = new JsonObject { ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h }, ["scale"] = scale }.ToJsonString();
            // If posting fails, the grab completes with null and the method returns null.
            await _ui.InvokeAsync(() => { try { _view()?.PostWebMessageAsJson(json); } catch { tcs.TrySetResult(null!); } });
            using var reg = ct.Register(() => tcs.TrySetCanceled());
            // The wait is 800 ms. A timeout gives null, while cancellation still throws to the
            // caller.
            var ans = await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(800), ct).ConfigureAwait(false);
            if (ans is null || ans["none"]?.GetValue<bool>() == true || _bufPtr == IntPtr.Zero) return null;
            int fw = ans["w"]!.GetValue<int>(), fh = ans["h"]!.GetValue<int>();
            long t = (long)(ans["t"]?.GetValue<double>() ?? 0);
            int len = fw * fh * 4;
            // The frame must fit the shared buffer. For example, 1920 × 1080 × 4 = 8,294,400 bytes
            // fits.
            if (len <= 0 || len > BufferBytes) return null;
            var rgba = new byte[len];
            Marshal.Copy(_bufPtr, rgba, 0, len);
            RgbaToBgra(rgba);
            return new Grabbed(rgba, fw, fh, t);
        }
        catch (TimeoutException) { return null; }
        // A grab that timed out or was cancelled leaves no pending entry, so a late reply is not
        // consumed.
        finally { _pending.TryRemove(id, out _); _grabGate.Release(); }
    }

    public void SendTv(string json)
    {
        // The json is placed in the message as is, so it must already be a valid JSON value.
        var wrapped = "{\"type\":\"tv\",\"msg\":" + json + "}";
        _ui.InvokeAsync(() => { try { _view()?.PostWebMessageAsJson(wrapped); } catch { } });
    }

    /// <summary>The page's picture is read as red-green-blue-see-through, the drawing surface keeps each colour as blue then green then red.</summary>
    static void RgbaToBgra(byte[] p)
    {
        var d = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(p.AsSpan());
        // Read as little-endian words, this swaps bytes 0 and 2 (red and blue) and keeps green and
        // alpha in place.
        for (int i = 0; i < d.Length; i++) { uint v = d[i]; d[i] = (v & 0xFF00FF00) | ((v & 0xFF0000) >> 16) | ((v & 0xFF) << 16); }
    }
}
