using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratafen.Engine;

/// <summary>Combined text bounding box. A single bounding rectangle makes layout pessimistic for bubbles with irregular lines, so both the aggregate box and the list of row boxes are kept.</summary>
public struct TextArea : IEquatable<TextArea>
{
    public double X;
    public double Y;
    public double W;
    public double H;
    public int Lines;
    public List<Box>? Rects;
    public double? RowH;

    /// <summary>Row boxes are only kept up to this many rows; beyond that the aggregate box is the fallback.</summary>
    public const int MaxRects = 4;

    public TextArea(double x, double y, double w, double h, int lines, List<Box>? rects = null, double? rowH = null)
    {
        X = x;
        Y = y;
        W = w;
        H = h;
        Lines = lines;
        // A null rects argument becomes an empty list, but the field itself can still be set to
        // null directly.
        Rects = rects ?? new List<Box>();
        RowH = rowH;
    }

    public readonly Box Box => new Box(X, Y, W, H);

    /// <summary>
    /// Falls back to a one-element list holding the aggregate box when no row boxes are kept, so
    /// callers always get at least one row.
    /// </summary>
    public readonly List<Box> Rows => Rects is { Count: > 0 } ? Rects : new List<Box> { Box };

    /// <summary>Combine two text boxes already confirmed to belong to the same block. Lines: if they overlap vertically by more than half the smaller height, take the max; otherwise add them.</summary>
    public readonly TextArea Union(TextArea o)
    {
        var x = Math.Min(X, o.X);
        var y = Math.Min(Y, o.Y);
        var r = Math.Max(X + W, o.X + o.W);
        var b = Math.Max(Y + H, o.Y + o.H);
        // Overlap above half the smaller height means the two boxes share rows, so the larger
        // count wins; e.g. heights 20 and 10 overlapping by 6 give max, by 4 give a sum.
        int ln = Math.Min(Y + H, o.Y + o.H) - Math.Max(Y, o.Y) > 0.5 * Math.Min(H, o.H)
            ? Math.Max(Lines, o.Lines) : Lines + o.Lines;
        var mine = Rects ?? new List<Box>();
        var theirs = o.Rects ?? new List<Box>();
        // Actual line box list: if the merged rows exceed MaxRects, stop listing and fall back to the aggregate box.
        var merged = mine.Count == 0 || theirs.Count == 0
            ? new List<Box>() : MergeRows(mine.Concat(theirs).ToList());
        var rects = merged.Count <= MaxRects ? merged : new List<Box>();
        return new TextArea(x, y, r - x, b - y,
            rects.Count == 0 ? Math.Min(ln, MaxRects) : rects.Count, rects,
            RowH ?? o.RowH);
    }

    /// <summary>Build from a series of row boxes. If there are more than MaxRects rows, the row boxes are not kept and the aggregate box is the fallback.</summary>
    public static TextArea? Of(IReadOnlyList<Box> rects)
    {
        if (rects.Count == 0) return null;
        var rows = rects.OrderBy(b => b.Y).ToList();
        var x = rows.Min(b => b.X);
        var y = rows.Min(b => b.Y);
        var t = new TextArea(x, y,
            rows.Max(b => b.X + b.W) - x, rows.Max(b => b.Y + b.H) - y,
            Num.Clamp(rows.Count, 1, MaxRects), null);
        // Keep each rectangle only within MaxRects rows.
        if (rows.Count <= MaxRects) { t.Lines = rows.Count; t.Rects = rows; }
        return t;
    }

    /// <summary>Merge rectangles on the same row. Two boxes are on the same row when their vertical overlap exceeds half of the smaller height, so the smaller box is the reference.</summary>
    public static List<Box> MergeRows(List<Box> rects)
    {
        var groups = new List<Box>();
        foreach (var r in rects.OrderBy(b => b.Y))
        {
            // Joins the first group that overlaps; a box growing a group can later make it overlap
            // rows it did not overlap before, and groups are not re-merged.
            var gi = groups.FindIndex(x =>
                Math.Min(x.Y + x.H, r.Y + r.H) - Math.Max(x.Y, r.Y) > 0.5 * Math.Min(x.H, r.H));
            if (gi >= 0)
            {
                var g = groups[gi];
                var nx = Math.Min(g.X, r.X); var ny = Math.Min(g.Y, r.Y);
                groups[gi] = new Box(nx, ny, Math.Max(g.X + g.W, r.X + r.W) - nx, Math.Max(g.Y + g.H, r.Y + r.H) - ny);
            }
            else groups.Add(r);
        }
        // Merged groups can move upward when a taller box joins, so the result is sorted again.
        return groups.OrderBy(b => b.Y).ToList();
    }

    public readonly bool Equals(TextArea o) =>
        X == o.X && Y == o.Y && W == o.W && H == o.H && Lines == o.Lines && RowH == o.RowH
        && (Rects ?? new List<Box>()).SequenceEqual(o.Rects ?? new List<Box>());

    public override readonly bool Equals(object? o) => o is TextArea a && Equals(a);

    /// <summary>
    /// Rects and RowH are left out of the hash; values that are equal still hash equal, since these
    /// fields only narrow equality.
    /// </summary>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, W, H, Lines);

    public static bool operator ==(TextArea a, TextArea b) => a.Equals(b);

    public static bool operator !=(TextArea a, TextArea b) => !a.Equals(b);
}
