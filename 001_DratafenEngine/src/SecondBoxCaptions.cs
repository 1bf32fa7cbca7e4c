using System.Globalization;

namespace Dratafen.Engine;

/// <summary>The second box's data path, in the one language the squash, the gate, the
/// line hold and the name request already live in. What stood inside Swift
/// was three things: the shared SRT reader into text + coverage pair, the
/// caption-confirm lengths, and the draw dispatch; all three are owners', so
/// the squash test finally reaches the path the second device runs, and the
/// device programs only snapshot the screen and push the reduced cast.</summary>
public sealed class SecondBoxCaptions
{
    public readonly CaptionGate Gate;

    int _serial;

    /// <summary>
    /// These are the PS timings with shorter confirm waits for this surface.
    /// </summary>
    public static CaptionGateTimings Timings => CaptionGateTimings.Ps with
    {
        CompleteSentenceMs = 400, NothingShownMs = 400, NewLineMs = 400, StableMs = 300,
    };

    public (string Id, SecondBoxRead Read)? Current { get; private set; }

    /// <summary>Accepts held back because the caption already shown reads
    /// the same.</summary>
    public int Held { get; private set; }
    /// <summary>The read's coverage flag still standing at Accept; a full
    /// screen without marks is none.</summary>
    public int UnsureCount { get; private set; }
    /// <summary>Captions that reached the emit, the flashes floor's term.</summary>
    public int Shown { get; private set; }

    Dictionary<string, SecondBoxRead> _reads = [];

    public SecondBoxCaptions(CaptionGateTimings? t = null)
    {
        Gate = new CaptionGate(t ?? Timings);
    }

    /// <summary>Render says some captions won't be shown if it can't fit the
    /// mark: with the robot half off the tree there IS nothing shown to say,
    /// so the speech goes and the icon stays. The second-box tv arm
    /// turns it on; nothing else about the coverage gate moves.</summary>
    public bool IconsOnTv { get; set; }

    /// <summary>The live SRT read's emoji, from the screen beside it.
    /// They ride that read until consumed: the owners-side covering
    /// lock refuses an unsure read without them, a window the text makes
    /// missing strands it the same way, and one that outlives its
    /// speech pictures whatever is said next. No text match is
    /// attempted after that: the guard does not cover this surface, so
    /// relating two reads is the read's own open door, one bad pairing away,
    /// and a wrong icon over true speech is the trade nobody asked for.</summary>
    public string? CurrentId => Current?.Id;

    public List<Step> Feed(SecondBoxRead? read, float confidence, long at)
    {
        if (read != null)
        {
            // Accept events carry only text, so reads are cached by text to recover the full read.
            _reads[read.Text] = read;
            // Past 32 entries the cache is rebuilt with only the newest read, which keeps memory
            // bounded.
            if (_reads.Count > 32) _reads = new() { [read.Text] = read };
        }
        // A null read is fed as empty text, so the gate still sees time pass with nothing on
        // screen.
        return Gate.Feed(new CaptionGate.Read(read?.Text ?? "", confidence, confidence, at))
            .SelectMany(Apply).ToList();
    }

    public List<Step> Tick(long at) => Gate.Tick(at).SelectMany(Apply).ToList();

    public List<Step> Reset()
    {
        // The clear step is built before Current is dropped, so the screen does not keep an
        // orphaned caption.
        var a = Current is { } c && c.Id != null ? new List<Step> { new Step.Clear(c.Id) } : [];
        Current = null;
        _reads.Clear();
        Gate.Reset();
        return a;
    }

    /// <summary>Marks that stand in the read's text: the cast body
    /// indexing the pictures.</summary>
    static int MarkCount(string s)
    {
        int n = 0, from = 0;
        while (true)
        {
            // Only closed ⟨…⟩ pairs count, unlike Marks, which counts every '⟨'.
            int a = s.IndexOf('⟨', from), b = a < 0 ? -1 : s.IndexOf('⟩', a);
            if (b < 0) return n;
            n++; from = b + 1;
        }
    }

    List<Step> Apply(CaptionGate.Event e)
    {
        switch (e)
        {
            case CaptionGate.Event.Gone:
                if (Current is not { } gone || gone.Id == null) return [];
                Current = null;
                return [new Step.Clear(gone.Id)];
            case CaptionGate.Event.Accept a:
                // An accepted text that is no longer cached, for example after a cache reset, is
                // ignored.
                if (!_reads.TryGetValue(a.Text, out var r)) return [];
                // An uncoverable read also clears whatever is showing, so no stale caption stays
                // over new speech.
                if (!r.Coverable(IconsOnTv))
                {
                    UnsureCount++;
                    if (Current is not { } c || c.Id == null) return [];
                    Current = null;
                    return [new Step.Clear(c.Id)];
                }
                // The shown caption is kept when the mark count is unchanged and the line
                // classifies as the same, partial or shrunk. A changed mark count always forces a
                // new show.
                if (Current is { } prev && prev.Id != null && prev.Read != null &&
                    MarkCount(prev.Read.Text) == MarkCount(r.Text) &&
                    LineHold.Classify(r.Text, [prev.Read.Text]) is LineHold.Decision.Same or LineHold.Decision.Partial or LineHold.Decision.Shrink)
                { Held++; return []; }
                _serial++; Shown++;
                var id = "b2-" + _serial.ToString(CultureInfo.InvariantCulture);
                // Current is swapped before the steps are built, and the old id is cleared ahead
                // of the new show.
                var clear = Current; Current = (id, r);
                var steps = new List<Step>();
                if (clear is { } old && old.Id != null) steps.Add(new Step.Clear(old.Id));
                steps.Add(new Step.Show(id, r));
                return steps;
            default:
                return [];
        }
    }

    public abstract record Step
    {
        public sealed record Show(string Id, SecondBoxRead Read) : Step;

        public sealed record Clear(string Id) : Step;
    }
}
