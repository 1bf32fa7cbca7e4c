using System;
using System.Linq;

namespace Dratafen.Engine;

/// <summary>Axis-aligned rectangle. Origin top left (same as image coordinates).</summary>
public record struct Box(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    public double Cx => X + W / 2;
    public double Cy => Y + H / 2;
    /// <summary>
    /// Negative width or height counts as zero, so the area is never negative.
    /// </summary>
    public double Area => Math.Max(0, W) * Math.Max(0, H);

}

/// <summary>An icon image with its id, file and size.</summary>
public sealed record Box2Icon(string Id, string Png, int W, int H);
