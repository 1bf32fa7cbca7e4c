using System.Globalization;

namespace Dratafen.Engine;

/// <summary>One SRT read's shape: the text, the guard key, the quiet
/// area, the cast, and the word count behind TextUtil.Words.</summary>
public sealed class SecondBoxRead
{
    /// <summary>
    /// Optional lists default to empty, so the properties are never null and "nothing known" is
    /// always an empty list.
    /// </summary>
    public SecondBoxRead(string text, string key, TextArea area, int words,
        List<PxRect>? glyphs = null, List<Box2Icon>? icons = null,
        List<string?>? names = null,
        List<Box?>? holes = null)
    {
        Text = text; Key = key; Area = area; Words = words;
        Glyphs = glyphs ?? [];
        Icons = icons ?? [];
        Names = names ?? [];
        Holes = holes ?? [];
    }

    public string Text { get; } // ⟨picture⟩ runs kept: CatNormalize's splits, TextUtil's walks.
    public string Key { get; }
    public TextArea Area { get; }
    public int Words { get; }
    /// <summary>The speech ink's union rects, left to right.
    /// The covering pass groups these by gap, so they must be THE read's own
    /// union.</summary>
    public List<PxRect> Glyphs { get; set; }
    /// <summary>The emojis behind the read's marks, in mark
    /// order. Processes knew, or the writer cannot pull from the process's
    /// own binary. Owners-side rule: empty for any other count, every
    /// downstream consumer treats that as nothing known.</summary>
    public List<Box2Icon> Icons { get; set; }
    /// <summary>One name per Glyphs rect, or nothing known. The writer
    /// keys glyphs.json by name, so an index is only valid while its name
    /// is; a read whose names do not line up has no defensible pairing.</summary>
    public List<string?> Names { get; set; }
    /// <summary>The boxes, index = mark order, null where a
    /// mark's emoji has no box. The windows pass maps these one-to-one, so an
    /// index is only valid while its box is, the same rule the names follow.
    /// Producer-side rule: empty for any other count.</summary>
    public List<Box?> Holes { get; set; }

    /// <summary>
    /// Any mark left in the text makes the read unsure until its pictures are accounted for.
    /// </summary>
    public bool Unsure => Text.Contains('⟨');

    /// <summary>How many marks stand in the text.</summary>
    public int Marks => Text.Count(c => c == '⟨');

    /// <summary>The mark's name, or null for a mark without one. Never a throw:
    /// a read may carry fewer names than marks (a suffix, a program that only
    /// learned some).</summary>
    public string? Name(int i) => i < Names.Count ? Names[i] : null;

    /// <summary>The windows to ship, or none: a window is what the
    /// floor's fit works from, so one window per mark or none at all.
    /// Producer-side rule: a mark with a name has no
    /// use for a window, the text carries it. Owners-side check as well, so a
    /// garbage hole drops the whole set rather than moving.</summary>
    public List<Box> Windows(bool holesOnTv)
    {
        // All or nothing: the result is either empty or holds one box per mark, in mark order.
        var n = Marks;
        // Only 1 to 4 marks get windows, and only when there is exactly one hole per mark.
        if (!holesOnTv || n < 1 || n > 4 || Holes.Count != n) return [];
        var a = new List<Box>();
        for (var i = 0; i < n; i++)
        {
            // One named mark, missing box or invalid box drops the whole set, so the indexes never
            // shift.
            if (Name(i) != null || Holes[i] is not { } q || !TvMessages.Box2HoleValid(q))
                return [];
            a.Add(q);
        }
        return a;
    }

    public static bool PlaceholdersMatch(string arabic, int count)
    {
        // Every "{{g" must be a numbered placeholder: the bare prefix count has to equal count
        // before each index is checked.
        if (count < 1 || Occurrences(arabic, "{{g") != count) return false;
        // Each index from 0 to count-1 must appear exactly once. With count 2, "{{g1}} x {{g0}}"
        // passes, but "{{g0}} {{g0}}" fails.
        for (var i = 0; i < count; i++)
            if (Occurrences(arabic, "{{g" + i.ToString(CultureInfo.InvariantCulture) + "}}") != 1)
                return false;
        return true;
    }

    static int Occurrences(string s, string sub)
    {
        int n = 0, at = 0;
        // Matches do not overlap, because the search resumes past each whole match.
        while ((at = s.IndexOf(sub, at, StringComparison.Ordinal)) >= 0)
        {
            n++;
            at += sub.Length;
        }
        return n;
    }

