namespace Dratafen.Engine;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// How a second box reads as words, and what its button symbols are. Words that come off a box are
/// gathered into rows and joined into lines. The small symbols the art sets among them are read from
/// the ink and written as marks, so "⟨Y⟩ Add Cog" names the button itself rather than spelling the
/// letters the recogniser guessed for it
/// </summary>
public static class SecondBoxText
{
    /// <summary>A gap between words, in line heights, wide enough to hold a button symbol</summary>
    public const double GapRows = 0.9;

    /// <summary>A button symbol's box, in line heights</summary>
    public const double SquareRows = 1.3;

    /// <summary>A gap, in line heights, that splits a line in two unless ink stands in it</summary>
    public const double SplitGapRows = 3.0;

    /// <summary>
    /// The rows words fall into. Lines that overlap by at least half the shorter one's height are one
    /// row, and each row's words are ordered left to right
    /// </summary>
    public static List<List<SecondBoxWord>> Rows(IReadOnlyList<IReadOnlyList<SecondBoxWord>> lines)
    {
        var bands = lines.Where(ws => ws.Count > 0).Select(ws => (To: ws.ToList(),
                Top: ws.Min(w => w.Rect.Top), Bottom: ws.Max(w => w.Rect.Bottom)))
            .OrderBy(l => l.Top).ToList();

        var bodies = new List<(List<SecondBoxWord> To, int Top, int Bottom)>();
        foreach (var l in bands)
        {
            var row = -1;
            // Searched from the newest row back, since bands come ordered by top and the latest
            // row is the likeliest overlap.
            for (var i = bodies.Count - 1; i >= 0; i--)
                if (Math.Min(bodies[i].Bottom, l.Bottom) - Math.Max(bodies[i].Top, l.Top)
                    >= 0.5 * Math.Min(bodies[i].Bottom - bodies[i].Top, l.Bottom - l.Top)) { row = i; break; }
            if (row < 0) bodies.Add((l.To, l.Top, l.Bottom));
            else
            {
                var cur = bodies[row];
                cur.To.AddRange(l.To);
                // The row's span grows to cover the merged band, so later bands are tested against
                // the whole row, not its first line.
                bodies[row] = (cur.To, Math.Min(cur.Top, l.Top), Math.Max(cur.Bottom, l.Bottom));
            }
        }

        return bodies.Select(r => r.To.OrderBy(w => w.Rect.Left).ToList()).ToList();
    }

    /// <summary>The ink regions that are shaped like a button symbol</summary>
    public static List<PxRect> InkBlobs(byte[] luma, int w, int h, int rowH)
        => InkPieces(luma, w, h, rowH).Item1;

