using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

/// <summary>
/// One pushed live message from /v1/live, as received: ordering + loss
/// hints + the payload. The body is type-specific and optional per type —
/// "hello"/"ping" carry none; "translate" carries K (2-char kind),
/// Src (source language), Ar (Arabic); "trial" carries Status/Sigs/the
/// seconds fields; "account" carries State/Reason.
/// </summary>
public sealed class LiveMessage
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    /// <summary>
    /// Nullable so that a message without a version can be told apart from version 0.
    /// </summary>
    [JsonPropertyName("version")]
    public long? Version { get; set; }

    /// true on the forced resync after a lossy overflow.
    [JsonPropertyName("resync")]
    public bool? Resync { get; set; }

    /// translate: translation kind, source language, Arabic text.
    [JsonPropertyName("k")]
    public string? K { get; set; }

    [JsonPropertyName("src")]
    public string? Src { get; set; }

    [JsonPropertyName("ar")]
    public string? Ar { get; set; }

    /// trial: the trial state code.
    [JsonPropertyName("v")]
    public int? V { get; set; }

    /// trial: the headline word.
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// Null when absent; an empty list is a distinct value the server may send.
    /// </summary>
    [JsonPropertyName("sigs")]
    public List<string>? Sigs { get; set; }

    /// <summary>
    /// Nullable like the other per-type fields, so an absent value is not read as zero seconds
    /// left.
    /// </summary>
    [JsonPropertyName("trial_seconds_left")]
    public int? TrialSecondsLeft { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    /// "session" for a signed-in session's clock, "demo" for the plain
    /// no-account clock. May be absent.
    [JsonPropertyName("trial_kind")]
    public string? TrialKind { get; set; }

    /// The clock's "ends at" time.
    [JsonPropertyName("trial_ends_at")]
    public string? TrialEndsAt { get; set; }

    /// Full length of the current clock window — the bar's denominator.
    /// May be absent; the client keeps its fallback.
    [JsonPropertyName("trial_total_seconds")]
    public int? TrialTotalSeconds { get; set; }

    /// account: "ok" when active, otherwise another state (+Reason).
    [JsonPropertyName("state")]
    public string? State { get; set; }

    /// <summary>
    /// Accompanies State when it is not "ok"; it may be null even then.
    /// </summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}
