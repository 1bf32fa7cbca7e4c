/*
 * Holds the shared JSON settings and the wire types for entitlement and remote configuration.
 * ApiJson wraps System.Text.Json with one options object, so every Decode, Encode and Node call
 * uses the same property names and skips null fields the same way. Entitlement compares all eight
 * of its fields for equality. RemoteConfig swaps any null section for a fresh default, so callers
 * can read nested settings without null checks.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

public static class ApiJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Blank or whitespace input yields null without calling the serializer. A literal JSON null
    /// also yields null, and malformed JSON throws JsonException.
    /// </summary>
    public static T? Decode<T>(string json) where T : class =>
        string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, Options);

    public static string Encode<T>(T v) => JsonSerializer.Serialize(v, Options);

    public static JsonNode? Node<T>(T v) => JsonSerializer.SerializeToNode(v, Options);
}

public sealed class Entitlement : IEquatable<Entitlement>
{
    [JsonPropertyName("status")] public string Status { get; set; } = "trial";
    [JsonPropertyName("trial_seconds_left")] public int TrialSecondsLeft { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("trial_state")] public string? TrialState { get; set; }
    [JsonPropertyName("trial_reason")] public string? TrialReason { get; set; }
    [JsonPropertyName("trial_kind")] public string? TrialKind { get; set; }
    [JsonPropertyName("trial_ends_at")] public string? TrialEndsAt { get; set; }
    [JsonPropertyName("trial_total_seconds")] public int? TrialTotalSeconds { get; set; }

    public bool Equals(Entitlement? o)
    {
        if (o is null) return false;
        return Status == o.Status && TrialSecondsLeft == o.TrialSecondsLeft &&
               ExpiresAt == o.ExpiresAt && TrialState == o.TrialState && TrialReason == o.TrialReason &&
               TrialKind == o.TrialKind && TrialEndsAt == o.TrialEndsAt && TrialTotalSeconds == o.TrialTotalSeconds;
    }

    public override bool Equals(object? o) => Equals(o as Entitlement);
    /// <summary>
    /// Hashes five of the eight fields that Equals checks. Objects that are equal still hash alike,
    /// so this only adds collisions.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Status, TrialSecondsLeft, ExpiresAt, TrialState, TrialKind);
}

public sealed class RemoteConfig
{
    private Timeouts _timeouts = new();
    private OcrConfig _ocr = new();
    private UsageConfig _usage = new();
    private Dictionary<string, bool> _flags = new();
    private Dictionary<string, string> _minAppVersion = new();

    [JsonPropertyName("version")] public int Version { get; set; }
    /// <summary>
    /// A JSON null here becomes the defaults (FastMs 700, RequestMs 2500) instead of null; the
    /// other section setters below do the same.
    /// </summary>
    [JsonPropertyName("timeouts")] public Timeouts Timeouts { get => _timeouts; set => _timeouts = value ?? new Timeouts(); }
    [JsonPropertyName("ocr")] public OcrConfig Ocr { get => _ocr; set => _ocr = value ?? new OcrConfig(); }
    [JsonPropertyName("flags")] public Dictionary<string, bool> Flags { get => _flags; set => _flags = value ?? new(); }
    [JsonPropertyName("usage")] public UsageConfig Usage { get => _usage; set => _usage = value ?? new UsageConfig(); }
    [JsonPropertyName("min_app_version")] public Dictionary<string, string> MinAppVersion { get => _minAppVersion; set => _minAppVersion = value ?? new(); }
}

public sealed class Timeouts
{
    [JsonPropertyName("fast_ms")] public int FastMs { get; set; } = 700;
    [JsonPropertyName("request_ms")] public int RequestMs { get; set; } = 2500;
}

public sealed class OcrConfig
{
    [JsonPropertyName("stable_frames")] public int StableFrames { get; set; } = 2;
    [JsonPropertyName("fuzzy_threshold")] public double FuzzyThreshold { get; set; } = 0.9;
    [JsonPropertyName("sample_fps")] public int SampleFps { get; set; } = 15;
}

public sealed class UsageConfig
{
    [JsonPropertyName("heartbeat_s")] public int HeartbeatS { get; set; } = 60;
}
