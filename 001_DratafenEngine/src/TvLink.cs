/*
 * Turns JSON text from the TV sink into link state, and turns PC requests into outgoing messages
 * built by TvMessages. Incoming messages are parsed with JObj and switched on their type.
 * "paired"/"ready" replace the feature set and protocol, "pong" feeds round-trip times and draw
 * confirmations, and gone/error messages raise callbacks or block box2. Features, sent texts, draw
 * records, outstanding pings and the cover opacity on the TV are shared between the receive
 * handler, the ping loop and callers, so they are guarded by one lock. JsonOut writes ordered
 * JSON, and ProtoVersion turns a "1.x" string into its minor number.
 */
using System.Globalization;
using System.Text;

namespace Dratafen.Engine;

/// <summary>TV-link feature negotiation, RTT, and TV.app-ACK bookkeeping.</summary>
public sealed class TvLink : IDisposable
{
    /// <summary>
    /// AtMs is the estimated clock time at which the TV drew the line. TextOk is null when the pong
    /// carried no hash or the id's sent text is no longer stored.
    /// </summary>
    public sealed record Drawn(long AtMs, bool? TextOk);

    public const int MinGoodMinor = 4;
    public const string DefaultProto = "1.8";

    public int ProtoMinor { get; private set; }
    public string Proto { get; private set; }
    public string? TvAppVersion { get; private set; }
    public string? LineOnTv { get; private set; }
    public Action<string>? OnGone { get; set; }
    public Action<string>? OnGone2 { get; set; }
    /// <summary>
    /// Stays -1 until the first successful send.
    /// </summary>
    public long LastSendMs { get; private set; } = -1;
    public readonly RollingStat Rtt = new(30);

    private readonly ITvSink _sink;
    private readonly IClock _clock;
    private readonly SetupLog? _setupLog;
    private readonly object _lock = new();
    /// <summary>
    /// Starts as DefaultFeatures and is replaced as a whole when a paired/ready message lists
    /// features.
    /// </summary>
    private HashSet<string> _features;
    private CancellationTokenSource? _pings;
    private readonly Dictionary<string, string> _sentTexts = [];
    private readonly Dictionary<string, Drawn> _drawn = [];
    private bool _box2Refused;
    /// <summary>
    /// Keyed by the send timestamp, which a pong echoes back as "t".
    /// </summary>
    private readonly Dictionary<long, long> _pingSentAt = [];
    /// <summary>
    /// Opacity last sent successfully; CoverOpacity.Message compares the wanted value against it.
    /// </summary>
    private double _coverOpacityOnTv = 1.0;

    public CaptionLook CaptionLook { get; set; } = new();

    public static readonly string[] DefaultFeatures = ["keep", "draw_hash", "box2", "box2_icons", "box2_holes"];

    public TvLink(ITvSink sink, IClock clock, SetupLog? setupLog = null)
    {
        _sink = sink;
        _clock = clock;
        _setupLog = setupLog;
        _features = new HashSet<string>(DefaultFeatures);
        Proto = DefaultProto;
        // For "1.8" this gives 8.
        ProtoMinor = ProtoVersion.Minor(DefaultProto);
        // Dispose removes this handler, so a disposed link stops reacting to TV messages.
        _sink.Received += OnText;
    }

    public void Dispose()
    {
        _sink.Received -= OnText;
        StopPings();
    }

    /// <summary>
    /// Boxes need protocol minor 3 or later; "1.2" gives 2, so no boxes.
    /// </summary>
    public bool SupportsBox => ProtoMinor >= 3;
    private bool SendRects => ProtoMinor >= 3;
    public bool KeepOn
    {
        get { lock (_lock) return _features.Contains("keep"); }
    }

    public bool HasFeature(string f)
    {
        lock (_lock) return _features.Contains(f);
    }

    public string VersionsLine() => $"TV {TvAppVersion ?? "?"} · protocol {Proto ?? "1.0"} (PC overlay)";

