namespace Dratafen.Engine;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The burned-in-subtitle zone, learned rather than drawn
/// (SPEC-zone-auto-instructions): given several frames of an instructional
/// video, find caption-like text that <b>stays put while the imagery
/// behind it changes</b> — the shape nothing else on screen has, and the
/// stuck-block pass turned the data into a test: the voice-over track is
/// variable only, never static. Pure logic — <c>IMP-fsd Zone.auto.Find</c>.
/// </summary>
public static class ZoneAuto
{
    /// <summary>A block must start in the lower portion of the frame (the
    /// longest wall of text would otherwise pull the zone over itself —
    /// measured: without this gate the upper wall scored highest on every
    /// frame set).</summary>
    public const double LowerFrom = 0.55;

    /// <summary>Horizontal centre must lie within this of mid-frame.</summary>
    public const double CentreTolerance = 0.15;

    /// <summary>Two blocks are vertically adjacent for stacking when the gap
    /// between them is under this many text heights ("notes appended
    /// continuous, growing upwards": not-one-line, line by line).</summary>
    public const double StackGapLines = 1.2;

    /// <summary>Bottoms must agree within this many text heights for blocks
    /// to count as the same row band — do not invent one from drift.</summary>
    public const double BottomToleranceLines = 1.2;

    /// <summary>Absolute floor of that tolerance on a normalised scale, so
    /// OCR jitter on a stationary caption band is not read as drift.</summary>
    public const double BottomToleranceMin = 0.03;

    /// <summary>A row band counts when it reappears in at least this many
    /// frames. Two hits happen by chance (the caption can sit two seconds
    /// apart by coincidence); a learned zone needs independence.</summary>
    public const int MinHits = 2;

    /// <summary>A block reads as a sentence when it holds at least this many words that
    /// carry a letter.</summary>
    public const int SentenceWords = 3;

    /// <summary>…and when at least this share of its non-space glyphs are letters.</summary>
    public const double SentenceLetters = 0.7;

    /// <summary>Same text, word-wise — robust to the seam that cuts one
    /// caption into two overlapping paragraphs.</summary>
    public const double SameTextOverlap = 0.6;

    /// <summary>Margin added on each side of the widest line when the zone is sized;
    /// also the height floor of the clamped zone.</summary>
    public const double SideMargin = 0.05;

    /// <summary>A zone narrower than this labels characters, not the
    /// channel.</summary>
    public const double MinWidth = 0.6;

    /// <summary>Vertical advance between lines — matches the `offset × h × 1.3` the
    /// overlay drew and the submit step reproduces.</summary>
    public const double LinePitch = 1.3;

    /// <summary>Occurrence weight on content that CHANGES across aligned frames.
    /// A burned-in subtitle is read once per frame (the viewer doesn't re-read it), so
    /// learning must count distinct CONTENT, not how long one wording lingered — measured
    /// on a real 24-frame set: Arabic read across 8 frames won, while the French that is on
    /// screen for the whole clip lost at every position,margin,span the loop tried.</summary>
    public const double ChangingWeight = 2.0;

    /// <summary>Occurrence weight on a set whose content does not change across frames:
    /// such a set is kept, but weakened, so a long-running static text does not weed out
    /// the changing band.</summary>
    public const double StaticWeight = 0.25;

    /// <summary>
    /// A caption candidate: its centre lies in the lower part of the frame
    /// (YouTube/Netflix caption position) and near mid-frame horizontally, it
    /// holds at least two letters, and its box has a real size.
    /// </summary>
    public static bool IsCandidate(Line l)
    {
        // The centre is used rather than the top, so a tall box that begins above 0.55 still
        // counts when its middle is low enough.
        double cy = l.Box.Y + l.Box.H / 2, cx = l.Box.X + l.Box.W / 2;
        int letters = l.Text.Chars().Count(Ch.IsLetter);
        return cy >= ZoneAuto.LowerFrom
               && Math.Abs(cx - 0.5) <= ZoneAuto.CentreTolerance
               && letters >= 2
               && l.Box.H > 0 && l.Box.W > 0;
    }