    /// <summary>
    /// The box's ink, dilated and split into connected regions. <c>Item1</c> is what reads as a button
    /// symbol: about a line's height, roughly square, not touching the left or right edge, and not
    /// inside another such region. <c>Item2</c> is every region at least a quarter line in width or height
    /// </summary>
    public static (List<PxRect> Blobs, List<PxRect> Pieces) InkPieces(byte[] luma, int w, int h, int rowH)
    {
        var none = (new List<PxRect>(), new List<PxRect>());
        if (w <= 2 || h <= 2 || luma.Length < w * h || rowH <= 0) return none;

        // The background is the median shade; ink lies farther from it than a floor taken from the
        // spread of nearly all pixels, kept between 14 and 45
        var hist = new int[256];
        for (var i = 0; i < w * h; i++) hist[luma[i]]++;
        int bias = 0, seen = 0;
        for (var s = 0; s < 256; s++)
        {
            seen += hist[s];
            // Bias is the first shade at which more than half the pixels have been counted, which
            // is the median.
            if (seen * 2 > w * h) { bias = s; break; }
        }
        var dist = new int[256];
        for (var i = 0; i < w * h; i++) dist[Math.Abs(luma[i] - bias)]++;
        int band = 0;
        seen = 0;
        for (var d = 0; d < 256; d++)
        {
            seen += dist[d];
            // Keeps 99.7% of pixels within band of the median, so the last 0.3% are the outliers
            // that set the spread; long arithmetic stops seen * 1000 overflowing on large boxes.
            if ((long)seen * 1000 >= (long)w * h * 997) { band = d; break; }
        }
        // The floor is 40% of that spread, clamped: a spread of 20 gives 14 (the minimum), a
        // spread of 200 gives 45 (the maximum), and 60 gives 24.
        int sink = Math.Max(14, Math.Min(45, band * 4 / 10));
        var ink = new bool[w * h];
        for (var i = 0; i < w * h; i++) ink[i] = Math.Abs(luma[i] - bias) > sink;

        // Component 0 is skipped below, so the loop starts at 1; with one or no component there
        // are no pieces at all.
        var (_, comps, info) = PadGlyph.Components(PadGlyph.Dilate(ink, w, h), w, h);
        var blobs = new List<PxRect>();
        var pieces = new List<PxRect>();
        var row = (double)rowH;
        if (comps.Count > 1)
            for (var c = 1; c < comps.Count; c++)
            {
                var (l, t, r, b2) = info[c];
                double bw = r - l + 1, bh = b2 - t + 1;
                // A piece is recorded before the shape tests, so Pieces holds thin or oversized
                // ink that Blobs rejects.
                if (bw >= 0.25 * row || bh >= 0.25 * row) pieces.Add(new PxRect(l, t, r + 1, b2 + 1));
                if (bh < 0.5 * row || bh > 1.6 * row) continue;
                if (bw < 0.6 * bh || bw > 1.6 * bh) continue;
                // A region touching the first two or last two columns may be cut off by the box
                // edge, so it is never a symbol.
                if (l <= 1 || r >= w - 2) continue;
                blobs.Add(new PxRect(l, t, r + 1, b2 + 1));
            }

        // Drops any blob lying wholly within another; two blobs with identical bounds compare
        // equal and so are never dropped for each other.
        return (blobs.OrderBy(r => r.Left).Where(r => !blobs.Any(x => x != r && x.Left <= r.Left
                && x.Right >= r.Right && x.Top <= r.Top && x.Bottom >= r.Bottom)).ToList(), pieces);
    }

    /// <summary>The square a button symbol is read from: its own box at a line's height, else wider around it</summary>
    public static PxRect Square(PxRect b, int rowH)
    {
        // The larger of 1.3 line heights and 1.15 times the box's long side: with rowH 20 and a
        // 30-wide blob, s is max(26, 35) = 35.
        var s = Math.Max((int)Num.Rounded(SquareRows * rowH), (int)Num.Rounded(1.15 * Math.Max(b.Width, b.Height)));
        var cx = (b.Left + b.Right) / 2;
        var cy = (b.Top + b.Bottom) / 2;
        return new PxRect(cx - s / 2, cy - s / 2, cx - s / 2 + s, cy - s / 2 + s);
    }

    /// <summary>
    /// One line's text. Button symbols are read where the art put them: in a word the recogniser
    /// made of one, or in a wide gap between words. <paramref name="blobs"/>, when given, are the
    /// ink pieces symbols are read from; a word spelled from <see cref="PadNames.GlyphLetters"/> or
    /// <see cref="PadNames.GlyphSigns"/> stands for a symbol. <paramref name="ink"/> is the rest of
    /// the ink, searched for symbols that no piece carries
    /// </summary>
    public static string Line(IReadOnlyList<SecondBoxWord> words, Func<PxRect, bool, PadGlyph.Kind> judge,
        IReadOnlyList<PxRect>? blobs = null, IReadOnlyList<PxRect>? ink = null)
        => LineAndGlyphs(words, judge, blobs, ink).Text;