    private void OnText(string text)
    {
        // Returns null for invalid JSON or a non-object root, and such messages are ignored.
        var msg = JObj.Parse(text);
        if (msg is null) return;
        switch (msg.Str("type"))
        {
            case "paired":
            case "ready":
                lock (_lock)
                {
                    var features = msg.Strings("features");
                    // Only a present array replaces the features, and non-string entries are
                    // dropped.
                    if (features is not null) _features = [.. features];
                }
                Proto = msg.Str("proto") ?? Proto;
                // Without a "proto" key, both Proto and ProtoMinor keep their earlier values.
                if (msg.Str("proto") is { } p) ProtoMinor = ProtoVersion.Minor(p);
                TvAppVersion = msg.Str("app_version");
                _setupLog?.Add("tv", $"overlay ready: protocol {Proto} · features {string.Join(",", _features)}");
                // A freshly ready TV is assumed to be at full opacity, so the wanted opacity is
                // sent again from that baseline.
                lock (_lock) _coverOpacityOnTv = 1.0;
                SendCoverOpacity(CoverOpacity.Of(CaptionLook));
                break;
            case "pong":
            {
                if (msg.Long("t") is not { } t) break;
                long sent;
                // A pong counts only if its timestamp is still outstanding, so duplicate or
                // unknown pongs are ignored.
                lock (_lock) { if (!_pingSentAt.Remove(t, out sent)) break; }
                var rtt = _clock.NowMs() - sent;
                Rtt.Add(rtt);
                if (!HasFeature("draw_hash")) break; // no-hash server: do not invent TV.app confirmation.
                if (msg.Obj("drawn") is not { } drawn) break;
                if (drawn.Str("id") is not { } did || drawn.Long("age_ms") is not { } age) break;
                // Subtracts half the round trip and the reported age from now, e.g. now 10000, rtt
                // 200, age 500 gives 9400. Integer division drops any odd millisecond.
                var atMs = _clock.NowMs() - rtt / 2 - age;
                bool? textOk;
                lock (_lock)
                {
                    // The received hash is compared with the SHA-256 of the text this side sent
                    // for that id.
                    textOk = drawn.Str("text_sha256") is not { } received
                        ? null
                        : _sentTexts.TryGetValue(did, out var sentText)
                            ? TvMessages.Sha256Hex(sentText) == received
                            : null;
                    _drawn[did] = new Drawn(atMs, textOk);
                    // Once more than 64 entries are held, all draw records are dropped at once.
                    if (_drawn.Count > 64) _drawn.Clear();
                }
                break;
            }
            case "sub.gone":
                if (msg.Str("id") is { } g) OnGone?.Invoke(g);
                break;
            case "box2.gone":
                if (msg.Str("id") is { } g2) OnGone2?.Invoke(g2);
                break;
            case "error":
                _setupLog?.Add("tv", $"error {msg.Str("code") ?? "error"} {msg.Str("message") ?? ""} fatal=False");
                // After this error, Box2On stays false for the rest of this instance's life.
                if (msg.Str("code") == "unsupported_type") _box2Refused = true;
                break;
        }
    }

    public void StartPings()
    {
        // Cancels any earlier loop first, so only one ping loop runs per link.
        StopPings();
        var cts = new CancellationTokenSource();
        _pings = cts;
        _ = Task.Run(async () =>
        {
            var tick = 0;
            while (!cts.IsCancellationRequested)
            {
                try { await Task.Delay(1000, cts.Token); }
                catch (OperationCanceledException) { break; }
                tick++;
                // Pings every second when draw_hash is on, otherwise every fifth second.
                if (HasFeature("draw_hash") || tick % 5 == 0) Ping();
            }
        });
    }

    public void StopPings()
    {
        _pings?.Cancel();
        _pings = null;
    }

    public bool Ping()
    {
        var t = _clock.NowMs();
        lock (_lock)
        {
            // Outstanding pings are cleared once more than 16 are held, which turns any later pong
            // for them into a no-op.
            if (_pingSentAt.Count > 16) _pingSentAt.Clear(); // lost pongs cannot grow forever.
            // Two pings in the same millisecond share one entry.
            _pingSentAt[t] = t;
        }
        return Send(TvMessages.Ping(t));
    }

    private bool Send(string body)
    {
        // Sink failures return false, and LastSendMs moves only on success.
        try { _sink.Send(body); } catch { return false; }
        LastSendMs = _clock.NowMs();
        return true;
    }

    public void SendStyle(TvStyle style) => Send(TvMessages.Style(style.ForProto(ProtoMinor)));

    public bool Box2On => HasFeature(TvMessages.Box2Feature) && !_box2Refused;
    public bool Box2IconsOn => Box2On && HasFeature(TvMessages.Box2IconsFeature);
    public bool Box2HolesOn => Box2On && HasFeature(TvMessages.Box2HolesFeature);

    public void Box2Show(string id, string text, TextArea area, double sizeScale, double opacity, int words,
        IReadOnlyList<Box2Icon>? icons = null, IReadOnlyList<Box>? holes = null)
    {
        if (!Box2On) return;
        // If icons or holes are given but unsupported, the whole show is dropped rather than sent
        // without them.
        if (icons is { Count: > 0 } && !Box2IconsOn) return;
        if (holes is { Count: > 0 } && !Box2HolesOn) return;
        Send(TvMessages.Box2Show(id, text, area, TvMessages.KeepTtlMs, sizeScale,
            opacity < 1.0 ? opacity : null, words, icons, holes));
    }