    /// <summary>«Sentence» is a THOUGHT: at least <see cref="SentenceWords"/> words that
    /// carry a letter, and at least <see cref="SentenceLetters"/> of the non-space glyphs
    /// are letters. «2.0 3.7 دقيقة ربع» has enough words but few letters: a
    /// timestamp/counter, not a caption.</summary>
    public static bool IsSentenceLike(string text)
    {
        var words = TextUtil.Words(text).Where(w => w.Chars().Any(Ch.IsLetter)).ToList();
        var glyphs = text.Chars().Where(c => Ch.IsWhitespace(c) == false).ToList();
        // Text with no visible glyphs is rejected here, before the division below can divide by
        // zero.
        if (words.Count < SentenceWords || glyphs.Count == 0) return false;
        return (double)glyphs.Count(Ch.IsLetter) / glyphs.Count >= ZoneAuto.SentenceLetters;
    }

    internal static HashSet<string> Words(string text)
    {
        var set = new HashSet<string>();
        var cur = new System.Text.StringBuilder();
        // Lowercasing makes matching case-insensitive. Any character that is not a letter or digit
        // splits a word, so "don't" yields "don" and "t".
        foreach (var g in Str.Lower(text).Chars())
        {
            if (Ch.IsLetter(g) || Ch.IsNumber(g)) cur.Append(g);
            else if (cur.Length > 0) { set.Add(cur.ToString()); cur.Clear(); }
        }
        if (cur.Length > 0) set.Add(cur.ToString());
        return set;
    }

    internal static double Overlap(string a, string b)
    {
        var wa = ZoneAuto.Words(a); var wb = ZoneAuto.Words(b);
        // Two texts with no words count as identical. One empty text against a non-empty one gives
        // 0.
        if (wa.Count == 0 && wb.Count == 0) return 1;
        var union = wa.Union(wb).Count();
        // Overlap is the Jaccard ratio: for example, 3 shared words out of 5 distinct words gives
        // 0.6, which just meets the same-text threshold.
        return union == 0 ? 0 : (double)wa.Intersect(wb).Count() / union;
    }

    /// <summary>
    /// Candidates grouped into vertically-adjacent BLOCKS (one per caption
    /// panel — "one caption above" is the common case, appended notes make
    /// it blocks): top-down, a block extends while the next candidate is
    /// horizontally aligned and the gap is under
    /// <see cref="ZoneAuto.StackGapLines"/> text heights.
    /// </summary>
    static List<Block> Blocks(Frame f, int index)
    {
        // Lines are sorted by top edge, so each one is compared only with the last line of the
        // last block.
        var cs = f.Lines.Where(l => ZoneAuto.IsCandidate(l)).OrderBy(l => l.Box.Y).ToList();
        var blocks = new List<List<Line>>();
        foreach (var l in cs)
        {
            if (blocks.Count > 0 && blocks[^1].Count > 0)
            {
                var prev = blocks[^1][^1];
                double gap = l.Box.Y - prev.Box.Bottom;
                double h = Math.Max(prev.Box.H, l.Box.H);
                // The horizontal spans may miss each other by up to 0.05 and still count as
                // aligned.
                bool alignedX = Math.Min(prev.Box.Right, l.Box.Right)
                                - Math.Max(prev.Box.X, l.Box.X) > -0.05;
                // ADJACENT LINES OF ONE BLOCK. Vertical rule: the next line is close under
                // the previous (gap relative to the text height). Horizontal fallback: the
                // SAME horizontal band — centres less than half a text height apart.
                bool sameBand = Math.Abs(l.Box.Y + l.Box.H / 2 - (prev.Box.Y + prev.Box.H / 2))
                                < h / 2;
                // A negative gap, where boxes overlap vertically, also passes the gap rule when
                // the lines are aligned.
                if ((gap < ZoneAuto.StackGapLines * h && alignedX) || sameBand) { blocks[^1].Add(l); continue; }
            }
            blocks.Add(new List<Line> { l });
        }
        return blocks.Select(ls => new Block(index, ls)).ToList();
    }

    /// <summary>Text rows in a block by VERTICAL CENTRES (<c>Y + H/2</c>): a block is one
    /// picture of <i>text</i>, so the same glyphs coming out of OCR a few pixels more
    /// (or less) tall in one frame must not change the row count.</summary>
    static int Rows(Block b)
    {
        var centres = new List<double>();
        foreach (var l in b.Lines.OrderBy(l => l.Box.Y))
        {
            double c = l.Box.Y + l.Box.H / 2;
            // A centre within half of this line's height of the previous kept centre is treated as
            // the same row. Comparison is only against the last kept centre.
            if (centres.Count > 0 && Math.Abs(c - centres[^1]) < l.Box.H / 2) continue;
            centres.Add(c);
        }
        // At least one row is always reported, even for a block with no lines.
        return Math.Max(1, centres.Count);
    }

