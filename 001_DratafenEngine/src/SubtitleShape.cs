namespace Dratafen.Engine;

/// <summary>
/// The shapes of watched subtitles, learned from the pictures they roll past.
///
/// Lines grouped by where they sit, how tall they are, and how a subtitle looks, are given the
/// same light. For some lines that is enough to tell the subtitles apart from everything else that
/// is on screen, and they are published as they go. A line that could still be a story is only
/// given light when its subtitle is seen whole, on the way by; until then it goes straight down the
/// drop and it cannot hold back the rows the rest of the line was climbing through.
/// </summary>
public sealed class SubtitleShape
{
    // The tests have sat against each of these ideas in Python for long enough that the criterion
    // names are worth keeping.
    static readonly Verdict[] SubtitleKinds =
        [ Verdict.Long, Verdict.Sentence, Verdict.Stacked, Verdict.Row ];

    static readonly int[] Closers = [ '"', '\'', '”', '’', '»', ')', ']' ];
    static readonly int[] EndMarks = [ '.', '!', '?', '…', ',', ';', ':', '-' ];

    /// <summary>
    /// The thresholds that gave the rates in the Python notes, a little quieter as a cluster is
    /// only one shape's runs and a window has neighbours to correct. The Rust numbers are
    /// CinemaTitleShapeConfig.java; the comments say where they diverge, because the two hosts
    /// never divide a frame in the same way.
    /// </summary>
    public sealed record Config
    {
        public double HeightTol { get; init; } = 0.6;
        public double? HeightTolLow { get; init; }
        public double HeightTolLong { get; init; } = 1.5;
        public double PlaceMargin { get; init; } = 0.02;
        public int MaxWords { get; init; } = 3;
        public int LearnMinWords { get; init; } = 3;
        public int Window { get; init; } = 15;      // Java: SHAPE_WINDOW = 12
        public int MinSamples { get; init; } = 2;
        public bool UseHeight { get; init; } = true;
        public bool UsePlace { get; init; } = true;
        public bool UseRows { get; init; } = true;
        public double RowsMargin { get; init; } = 1.0;
        public double StackGap { get; init; } = 0.8;
        public bool UseLook { get; init; } = true;
        public double LumDrop { get; init; } = 60;
        public double ConShare { get; init; } = 0.6;
        public double PriorCon { get; init; } = 100;
        public bool StrictStart { get; init; } = true;
        public double StackBlack { get; init; } = 0.9;
        public double StackLum { get; init; } = 0.5;
        public bool NextRow { get; init; } = true;
        public double NextRowGap { get; init; } = 1.3;
        public double FlatLumNear { get; init; } = 25;
        public int FlatMinWords { get; init; } = 4;
        public bool CodeText { get; init; } = true;
        public bool CapsText { get; init; } = true;
        public double CapsLower { get; init; } = 0.3;
        public bool UseDraw { get; init; } = true;
        public int DrawWords { get; init; } = 4;
        public int DrawNeed { get; init; } = 6;     // Java: SHAPE_DRAW_NEED = 5
        public double DrawShare { get; init; } = 0.12;
        public double DrawMin { get; init; } = 0.5;
        public double DrawFloor { get; init; } = 4;
        public int DrawMax { get; init; } = 400;
        public bool DrawOnRows { get; init; } = true;
        public double DrawLight { get; init; } = 0.15;
        public int DrawRowTol { get; init; } = 2;
        public double DrawRowShare { get; init; } = 0.04;
        public double DrawRowCover { get; init; } = 0.9;
        public bool DrawFixed { get; init; }
        public bool DrawStrict { get; init; }
        public int DrawFixedTry { get; init; } = 10;
        public double DrawFixedBad { get; init; } = 0.6;
        public bool ColourPass { get; init; } = true;
        public int ColourWords { get; init; } = 4;
        public double ColourLight { get; init; } = 0.5;
        public double ColourBlack { get; init; } = 0.8;
        public double AgreeRows { get; init; } = 1.5;
        public double AgreeLow { get; init; } = 0.6;
        public double AgreeHigh { get; init; } = 1.6;
        public int MaxStyles { get; init; } = 3;
        public int PoolSize { get; init; } = 6;
        public int PoolReads { get; init; } = 600;
    }

    /// <summary>
    /// A line seen, once it was given light: where it stood, how tall it was, what was around it,
    /// how it looked, and how far across it went.
    /// </summary>
    public sealed record Sample
    {
        [System.Text.Json.Serialization.JsonPropertyName("key")]
        public string Key { get; init; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("top")]
        public double Top { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("bottom")]
        public double Bottom { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("h")]
        public double H { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("left")]
        public double Left { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("right")]
        public double Right { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("look")]
        public LineLook? Look { get; init; }

        [System.Text.Json.Serialization.JsonPropertyName("lower")]
        public double Lower { get; init; } = 1.0;

        public Sample()
        {
        }

        public Sample(string key, double top, double bottom, double h, double left, double right,
            LineLook? look, double lower = 1.0)
        {
            Key = key;
            Top = top;
            Bottom = bottom;
            H = h;
            Left = left;
            Right = right;
            Look = look;
            Lower = lower;
        }
    }

    /// <summary>
    /// What the memory holds between runs, in plain numbers: each style's lines, and what each
    /// process has drawn for itself and at what baselines, so a relaunch that comes too late to
    /// watch starts where the one before it had got to. Nulls are left out. A report written
    /// before the drawing was kept reads back without it.
    /// </summary>
    public sealed class Saved
    {
        static readonly System.Text.Json.JsonSerializerOptions Json = new()
        {
            // A relaunch that comes too late to watch starts much where the one before it had got
            // to; a report written before the drawing was labelled reads back without it.
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        List<List<Sample>> _styles = [];

        [System.Text.Json.Serialization.JsonPropertyName("styles")]
        public List<List<Sample>> Styles
        {
            get => _styles;
            // A null or missing "styles" in JSON reads back as an empty list, so Styles is never
            // null after a read.
            set => _styles = value ?? [];
        }

        [System.Text.Json.Serialization.JsonPropertyName("draw")]
        public Dictionary<int, int>? Draw { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("rows")]
        public Dictionary<int, int>? Rows { get; set; }

        public Saved()
        {
        }

        public Saved(List<List<Sample>> styles,
            Dictionary<int, int>? draw = null, Dictionary<int, int>? rows = null)
        {
            _styles = styles;
            Draw = draw;
            Rows = rows;
        }

        public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

        public static Saved FromJson(string json) =>
            System.Text.Json.JsonSerializer.Deserialize<Saved>(json, Json)!;
    }

    // A shape's memory: its lines, its size and its place on the frame.
    sealed class Style
    {
        public List<Sample> Samples = [];
        public int Used;
        public double MedH, Top, Bottom, Left, Right, CoreL, CoreR;
        public LineLook? Look;
        public double Lower = 1.0;

        // A style stands for one kind of subtitle: all of its lines are the same kind seen again,
        // nothing is told apart in it. Allowed as the captions move their border around as the
        // line grows; two lines told dim apart run one over the other on screen.
        public void Add(Sample m, int window, int tick)
        {
            Samples.Add(m);
            // The oldest samples are dropped first, keeping the latest window lines.
            if (Samples.Count > window)
                Samples.RemoveRange(0, Samples.Count - window);
            Used = tick;
            Fit();
        }

