/*
 * Request and response bodies for play-time heartbeats, play start and reports about a line.
 */
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

public sealed class HeartbeatRequest
{
    [JsonPropertyName("game_id")] public string GameId { get; set; } = "";
    [JsonPropertyName("active_seconds")] public int ActiveSeconds { get; set; }
}

public sealed class HeartbeatResponse
{
    /// <summary>
    /// Starts non-null, but unlike the list properties elsewhere, this setter does not replace a
    /// JSON null.
    /// </summary>
    [JsonPropertyName("entitlement")] public Entitlement Entitlement { get; set; } = new();
}

public sealed class PlayStartRequest
{
    /// <summary>
    /// A null game id is omitted from the sent body.
    /// </summary>
    [JsonPropertyName("game_id")] public string? GameId { get; set; }
}

public sealed class PlayStartResponse
{
    [JsonPropertyName("entitlement")] public Entitlement? Entitlement { get; set; }
}

public sealed class ReportRequest
{
    [JsonPropertyName("game_id")] public string GameId { get; set; } = "";
    [JsonPropertyName("k")] public string K { get; set; } = "";
    [JsonPropertyName("src")] public string Src { get; set; } = "";
    [JsonPropertyName("ar")] public string Ar { get; set; } = "";
    [JsonPropertyName("note")] public string? Note { get; set; }
}