    /// <summary>Inside the frame, with a floor on width and height.</summary>
    static Box ZoneEditClamped(Box b)
    {
        var w = Num.Clamp(b.W, 0.2, 1.0);
        // The floor of 0.2 on width and 0.05 on height keeps the zone from collapsing. The
        // position is then shifted so that the whole box stays inside the unit frame.
        var h = Num.Clamp(b.H, SideMargin, 1.0);
        return new Box(Num.Clamp(b.X, 0, 1 - w), Num.Clamp(b.Y, 0, 1 - h), w, h);
    }

    /// <summary>
    /// The zone the overlay should draw: blocks that share a bottom across frames
    /// form sets, the best-scoring set wins, and the zone spans its widest line
    /// and its tallest caption above that bottom. Null when no set qualifies.
    /// </summary>
    public static Found Find(IReadOnlyList<Frame> frames)
    {
        // Blocks are built per frame, and each block keeps its frame's position so that hits can
        // later be counted in distinct frames rather than in raw blocks.
        var blocks = frames.Select((f, i) => ZoneAuto.Blocks(f, i)).ToList();
        // Same place in a DIFFERENT frame: OCR rows don't land on the same
        // pixel every time (bottom 0.8463 vs 0.8438 measured) and blocks of
        // equal height are the common case, so match by bottom + all texts.
        var stacks = new List<List<Block>>();
        foreach (var frame in blocks)
            foreach (var b in frame)
            {
                // Tolerance example: a block with a 0.02 text height gets max(0.03, 1.2 × 0.02) =
                // 0.03. A 0.04 height gets 0.048, so taller text is allowed more drift.
                double tol = Math.Max(BottomToleranceMin, BottomToleranceLines * b.LineH);
                // Matching is against the running mean bottom of each set, so the set's reference
                // point moves as blocks join. The first set within tolerance wins, even when a
                // later set is closer.
                int j = stacks.FindIndex(s =>
                    Math.Abs(s.Sum(x => x.Bottom) / s.Count - b.Bottom) <= tol);
                if (j >= 0) stacks[j].Add(b); else stacks.Add(new List<Block> { b });
            }

        (double score, List<Block> bs, int h, int dt)? best = null;
        foreach (var s in stacks)
        {
            // Several blocks from one frame can fall into the same set, so hits count distinct
            // frame indices rather than set size.
            int held = s.Select(x => x.FrameIndex).Distinct().Count();
            if (held < MinHits) continue;
            // Texts are deduplicated by word overlap against the texts already kept, so the result
            // depends on block order. A text overlapping two kept texts adds nothing.
            var texts = new List<string>();
            foreach (var b in s)
                if (texts.Any(d => ZoneAuto.Overlap(d, b.Text) >= SameTextOverlap) == false)
                    texts.Add(b.Text);
            // A CAPTION must say something, or a title card wins sets against
            // two captions that carry the whole script (measured: 20:4 on the
            // real six frames before words+letters counting).
            int thoughts = s.Count(x => ZoneAuto.IsSentenceLike(x.Text));
            // Content that CHANGES: at least two different texts, and a block of at
            // least two words among them.
            bool thought = texts.Count >= 2 && s.Any(x => ZoneAuto.Words(x.Text).Count >= 2);
            // A changing set scores at full weight; a static set with sentence-like
            // text is kept, but weakened.
            if (thought || thoughts != 0)
            {
                // Score example: 6 blocks with 4 sentence-like, changing, give (6 + 4) × 2.0 = 20.
                // The same set left static gives 10 × 0.25 = 2.5.
                double score = (s.Count + thoughts) *
                               (thought ? ZoneAuto.ChangingWeight : ZoneAuto.StaticWeight);
                // The comparison is strict, so on a tie the earlier set keeps the win.
                if (best is null || score > best.Value.score)
                    best = (score, s, held, texts.Count);
            }
        }
        if (best is null) return null;

        var (_, set, hits, distinct) = best.Value;
        // Median line height and the widest line of the set size the zone.
        double lineH = set.SelectMany(x => x.Lines.Select(l => l.Box.H)).Median() ?? 0.04;
        double maxW = set.SelectMany(x => x.Lines.Select(l => l.Box.W)).DefaultIfEmpty(0).Max();
        double cx = set.Select(x => x.CentreX).Median() ?? 0.5;
        // The zone hangs from the lowest bottom in the set, not from the mean used for matching.
        double bottom = set.Count == 0 ? 1.0 : set.Max(x => x.Bottom);
        // …and for HEIGHT the sample's multi-row blocks must survive
        // (hero ep04: the tallest single block was a 1-row note — the set
        // dropped the 2-row caption, its row sat partly below the box).
        int maxRows = set.Count == 0 ? 1 : set.Max(ZoneAuto.Rows);
        double h;
        if (maxRows >= 2)
        {
            var multi = set.Where(x => ZoneAuto.Rows(x) == maxRows).Select(x => x.Bottom - x.Top).ToList();
            // The measured block height is preferred. The pitch estimate is used only when no
            // block has the maximum row count.
            double captionOwn = multi.Count > 0 ? multi.Max() : lineH * ZoneAuto.LinePitch * maxRows;
            // row PITCH is what the rows share — a block between two is ONE step,
            // total height spreads over the gaps.
            // max(θ, …): overlapping rows are the maximum accumulation — count the
            // OWN height once AND every step, no stochastic average.
            double pitch = Math.Max(lineH, (captionOwn - lineH) / (maxRows - 1));
            h = captionOwn + pitch;
        }
        else
            h = lineH + 2 * lineH * ZoneAuto.LinePitch;               // 2-line view is short
        // The width is the widest line plus 0.05 on each side, never below 0.6 and never above the
        // full frame.
        double w = Math.Min(1, Math.Max(MinWidth, maxW + 2 * SideMargin));
        double bottomEdge = Math.Min(1, bottom + lineH / 2);
        // Half a line height of padding goes above and below. Both edges are clipped to the frame
        // before the final clamp.
        double topEdge = Math.Max(0, bottom - h - lineH / 2);
        return new Found(ZoneEditClamped(new Box(Num.Clamp(cx - w / 2, 0, 1 - w), topEdge, w,
                                          bottomEdge - topEdge)),
                         hits, frames.Count, distinct, maxRows, lineH);
    }

