namespace Dratafen.Engine;

/// <summary>Button symbols in a line's ink: what a symbol reads as, and the ink's connected regions.</summary>
public static class PadGlyph
{
    /// <summary>What a symbol square reads as: nothing, a symbol of no known button, or a button's face.</summary>
    public abstract record Kind
    {
        public sealed record None : Kind;
        public sealed record Glyph : Kind;
        public sealed record Face(PadButton Button) : Kind;
    }

    /// <summary>The ink grown by one pixel each way (a 3×3 square), so the strokes of one symbol join.</summary>
    public static bool[] Dilate(bool[] ink, int w, int h)
    {
        var o = new bool[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                if (!ink[y * w + x]) continue;
                for (var yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++)
                    for (var xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++)
                        o[yy * w + xx] = true;
            }
        return o;
    }

    /// <summary>
    /// The ink's 8-connected regions: a label per pixel, each region's pixel count and its bounds
    /// (left, top, right, bottom, inclusive). Entry 0 is the background, no ink, with no bounds.
    /// </summary>
    public static (int[] Labels, List<int> Sizes, List<(int L, int T, int R, int B)> Boxes) Components(bool[] ink, int w, int h)
    {
        var labels = new int[w * h];
        var sizes = new List<int> { 0 };
        var boxes = new List<(int L, int T, int R, int B)> { (0, 0, -1, -1) };
        var stack = new Stack<int>();
        for (var i = 0; i < w * h; i++)
        {
            if (!ink[i]) { sizes[0]++; continue; }
            if (labels[i] != 0) continue;
            int c = sizes.Count, n = 0, l = w, t = h, r = -1, b = -1;
            labels[i] = c;
            stack.Push(i);
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                int px = p % w, py = p / w;
                n++; l = Math.Min(l, px); r = Math.Max(r, px); t = Math.Min(t, py); b = Math.Max(b, py);
                for (var yy = Math.Max(0, py - 1); yy <= Math.Min(h - 1, py + 1); yy++)
                    for (var xx = Math.Max(0, px - 1); xx <= Math.Min(w - 1, px + 1); xx++)
                    {
                        var q = yy * w + xx;
                        if (ink[q] && labels[q] == 0) { labels[q] = c; stack.Push(q); }
                    }
            }
            sizes.Add(n);
            boxes.Add((l, t, r, b));
        }
        return (labels, sizes, boxes);
    }
}