    /// <summary>
    /// A line's text with the boxes of the button symbols in it, in order, and for each box whether
    /// it was taken from the ink itself
    /// </summary>
    public static (string Text, List<PxRect> Glyphs, List<bool> Inked) LineAndGlyphs(
        IReadOnlyList<SecondBoxWord> words, Func<PxRect, bool, PadGlyph.Kind> judge,
        IReadOnlyList<PxRect>? blobs = null, IReadOnlyList<PxRect>? ink = null)
    {
        if (words.Count == 0) return ("", new List<PxRect>(), new List<bool>());
        // The median word height stands for the line height, so one tall or short word does not
        // skew every threshold; it is at least 1 so ratios stay positive.
        var rowH = Math.Max(1, words.Select(w => w.Rect.Height).OrderBy(x => x).ToList()[words.Count / 2]);
        var top = words.Min(w => w.Rect.Top);
        var bottom = words.Max(w => w.Rect.Bottom);
        var cy = (top + bottom) / 2;
        var side = (int)Num.Rounded(SquareRows * rowH);
        // Symbol squares share the line's vertical centre rather than a piece's own, so only the
        // horizontal position varies.
        PxRect Square(int cx) => new(cx - side / 2, cy - side / 2, cx - side / 2 + side, cy - side / 2 + side);

        var used = new HashSet<int>();
        var pieces = blobs ?? Array.Empty<PxRect>();
        var extraInk = new List<PxRect>();

        // The unused piece whose middle lies over the word, nearest the word's middle, and under no
        // other word
        int? SymbolFor(int i)
        {
            var w = words[i].Rect;
            var margin = rowH / 2;
            var cx = (w.Left + w.Right) / 2;
            int? nearest = null;
            var gap = int.MaxValue;
            for (var k = 0; k < pieces.Count; k++)
            {
                if (used.Contains(k)) continue;
                var p = pieces[k];
                var q = (p.Left + p.Right) / 2;
                // The piece's middle may lie up to half a line outside the word and still count as
                // under it.
                if (q < w.Left - margin || q > w.Right + margin) continue;
                var behind = false;
                for (var m = 0; m < words.Count; m++)
                    if (m != i && q >= words[m].Rect.Left && q <= words[m].Rect.Right) { behind = true; break; }
                if (behind) continue;
                var d = Math.Abs(q - cx);
                if (d < gap) { gap = d; nearest = k; }
            }
            return nearest;
        }

        // A piece judged in its own square; a bare symbol that reads as nothing is judged once more
        // in a tighter square when that is smaller than a line's
        PadGlyph.Kind AtLine(PxRect b, bool bare, bool tight)
        {
            var kind = judge(SecondBoxText.Square(b, rowH), bare);
            // The second, tighter try happens only for a bare symbol, when asked for, and for a
            // piece at least 0.55 of a line tall.
            if (kind is not PadGlyph.Kind.None || !bare || !tight || b.Height < 0.55 * rowH) return kind;
            var s = Math.Max(12, (int)Num.Rounded(1.25 * Math.Max(b.Width, b.Height)));
            // A tighter square no smaller than the line's one would repeat the first judgement, so
            // it is skipped.
            if (s >= side) return kind;
            var bx = (b.Left + b.Right) / 2;
            var by = (b.Top + b.Bottom) / 2;
            return judge(new PxRect(bx - s / 2, by - s / 2, bx - s / 2 + s, by - s / 2 + s), true);
        }

        // A box counts as inside the words when any word overlaps a quarter of its width or more.
        bool InsideWords(PxRect a) => words.Any(w =>
            Math.Min(a.Right, w.Rect.Right) - Math.Max(a.Left, w.Rect.Left) >= 0.25 * a.Width);

        // Each word that may be a symbol takes the piece it covers, else one standing between its
        // neighbours
        var markFor = new Dictionary<int, int>();
        for (var k = 0; k < words.Count; k++)
        {
            var w = words[k];
            // Only words that look like a named button, a sign, a lone letter or badge junk may
            // claim a piece; other words stay as text.
            if (PadNames.Named(w.Text) is null && !PadNames.IsSign(w.Text) && !PadNames.IsLone(w.Text)
                && !PadNames.BadgeJunk(w.Text)) continue;
            var s = SymbolFor(k);
            if (s is { } y) { used.Add(y); markFor[k] = y; continue; }
            // Reaching out to the neighbours is kept to signs and bare glyph letters, since a
            // longer name without a piece under it is read as it is.
            if (!PadNames.IsSign(w.Text) && !PadNames.GlyphLetters.Contains(PadNames.Split(w.Text).Item2))
                continue;
            var lo = k > 0 ? (words[k - 1].Rect.Left + words[k - 1].Rect.Right) / 2 : int.MinValue;
            var hi = k + 1 < words.Count ? (words[k + 1].Rect.Left + words[k + 1].Rect.Right) / 2 : int.MaxValue;
            var tc = (w.Rect.Left + w.Rect.Right) / 2;
            int? gap = null;
            var gapDist = int.MaxValue;
            for (var n = 0; n < pieces.Count; n++)
            {
                if (used.Contains(n)) continue;
                var gb = pieces[n];
                if (gb.Height < 0.55 * rowH) continue;
                var pc = (gb.Left + gb.Right) / 2;
                // The piece's middle must lie strictly between the middles of the neighbouring
                // words; at either end of the line the bound is open.
                if (pc <= lo || pc >= hi) continue;
                if (Math.Abs(pc - tc) >= gapDist) continue;
                gapDist = Math.Abs(pc - tc);
                gap = n;
            }
            if (gap is { } g2) { used.Add(g2); markFor[k] = g2; }
        }

        var glyphs = new List<(int At, string Text, PxRect? Box)>();
        var drop = new List<int>();
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            var at = (w.Rect.Left + w.Rect.Right) / 2;

            // A wide gap before the word may hold a symbol the recogniser left out
            if (i > 0)
            {
                var p = words[i - 1];
                if (w.Rect.Left - p.Rect.Right >= GapRows * rowH)
                {
                    // Without pieces, the symbol is judged in a line-sized square at the gap's
                    // middle, and nothing is added when it reads as nothing.
                    if (blobs == null)
                    {
                        var mid = (p.Rect.Right + w.Rect.Left) / 2;
                        switch (judge(Square(mid), true))
                        {
                            case PadGlyph.Kind.Face f:
                                glyphs.Add((mid, PadHint.Mark(f.Button), Square(mid)));
                                break;
                            case PadGlyph.Kind.Glyph:
                                glyphs.Add((mid, "⟨?⟩", Square(mid)));
                                break;
                        }
                    }
                    else
                    {
                        // Counts the glyphs before this gap, so the later test can tell whether
                        // any piece filled it.
                        var mark = glyphs.Count;
                        for (var n = 0; n < pieces.Count; n++)
                        {
                            if (used.Contains(n)) continue;
                            var gb = pieces[n];
                            var pc = (gb.Left + gb.Right) / 2;
                            if (pc <= p.Rect.Right || pc >= w.Rect.Left || InsideWords(gb)) continue;
                            used.Add(n);
                            switch (AtLine(gb, true, true))
                            {
                                case PadGlyph.Kind.Face f: glyphs.Add((pc, PadHint.Mark(f.Button), gb)); break;
                                case PadGlyph.Kind.Glyph: glyphs.Add((pc, "⟨?⟩", gb)); break;
                                default:
                                    // A piece that reads as no known symbol still becomes an
                                    // unknown mark when it is at least 0.6 of a line tall.
                                    if (gb.Height >= 0.6 * rowH) glyphs.Add((pc, "⟨!⟩", gb));
                                    break;
                            }
                        }
                        // No piece stands in the gap: the other ink there, joined, is a symbol when it
                        // is about a line tall, not too wide, and centred on the line
                        if (glyphs.Count == mark && ink is not null)
                        {
                            PxRect? merged = null;
                            foreach (var b in ink)
                            {
                                var bc = (b.Left + b.Right) / 2;
                                if (bc <= p.Rect.Right || bc >= w.Rect.Left || InsideWords(b)) continue;
                                merged = merged is { } u ? u.Union(b) : b;
                            }
                            if (merged is { } m && m.Height >= 0.7 * rowH && m.Width <= 4 * Math.Max(m.Height, rowH)
                                    && Math.Abs((m.Top + m.Bottom) / 2 - cy) * 100 <= rowH * 35)
                            {
                                glyphs.Add(((m.Left + m.Right) / 2, "⟨!⟩", m));
                                extraInk.Add(m);
                            }
                        }
                    }
                }
            }

            if (PadNames.Named(w.Text) is { } named)
            {
                var (button, sign0, hint) = named;
                // A space goes before the hint only when it holds a letter, so punctuation stays
                // attached to the mark.
                glyphs.Add((at, sign0 + PadHint.Mark(button) + (Str.Chars(hint).Any(Ch.IsLetter) ? " " + hint : hint),
                    markFor.TryGetValue(i, out var mi) ? pieces[mi] : w.Rect));
                continue;
            }
            if (PadNames.BadgeJunk(w.Text) && markFor.TryGetValue(i, out var bj) && pieces[bj].Height >= 0.85 * rowH)
            {
                glyphs.Add((at, "⟨!⟩", pieces[bj]));
                continue;
            }
            var sign = PadNames.IsSign(w.Text);
            if (!sign && !PadNames.IsLone(w.Text))
            {
                glyphs.Add((at, w.Text, null));
                continue;
            }
            var bare = sign || PadNames.GlyphLetters.Contains(PadNames.Split(w.Text).Item2);
            var hasMark = markFor.TryGetValue(i, out var m2);
            var kind = hasMark ? AtLine(pieces[m2], bare, true) : judge(Square(at), bare);
            var reading = Word(w.Text, sign, kind);
            // The 0.85 height test keeps short scraps under a word from turning it into a mark.
            if (reading == w.Text && !sign && hasMark && pieces[m2].Height >= 0.85 * rowH)
            {
                // A piece as tall as a symbol under a word that read as nothing: the symbol is there,
                // its button unknown
                var (pre, _, post) = PadNames.Split(w.Text);
                reading = pre + "⟨!⟩" + post;
            }
            // A bare symbol word that read unchanged is marked to be dropped later, if a real mark
            // stands close by.
            if (reading == w.Text && bare && !sign) drop.Add(glyphs.Count);
            glyphs.Add((at, reading, hasMark ? pieces[m2] : Square(at)));
        }