        // Recomputed together, as a line can leave the memory when the window drops it.
        public void Fit()
        {
            if (Samples.Count == 0)
                return;
            // Every bound is recomputed from the samples that remain, so bounds can shrink after a
            // drop.
            MedH = Median(Samples.Select(x => x.H));
            Top = Samples.Min(x => x.Top);
            Bottom = Samples.Max(x => x.Bottom);
            Left = Samples.Min(x => x.Left);
            Right = Samples.Max(x => x.Right);

            // A line can run further over a page than the rest, and then only the inner edges
            // pin the words down: six lines, align-center, lefts 0.075/0.064 at 0.025 and the
            // rest at 0.150. With five lines or more the outermost one on each side is left out
            // of the walls; with fewer there is no outlier for it to fall to and the walls follow
            // the innermost edges of all lines.
            var lefts = Samples.Select(x => x.Left).OrderByDescending(v => v).ToList();
            var rights = Samples.Select(x => x.Right).OrderBy(v => v).ToList();
            // Walls: lefts sorted high to low and rights low to high, so index k is the innermost
            // edge, or the second innermost from five lines up.
            int k = Samples.Count >= 5 ? 1 : 0;

            CoreL = lefts[k]; CoreR = rights[k];
            // Crossed walls collapse to their midpoint: 0.110 and 0.103 give 0.1065 for both.
            if (CoreL > CoreR)
            {
                // Clearly one drawing over again reports its edges a fifth of a tenth apart,
                // which is rounding where the marks happen to stand - two equal runs whose
                // edges alternate 0.103/0.110 with frames - not a wall in the middle of the
                // subtitle.
                double d = (CoreL + CoreR) / 2;
                CoreL = d; CoreR = d;
            }

            var looks = Samples.Where(x => x.Look is not null).Select(x => x.Look!.Value).ToList();
            Look = looks.Count > 0
                ? new LineLook(Median(looks.Select(x => x.Lum)), Median(looks.Select(x => x.Con)))
                : null;
            // How capitalised the words run, which the caps rule reads before its first vote.
            Lower = Median(Samples.Select(x => x.Lower));
        }
    }

    /// <summary>
    /// A subtitle the memory has seen and not kept, with where and when it was found, in case a
    /// second reading turns it up.
    /// </summary>
    sealed record Pooled(string Key, ShapeLine Line, int Tick);

    /// <summary>
    /// A line read for the decisions: its width in words; whether it is complete - a capital, a
    /// closing mark, nothing after it and not a number - and whether it is code or a menu hint.
    /// </summary>
    readonly record struct Facts(int Words, bool Sentence, bool Code, bool Caps);

    public Config Cfg { get; private set; }

    /// <summary>
    /// Times for telling what is complete; the tests' own defaults are the same as Java's one.
    /// </summary>
    readonly CaptionGateTimings _timings;

    int _tick;

    List<Style> _styles = [];

    /// <summary>
    /// Set once the fixed drawing test has failed often enough this run that the loose reading
    /// takes over.
    /// </summary>
    public bool DrawLoose { get; private set; }


    public double MedH { get; private set; }

    public double SpanLeft { get; private set; }

    public double SpanRight { get; private set; }

    public double RowsTop { get; private set; }

    public double RowsBottom { get; private set; }

    public LineLook? Look { get; private set; }

    /// <summary>The walls the shape's words stand between; see the Style for why they matter.</summary>
    public double CoreLeft { get; private set; }

    public double CoreRight { get; private set; }

    public int Learned { get; private set; }

    /// <summary>
    /// The caption's own picture, in fractions: rows top and bottom, row height and the line's
    /// columns - what the gap between the caption and the pictures is worked out from, and what
    /// report.txt logs. None when nothing has been learned.
    /// </summary>
    public string? AdminLine => Ready
        ? $"{Str.F(RowsTop, 3)} {Str.F(RowsBottom, 3)} {Str.F(MedH, 3)} {Str.F(CoreLeft, 3)} {Str.F(CoreRight, 3)}"
        : null;

    public int StyleCount => _styles.Count;

    public bool Ready => _styles.Count > 0;

    /// <summary>
    /// Where-bits that looked the part but saw nothing that backs it up, waiting on a second
    /// reading. Gone after PoolReads reads, and only the latest PoolSize are kept.
    /// </summary>
    List<Pooled> _pool = [];

    /// <summary>
    /// The pictures itself: lines of a subtitle's height that will not start a game notice, kept
    /// set by set for telling a border line down from the subtitle. Incremental - a reading
    /// that adds counts rather than redoing them, and the same line back does not (Java:
    /// belongDraw).
    /// </summary>
    Dictionary<int, int> _draw = [];

    /// <summary>
    /// The line rows the strong drawings sat at, with the same incremental count as _draw.
    /// Java: passDrawToShape.
    /// </summary>
    Dictionary<int, int> _bases = [];

    /// <summary>Java keeps this per line; the caller's judge runs its lines through us in order.</summary>
    bool[] _darker = [];

    /// <summary>What the fixed criterion has judged this run, to tell when it is turning out itself:
    /// some runs are drawn the way the rest are and still belong the other way, first or last words
    /// of a line, which it cannot settle one by one (Java: drawFixedSeen/drawFixedBad).</summary>
    List<string> _fixedSeen = [], _fixedBad = [];

    /// <param name="t">Null takes the test defaults; CinemaCaptionMemory passes its own overrides.</param>
    public SubtitleShape(Config? cfg = null, CaptionGateTimings? t = null)
    {
        Cfg = cfg ?? new Config();
        _timings = t ?? CaptionGateTimings.Ps;
    }

    Facts[] FactsOf(IReadOnlyList<ShapeLine> lines)
    {
        var facts = new Facts[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            int words = WordCount(line.Text);
            facts[i] = new Facts(words, TextShape.CompleteSentence(line.Text, _timings),
                CodeText(line.Text, words, Cfg.MaxWords), CapsText(line.Text, words, Cfg.MaxWords));
        }
        return facts;
    }


    /// <summary>
    /// Forget everything, e.g. for the next run of the test.
    /// </summary>
    public void Reset()
    {
        _styles = [];
        _pool = [];
        _tick = 0;
        Learned = 0;
        _draw = [];
        _bases = [];
        _fixedSeen = [];
        _fixedBad = [];
        DrawLoose = false;
        Refresh();
    }

    /// <summary>
    /// Use another configuration; the memory is kept unless the window length changed, which
    /// forgets it (Java: update()).
    /// </summary>
    public void Update(Config cfg)
    {
        // Records compare by value, so an equal config, even a new instance, changes nothing.
        if (cfg == Cfg)
            return;
        // Any change of window length, larger or smaller, clears the memory, drawing counts
        // included.
        bool shrunk = cfg.Window != Cfg.Window;
        Cfg = cfg;
        if (shrunk)
            Reset();
    }

    /// <summary>
    /// Everything the memory has learned, in plain numbers, for a later run of the test.
    /// </summary>
    public Saved Snapshot() => new(
        styles: _styles.Select(st => st.Samples.ToList()).ToList<List<Sample>>(),
        draw: _draw.Count == 0 ? null : new Dictionary<int, int>(_draw),
        rows: _bases.Count == 0 ? null : new Dictionary<int, int>(_bases));

    static List<KeyValuePair<int, int>> Ordered(Dictionary<int, int> d) =>
        d.OrderBy(e => e, Comparer<KeyValuePair<int, int>>.Create(
                (a, b) => a.Value == b.Value ? a.Key.CompareTo(b.Key) : b.Value.CompareTo(a.Value)))
            .ToList();

    static int Get(Dictionary<int, int> d, int k) => d.TryGetValue(k, out var v) ? v : 0;