    /// <summary>Top row to bottom, right to left within a row: the reading order.</summary>
    public static List<int> ReadingOrder(IReadOnlyList<Box> holes)
    {
        var rows = new List<List<int>>();
        // Windows are visited by vertical centre, so each row is seeded from the top down.
        foreach (var i in Enumerable.Range(0, holes.Count).OrderBy(k => holes[k].Y + holes[k].H / 2))
        {
            var h = holes[i];
            // Half the smaller height overlapping a row puts the window in it,
            // the same-caption trust rule: the icons of one line are
            // taller than the x-height, so their centres differ.
            var row = rows.FindIndex(row => row.Any(k =>
            {
                var b = holes[k];
                // The overlap must exceed half the smaller height. Heights 10 and 20 need more
                // than 5 of shared span.
                return Math.Min(h.Y + h.H, b.Y + b.H) - Math.Max(h.Y, b.Y) > 0.5 * Math.Min(h.H, b.H);
            }));
            if (row >= 0) rows[row].Add(i);
            else rows.Add([i]);
        }
        // Rows stay top to bottom, and within a row the larger centre X comes first, which is
        // right to left.
        return rows.SelectMany(row => row.OrderByDescending(k => holes[k].X + holes[k].W / 2)).ToList();
    }

    /// <summary>Tokens of the placeholder scheme, in the order they stand;
    /// Arabic's right-to-left is the box's to own, so the read keeps the text's.</summary>
    public static List<int> PlaceholderOrder(string arabic)
    {
        var a = new List<int>();
        var s = arabic;
        while (true)
        {
            var at = s.IndexOf("{{g", StringComparison.Ordinal);
            if (at < 0) break;
            // Skips the three characters of "{{g" to reach the number.
            var rest = s[(at + 3)..];
            var end = rest.IndexOf("}}", StringComparison.Ordinal);
            // An unclosed token ends the scan, and anything after it is ignored.
            if (end < 0) break;
            // A non-numeric token is skipped but scanning continues, so the sequence then no
            // longer matches the holes.
            if (int.TryParse(rest[..end], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i)) a.Add(i);
            s = rest[(end + 2)..];
        }
        return a;
    }

    /// <summary>Arabic is the script the row is mirrored for, so the sequence
    /// the windows read in has to be the one the text goes on in: pairing by
    /// x alone drops a picture on the wrong word once an English name breaks
    /// the mirror.</summary>
    public static bool WindowsReadInOrder(IReadOnlyList<Box> holes, string arabic) =>
        ReadingOrder(holes).SequenceEqual(PlaceholderOrder(arabic));

    /// <summary>More than px pixels of motion at any edge means the read
    /// has left the fit's judgement, and the pass says so rather than shipping
    /// a picture fitted for somewhere else.</summary>
    public static bool WindowsMoved(IReadOnlyList<Box> a, IReadOnlyList<Box> b,
        int frameW, int frameH, double px = 2.0)
    {
        if (a.Count != b.Count) return true;
        for (var i = 0; i < a.Count; i++)
            if (WindowMoved(a[i], b[i], frameW, frameH, px)) return true;
        return false;
    }

    public static bool WindowMoved(Box a, Box b, int frameW, int frameH, double px = 2.0)
    {
        double w = frameW, h = frameH;
        // Box edges are frame fractions scaled to pixels. On a 1920 wide frame, an X shift of
        // 0.002 is 3.84 px, which exceeds the default 2.
        return Math.Abs(a.X - b.X) * w > px || Math.Abs(a.Y - b.Y) * h > px ||
            Math.Abs(a.X + a.W - (b.X + b.W)) * w > px || Math.Abs(a.Y + a.H - (b.Y + b.H)) * h > px;
    }

    /// <summary>Marks standing under a name: the read's robot half, one
    /// per entry of the commit carrier's <c>usernames</c>.</summary>
    public int NamedMarks => Enumerable.Range(0, Marks).Count(i => Name(i) != null);

    /// <summary>Marks standing under an icon.</summary>
    public int PicturedMarks => Marks - NamedMarks;

    /// <summary>The ink groups pushed together until only the icons'
    /// count stands; the second is the holder of each mark, nothing for an
    /// emoji left behind.</summary>
    public (List<PxRect> Icons, List<int?> Holder) Pictures
    {
        get
        {
            // A glyph that is a name beside an icon has no hole: the name
            // lives in usernames, and the icon half that lost to nothing is the
            // edge case.
            var groups = Glyphs.Select((g, i) => (Rect: g, Index: i))
                .Where(p => Name(p.Index) == null)
                .Select(p => (p.Rect, Holders: new List<int> { p.Index })).ToList();
            // Merging stops at 4 groups, the same cap Windows puts on marks.
            while (groups.Count > 4)
            {
                // Overlapping neighbours within half the taller height are one
                // grapheme: the smallest such gap merges first. Order wins ties
                // (strict <).
                var at = -1; var gap = int.MaxValue;
                for (var i = 0; i < groups.Count - 1; i++)
                {
                    var a = groups[i].Rect; var b = groups[i + 1].Rect;
                    // This is the signed horizontal gap, and it is negative when the rects overlap
                    // horizontally.
                    var g = Math.Max(b.Left - a.Right, a.Left - b.Right);
                    if (Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > 0 &&
                        g <= Math.Max(a.Height, b.Height) / 2 && g < gap)
                    { at = i; gap = g; }
                }
                // With no close pair, this fallback still picks one: overlapping pairs by gap,
                // then non-overlapping ones in order. So at is always set while there are more
                // than 4 groups.
                if (at < 0)
                    for (var i = 0; i < groups.Count - 1; i++)
                    {
                        var a = groups[i].Rect; var b = groups[i + 1].Rect;
                        var h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > 0
                            ? Math.Max(0, b.Left - a.Right) : 1_000_000 + i; // pairs without overlap last, in order
                        if (h < gap) { at = i; gap = h; }
                    }
                // Merging adjacent groups keeps the holders in glyph order.
                groups[at] = (groups[at].Rect.Union(groups[at + 1].Rect),
                    groups[at].Holders.Concat(groups[at + 1].Holders).ToList());
                groups.RemoveAt(at + 1);
            }
            var holder = Enumerable.Repeat((int?)null, Glyphs.Count).ToList();
            var wide = groups.Take(4).ToList();
            for (var i = 0; i < wide.Count; i++)
                foreach (var g in wide[i].Holders) holder[g] = i;
            return (wide.Select(x => x.Rect).ToList(), holder);
        }
    }

