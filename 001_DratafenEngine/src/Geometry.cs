using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dratafen.Engine;

/// <summary>Axis-aligned rectangle. Origin top left (same as image coordinates).</summary>
public readonly partial record struct Box
{
    [JsonIgnore] public double Cx => X + W / 2;
    [JsonIgnore] public double Cy => Y + H / 2;
    /// <summary>
    /// Negative width or height counts as zero, so the area is never negative.
    /// </summary>
    [JsonIgnore] public double Area => Math.Max(0, W) * Math.Max(0, H);

}

/// <summary>An icon image with its id, file and size.</summary>
public sealed record Box2Icon(string Id, string Png, int W, int H);