    /// <summary>
    /// The line rows the drawing reports over this run - what the pictures are found at whether
    /// or not the test uses them - with a share of the whole count as a drawing's (Java:
    /// drawBases).
    /// </summary>
    public List<int> DrawBaselines
    {
        get
        {
            // The share is taken of all counts, including those at -1, while those are never
            // chosen as rows.
            var total = _bases.Values.Sum();
            var known = new List<int>();
            foreach (var (b, n) in Ordered(_bases))
            {
                // Rows are tried from most counted, ties by lower row. A row within one of one
                // already chosen is skipped, so neighbours pooled into a count are not chosen
                // twice.
                if (b < 0 || known.Any(x => Math.Abs(b - x) <= 1))
                    continue;
                int near = Get(_bases, b - 1) + n + Get(_bases, b + 1);
                // A row needs DrawNeed counts in its three-row neighbourhood and at least
                // DrawRowShare of the total: with 300 counts and 0.04, at least 12.
                if (near >= Cfg.DrawNeed && near >= Cfg.DrawRowShare * total)
                    known.Add(b);
            }
            if (known.Count == 0)
                return [];

            // A row must cover nearly all the reads' pictures; a stray row or two of a border
            // line underneath disputes it too often. The fixed criterion waits until it has been
            // seen failing for real - until then one run's checked value stands, so an old run
            // still teaches it (Java: drawingRowsAgree).
            int on = 0;
            foreach (var (b, n) in _bases)
                if (b >= 0 && known.Any(x => Math.Abs(b - x) <= Cfg.DrawRowTol))
                    on += n;
            bool strict = Cfg.DrawFixed && !DrawLoose;
            // Unless the strict test is active, rows that cover less than DrawRowCover of all
            // counts are dropped together, giving none at all.
            return !strict && on < Cfg.DrawRowCover * total ? [] : known;
        }
    }

    /// <summary>
    /// Give the caller's drawing results to the next passes (Java: passDrawToShape).
    /// </summary>
    public void GiveDrawing(Dictionary<int, int> heights, Dictionary<int, int> rows)
    {
        // Both tables are copied and replaced, not merged, so earlier counts are dropped.
        _draw = new Dictionary<int, int>(heights);
        _bases = new Dictionary<int, int>(rows);
    }

    /// <summary>True once rows were given this run: the drawing was checked then, and only past
    /// runs' baselines can be added to what it gave (Java: drawBaselines not empty).</summary>
    public bool HasBaselines => _bases.Count > 0;

    /// <summary>
    /// Teach rows from past runs only, with no check against earlier sets, after the THIS run's
    /// judging - runs the drawing reports that the judging said are something else must not
    /// become what is told apart by tomorrow (Java: learnDrawing's belongDraw for rows).
    /// </summary>
    public void TeachRows(Dictionary<int, int> rows)
    {
        // Rows are taken whole and only when none are held, replacing nothing.
        if (_bases.Count > 0)
            return;
        _bases = new Dictionary<int, int>(rows);
    }

    /// <summary>
    /// The kinds of line the picture tells apart so far. None of them after the picture has
    /// seen a few sets is what tells a subtitle's runs from the border lines and the pictures
    /// between them: they grow one neighbour number at a time, the border against the
    /// subtitle's, and the whole growth is told down later. The pale lines pass it too; telling
    /// them turns again needs reading that saw the subtitle whole.
    /// </summary>
    public List<int> DrawHeights
    {
        get
        {
            var total = _draw.Values.Sum();
            var known = new List<int>();
            foreach (var (h, n) in Ordered(_draw))
            {
                if (known.Any(x => Math.Abs(h - x) <= 1))
                    continue;
                int near = Get(_draw, h - 1) + n + Get(_draw, h + 1);
                // Same choice as for rows, using DrawShare: with 100 counts and 0.12 a height
                // needs 12 in its neighbourhood as well as DrawNeed.
                if (near >= Cfg.DrawNeed && near >= Cfg.DrawShare * total)
                    known.Add(h);
            }
            return known;
        }
    }

    /// <summary>
    /// Teach kinds from past runs only, after this one's caption has been worked out (Java:
    /// learnDrawing's belongDraw): heights drawn as parts of a border or a wide pale line, or
    /// seen where the number was missing, would tell future subtitles down.
    /// </summary>
    public void TeachHeights(Dictionary<int, int> heights)
    {
        // Past counts are added only while they yield no usable height, so they cannot outweigh
        // heights the memory has already settled on.
        if (DrawHeights.Count > 0)
            return;   // past runs already say how to tell rather than adding more
        foreach (var (h, n) in heights)
            _draw[h] = Get(_draw, h) + n;
    }

    /// <summary>
    /// The picture's own seed (Java: drawSeed). Two one-word lines dead square against the inner
    /// edges are unambiguous on any picture: two shapes' at once and a caption standing against
    /// the pin's edges, where nothing else a software caption does sits. It backs the existing
    /// rows up only where the test found them - two rows belonging to the caption next to it or
    /// past it are not a picture one-word caption pairs are, so it never grows the caption to
    /// use (Java: rowsSearch). The margin and the test's numbers are what locateCaptionRows
    /// emits whole: words nearly a pixel short of the inner edges still count, and the seed
    /// meets the test's marks halfway in its own pixels.
    /// </summary>
    public static Saved Seed(double top, double bottom, double rowHeight, double left,
        double right)
    {
        // Each seed line spans the full width at one row height. The first stands at the top edge
        // and the second ends at the bottom edge, so the style spans top to bottom.
        var a = new ShapeLine("seed", left, top, right - left, rowHeight, null, null, null, null);
        var b = new ShapeLine("seed", left, bottom - rowHeight, right - left, rowHeight, null, null, null, null);
        return new Saved(
            [[new Sample("seeda", a.Y, a.Bottom, a.H, a.X, a.Right, null), new Sample("seedb", b.Y, b.Bottom, b.H, b.X, b.Right, null)]],
            null, null);
    }

    /// <summary>
    /// Replace the memory with a Saved, most recent styles first and the window cut applied
    /// (Java: restore).
    /// </summary>
    public void Restore(Saved saved)
    {
        Reset();
        // Only the first MaxStyles saved styles are restored; later ones are dropped.
        foreach (var s in saved.Styles.Take(Cfg.MaxStyles))
        {
            if (s is null || s.Count == 0)
                continue;
            var st = new Style();
            int window = Math.Max(1, Cfg.Window);
            // Keeps only the latest Window samples of each saved style. Learned counts what was
            // kept, not what was saved.
            st.Samples = s.Skip(Math.Max(0, s.Count - window)).ToList<Sample>();   // a smaller window next run cuts the oldest lines off
            st.Fit();
            _styles.Add(st);
            Learned += st.Samples.Count;
        }
        _draw = saved.Draw != null ? new Dictionary<int, int>(saved.Draw) : [];
        _bases = saved.Rows != null ? new Dictionary<int, int>(saved.Rows) : [];
        Refresh();
    }

    /// <summary>
    /// Tell which lines are subtitles, learning from the ones that are. Sentence tells the
    /// criteria what kind of line it is: true when it reads as complete, false when it starts
    /// like one and can still grow into one.
    /// </summary>
    public List<Verdict> Read(IReadOnlyList<ShapeLine> lines)
    {
        // A line is judged once. The caller's flow is linear and these passes arrive at the
        // same result either way, but judging them twice is the kind of trap that costs a
        // morning when one of them does not.
        var f = FactsOf(lines);
        // Learning runs before judging, so a line can found or grow a style and then be judged
        // against it in the same call.
        LearnFrom(lines, f);
        var o = Judge(lines, f);
        if (Cfg.UseDraw)
        {
            // Two kinds of visible that the watching and the drawing each see whole: what is for sure
            // seen in one - a colour - has the others settled too (Java: Criterion.COLOURED), and a
            // line that only draws when watched had what has been settled alongside it promoted to
            // subtitle too, not only the nearest line they had settled (Java: SubtitleKind.SUBTITLE).
            // Neither of the passes runs without the view they read, as off-screen test rigs do not
            // hand a picture over.
            var promoted = Cfg.ColourPass ? ColourPassRule(lines, f, o) : new bool[lines.Count];
            DrawPass(lines, f, o, promoted);
        }
        return o;
    }