        var margin = Math.Max(1, rowH / 7);
        var left = words.Min(w => w.Rect.Left);
        var right = words.Max(w => w.Rect.Right);
        // With rowH 20, alone is max(3, 5 - 2) = 3, so spares within five pixels of a mark count
        // as beside it.
        var alone = Math.Max(3, rowH / 4 - 2);
        var markBoxes = glyphs.Where(x => x.Text.Contains('⟨') && x.Box is not null)
            .Select(x => x.Box!.Value).ToList();

        // Pieces left over near the line: one clear of the words is a symbol of its own, unless it
        // sits in an ordinary gap between two words; one over a word is kept for later
        var spare = new List<int>();
        for (var k = 0; k < pieces.Count; k++)
        {
            if (used.Contains(k)) continue;
            var b = pieces[k];
            var bc = (b.Left + b.Right) / 2;
            // Only pieces within two line heights of the line's ends and at least 0.6 line tall
            // are weighed.
            if (bc < left - 2 * rowH || bc > right + 2 * rowH || b.Height < 0.6 * rowH) continue;
            if (!InsideWords(b) && !words.Any(w => bc >= w.Rect.Left - margin && bc <= w.Rect.Right + margin))
            {
                if (bc > left && bc < right)
                {
                    var before = words.Where(w => w.Rect.Right <= bc).Select(w => w.Rect.Right).ToList();
                    var after = words.Where(w => w.Rect.Left >= bc).Select(w => w.Rect.Left).ToList();
                    // A piece in a gap narrower than 0.6 of a line is ink between ordinary words,
                    // not a symbol.
                    if (before.Count > 0 && after.Count > 0 && after.Min() - before.Max() < 0.6 * rowH)
                        continue;
                }
                switch (AtLine(b, true, true))
                {
                    case PadGlyph.Kind.Face f: glyphs.Add((bc, PadHint.Mark(f.Button), b)); break;
                    case PadGlyph.Kind.Glyph: glyphs.Add((bc, "⟨?⟩", b)); break;
                    default: glyphs.Add((bc, "⟨!⟩", b)); break;
                }
                markBoxes.Add(b);
            }
            else
            {
                // A piece of a full line's height, much narrower than the word it overlaps
                var over = words.FirstOrDefault(w =>
                    Math.Min(b.Right, w.Rect.Right) - Math.Max(b.Left, w.Rect.Left) >= 0.25 * b.Width);
                // A full-height piece far narrower than the word it overlaps stands out from the
                // letters, so it is taken as a mark.
                if (b.Height >= 0.95 * rowH && over is not null && b.Width < 0.6 * over.Rect.Width)
                {
                    glyphs.Add((bc, "⟨!⟩", b));
                    markBoxes.Add(b);
                    continue;
                }
                spare.Add(k);
            }
        }

