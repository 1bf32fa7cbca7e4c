/*
 * Describes the JSON bodies for content packs and translation calls. Every list property replaces
 * a null value with an empty list, in both setters and constructors, so code that reads Sigs,
 * Lines, Deleted or Next never has to test for null. TranslateResponse exposes NotText to tell a
 * usable translation from an empty or rejected one. Idempotency supplies the header name, an
 * accepted key shape and a generator whose output fits that shape.
 */
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

public sealed class PackLine
{
    [JsonPropertyName("k")] public string K { get; set; } = "";
    [JsonPropertyName("src")] public string Src { get; set; } = "";
    [JsonPropertyName("ar")] public string Ar { get; set; } = "";
    [JsonPropertyName("v")] public int V { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "final";
    [JsonPropertyName("duration_ms")] public int? DurationMs { get; set; }
    [JsonPropertyName("sigs")]
    public List<string> Sigs
    {
        get => _sigs;
        // Keeps Sigs non-null even when the JSON says "sigs": null.
        set => _sigs = value ?? new List<string>();
    }
    private List<string> _sigs = new();

    public PackLine() { }

    public PackLine(string k, string src, string ar, int v,
                    string status = "final", int? durationMs = null,
                    List<string>? sigs = null)
    {
        K = k; Src = src; Ar = ar; V = v; Status = status;
        DurationMs = durationMs;
        _sigs = sigs ?? new List<string>();
    }
}

public sealed class Pack
{
    [JsonPropertyName("game_id")] public string GameId { get; set; } = "";
    [JsonPropertyName("version")] public long Version { get; set; }
    [JsonPropertyName("more")] public bool More { get; set; }
    [JsonPropertyName("lines")]
    public List<PackLine> Lines
    {
        get => _lines;
        set => _lines = value ?? new List<PackLine>();
    }
    [JsonPropertyName("deleted")]
    public List<string> Deleted
    {
        get => _deleted;
        set => _deleted = value ?? new List<string>();
    }

    private List<PackLine> _lines = new();
    private List<string> _deleted = new();

    public Pack() { }

    /// <summary>
    /// Null lists passed in are stored as empty lists, matching what the property setters do.
    /// </summary>
    public Pack(string gameId, long version, bool more = false,
                List<PackLine>? lines = null, List<string>? deleted = null)
    {
        GameId = gameId; Version = version; More = more;
        _lines = lines ?? new List<PackLine>();
        _deleted = deleted ?? new List<string>();
    }
}

public sealed class TranslateRequest
{
    [JsonPropertyName("game_id")] public string GameId { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("context")] public List<string> Context { get; set; } = new();
    [JsonPropertyName("prev_k")] public string? PrevK { get; set; }
    /// <summary>
    /// Nullable so that an unset value is omitted from the request rather than sent as false.
    /// </summary>
    [JsonPropertyName("ocr_corrected")] public bool? OcrCorrected { get; set; }
}

public static class Idempotency
{
    public const string Header = "X-Idempotency-Key";
    /// <summary>
    /// Keys must be 8 to 128 characters drawn from letters, digits, dot, underscore, colon and
    /// hyphen.
    /// </summary>
    public static readonly Re Format = new(@"^[A-Za-z0-9._:-]{8,128}$", false);
    /// <summary>
    /// A GUID in its default form is 36 characters, 32 hex digits plus 4 hyphens, and is lowercased
    /// here, so it fits the Format length and character rules.
    /// </summary>
    public static string NewKey() => Guid.NewGuid().ToString().ToLowerInvariant();
}

/// <summary>
/// Carries the same fields as PackLine under the same JSON names, but has no constructors.
/// </summary>
public sealed class NextLine
{
    [JsonPropertyName("k")] public string K { get; set; } = "";
    [JsonPropertyName("src")] public string Src { get; set; } = "";
    [JsonPropertyName("ar")] public string Ar { get; set; } = "";
    [JsonPropertyName("v")] public int V { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "final";
    [JsonPropertyName("duration_ms")] public int? DurationMs { get; set; }
    [JsonPropertyName("sigs")]
    public List<string> Sigs
    {
        get => _sigs;
        set => _sigs = value ?? new List<string>();
    }
    private List<string> _sigs = new();
}

public sealed class TranslateResponse
{
    [JsonPropertyName("k")] public string? K { get; set; }
    [JsonPropertyName("src")] public string? Src { get; set; }
    [JsonPropertyName("ar")] public string? Ar { get; set; }
    [JsonPropertyName("v")] public int V { get; set; }
    [JsonPropertyName("status")] public string Status { get; set; } = "final";
    [JsonPropertyName("cached")] public bool Cached { get; set; }
    [JsonPropertyName("server_ms")] public int? ServerMs { get; set; }
    [JsonPropertyName("outcome")] public string? Outcome { get; set; }
    [JsonPropertyName("duration_ms")] public int? DurationMs { get; set; }
    [JsonPropertyName("next")]
    public List<NextLine> Next
    {
        get => _next;
        set => _next = value ?? new List<NextLine>();
    }
    /// <summary>
    /// Pending and Replayed are nullable, so absent flags stay null instead of reading as false.
    /// </summary>
    [JsonPropertyName("pending")] public bool? Pending { get; set; }
    [JsonPropertyName("replayed")] public bool? Replayed { get; set; }

    private List<NextLine> _next = new();

    /// <summary>
    /// True when the server labels the outcome not_text, or when K or Ar is null or empty. For
    /// example, K "a1" with Ar "" counts as not text even if Outcome is null. The property is
    /// ignored for JSON, so it is never sent.
    /// </summary>
    [JsonIgnore]
    public bool NotText => Outcome == "not_text" || string.IsNullOrEmpty(K) || string.IsNullOrEmpty(Ar);
}

/// <summary>A game's subtitle place as the server knows it: a seed for the shape memory.</summary>
public sealed class GameShape
{
    [JsonPropertyName("seed")] public SubtitleShape.Saved? Seed { get; set; }
}

/// <summary>Body of GET /games/{id}/shape; a game the server knows nothing of has no shape.</summary>
public sealed class GameShapeResponse
{
    [JsonPropertyName("shape")] public GameShape? Shape { get; set; }
}
