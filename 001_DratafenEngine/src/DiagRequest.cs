using System.Text.Json.Serialization;

namespace Dratafen.Engine;

/// <summary>
/// Body of /v1/diag. kind = "speed" is a copy of the timing entries;
/// kind = "setup" is the session's setup summary.
/// </summary>
public sealed class DiagRequest
{
    /// <summary>
    /// Values for Kind; use these constants rather than string literals at call sites.
    /// </summary>
    public const string Speed = "speed";
    public const string Setup = "setup";

    /// Server-side cap on the text.
    public const int MaxText = 262_144;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = "";

    /// Version of the TV side. Empty = unknown.
    [JsonPropertyName("tv_version")]
    public string TvVersion { get; set; } = "";

    /// Running protocol version.
    [JsonPropertyName("protocol")]
    public string ProtocolVersion { get; set; } = "";

    [JsonPropertyName("game_id")]
    public string GameId { get; set; } = "";

    [JsonPropertyName("device")]
    public string Device { get; set; } = "";

    [JsonPropertyName("started_at")]
    public string StartedAt { get; set; } = "";

    /// Cut to the leading <see cref="MaxText"/> with a marker at the end —
    /// never silently truncate.
    public static string Fit(string text) =>
        Str.Count(text) <= MaxText
            ? text
            : Str.Take(text, MaxText - 40) + "\n… (cut at 256 KB)";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";
}

/// <summary>Error envelope on non-2xx; <see cref="Error"/> is the machine code, message for the user.</summary>
public sealed class ApiErrorBody
{
    /// <summary>
    /// Defaults to "unknown" so that a body without an error field still yields a non-empty code.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; set; } = "unknown";

    /// <summary>
    /// Null when the server sends no message; callers need to fall back to their own text.
    /// </summary>
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
