/*
 * Reports which lines were shown and for how long, optionally with the shared zone.
 */
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

public sealed record SeenLine(
    [property: JsonPropertyName("k")] string K,
    [property: JsonPropertyName("shown_ms")] long ShownMs,
    [property: JsonPropertyName("prev_k")] string? PrevK = null,
    [property: JsonPropertyName("sig")] string? Sig = null);

public sealed class LinesSeenRequest
{
    /// <summary>
    /// Upper count for Seen; adding entries to Seen does not check it here.
    /// </summary>
    public const int Max = 50;
    [JsonPropertyName("game_id")] public string GameId { get; set; } = "";
    [JsonPropertyName("seen")] public List<SeenLine> Seen { get; set; } = new();
    [JsonPropertyName("zone")] public SharedZone? Zone { get; set; }
}
