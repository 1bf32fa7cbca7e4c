using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Dratafen.Engine;

namespace Dratafen.Engine.Tests;

/// <summary>The server's side: answers each path from the request it gets, and Arabic for the
/// English the test taught it.</summary>
sealed class TestServer : IServer
{
    public readonly Dictionary<string, string> Arabic = new();
    public readonly ConcurrentQueue<string> Calls = new();
    public Func<string, ApiResult?>? Override;

    public Task<ApiResult> Call(string method, string path, object? body, int timeoutMs, IDictionary<string, string>? headers = null)
    {
        var json = body as JsonNode;
        Calls.Enqueue(method + " " + path + (json?["text"] is { } t ? " " + t : ""));
        if (Override?.Invoke(path) is { } forced) return Task.FromResult(forced);
        ApiResult Ok(JsonNode n) => new(200, n.ToJsonString());
        if (path.StartsWith("/translate"))
        {
            var text = json?["text"]?.GetValue<string>() ?? "";
            if (!Arabic.TryGetValue(text, out var ar)) return Task.FromResult(Ok(new JsonObject { ["outcome"] = "not_text" }));
            return Task.FromResult(Ok(new JsonObject
            {
                ["k"] = Normalize.Key(json?["game_id"]?.GetValue<string>() ?? "", text), ["src"] = text,
                ["ar"] = ar, ["v"] = 1, ["status"] = "final", ["server_ms"] = 5,
            }));
        }
        if (path.Contains("/pack"))
            return Task.FromResult(Ok(new JsonObject { ["game_id"] = "game", ["version"] = 1, ["lines"] = new JsonArray(), ["deleted"] = new JsonArray() }));
        if (path.Contains("/heartbeat") || path.StartsWith("/play/start"))
            return Task.FromResult(Ok(new JsonObject { ["entitlement"] = new JsonObject { ["status"] = "active" } }));
        return Task.FromResult(Ok(new JsonObject()));
    }
}

/// <summary>The page's frames: a dark 1920×1080 picture with a bright run of letter-like strokes
/// where the subtitle stands, a pattern of its own for each line so the probe sees it change;
/// likewise for a caption inside the second box's zone.</summary>
sealed class TestFrames : IFrameSource
{
    public const int FrameW = 1920, FrameH = 1080;
    /// <summary>Where the subtitle's strokes stand in the frame.</summary>
    public const int TextLeft = 600, TextTop = 918, TextRight = 1300, TextBottom = 958;
    /// <summary>The second box's zone, and where its caption's strokes stand inside it.</summary>
    public static readonly Box Zone2 = new(0.6, 0.05, 0.35, 0.1);
    public const int CaptionLeft = 1250, CaptionTop = 90, CaptionRight = 1700, CaptionBottom = 130;
    public volatile int Pattern;   // 0: no subtitle
    public volatile int Pattern2;  // 0: no caption in the second box

    static bool Strokes(int pattern, double fx, double fy, int left, int top, int right, int bottom)
        => pattern > 0 && fy >= top && fy < bottom && fx >= left && fx < right && ((int)fx % (6 + 2 * pattern)) < 3;

    public Task<StripPixels> Grab(Box box, double scale, CancellationToken ct)
    {
        int w = Math.Max(1, (int)Math.Round(FrameW * box.W * scale)), h = Math.Max(1, (int)Math.Round(FrameH * box.H * scale));
        var bgra = new byte[w * h * 4];
        int pattern = Pattern, pattern2 = Pattern2;
        for (int y = 0; y < h; y++)
        {
            double fy = box.Y * FrameH + y / scale;
            for (int x = 0; x < w; x++)
            {
                double fx = box.X * FrameW + x / scale;
                bool ink = Strokes(pattern, fx, fy, TextLeft, TextTop, TextRight, TextBottom)
                           || Strokes(pattern2, fx, fy, CaptionLeft, CaptionTop, CaptionRight, CaptionBottom);
                byte v = (byte)(ink ? 240 : 16);
                int i = (y * w + x) * 4;
                bgra[i] = v; bgra[i + 1] = v; bgra[i + 2] = v; bgra[i + 3] = 255;
            }
        }
        return Task.FromResult(new StripPixels(w, h, w * 4, bgra, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }
}

/// <summary>Windows OCR's side: reads the English line the test chose, at the strokes' place in the strip it is given.</summary>
sealed class TestOcr : IOcrReader
{
    public volatile string? Line;
    /// <summary>The strokes' place in the strip. The dialogue's strip is the box's columns over the
    /// band's rows (Box.Default), at full size.</summary>
    public PxRect Rect = Place(0.1, 0.78, TestFrames.TextLeft, TestFrames.TextTop, TestFrames.TextRight, TestFrames.TextBottom);

    public static PxRect Place(double stripX, double stripY, int left, int top, int right, int bottom)
    {
        int x = left - (int)(stripX * TestFrames.FrameW), y = top - (int)(stripY * TestFrames.FrameH);
        return new PxRect(x, y, x + (right - left), y + (bottom - top));
    }

    public Task<OcrResult> Read(StripPixels strip, CancellationToken ct)
    {
        if (Line is not { } text) return Task.FromResult(OcrResult.Empty);
        return Task.FromResult(OcrResult.Of([new OcrLine(text, Rect, 0.95f)], 5));
    }
}

/// <summary>The on-device translator's side: Arabic for the English the test taught it, null otherwise.</summary>
sealed class TestQuick : IQuickTranslator
{
    public readonly Dictionary<string, string> Arabic = new();
    public readonly ConcurrentQueue<string> Asked = new();

    public Task<string?> Translate(string text)
    {
        Asked.Enqueue(text);
        return Task.FromResult(Arabic.TryGetValue(text, out var ar) ? ar : null);
    }
}

/// <summary>The overlay page's side: records what the engine sends.</summary>
sealed class TestTv : ITvSink
{
    public readonly ConcurrentQueue<JsonObject> Sent = new();
    public event Action<string>? Received;
    public void Send(string json) => Sent.Enqueue(JsonNode.Parse(json)!.AsObject());
    public void Answer(string json) => Received?.Invoke(json);
    public IEnumerable<JsonObject> Shows => Sent.Where(m => (string?)m["type"] == "sub.show");
}

sealed class MemoryStore : IStore
{
    readonly ConcurrentDictionary<string, string> _d = new();
    public string? Get(string key) => _d.TryGetValue(key, out var v) ? v : null;
    public void Set(string key, string value) { if (value == null) _d.TryRemove(key, out _); else _d[key] = value; }
}

static class Wait
{
    public static bool Until(Func<bool> done, int ms = 8000)
    {
        var end = Environment.TickCount64 + ms;
        while (Environment.TickCount64 < end) { if (done()) return true; Thread.Sleep(20); }
        return done();
    }
}