    /// <summary>
    /// The picture carries the colour the criteria are missing from the names; two marks say it
    /// either way, as high as a line runs between the light and the black under it (Java:
    /// passColourToShape).
    /// </summary>
    bool[] ColourPassRule(IReadOnlyList<ShapeLine> lines, Facts[] f, List<Verdict> o)
    {
        var promoted = new bool[lines.Count];
        var known = DrawHeights;
        var rows = Cfg.DrawOnRows ? DrawBaselines : [];
        // The colour pass needs both learned heights and rows. With DrawOnRows off the rows list
        // is empty and nothing is ever promoted here.
        if (known.Count == 0 || rows.Count == 0)
            return promoted;
        bool aHit = false;
        for (int i = 0; i < lines.Count; i++)
        {
            // _darker comes from the Judge just run, and i < _darker.Length guards against a
            // shorter array.
            if (!o[i].Pass() && i < _darker.Length && _darker[i]
                && ColouredSubtitle(lines[i], f[i], known, rows))
            {
                o[i] = Verdict.Coloured;
                aHit = true;
            }
        }

        // A line the memory cannot place for itself - wider or taller than every subtitle it has
        // seen - rides along with the colour mark of a line that is the same subtitle: drawn in
        // one colour, the part the memory cannot tell washes along with what it can.
        bool again = aHit && Cfg.NextRow;
        // Repeated until nothing changes so that rows can chain downward from a Coloured line
        // through promoted ones. OtherRow and OtherPlace lines are never Coloured or promoted, so
        // the pair test can only promote them.
        while (again)
        {
            again = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (o[i] != Verdict.OtherRow && o[i] != Verdict.OtherPlace)
                    continue;
                for (int j = 0; j < lines.Count; j++)
                {
                    if (j != i && (o[j] == Verdict.Coloured || promoted[j])
                        && SameSubtitle(lines[i], lines[j]))
                    {
                        o[i] = Verdict.Row;   // Java: SubtitleKind.SUBTITLE
                        promoted[i] = true;
                        again = true;
                        break;
                    }
                }
            }
        }
        return promoted;
    }

    /// <summary>
    /// A line drawn as part of a subtitle: as many pictures at its centre as any, the rows it sits
    /// at - its bottom line's exactly, three rows here - and size and place agreeing with a
    /// subtitle the criteria already know (Java: thisColourSubtitle).
    /// </summary>
    bool ColouredSubtitle(ShapeLine l, Facts f, List<int> known, List<int> rows)
    {
        var d = l.Draw;
        // The first four values of Draw are skipped everywhere here, so a Draw of length 4 or less
        // carries no samples and is refused.
        if (d is not { Length: > 4 } || l.Light is not { } light
            || l.Base is not { } @base || l.Look is not { } lk)
            return false;
        // Short lines need a style's tight height bounds as well as a ratio match, unless they are
        // complete sentences of LearnMinWords words or more.
        if (f.Words < Cfg.ColourWords && !(f.Sentence && f.Words >= Cfg.LearnMinWords))
        {
            // A line too skin to be a subtitle on its own is drawn as one only where the same
            // lettering fills a subtitle out (June 46): the height rule's upper bound, so a tall
            // headline and a pale band one high never go, and where another line already agrees.
            if (!_styles.Any(st => HeightAgrees(st, l)
                                   && (!Cfg.UseHeight || (l.H <= (1 + Cfg.HeightTol) * st.MedH
                                       && !(Cfg.HeightTolLow is double tl && l.H < (1 - tl) * st.MedH)))))
                return false;
        }
        else if (!_styles.Any(st => HeightAgrees(st, l)))
            return false;

        // Solid-colour words - pure white at least as strong as the last there is in the shot -
        // have nothing to lose by being told yellow and green apart, so only a subtitle-sized
        // run is let up on them (Java: solidColor).
        if (lk.Con < Cfg.ColourBlack * lk.Lum)
            return false;
        double best = 0;
        for (int i = 4; i < d.Length; i++)
            if (d[i] > best)
                best = d[i];
        if (best < Cfg.DrawFloor)
            return false;
        foreach (int h in known)
            for (int r = h - 1; r <= h + 1; r++)
                if (r >= 0 && r < light.Length && r < @base.Length
                    && light[r] >= Cfg.ColourLight * best
                    && rows.Any(x => Math.Abs(@base[r] - x) <= Cfg.DrawRowTol))
                    return true;
        return false;
    }

    /// <summary>
    /// One of the strong rows and the height it carries stand under a run of pictures about as
    /// strong as its own (Java: subtitleIsStrong's drawn condition).
    /// </summary>
    bool OnRows(double[] light, int[] @base, List<int> known, List<int> rows, double best)
    {
        bool on = false;
        foreach (int h in known)
            for (int r = h - 1; r <= h + 1; r++)
                if (r >= 0 && r < light.Length && r < @base.Length
                    && light[r] >= Cfg.DrawLight * best
                    && rows.Any(x => Math.Abs(@base[r] - x) <= Cfg.DrawRowTol))
                    on = true;
        return on;
    }

