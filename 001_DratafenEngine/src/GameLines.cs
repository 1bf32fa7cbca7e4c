/*
 * Carries a game's known lines together with an optional shared subtitle zone in normalized
 * coordinates.
 */
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

public sealed record SharedZone(
    [property: JsonPropertyName("x")] double X,
    [property: JsonPropertyName("y")] double Y,
    [property: JsonPropertyName("w")] double W,
    [property: JsonPropertyName("h")] double H,
    [property: JsonPropertyName("row_h")] double RowH,
    [property: JsonPropertyName("lines")] int Lines)
{
    /// <summary>
    /// ToBox drops RowH and Lines. Usable lets the zone reach 0.0001 past the frame edge, so X 0.5
    /// with W 0.50005 passes, and it requires at least three lines.
    /// </summary>
    public Box ToBox() => new(X, Y, W, H);
    /// <summary>Sane normalized-geometry bounds.</summary>
    public bool Usable() =>
        W > 0.02 && H > 0.01 && X >= 0.0 && Y >= 0.0 && X + W <= 1.0001 &&
        Y + H <= 1.0001 && RowH >= 0.005 && RowH <= 0.2 && Lines >= 3;
}

public sealed class GameLines
{
    [JsonPropertyName("lines")]
    public List<NextLine> Lines
    {
        get => _lines;
        set => _lines = value ?? new List<NextLine>();
    }

    [JsonPropertyName("zone")] public SharedZone? Zone { get; set; }

    private List<NextLine> _lines = new();
}
