/*
 * Defines the normalized rectangle used for a game's subtitle area and the saved game record that
 * carries it.
 */
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

public readonly partial record struct Box(double X, double Y, double W, double H) : IEquatable<Box>
{
    /// <summary>
    /// Each primary-constructor parameter is re-declared as a property so it can carry a lowercase
    /// JSON name.
    /// </summary>
    [JsonPropertyName("x")] public double X { get; init; } = X;
    [JsonPropertyName("y")] public double Y { get; init; } = Y;
    [JsonPropertyName("w")] public double W { get; init; } = W;
    [JsonPropertyName("h")] public double H { get; init; } = H;

    public static readonly Box Default = new(0.1, 0.78, 0.8, 0.2);

    /// <summary>
    /// Width and height get their floors first, so the origin bounds 1 - w and 1 - h already
    /// reflect the adjusted size.
    /// </summary>
    public Box Clamped()
    {
        var w = Num.Clamp(W, 0.05, 1.0);
        var h = Num.Clamp(H, 0.02, 1.0);
        return new Box(Num.Clamp(X, 0.0, 1.0 - w), Num.Clamp(Y, 0.0, 1.0 - h), w, h);
    }

    [JsonIgnore] public double Right => X + W;
    [JsonIgnore] public double Bottom => Y + H;
}

public sealed class Game
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("box")] public Box Box { get; set; } = Box.Default;
    [JsonPropertyName("image")] public string? Image { get; set; }
    [JsonPropertyName("zone2")] public Box? Zone2 { get; set; }
}