    public void Box2Keep(string id) { if (Box2On) Send(TvMessages.Box2Keep(id)); }
    public void Box2Clear(string? id = null) { if (Box2On) Send(TvMessages.Box2Clear(id)); }

    public bool CoverOpacityOn => HasFeature(CoverOpacity.Feature);

    public void SendCoverOpacity(double wanted)
    {
        HashSet<string> features;
        double onTv;
        // Copying the features lets CoverOpacity.Message run outside the lock.
        lock (_lock) { features = [.. _features]; onTv = _coverOpacityOnTv; }
        var body = CoverOpacity.Message(wanted, onTv, features);
        // The stored opacity changes only after a real, successful send, so a failed send is tried
        // again from the old baseline.
        if (body is null || !Send(body)) return;
        lock (_lock) _coverOpacityOnTv = wanted;
        _setupLog?.Add("tv", $"cover opacity {Str.SwiftDouble(wanted)}");
    }

    public void Keep(string id) { if (!KeepOn) return; Send(TvMessages.Keep(id)); }

    public Drawn? DrawnFor(string id)
    {
        lock (_lock) return _drawn.TryGetValue(id, out var d) ? d : null;
    }

    // Engine-side safety net: slivers back to one-liner.
    private static TextArea? Sanitized(TextArea? area0)
    {
        if (area0 is not { } a) return null;
        // Falls back to the given area when nothing one-line remains. The original row height is
        // kept either way.
        var area = SubtitlePlace.OneLine(SubtitlePlace.WithoutSlivers(a)) ?? a;
        area.RowH = a.RowH;
        return area;
    }

    public void Show(string id, string text, bool provisional, int ttlMs0, TextArea? area0)
    {
        // When keep is on, the caller's TTL is replaced by the keep TTL.
        var ttlMs = KeepOn ? TvMessages.KeepTtlMs : ttlMs0;
        lock (_lock)
        {
            // Stores the text so a later pong hash can be checked. The whole map is cleared once
            // it exceeds 64 entries.
            _sentTexts[id] = text;
            if (_sentTexts.Count > 64) _sentTexts.Clear();
        }
        var area = Sanitized(area0);
        LineOnTv = id;
        // When boxes are supported, the box goes out before the show for the same id.
        if (area is { } a && SupportsBox) Send(TvMessages.BoxMsg(id, a, ttlMs, SendRects));
        Send(TvMessages.Show(id, text, provisional, ttlMs, area, SendRects));
    }

    public void Replace(string id, string text)
    {
        // Replaced text becomes the reference for later hash checks.
        lock (_lock) _sentTexts[id] = text;
        Send(TvMessages.Replace(id, text));
    }

    public void Clear(string? id = null)
    {
        // Clearing all lines, or the line currently shown, forgets LineOnTv.
        if (id is null || id == LineOnTv) LineOnTv = null;
        Send(TvMessages.Clear(id));
    }

    public void Box(string id, TextArea area, int ttlMs) => BoxSent(id, area, ttlMs);

    public bool BoxSent(string id, TextArea area, int ttlMs0)
    {
        var ttlMs = KeepOn ? TvMessages.KeepTtlMs : ttlMs0;
        // Returns false when the area reduces to nothing or boxes are unsupported, and true once
        // the box is sent.
        if (SubtitlePlace.OneLine(SubtitlePlace.WithoutSlivers(area)) is not { } b) return false;
        b.RowH = area.RowH;
        if (!SupportsBox) return false;
        Send(TvMessages.BoxMsg(id, b, ttlMs, SendRects));
        return true;
    }

    public void ClearBox(string id)
    {
        if (!SupportsBox) return;
        Send(TvMessages.Clear(id));
    }
}

/// <summary>
/// Read-only view of a parsed JSON object with lenient typed getters.
/// </summary>
public sealed class JObj
{
    public readonly System.Text.Json.JsonElement Raw;
    public JObj(System.Text.Json.JsonElement raw) => Raw = raw;

    private System.Text.Json.JsonElement? Get(string k)
    {
        // Missing keys, JSON nulls and a non-object root all read as absent.
        return Raw.ValueKind == System.Text.Json.JsonValueKind.Object
               && Raw.TryGetProperty(k, out var v)
               && v.ValueKind != System.Text.Json.JsonValueKind.Null
            ? v : null;
    }

    public bool Has(string k) => Get(k) is not null;