        // A wide, line-tall stroke of other ink just before or after the line is a symbol too, when no
        // symbol already stands over it
        if (ink != null)
            foreach (var b in ink)
            {
                // Pieces were already weighed above, so only ink no piece carries is weighed here.
                if (pieces.Contains(b)) continue;
                double w2 = b.Width;
                double h2 = b.Height;
                // Only strokes between 1.6 and 4 times as wide as they are tall, and 0.85 to 1.6
                // lines tall, count.
                if (h2 < 0.85 * rowH || h2 > 1.6 * rowH || w2 <= 1.6 * h2 || w2 > 4 * h2) continue;
                if (Math.Abs((b.Top + b.Bottom) / 2 - cy) * 100 > rowH * 35) continue;
                // The stroke must start at or past the line's right end, allowing the margin, and
                // within one and a half lines of it.
                var ahead = b.Left >= right - margin && b.Left - right <= rowH * 3 / 2;
                var behind = b.Right <= left + margin && left - b.Right <= rowH * 3 / 2;
                if (!ahead && !behind) continue;
                if (markBoxes.Any(m => m.Left < b.Right && b.Left < m.Right)) continue;
                glyphs.Add(((b.Left + b.Right) / 2, "⟨!⟩", b));
                markBoxes.Add(b);
                extraInk.Add(b);
            }

