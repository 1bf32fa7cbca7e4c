/*
 * A line's text and box, with glyph rectangles, names and optional holes; the longer constructor
 * turns null lists into empty ones.
 */
namespace Dratafen.Engine;

public sealed record SecondBoxLine(string Text, Box Rect) {
    public List<PxRect> Glyphs { get; init; } = [];
    public List<string> Names { get; init; } = [];
    public List<Box?> Holes { get; init; } = [];

    public SecondBoxLine(string text, Box rect, List<PxRect>? glyphs = null, List<string>? names = null, List<Box?>? holes = null) : this(text, rect) {
        Glyphs = glyphs ?? [];
        Names = names ?? [];
        Holes = holes ?? [];
    }
}