    public string? Str(string k)
    {
        // Numbers come back as their raw text, so 1.50 yields "1.50".
        return Get(k) is { } v
            ? v.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => v.GetString(),
                System.Text.Json.JsonValueKind.Number => v.GetRawText(),
                _ => null,
            }
            : null;
    }

    /// <summary>
    /// Narrowed with an unchecked cast, so values outside the int range keep only their low 32
    /// bits.
    /// </summary>
    public int? Int(string k) => Long(k) is { } l ? (int)l : null;

    public long? Long(string k)
    {
        if (Get(k) is not { } v) return null;
        if (v.ValueKind == System.Text.Json.JsonValueKind.Number)
            return v.TryGetInt64(out var l) ? l : (long)v.GetDouble();
        if (v.ValueKind == System.Text.Json.JsonValueKind.String
            && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)) return p;
        return null;
    }

    public double? Double(string k) => Get(k) is { ValueKind: System.Text.Json.JsonValueKind.Number } v ? v.GetDouble() : null;

    public bool? Bool(string k)
    {
        if (Get(k) is not { } v) return null;
        return v.ValueKind switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Number => v.GetDouble() != 0,
            _ => null,
        };
    }

    public JObj? Obj(string k) => Get(k) is { ValueKind: System.Text.Json.JsonValueKind.Object } v ? new JObj(v) : null;

    public List<string>? Strings(string k)
    {
        return Get(k) is { ValueKind: System.Text.Json.JsonValueKind.Array } v
            ? v.EnumerateArray().Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : null;
    }

    public static JObj? Parse(string text)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            // The root is cloned because the document is disposed when the using block ends.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                ? new JObj(doc.RootElement.Clone())
                : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>
/// Ordered JSON builder: PC sends preserve key order and use Double("%.1f") for whole values.
/// </summary>
public sealed class JsonOut
{
    private readonly List<string> _parts = [];

    public static string Esc(string s)
    {
        var o = new StringBuilder("\"");
        // Iterating scalars keeps surrogate pairs whole when they are appended.
        foreach (var rune in s.EnumerateRunes())  // UnicodeScalar, not UTF-16 CodeUnit
            switch (rune.Value)
            {
                case '"' : o.Append("\\\""); break;
                case '\\': o.Append("\\\\"); break;
                case '\n': o.Append("\\n"); break;
                case '\r': o.Append("\\r"); break;
                case '\t': o.Append("\\t"); break;
                default: if (rune.Value < 0x20) o.Append($"\\u{rune.Value:x4}"); else o.Append(rune); break;
            }
        return o.Append('"').ToString();
    }

    public void Put(string k, string v) => _parts.Add(Esc(k) + ":" + Esc(v));
    public void Put(string k, int v) => _parts.Add(Esc(k) + ":" + v.ToString(CultureInfo.InvariantCulture));
    public void Put(string k, long v) => _parts.Add(Esc(k) + ":" + v.ToString(CultureInfo.InvariantCulture));
    public void Put(string k, bool v) => _parts.Add(Esc(k) + ":" + (v ? "true" : "false"));
    public void Put(string k, double v) => _parts.Add(Esc(k) + ":" + Num(v));
    /// <summary>
    /// The value is inserted unescaped, so it must already be valid JSON.
    /// </summary>
    public void PutRaw(string k, string json) => _parts.Add(Esc(k) + ":" + json);

    /// <summary>
    /// Keys appear in insertion order, and repeated keys are written twice.
    /// </summary>
    public string Json => "{" + string.Join(",", _parts) + "}";

    public static string Num(double v)
    {
        // Whole values below 1e15 get one decimal, so 3 gives "3.0".
        if (v == Math.Round(v) && Math.Abs(v) < 1e15) return v.ToString("F1", CultureInfo.InvariantCulture);
        var s = Str.SwiftDouble(v);
        // Exponent text is replaced by fixed six-place text with trailing zeros trimmed, e.g. 1e-5
        // becomes "0.000010", then "0.00001".
        if (s.Contains('e'))
        {
            s = v.ToString("F6", CultureInfo.InvariantCulture);
            while (s.EndsWith('0')) s = s[..^1];
            if (s.EndsWith('.')) s += "0";
        }
        return s;
    }
}

public static class ProtoVersion
{
    // Minor of a 1.x string; 0 for anything else (incl. null).
    public static int Minor(string? proto)
    {
        // "1.8" gives 8 and " 1.12 " gives 12. "2.0", "1.8.1" and null give 0, and a negative
        // minor is clamped to 0.
        var parts = proto?.Trim().Split('.');
        if (parts is not { Length: 2 } || parts[0] != "1") return 0;
        return int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m) ? Math.Max(0, m) : 0;
    }
}