        // A spare piece right beside a symbol, and of about its height, is another symbol
        bool Near(PxRect m, PxRect b)
        {
            var gap = Math.Max(b.Left - m.Right, m.Left - b.Right);
            // Pieces may overlap a mark by up to half their width, and their heights must differ
            // by no more than a quarter of the taller.
            return gap < alone + 2 && gap > -b.Width / 2
                && Math.Abs(m.Height - b.Height) * 4 <= Math.Max(m.Height, b.Height);
        }
        var grew = true;
        // Each new mark may make another spare sit beside a mark, so the scan restarts until a
        // pass adds nothing; the break is needed because spare changes while it is walked.
        while (grew)
        {
            grew = false;
            foreach (var k in spare)
            {
                var b = pieces[k];
                if (!markBoxes.Any(m => Near(m, b))) continue;
                glyphs.Add(((b.Left + b.Right) / 2, "⟨!⟩", b));
                markBoxes.Add(b);
                spare.RemoveAll(x => x == k);
                grew = true;
                break;
            }
        }

        // A symbol word that read as nothing goes when a symbol already stands within a line's height
        var marks = glyphs.Where(x => x.Text.StartsWith("⟨", StringComparison.Ordinal) && x.Text != "⟨?⟩")
            .Select(x => x.At).ToList();
        bool BuriedIn(int i) => marks.Any(mx => Math.Abs(mx - glyphs[i].At) <= rowH);
        var dropped = new HashSet<int>(drop.Where(BuriedIn));
        // Drop holds indices into glyphs as it stood before filtering, so they are matched by
        // position here.
        glyphs = glyphs.Where((x, i) => !dropped.Contains(i)).ToList();