    /// <summary>One OCR box, in normalised coordinates.</summary>
    public sealed record Line(string Text, Box Box);

    /// <summary>One sampled frame: its time and the lines found in it.</summary>
    public sealed record Frame(long AtMs, IReadOnlyList<Line> Lines);

    /// <summary>
    /// Blocks are never empty when built by Blocks, but the edge properties return 0 on an empty
    /// list rather than throwing.
    /// </summary>
    private sealed class Block
    {
        public readonly int FrameIndex;
        public readonly List<Line> Lines;

        public Block(int frame, List<Line> lines)
        {
            this.FrameIndex = frame;
            this.Lines = lines;
        }

        public double Top => this.Lines.Count == 0 ? 0 : this.Lines.Min(l => l.Box.Y);
        public double Bottom => this.Lines.Count == 0 ? 0 : this.Lines.Max(l => l.Box.Bottom);
        public double Left => this.Lines.Count == 0 ? 0 : this.Lines.Min(l => l.Box.X);
        public double Right => this.Lines.Count == 0 ? 0 : this.Lines.Max(l => l.Box.Right);
        public double CentreX => (this.Left + this.Right) / 2;
        public double LineH =>
            this.Lines.Select(l => l.Box.H).Median() ?? 0;
        public string Text => string.Join(" ", this.Lines.Select(l => l.Text));
    }

    /// <summary>The learned zone: the suggestion the screen applies on one tap.</summary>
    public sealed record Found(
        Box Box,              // the zone
        int Hits,             // frames the set held
        int Frames,           // frames examined
        int DistinctTexts,    // different texts in that set
        int MaxRows,          // the tallest candidate, in text rows
        double LineH)         // measured text height (normalised)
    {
        /// <summary>The status line shows.</summary>
        public string Describe =>
            $"auto zone {Str.F(this.Box.X, 3)},{Str.F(this.Box.Y, 3)} {Str.F(this.Box.W, 3)}×{Str.F(this.Box.H, 3)} · seen in {this.Hits} of {this.Frames} frames · {this.DistinctTexts} texts · {this.MaxRows} row(s) · line {Str.F(LineH, 3)}";
    }
}