    void DrawPass(IReadOnlyList<ShapeLine> lines, Facts[] f, List<Verdict> o, bool[] promoted)
    {
        var known = DrawHeights;
        var rows = Cfg.DrawOnRows ? DrawBaselines : [];
        for (int i = 0; i < lines.Count; i++)
        {
            // Coloured lines were settled by the colour pass and are left alone. Lines that did
            // not pass are never turned back into subtitles here.
            if (!o[i].Pass() || o[i] == Verdict.Coloured)
                continue;
            var d = lines[i].Draw;
            if (d is not { Length: > 4 })
                continue;
            double best = 0;
            for (int j = 4; j < d.Length; j++)
                if (d[j] > best)
                    best = d[j];
            // best <= 0 rules out a zero divisor in top / best below even if DrawFloor is set to 0
            // or less.
            if (best < Cfg.DrawFloor || best <= 0)
                continue;

            // Two changes to the strict test, June 54: curve and drop shadow drawings can grow
            // a pixel past the pid height, so a line is also let through at the height judged
            // when the drawing convinced - the line that tipped the count up is often the
            // marked taller one. And a subtitle spread over the screen with some of its marks
            // gone stays a subtitle when its other lines are already known, whatever a line's
            // own ten percent gives out now: the share and direction test meant for sentences
            // read short ones that grew facing sideways, and then graded every line this run
            // had gone past as drawn. Once that has happened the rule is what it were before
            // the drawing: the loose reading kept June 90's stack at FAIL on its own, and the
            // report hands every line over from the counts that test reads. The fixed word
            // count sits at the same four; the Java test measured lines with more than three
            // words apiece, while the sorting over there counts up to four.
            bool c = f[i].Words >= Cfg.DrawWords;
            // The strict test runs only before it has gone loose and only once both heights and
            // rows are known. A line with no light or base data skips it.
            if (Cfg.DrawStrict && !DrawLoose && known.Count > 0 && rows.Count > 0)
            {
                if (lines[i].Light is { } ln && lines[i].Base is { } lb)
                {
                    bool on = OnRows(ln, lb, known, rows, best);
                    if (Cfg.DrawFixed && c && o[i] != Verdict.NotReady && f[i].Sentence
                        && !promoted[i])
                    {
                        var k = Key(lines[i].Text);
                        // Each key is tallied once, and the tally stops at 200 distinct keys.
                        if (!_fixedSeen.Contains(k) && _fixedSeen.Count < 200)
                        {
                            _fixedSeen.Add(k);
                            if (!on)
                                _fixedBad.Add(k);
                            // Goes loose after DrawFixedTry distinct lines once at least
                            // DrawFixedBad of them failed: 6 of 10 at the defaults. Reset clears
                            // it.
                            if (_fixedSeen.Count >= Cfg.DrawFixedTry
                                && _fixedBad.Count >= Cfg.DrawFixedBad * _fixedSeen.Count)
                                DrawLoose = true;   // the strict reading is coming out itself
                        }
                    }
                    if (!on)
                    {
                        o[i] = Verdict.OtherDraw;
                        continue;
                    }
                }
            }
            // While the fixed test is active, lines it let through skip the loose checks and the
            // learning below.
            if (Cfg.DrawFixed && !DrawLoose)
                continue;   // one test for every line
            if (known.Count > 0 && !c)
            {
                double top = 0;
                foreach (int h in known)
                    for (int j = Math.Max(0, h - 1); j <= Math.Min(d.Length - 1, h + 1); j++)
                        if (d[j] > top)
                            top = d[j];

                // Every criterion that refuses a line says it directly about its height against
                // the other lines on the screen; this one read the nearest measured height
                // against the style's median, so a line with no known picture around its height -
                // 97 against a band at 130 and at 168 in June 71 - fell through every check
                // below and went up as a line the pictures settle.
                if (top / best < Cfg.DrawMin)
                {
                    o[i] = Verdict.OtherDraw;
                    continue;
                }
                if (rows.Count > 0 && lines[i].Light is { } lt && lines[i].Base is { } lbs
                    && o[i] != Verdict.Row && o[i] != Verdict.Stacked
                    && !f[i].Sentence && !OnRows(lt, lbs, known, rows, best))
                {
                    o[i] = Verdict.OtherDraw;
                    continue;
                }
            }

            // told apart by the pictures alone: teaching where such lines stand
            if (c && o[i] != Verdict.NotReady && !promoted[i])
            {
                int m = LineDraw.Peak(d);
                _draw[m] = Get(_draw, m) + 1;
                // Once the counts sum past DrawMax every count is halved with integer division and
                // counts of 1 are dropped, so old counts fade and the table stays bounded.
                if (_draw.Values.Sum() > Cfg.DrawMax)
                {
                    var cut = new Dictionary<int, int>();
                    foreach (var (h, n) in _draw)
                        if (n / 2 > 0)
                            cut[h] = n / 2;
                    _draw = cut;
                }
                if (lines[i].Light is { } ln2 && lines[i].Base is { } lb3)
                {
                    // A line reads down in the line's own type here too: the abutting
                    // subtitle of the June 66 corner's subtitle line gave the 131 mark an
                    // 83 night (June 70).
                    int where = -1; double most = -1;
                    // The base is taken from the brightest row within one of the peak, ties going
                    // to the larger base. With no row bright enough it is counted at -1, which
                    // DrawBaselines skips.
                    for (int j = m - 1; j <= m + 1; j++)
                        if (j >= 0 && j < ln2.Length && j < lb3.Length
                            && ln2[j] >= Cfg.DrawLight * best
                            && (ln2[j] > most || (ln2[j] == most && lb3[j] > where)))
                        {
                            most = ln2[j];
                            where = lb3[j];
                        }
                    _bases[where] = Get(_bases, where) + 1;
                    if (_bases.Values.Sum() > Cfg.DrawMax)
                    {
                        var cutRows = new Dictionary<int, int>();
                        foreach (var (b, n) in _bases)
                            if (n / 2 > 0)
                                cutRows[b] = n / 2;
                        _bases = cutRows;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Learn from one line on its own; true when the memory took it in.
    /// </summary>
    public bool Learn(ShapeLine l)
    {
        int before = Learned;
        LearnFrom(new[] { l }, FactsOf(new[] { l }));
        // True only if Learned grew. A line that only refreshed a style's recency, or was pooled
        // without founding a style, returns false.
        return Learned > before;
    }

    /// <summary>
    /// Judge one line on its own against the memory, learning nothing.
    /// </summary>
    public Verdict Check(ShapeLine l) => Judge(new[] { l }, FactsOf(new[] { l }))[0];

    // The learn-only steps, shared with the single-line calls above so every call path grows the
    // style exactly the same way Read does.
    bool Learnable(ShapeLine l, Facts f) =>
        l.H > 0 && f.Sentence && f.Words >= Cfg.LearnMinWords;

    static Sample SampleOf(ShapeLine l, string key) =>
        new(key, l.Y, l.Bottom, l.H, l.X, l.Right, l.Look, LowerShare(l.Text));

    void LearnFrom(IReadOnlyList<ShapeLine> lines, Facts[] f)
    {
        // The tick advances once per call, including single-line Learn calls. Used, pool age and
        // style eviction are all measured in these ticks.
        _tick++;
        // Rows are worked out once per call against every style and reworked only when a style is
        // founded, so a style that took a sample earlier in this same call keeps its old rows
        // here.
        var rows = _styles.Select(st => RowsOf(st, lines)).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            if (!Learnable(lines[i], f[i]))
                continue;
            var line = lines[i];
            string key = Key(line.Text);
            Style? st = null;
            for (int j = 0; j < _styles.Count; j++)
                if (j < rows.Count && _styles[j] is var sj
                    && SubtitleShapeVerdictExt.Pass(JudgeOne(sj, line, f[i], rows[j][i]))
                    && HeightAgrees(sj, line))
                {
                    st = sj;
                    break;
                }
            if (st != null)
            {
                // Duplicates are checked only against the latest three samples, so a line read
                // again after three other samples is learned a second time.
                var recent = st.Samples.Skip(Math.Max(0, st.Samples.Count - 3)).ToList();
                // A flat line near the style's look refreshes the style's recency but adds no
                // sample, so flat text cannot shift the style's look.
                if (Cfg.UseLook && FlatNear(st.Look, line.Look))
                    st.Used = _tick;   // a run of flat, pale text owns its style already
                else if (!recent.Any(x => x.Key == key) && !recent.Any(x => Near(key, x.Key)))
                {
                    st.Add(SampleOf(line, key), Math.Max(1, Cfg.Window), _tick);
                    Learned++;
                }
                else
                    st.Used = _tick;
            }
            else if (!PriorOut(line))
            {
                // Pool entries older than PoolReads ticks are dropped before any agreement is
                // counted.
                _pool.RemoveAll(x => _tick - x.Tick > Cfg.PoolReads);

                // A line near any pooled key is not added, and the older entry keeps its place and
                // tick.
                if (!_pool.Any(x => Near(key, x.Key)))
                {
                    _pool.Add(new Pooled(key, line, _tick));
                    if (_pool.Count > Cfg.PoolSize)
                        _pool.RemoveRange(0, _pool.Count - Cfg.PoolSize);

                    // The first pooled line that enough of the pool agrees with founds a style.
                    foreach (var cand in _pool.ToList())
                    {
                        var agree = _pool.Where(x => Agree(x.Line, cand.Line)).ToList();
                        // A candidate agrees with itself, so with MinSamples 1 every pooled line
                        // founds a style at once.
                        if (agree.Count < Math.Max(1, Cfg.MinSamples))
                            continue;
                        var ns = new Style();
                        foreach (var p in agree)
                            ns.Add(SampleOf(p.Line, p.Key), Math.Max(1, Cfg.Window), _tick);
                        Learned += agree.Count;
                        var keys = new HashSet<string>(agree.Select(x => x.Key));
                        // Every pooled entry whose key was used is removed, including any that
                        // share a key but were not in the agreeing set.
                        _pool.RemoveAll(x => keys.Contains(x.Key));
                        if (_styles.Count >= Math.Max(1, Cfg.MaxStyles))
                        {
                            // Eviction drops the style with the fewest samples, and among those
                            // the least recently used, before the new one is added, so the count
                            // never exceeds MaxStyles.
                            int drop = 0;   // least recent, among the fewest lines
                            for (int k = 0; k < _styles.Count; k++)
                                if (_styles[k].Samples.Count < _styles[drop].Samples.Count
                                    || (_styles[k].Samples.Count == _styles[drop].Samples.Count
                                        && _styles[k].Used < _styles[drop].Used))
                                    drop = k;
                            _styles.RemoveAt(drop);
                        }
                        _styles.Add(ns);
                        // the styles changed, so their rows are worked out again
                        rows = _styles.Select(s => RowsOf(s, lines)).ToList();
                        // Only one style is founded per learnable line.
                        break;
                    }
                }
            }
        }
        Refresh();
    }

    /// <summary>
    /// Two pooled lines that could be the same subtitle: near rows, shared columns, similar
    /// height and, when looks are used, similar look.
    /// </summary>
    bool Agree(ShapeLine a, ShapeLine b)
    {
        // The centre distance is scaled by the smaller height: with heights 0.04 and 0.05 and
        // AgreeRows 1.5 the centres may be at most 0.06 apart.
        if (Math.Abs(a.Cy - b.Cy) > Cfg.AgreeRows * Math.Min(a.H, b.H))
            return false;
        if (Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X) <= 0)
            return false;
        // b.H is not checked for zero here. The pooled lines come from Learnable, which requires H
        // > 0.
        double ratio = a.H / b.H;
        if (ratio < Cfg.AgreeLow || ratio > Cfg.AgreeHigh)
            return false;
        if (Cfg.UseLook && a.Look is { } la && b.Look is { } lb)
        {
            if (Math.Abs(la.Lum - lb.Lum) > Cfg.LumDrop)
                return false;
            if (Math.Min(la.Con, lb.Con) < Cfg.ConShare * Math.Max(la.Con, lb.Con))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The sizes one style agrees with.
    /// </summary>
    bool HeightAgrees(Style st, ShapeLine l) =>
        l.H >= Cfg.AgreeLow * st.MedH && l.H <= Cfg.AgreeHigh * st.MedH;

    /// <summary>
    /// A line with common columns and no more than the rows between two lines running one over the
    /// other.
    /// </summary>
    bool Stacked(ShapeLine a, ShapeLine b, double medH) =>
        Math.Max(b.Y - a.Bottom, a.Y - b.Bottom) <= Cfg.StackGap * medH
        && Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X) > 0;

    /// <summary>
    /// The memory as it now stands: the most trusted style's measurements, the side its memory last
    /// used logging.
    /// </summary>
    void Refresh()
    {
        // The most recently used style is published. On a tie the first in the list wins, and with
        // no styles every value falls back to 0 and Look to null.
        Style? best = null;
        foreach (var st in _styles)
            if (best == null || st.Used > best.Used)
                best = st;
        MedH = best?.MedH ?? 0.0;
        SpanLeft = best?.Left ?? 0.0;
        SpanRight = best?.Right ?? 0.0;
        RowsTop = best?.Top ?? 0.0;
        RowsBottom = best?.Bottom ?? 0.0;
        Look = best?.Look;
        CoreLeft = best?.CoreL ?? 0.0;
        CoreRight = best?.CoreR ?? 0.0;
    }

    /// <summary>
    /// How a line stands against one style: its rows, place, size and agreed look.
    /// </summary>
    Verdict JudgeOne(Style st, ShapeLine l, Facts f, bool inRows)
    {
        if (!inRows)
            return Verdict.OtherRow;
        // Place is checked against the inner walls, so a line is refused only when it lies wholly
        // to the left or right of them beyond the margin. Any overlap with the core passes.
        if (Cfg.UsePlace && (l.Right < st.CoreL - Cfg.PlaceMargin || l.X > st.CoreR + Cfg.PlaceMargin))
            return Verdict.OtherPlace;
        // Caps lines (UPPERCASE CAPTION words showing up as a band's own short line) are not a
        // sentence's first fragment, whatever the words around them agree with - Java's deduper
        // checks allAlpha before calling two lines the same text, and the capsText here is the
        // pixel tests' allAlpha read one level up (Criterion.capsText; the lower-case share is
        // only learned with a band, so a caption that has not grown from lower-case words
        // teaches nothing of the sort).
        if (Cfg.CapsText && st.Lower >= Cfg.CapsLower && f.Caps)
            return Verdict.NotSpeech;
        // Loose upper height bound checked before the word count so that long lines are also held
        // to it. With MedH 0.04 and HeightTolLong 1.5 the limit is 0.10.
        if (Cfg.UseHeight && l.H > (1 + Cfg.HeightTolLong) * st.MedH)
            return Verdict.OtherHeight;
        if (Cfg.UseLook && st.Look is { } sl && l.Look is { } ll)
        {
            // Dimmer than the style, on a colour scale: a dim caption that has not gone down yet
            // is the style itself.
            if (ll.Lum < sl.Lum - Cfg.LumDrop)
                return Verdict.OtherLook;
            if (ll.Con < Cfg.ConShare * sl.Con)
            {
                // Low contrast is forgiven only for flat lines near the style's brightness that
                // have at least FlatMinWords words.
                if (!FlatNear(sl, ll) || f.Words < Cfg.FlatMinWords)
                    return Verdict.OtherLook;
            }
        }

        // Lines past MaxWords pass as Long with no tight height check. Only the HeightTolLong
        // bound above applies to them.
        if (f.Words > Cfg.MaxWords)
            return Verdict.Long;

        if (f.Sentence)
            return Verdict.Sentence;
        if (Cfg.UseHeight)
        {
            // Tight bounds apply only to short incomplete lines. With MedH 0.04 and HeightTol 0.6
            // the upper limit is 0.064, and the lower limit is used only when HeightTolLow is set.
            if (l.H > (1 + Cfg.HeightTol) * st.MedH)
                return Verdict.OtherHeight;
            if (Cfg.HeightTolLow is double tolLow && l.H < (1 - tolLow) * st.MedH)
                return Verdict.OtherHeight;
        }
        return Verdict.SameShape;
    }

    /// <summary>
    /// Attached lines can have the same flat colour and one painted materially lower; that is
    /// where the lowest two lines of caption block sit on a busy video, a single-line player
    /// caption among them the day 54 corner.
    /// </summary>
    bool FlatNear(LineLook? style, LineLook? line) =>
        Cfg.FlatLumNear > 0
        && style is { } sl && line is { } ll
        && ll.Lum >= sl.Lum - Cfg.LumDrop
        && ll.Con < Cfg.ConShare * sl.Con
        && Math.Abs(ll.Lum - sl.Lum) <= Cfg.FlatLumNear;

    /// <summary>
    /// Another line of the subtitle the memory has settled on: nearly its width, one not much over
    /// a row across, and not above it. What is left out of `Agree` matters: the invitation scan
    /// emits glyph reads, so the text cannot be used.
    /// </summary>
    bool SameSubtitle(ShapeLine l, ShapeLine m)
    {
        if (m.H <= 0 || l.H <= 0)
            return false;
        double space = Math.Max(m.Y - l.Bottom, l.Y - m.Bottom);
        // Gap allowed runs from half a row of overlap to NextRowGap rows apart. With m.H 0.04 and
        // gap 1.3 that is -0.02 to 0.052.
        if (space > Cfg.NextRowGap * m.H || space < -0.5 * m.H)
            return false;
        // Only lines at or below the settled line are joined, so promotion runs downward.
        if (l.Y < m.Y)   // a line above already said what sits under it, or a strap
            return false;
        double ratio = l.H / m.H;
        if (ratio < Cfg.AgreeLow || ratio > Cfg.AgreeHigh)
            return false;
        // The candidate must stay within the settled line's own columns plus the margin, which is
        // tighter than the shared-column test in Agree.
        if (l.X < m.X - Cfg.PlaceMargin || l.Right > m.Right + Cfg.PlaceMargin)
            return false;
        if (Cfg.UseLook && l.Look is { } ll && m.Look is { } ml)
        {
            if (Math.Abs(ll.Lum - ml.Lum) > Cfg.LumDrop)
                return false;
            // Only a drop in contrast is refused; a line with more contrast than the settled one
            // passes.
            if (ll.Con < Cfg.ConShare * ml.Con)
                return false;
        }
        return true;
    }

    bool PriorOut(ShapeLine l) =>
        Cfg.UseLook && l.Look is { } lk && lk.Con < Cfg.PriorCon;

    /// <summary>
    /// July 5: a line drawn flat, and measurably darker than the style beside it, must go to the
    /// prior pass before height bands can take the same pixels as subtitle. Strict dimness only.
    /// </summary>
    bool DarkerThan(Style st, ShapeLine l) =>
        Cfg.UseLook && st.Look is { } stST && l.Look is { } ll
        && ll.Lum < stST.Lum - Cfg.LumDrop;

    /// <summary>
    /// The criteria, against the test's learnt styles. Most trusted first, as Java's finder keeps
    /// them.
    /// </summary>
    List<Verdict> Judge(IReadOnlyList<ShapeLine> lines, Facts[] f)
    {
        // Reset on every call so _darker always has one entry per line of the latest Judge. The
        // single-line Check also replaces it.
        _darker = new bool[lines.Count];
        if (_styles.Count == 0)
        {
            // The test is still counting its first lines. Only say outright what needs no memory.
            var early = new List<Verdict>(lines.Count);
            for (int i = 0; i < lines.Count; i++)
                if (Cfg.CodeText && f[i].Code)
                    early.Add(Verdict.NotSpeech);
                else if (PriorOut(lines[i]))
                    early.Add(Verdict.OtherLook);
                else if (Cfg.StrictStart && f[i].Words <= Cfg.MaxWords && !f[i].Sentence)
                    early.Add(Verdict.Unproven);
                else
                    early.Add(Verdict.NotReady);
            return early;
        }
        // Styles are tried most recently used first, with ties broken by list position, so the
        // same input always gets the same order.
        var order = Enumerable.Range(0, _styles.Count)
            .OrderBy(x => x, Comparer<int>.Create(
                (a, b) => _styles[a].Used != _styles[b].Used
                    ? _styles[b].Used.CompareTo(_styles[a].Used)
                    : a.CompareTo(b)))
            .ToList();
        var rows = order.Select(si => RowsOf(_styles[si], lines)).ToList();
        var o = new List<Verdict>(lines.Count);
        for (int i = 0; i < lines.Count; i++)
        {
            if (Cfg.CodeText && f[i].Code)
            {
                o.Add(Verdict.NotSpeech);
                continue;
            }
            Verdict? first = null;
            for (int j = 0; j < order.Count; j++)
            {
                int si = order[j];
                var v = JudgeOne(_styles[si], lines[i], f[i], rows[j][i]);
                if (v.Pass())
                {
                    first = v;
                    // This line reaches a style. No stored flag must make the caller discard the
                    // whole band around it, and this array is allocated per frame.
                    _darker[i] = false;
                    break;
                }
                first ??= v;
                // A later independent test may still mark this same line dim and discard an
                // equal-height stored subtitle that would have matched earlier. July 34's ski
                // title is target evidence: reject the row and let the height band prove the
                // sizes underneath.
                if (v == Verdict.OtherLook && DarkerThan(_styles[si], lines[i]))
                    _darker[i] = true;
            }
            // A line keeps the verdict of the most recently used style that refused it unless a
            // later style passes it. NotReady is used only if there are no styles, which is
            // handled above.
            o.Add(first ?? Verdict.NotReady);
        }

        // A reveal line above a cleared one that did not learn is the same subtitle with the
        // black it was read over still building (the other-colour corner); only pure grey and
        // the picture still running up are taken, and only for a style the lines are judged
        // against.
        foreach (var st in _styles) for (int i = 0; i < lines.Count; i++)
        {
            if (o[i] != Verdict.OtherLook
                || lines[i].Look is not { } ll || st.Look is not { } sl
                || ll.Con < Cfg.StackBlack * ll.Lum || ll.Lum < Cfg.StackLum * sl.Lum)
                continue;

            // Not a strict `> line.Lum`: two stacked lines settling onto a palette can wind
            // up a colour step apart and tie, and only relative heights reach this branch
            // (Line.Lum's hole-fill can make a whole shape one block's height, which is
            // where the only-for-a-band file's own fiberglass-gold label came from).
            // Down a step at a time, as June 53's frame did.
            for (int j = 0; j < lines.Count; j++)
                if (j != i && o[j].Pass()
                    && Stacked(lines[i], lines[j], st.MedH) && HeightAgrees(st, lines[i]))
                {
                    o[i] = Verdict.Stacked;
                    break;
                }
        }

        if (Cfg.NextRow)
        {
            // The same, below; only a line whose subtitle is already teaching may say so, and
            // several rows run one under the other.
            bool progress = Cfg.NextRow;
            // Repeated until nothing changes, so a row under a row under a subtitle is reached
            // over several passes whatever the order of the lines. Each pass either promotes a
            // line or ends the loop, so it ends.
            while (progress)
            {
                progress = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    if (o[i].Pass() || (o[i] != Verdict.OtherRow && o[i] != Verdict.OtherPlace))
                        continue;
                    for (int j = 0; j < lines.Count; j++)
                        if (j != i && o[j].Pass() && SubtitleKinds.Contains(o[j])
                            && SameSubtitle(lines[i], lines[j]))
                        {
                            o[i] = Verdict.Row;
                            progress = true;
                            break;
                        }
                }
            }
        }

        return o;
    }

    /// <summary>Which lines sit in a style's rows, grown through lines stacked on them.</summary>
    bool[] RowsOf(Style st,
        IReadOnlyList<ShapeLine> lines)
    {
        var rows = new bool[lines.Count];
        if (!Cfg.UseRows)
        {
            // With rows turned off every line counts as in the rows, so JudgeOne never returns
            // OtherRow.
            Array.Fill(rows, true);
            return rows;
        }
        double margin = Cfg.RowsMargin * st.MedH;
        for (int i = 0; i < lines.Count; i++)
            rows[i] = lines[i].Cy >= st.Top - margin && lines[i].Cy <= st.Bottom + margin;

        bool grew = true;
        // Rows spread to a fixed point: a line of agreeing height stacked against a line already
        // in the rows joins them, and the loop runs until a pass adds none. A chain of stacked
        // lines can therefore reach far past the margin.
        while (grew)
        {
            grew = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (rows[i] || !HeightAgrees(st, lines[i]))
                    continue;
                for (int j = 0; j < lines.Count; j++)
                    if (j != i && rows[j] && Stacked(lines[i], lines[j], st.MedH))
                    {
                        rows[i] = true;
                        grew = true;
                        break;
                    }
            }
        }
        return rows;
    }

    /// <summary>
    /// A length's count of whitespace-separated words.
    /// </summary>
    public static int WordCount(string s)
    {
        int n = 0;
        bool inWord = false;
        foreach (var r in s.EnumerateRunes())
        {
            bool sep = ShapeUni.IsWhite(r);
            // A word is counted at each change from white space to non-white space. Punctuation
            // standing alone, such as " - ", counts as a word.
            if (!sep && !inWord) n++;
            inWord = !sep;
        }
        return n;
    }

    /// <summary>
    /// Code lines (fails `caption_text_looks_like_subtitle_text`): under two letters, or no more
    /// words than a short line has and either a button hint or digits with no lower case
    /// (commands, numbers, codes).
    /// </summary>
    public static bool CodeText(string s, int words, int maxWords = 3)
    {
        int letters = 0;
        bool digits = false, lower = false;
        foreach (var r in s.EnumerateRunes())
        {
            if (ShapeUni.IsLetter(r)) letters++;
            if (ShapeUni.IsDigit(r)) digits = true;
            if (ShapeUni.IsLower(r)) lower = true;
        }
        // Fewer than two letters is code whatever the word count, so "42", "!!" and a lone "I" all
        // count here.
        if (letters < 2)
            return true;
        // Past the word limit a line is never code, so digits in a long sentence do not count
        // against it.
        if (words > maxWords)
            return false;

        // A button hint (May 19 to 21's night run lost its subtitles to a hint reaching READ)
        // is not subtitle text whatever its digits look like, and is kept out of the memory
        // before it has been told.
        if (ButtonHint(s))
            return true;
        // Digits with no lower case, as in "X4 500" or "12:30", mark a code or number line.
        // All-caps text with no digits is left to CapsText.
        return digits && !lower;
    }

    /// <summary>
    /// A button hint: a shoulder key, L1 to R3, ending the line and not the tail of a longer run
    /// of capitals or digits. Exposed for READ's shape gate: hint lines BAND with the caption
    /// slot, so they reach gating, and the hint's digits flickering between frames curved the
    /// pictures' rows and dropped placements off.
    /// </summary>
    internal static bool ButtonHint(string s)
    {
        var r = s.EnumerateRunes().ToList();
        while (r.Count > 0 && ShapeUni.IsWhite(r[^1]))
            r.RemoveAt(r.Count - 1);
        while (r.Count > 0 && ShapeUni.IsWhite(r[0]))
            r.RemoveAt(0);
        if (r.Count < 2)
            return false;
        int last = r[^1].Value;
        // Only L or R in ASCII capitals followed by 1, 2 or 3 matches, so "l1" and "R4" are not
        // hints.
        if ((last != '1' && last != '2' && last != '3') || r[^2].Value is not ('L' or 'R'))
            return false;
        if (r.Count == 2)
            return true;
        int pre = r[^3].Value;
        bool upper = pre is >= 'A' and <= 'Z';
        bool digit = pre is >= '0' and <= '9';
        // The key must stand on its own: "XL2" or "9R1" ends in a model name or code, not a
        // shoulder key, while "Press R2" and "R2" do count.
        return !upper && !digit;
    }

    /// <summary>
    /// What the rule around it does not see: words of a line that mean the line is text for the
    /// eyes rather than a subtitle, so the short caption lines of a bullet list escape the
    /// group.
    /// </summary>
    public static bool CapsText(string s, int words, int maxWords)
    {
        if (words > maxWords)
            return false;

        int alpha = 0;
        foreach (var r in s.EnumerateRunes())
        {
            // Any lower-case letter rules the line out at once, however many capitals it has.
            if (ShapeUni.IsLower(r))
                return false;
            if (ShapeUni.IsUpper(r))
                alpha++;
        }

        // A punctuation line or another around it does not lift it either way; the day 81 game's failure,
        // whose corner lines sat a mark away from the line score, was such a wall (Java:
        // allAlphabetic trims the same spaces and closers from both ends).
        var cs = s.EnumerateRunes().ToList();
        while (cs.Count > 0 && ShapeUni.IsWhite(cs[0]))
            cs.RemoveAt(0);
        while (cs.Count > 0 && ShapeUni.IsWhite(cs[^1]))
            cs.RemoveAt(cs.Count - 1);
        // Closing quotes and brackets are stripped after the spaces, so "HELLO!)" is judged by its
        // "!" and "LOAD)" by its "D".
        while (cs.Count > 0 && Closers.Contains(cs[^1].Value))
            cs.RemoveAt(cs.Count - 1);
        if (cs.Count == 0)
            return false;
        // A line that ends in punctuation reads as a sentence or fragment, not a caps label, so it
        // is not caps text even when it has no lower case.
        if (EndMarks.Contains(cs[^1].Value))
            return false;
        // At least two upper-case letters are needed, so a single capital such as "A" or a line of
        // symbols is never caps text.
        return alpha >= 2;
    }

    /// <summary>
    /// The lower-case share of a line's letters, before allAlphabetic weights it the other way (Java
    /// caption_memory_shape.go lineWordStats): the argument over AllCaps, which an old memory has
    /// no style for, and the steady bands package taught its promo line once as AllCaps and again
    /// as plain words.
    /// </summary>
    public static double LowerShare(string s)
    {
        int letters = 0, lower = 0;
        foreach (var r in s.EnumerateRunes())
            if (ShapeUni.IsLetter(r))
            {
                letters++;
                if (ShapeUni.IsLower(r))
                    lower++;
            }
        // A line with no letters counts as a share of 0, the same as all capitals.
        return letters > 0 ? (double)lower / letters : 0;
    }

    /// <summary>
    /// Lower-case letters and digits of a line, for comparing two readings of the same one.
    /// </summary>
    public static string Key(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Only ASCII letters and digits survive the lowering, so spaces, punctuation and every
        // non-ASCII letter drop out. "It's 5 P.M.!" becomes "its5pm", and a line with no ASCII
        // letters or digits keys to an empty string.
        foreach (var r in s.ToLowerInvariant().EnumerateRunes())
            if (r.Value is >= 'a' and <= 'z' or >= '0' and <= '9')
                sb.Append((char)r.Value);
        return sb.ToString();
    }

    /// <summary>
    /// Two readings of one line, allowing reading damage of up to a quarter of the longer one.
    /// </summary>
    public static bool Near(string a, string b)
    {
        if (a == b)
            return true;
        // An empty key matches only another empty key, through the equality test above, and
        // matches nothing else.
        if (a.Length == 0 || b.Length == 0)
            return false;

        // A line read split into two, or read one word short at either end, is still the line the
        // line standing on screen now was read from. Both false caption positions the day 81
        // playthrough gave the log ended in exactly such pairs ("… its the weekend wilip" against
        // "… its the weekend wilips with its legs apart-", "… half settled" against "… it was half
        // settled.").
        if (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal))
            return true;

        byte[] x = System.Text.Encoding.UTF8.GetBytes(a), y = System.Text.Encoding.UTF8.GetBytes(b);
        int longer = Math.Max(x.Length, y.Length);
        // Length gate before the edit table: when the lengths differ by more than a quarter of the
        // longer one, the distance cannot be within a quarter either, so the table is skipped.
        // Lengths 20 and 14 differ by 6 against a limit of 5 and fail here.
        if (Math.Abs(x.Length - y.Length) > 0.25 * longer)
            return false;

        var prev = new int[y.Length + 1];
        var cur = new int[y.Length + 1];
        for (int j = 0; j <= y.Length; j++)
            prev[j] = j;
        for (int i = 1; i <= x.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= y.Length; j++)
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1),
                    prev[j - 1] + (x[i - 1] == y[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        // Levenshtein distance over UTF-8 bytes, not characters, so one accented letter that
        // differs can cost two edits. Keys are built from a-z and 0-9 only, so here a byte is a
        // character.
        return prev[y.Length] <= 0.25 * longer;
    }

    /// <summary>
    /// Median of doubles, e.g. for the learned row heights.
    /// </summary>
    internal static double Median(IEnumerable<double> v)
    {
        var s = v.OrderBy(x => x).ToList();
        int n = s.Count;
        if (n == 0)
            return 0.0;
        // An even count averages the two middle values: [1, 2, 4, 9] gives 3. An empty input gives
        // 0, which Style.Fit and HeightAgrees then use as a real height.
        return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2;
    }

    /// <summary>
    /// The result for one line: the test's needs that were learned, if any.
    /// </summary>
    public enum Verdict
    {
        /// <summary>Complete.</summary>
        Sentence,

        /// <summary>Incomplete.</summary>
        NotReady,
        Long,
        SameShape,
        Stacked,
        Row,

        /// <summary>The colour passes'.</summary>
        Coloured,
        OtherHeight,
        OtherPlace,
        OtherRow,
        OtherLook,
        Unproven,
        NotSpeech,
        /// <summary>Drawn at its pictures as something other than a subtitle.</summary>
        OtherDraw,
    }
}