        var reads = glyphs.OrderBy(x => x.At).ToList();
        // A glyph with no box falls back to the line's square at its place; text words have no
        // mark and give no box.
        var boxes = reads.Where(x => x.Text.Contains('⟨')).Select(x => x.Box ?? Square(x.At)).ToList();
        return (string.Join(" ", reads.Select(x => x.Text)), boxes,
            boxes.Select(g => pieces.Contains(g) || extraInk.Contains(g)).ToList());
    }

    /// <summary>A symbol word as its judged symbol reads, keeping the text around it</summary>
    private static string Word(string text, bool sign, PadGlyph.Kind kind)
    {
        var (pre, letters, post) = PadNames.Split(text);
        switch (kind)
        {
            case PadGlyph.Kind.Face f: return pre + PadHint.Mark(f.Button) + post;
            case PadGlyph.Kind.Glyph: return pre + "⟨?⟩" + post;
        }
        // && binds before ||, so the sign test applies only to the first clause.
        if (sign && PadNames.GlyphSigns.Contains(letters) || pre.Contains('(') && post.Contains(')')
            || letters == "L" || letters == "R" || PadNames.GlyphLetters.Contains(letters))
            return pre + "⟨!⟩" + post;
        return text;
    }

    /// <summary>A line's words split where a gap of <see cref="SplitGapRows"/> holds no tall ink</summary>
    public static List<List<SecondBoxWord>> SplitAtWideGaps(IReadOnlyList<SecondBoxWord> words,
        IReadOnlyList<PxRect> ink, int rowH)
    {
        var sorted = words.OrderBy(w => w.Rect.Left).ToList();
        // With no words, or no usable line height, nothing is split: an empty list, or one part of
        // all the words.
        if (sorted.Count <= 1 || rowH <= 0)
            return sorted.Count == 0 ? new List<List<SecondBoxWord>>() : new List<List<SecondBoxWord>> { sorted };

        var parts = new List<List<SecondBoxWord>> { new List<SecondBoxWord> { sorted[0] } };
        for (var d = 1; d < sorted.Count; d++)
        {
            var l = sorted[d - 1].Rect.Right;
            var r = sorted[d].Rect.Left;
            var wide = r - l >= SplitGapRows * rowH;
            var bridged = ink.Any(b =>
            {
                var mid = (b.Left + b.Right) / 2;
                // Ink at least half a line tall whose middle lies within the gap keeps the two
                // sides as one line.
                return mid > l && mid < r && b.Height >= 0.5 * rowH;
            });
            if (wide && !bridged) parts.Add(new List<SecondBoxWord> { sorted[d] });
            else parts[^1].Add(sorted[d]);
        }
        return parts;
    }

    /// <summary>
    /// A line without the words at either end that differ from the rest in height, brightness or
    /// saturation, where the rest agree closely enough on that measure; three words always stay
    /// </summary>
    public static List<SecondBoxWord> WithoutUnlikeEnds(IReadOnlyList<SecondBoxWord> words,
        IReadOnlyList<HintInk?> looks)
    {
        int Letters(SecondBoxWord w) => Str.Chars(w.Text).Count(Ch.IsLetter);

        // Fewer than four words, or looks that do not match the words one for one, leave the line
        // as it is.
        if (words.Count < 4 || looks.Count != words.Count) return words.ToList();
        var heights = new List<int>();
        var lums = new List<double>();
        var sats = new List<double>();
        for (var i = 0; i < words.Count; i++)
        {
            // Words under three letters or with no look carry too little to judge, and they are
            // never trimmed.
            if (Letters(words[i]) < 3 || looks[i] is not { } look) continue;
            heights.Add(words[i].Rect.Height);
            lums.Add(look.Lum);
            sats.Add(look.Sat);
        }
        if (heights.Count < 3) return words.ToList();

        heights.Sort();
        lums.Sort();
        sats.Sort();
        double h = heights[heights.Count / 2];
        var lum = lums[lums.Count / 2];
        var sat = sats[sats.Count / 2];
        var n = heights.Count;
        // Each measure is used only when the middle half of the words agree: heights within 25%,
        // brightness within 20, saturation within 15.
        var steadyH = heights[3 * n / 4] <= 1.25 * Math.Max(1, heights[n / 4]);
        var steadyLum = lums[3 * n / 4] - lums[n / 4] <= 20;
        var steadySat = sats[3 * n / 4] - sats[n / 4] <= 15;

        bool Unlike(int i)
        {
            if (Letters(words[i]) < 3 || looks[i] is not { } look) return false;
            double height = words[i].Rect.Height;
            if (steadyH && (height > 1.6 * h || height < 0.5 * h)) return true;
            if (steadyLum && Math.Abs(look.Lum - lum) >= 45) return true;
            return steadySat && Math.Abs(look.Sat - sat) >= 30;
        }

        var from = 0;
        var to = words.Count;
        while (to - from > 3 && Unlike(from)) from++;
        while (to - from > 3 && Unlike(to - 1)) to--;
        return words.Skip(from).Take(to - from).ToList();
    }

    /// <summary>
    /// A line without the all-capital scene words before or after a sentence: leading ones go when
    /// the sentence then opens with a capitalised word or a verb, trailing ones when it ends on a
    /// terminal mark
    /// </summary>
    public static List<SecondBoxWord> WithoutSceneWords(IReadOnlyList<SecondBoxWord> words)
    {
        bool Junk(string w)
        {
            if (PadNames.Named(w) is not null || PadNames.IsSign(w) || PadNames.IsLone(w)) return false;
            var letters = Str.Chars(w).Where(Ch.IsLetter).ToList();
            return letters.Count >= 2 && !letters.Any(Ch.IsLowercase);
        }

        bool Sentence(int from, int to)
        {
            var text = string.Join(" ", words.Skip(from).Take(to - from).Select(x => x.Text));
            return HintShape.Words(text).Count >= 3 && HintShape.LowerShare(text) >= 0.6;
        }

        var start = 0;
        var end = words.Count;
        var lead = 0;
        while (lead < words.Count && Junk(words[lead].Text)) lead++;
        if (lead >= 1 && lead <= words.Count - 3)
        {
            var chars = Str.Chars(words[lead].Text);
            // The next word opens a sentence when it is capitalised with lowercase after its first
            // letter, or is a known verb once its letters are lowercased.
            var opens = chars.Length > 0 && Ch.IsUppercase(chars[0]) && chars.Skip(1).Any(Ch.IsLowercase)
                || HintShape.Verbs.Contains(string.Concat(chars.Where(Ch.IsLetter)).ToLowerInvariant());
            if (opens && Sentence(lead, end)) start = lead;
        }

        var tail = end;
        while (tail > start && Junk(words[tail - 1].Text)) tail--;
        if (tail < end && tail >= start + 3)
        {
            var chars = Str.Chars(words[tail - 1].Text);
            // Trailing words go only when the word before them ends on a terminal mark and what
            // remains reads as a sentence.
            if (chars.Length > 0 && HintShape.Terminal.Contains(chars[^1]) && Sentence(start, tail)) end = tail;
        }

        return words.Skip(start).Take(end - start).ToList();
    }
}