    /// <summary>A mark without its icon is a glyph on the TV, so a read
    /// holding marks owes the cast one unless what the glyph stands in for
    /// will ship. The icons ride only when the owners also said they will;
    /// a text that lost its pairing is already held to be one that
    /// cannot happen, so the same lock covers words.json.</summary>
    public bool Coverable(bool iconsOnTv) =>
        !Unsure || PicturedMarks == 0 || (iconsOnTv && Icons.Count > 0 && Icons.Count == Pictures.Icons.Count);

    /// <summary>keepsCaption, the other surface's copy. The timings
    /// come in as a parameter, so a second device with its own line cap
    /// reaches the same keep; the default is the PS timings.</summary>
    public static bool Keeps(string text, CaptionGateTimings? t = null)
    {
        t ??= CaptionGateTimings.Ps;
        var body = PadHint.Plain(text).Trim();
        // Lines over the scalar cap are rejected before any other check.
        if (Str.ScalarCount(body) > t.LineMaxCodePoints) return false;
        // Owners-side gate_db (owners_test.Db.gate) on this surface's own
        // read path: readOnce is one GetDisplayText whole, so the cut
        // carries its marks where the speakers drop them, and a padding
        // space left at an edge must not veto a cut the speakers keep.
        if (Str.Chars(body).Count(Ch.IsLetter) < 2) return false;
        if (LineFilters.IsSymbolHeavy(body) || LineFilters.IsUrlClockOrTag(body)) return false;
        var wc = SubtitleShape.WordCount(body);
        return !SubtitleShape.CodeText(body, wc);
    }

    /// <summary>SecondBoxLine.read lifted to the read: the union of the
    /// kept cuts, top to bottom, which is the order the commit carrier's
    /// names and the coverage pair by. One cut is a kept
    /// caption, so this is the text OCR saw of it.</summary>
    public static SecondBoxRead? Of(IReadOnlyList<SecondBoxLine> lines)
    {
        // Zero-size rects are dropped, and the kept lines are joined top to bottom.
        var cuts = lines.Where(l => l.Rect.W > 0 && l.Rect.H > 0 && Keeps(l.Text))
            .OrderBy(l => l.Rect.Y).ToList();
        if (cuts.Count == 0) return null;
        var text = CatNormalize.Apply(string.Join(" ", cuts.Select(l => l.Text.Trim())));
        var key = text.ToLowerInvariant();
        // A normalized text can come out empty even from kept cuts, and then there is no read.
        if (key.Length == 0) return null;
        // Over the cuts: our text lives at the caption, box and text
        // alike. The text's own edges in the union were never the caption's.
        if (TextArea.Of(cuts.Select(l => l.Rect).ToList()) is not { } area) return null;
        area.Rects = []; // producer wire trim, not yours to keep
        var h = cuts.Select(l => l.Rect.H).OrderBy(x => x).ToList();
        // Median cut height times 0.8. Heights 10, 12 and 30 give 12 × 0.8 = 9.6.
        area.RowH = h[h.Count / 2] * 0.8;
        // A cut whose names do not line up with its glyphs contributes nulls, so later indexes
        // still match glyph positions.
        var names = cuts.SelectMany(l => l.Names.Count == l.Glyphs.Count
            ? l.Names : Enumerable.Repeat<string?>(null, l.Glyphs.Count))
            .ToList();
        var holes = cuts.SelectMany(l => l.Holes.Count == l.Glyphs.Count
            ? l.Holes : Enumerable.Repeat<Box?>(null, l.Glyphs.Count))
            .ToList();
        // Icons always start empty here, which makes Coverable refuse any pictured mark until
        // icons are set.
        return new SecondBoxRead(text, key, area, TextUtil.Words(text).Count,
            cuts.SelectMany(l => l.Glyphs).ToList(), icons: null, names: names, holes: holes);
    }
}
