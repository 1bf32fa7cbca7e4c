/*
 * Watches one horizontal band of the incoming frames and turns the captions it finds there into
 * translated captions drawn on the TV. Every 125 ms a tick takes a cheap, downscaled probe of the
 * band and hashes it. OCR runs only when that hash has moved and enough time has passed, or on a
 * periodic recheck. Recognized rows are filtered into a read and fed to the caption tracker. The
 * tracker's Show and Clear steps translate the text and send it to the TV, or clear the TV box.
 * Start, Stop, ticks and translation results are queued on one serialized chain, and a generation
 * counter retires stale work. Watch time is billed by heartbeat, and a 402 reply stops the lane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dratafen.Engine;

/// <summary>
/// One instance serves one box; Start must run before any tick does work, and Stop or a new game
/// ends the running tick chain.
/// </summary>
public sealed class SecondBoxLane
{
    private readonly TvLink _tv; private readonly IQuickTranslator _quick;
    private readonly ServerClient _server; private readonly SetupLog _setupLog;
    private readonly Func<bool> _dialogueRunning;
    private readonly IOcrReader _reader;
    private readonly IClock _clock;
    private IFrameSource? _source;
    private SecondBoxSettings _settings = new();
    private readonly SecondBoxCaptions _captions = new();
    private SubtitleShape _shape = new();
    private readonly TranslationLRU _lru = new(capacity: 64);
    /// <summary>
    /// Replaced on every new game, so grabs and OCR still in flight for the old game see
    /// cancellation.
    /// </summary>
    private CancellationTokenSource _cts = new CancellationTokenSource();
    public bool Running { get; private set; }
    public string? ShownArabic { get; private set; }
    public bool MinutesOut { get; private set; }
    private string? _gameId;
    /// <summary>
    /// Bumped by a new-game Start and by Stop; ticks and pending translations carry the value they
    /// were born with and do nothing once it differs.
    /// </summary>
    private int _generation;
    private bool _active;
    /// <summary>
    /// Start of the not-yet-billed stretch of watch time.
    /// </summary>
    private long _heartbeatAtMs;
    /// <summary>
    /// Millisecond stamps, where -1 means it has not happened yet in this game.
    /// </summary>
    private long _lastReadAt = -1, _lastFeedAt = -1, _lastKeepAt = -1;
    /// <summary>
    /// _changingRun counts consecutive probes whose hash differed from the probe before it.
    /// </summary>
    private ulong? _lastHash; private int _changingRun;
    /// <summary>
    /// Hash of the band at the last OCR, with that read and its weakest line confidence, which are
    /// re-fed while the band stays the same.
    /// </summary>
    private ulong? _readHash; private SecondBoxRead? _lastRead; private float _lastConf;
    /// <summary>
    /// Full frame width estimated at the last read; 0 until then, so probes use scale 0.5 and reads
    /// use full size.
    /// </summary>
    private int _lastFullW;
    /// <summary>
    /// Id, Arabic, area and words of the last caption sent to the TV, reused by Gone and by the
    /// keep-alive.
    /// </summary>
    private (string, string, TextArea, int)? _lastShow;
    private Dictionary<string, long> _firstSeen = new();
    private readonly List<long> _readMs = new();
    private readonly List<string> _records = new();
    private readonly object _recordsLock = new();
    public event Action? Changed;

    /// <summary>How often the probe runs.</summary>
    public const int ProbeMs = 125;
    public const long ChangedEveryMs = 250, AnimatedEveryMs = 700, RecheckMs = 1500, KeepEveryMs = 700;
    /// <summary>The reading copy's cap; the sent area is normalized, so the box stays put.</summary>
    public const int StripMaxW = 1920;

    public static int EveryMs => ProbeMs;
    public Func<IReadOnlyList<SecondBoxLine>>? FakeRead { get; set; }
    public int Probes { get; private set; }
    public int Reads { get; private set; }
    public int Yielded { get; private set; }
    public int UnchangedSkips { get; private set; }
    public int DroppedLines { get; private set; }
    public int FilteredLines { get; private set; }

    private Task _tail = Task.CompletedTask;
    private readonly object _tailLock = new();
    /// <summary>
    /// Each callback starts only after the previous one has finished. Unwrap makes the tail wait
    /// for the async body itself. Cancellation is swallowed and other exceptions are logged, so one
    /// failure never breaks the chain.
    /// </summary>
    private Task Post(Func<Task> f)
    {
        lock (_tailLock)
        {
            _tail = _tail.ContinueWith(async _ =>
            {
                try { await f().ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { _setupLog.Add("box2", "error: " + ex.Message); }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            return _tail;
        }
    }
    private Task Post(Action f) => Post(() => { f(); return Task.CompletedTask; });
    /// <summary>
    /// Completes once everything queued before it has run.
    /// </summary>
    public Task SyncForTest() => Post(() => { });

    /// <summary>The shape the second box reads by: the dialogue's build minus its screen
    /// placement. Placement is frozen in the choice (area, letters, size, alignment) and the
    /// dialogue's — the subtitle player may sit across the screen, start, end, and leave a
    /// line showing as it moves — so it must not gatekeep the lines.</summary>
    public static SubtitleShape.Config ShapeConfig => new()
    {
        StrictStart = false, UsePlace = false, UseRows = false, CapsText = false,
        DrawOnRows = false, DrawStrict = false, DrawFixed = false,
    };

    public SecondBoxLane(TvLink tvLink, IQuickTranslator quick, ServerClient server,
        SetupLog setupLog, Func<bool> dialogueRunning, IOcrReader reader, IClock clock)
    { _tv = tvLink; _quick = quick; _server = server; _setupLog = setupLog; _dialogueRunning = dialogueRunning; _reader = reader; _clock = clock; }
    private long NowMs() => _clock.NowMs();

    // ── the loop ──────────────────────────────────────────────────
    public void Start(string gameId, IFrameSource source, SecondBoxSettings settings) => Post(async () =>
    {
        var sameGame = _gameId == gameId && _active;
        var boxChanged = _settings.Box != settings.Box;
        _gameId = gameId; _source = source; _settings = settings;
        // The same game while active swaps settings without restarting the loop; a moved box also
        // resets captions and hashes so the next probe forces a fresh read.
        if (sameGame)
        {
            if (boxChanged)
            {
                var steps = _captions.Reset(); foreach (var s in steps) Step(s);
                _lastHash = null; _readHash = null; _lastRead = null;
            }
            return;
        }
        // The new generation stops the old tick chain at its next check, and cancelling stops its
        // in-flight grab or OCR.
        _generation++; _cts.Cancel(); _cts = new CancellationTokenSource();
        var cleared = _captions.Reset(); foreach (var s in cleared) Step(s);
        _shape = new SubtitleShape(); _shape.Update(ShapeConfig);
        _lastHash = null; _readHash = null; _lastRead = null;
        _lastReadAt = _lastFeedAt = -1; _changingRun = 0; _firstSeen.Clear();
        _heartbeatAtMs = NowMs(); _active = true; Running = true; MinutesOut = false;
        Changed?.Invoke();
        var b = settings.Box;
        _setupLog.Add("box2", $"on: area {Str.SwiftDouble(b.X)} {Str.SwiftDouble(b.Y)} {Str.SwiftDouble(b.W)}×{Str.SwiftDouble(b.H)}, size ×{Str.SwiftDouble(settings.SizeScale)}, solid {Str.SwiftDouble(settings.Opacity)}, TV draws it {(_tv.Box2On ? "true" : "false")}");
        _setupLog.Add("play", TranslationEngine.ZoneLine("zone2", b));
        // Only this first tick is awaited here; each tick then schedules its own successor.
        await Tick(_generation).ConfigureAwait(false);
    });

    public void Stop() => Post(() =>
    {
        _generation++; _cts.Cancel();
        var steps = _captions.Reset();
        // With no caption for Reset to clear, the TV box is still cleared directly so nothing
        // lingers.
        if (steps.Count == 0 && _active) _tv.Box2Clear(null);
        foreach (var s in steps) Step(s);
        // The final count runs before _gameId is nulled, because CountMinutes needs the id to bill
        // the last seconds.
        _active = false; CountMinutes(final: true);
        _gameId = null; Running = false; ShownArabic = null; Changed?.Invoke();
    });

    private async Task Tick(int gen)
    {
        if (gen != _generation) return;
        // The next tick is scheduled before this one works and is posted onto the chain, so ticks
        // never overlap; a slow tick only delays the next.
        _ = Task.Delay(ProbeMs).ContinueWith(_ => Post(() => Tick(gen)), TaskScheduler.Default);
        var now = NowMs();
        if (FakeRead != null) Fake(now); else await Probe(now, _cts.Token).ConfigureAwait(false);
        foreach (var s in _captions.Tick(now)) Step(s);
        var currentId = _captions.CurrentId;
        // A keep-alive goes out at most every 700 ms, and only while the current caption is the
        // one last shown.
        if (currentId != null && _lastShow?.Item1 == currentId && now - _lastKeepAt >= KeepEveryMs)
        { _lastKeepAt = now; _tv.Box2Keep(currentId); }
        CountMinutes();
    }

private void Fake(long now)
{
    // Test feed: at most one fake read every 500 ms.
    if (FakeRead is not { } f || (_lastFeedAt >= 0 && now - _lastFeedAt < 500)) return;
    _lastFeedAt = now;
    foreach (var s in _captions.Feed(SecondBoxRead.Of(f()), 1f, now)) Step(s);
}

private async Task Probe(long now, CancellationToken ct)
{
    if (_source is not { } src) return;
    Probes++;
    var b = _settings.Box;
    // Probes are downscaled toward ProbeMaxW of the known full width, never above 1, and use 0.5
    // before any read has measured it.
    var scale = _lastFullW > 0 ? Math.Min(1.0, CaptionGateTimings.Ps.ProbeMaxW / (double)_lastFullW) : 0.5;
    StripPixels? sp;
    // The whole frame width of the band is grabbed and the box's horizontal span is cut out in
    // pixels; any grab failure just skips this probe.
    try { sp = await src.Grab(new Box(0, b.Y, 1, b.H), scale, ct).ConfigureAwait(false); }
    catch (OperationCanceledException) { return; } catch { return; }
    if (sp == null) return;
    // Example: b.X 0.25, b.W 0.5, sp.W 800 gives x0 200 and x1 600; the clamp keeps x1 at least x0
    // + 1.
    var x0 = Num.Clamp((int)(b.X * sp.W), 0, sp.W - 1);
    var x1 = Num.Clamp((int)((b.X + b.W) * sp.W), x0 + 1, sp.W);
    var hash = ProbeHashOf(sp.Px, sp.W, sp.H, x0, x1);
    _changingRun = _lastHash is { } l && hash != l ? _changingRun + 1 : 0;
    _lastHash = hash;
    // With no read yet, age is treated as infinite, so the first changed probe reads.
    var age = _lastReadAt < 0 ? long.MaxValue : now - _lastReadAt;
    var changed = _readHash == null || hash != _readHash.Value;
    var interval = _changingRun > CaptionGateTimings.Ps.AnimatedProbes ? AnimatedEveryMs : ChangedEveryMs;
    // A changed band is read once 250 ms have passed since the last read, or 700 ms if it has
    // changed for more than AnimatedProbes probes in a row. Example: 300 ms after a read, a
    // changed, non-animated band is read. Without a change, a recheck still reads after 1500 ms
    // unless the dialogue is running.
    if (!(changed && age >= interval || (age >= RecheckMs && !_dialogueRunning())))
    {
        // An unchanged band re-feeds the last read every 350 ms, so the tracker sees the caption
        // persist without OCR.
        if (!changed && now - _lastFeedAt >= 350)
        { UnchangedSkips++; _lastFeedAt = now; foreach (var s in _captions.Feed(_lastRead, _lastConf, now)) Step(s); }
        return;
    }
    await Read(src, hash, now, ct).ConfigureAwait(false);
}

private async Task Read(IFrameSource src, ulong hash, long capturedAt, CancellationToken ct)
{
    var b = _settings.Box;
    // Reads cap the strip at 1920 px wide and use full size for the first read.
    var scale = _lastFullW > 0 ? Math.Min(1.0, StripMaxW / (double)_lastFullW) : 1.0;
    StripPixels? sp;
    try { sp = await src.Grab(new Box(0, b.Y, 1, b.H), scale, ct).ConfigureAwait(false); }
    catch (OperationCanceledException) { return; } catch { return; }
    if (sp == null) return;
    // Example: a strip 960 px wide at scale 0.5 gives a full width of 1920.
    _lastFullW = (int)Math.Round(sp.W / scale);
    int x0 = Num.Clamp((int)(b.X * sp.W), 0, sp.W - 1);
    int x1 = Num.Clamp((int)((b.X + b.W) * sp.W), x0 + 1, sp.W);
    // Crops 8 px wide or narrower are not worth reading.
    if (x1 <= x0 + 8) return;
    var crop = new PxRect(x0, 0, x1, sp.H); // the whole band height: every stacked row
    var piece = sp.Crop(crop);
    if (piece == null) return;
    var t0 = NowMs();
    OcrResult result;
    try { result = await _reader.Read(piece, ct).ConfigureAwait(false); }
    catch (OperationCanceledException) { return; } catch { return; }
    var readMs = NowMs() - t0;
    result = OcrResult.Of(result.Lines, readMs, 0.30f);
    Reads++; lock (_recordsLock) { _readMs.Add(readMs); if (_readMs.Count > 200) _readMs.RemoveRange(0, _readMs.Count - 200); }
    // The read is stamped with the probe's time, not the OCR end, and probe re-feeds wait 350 ms
    // from now.
    _readHash = hash; _lastReadAt = capturedAt; _lastFeedAt = NowMs();
    var read = Lines(result, sp, crop, b, _shape, Dropped);
    // The weakest line sets the read's confidence; an empty result gives 0.
    _lastConf = result.Lines.Count == 0 ? 0f : result.Lines.Min(l => l.Confidence);
    if (read?.Text != _lastRead?.Text) Record("read «" + Str.Take(read?.Text ?? "", 90) + "»");
    _lastRead = read;
    // Records when a text was first captured, for latency in the log; past 64 entries the map
    // restarts holding just this text.
    if (read != null && !_firstSeen.ContainsKey(read.Text)) { _firstSeen[read.Text] = capturedAt;
        if (_firstSeen.Count > 64) _firstSeen = new Dictionary<string, long> { [read.Text] = capturedAt }; }
    foreach (var s in _captions.Feed(read, _lastConf, NowMs())) Step(s);
}

/// <summary>A hash over an 8×32 grid of the box: each cell notes whether a tenth of its
/// sampled pixels are bright and whether a tenth are dark.</summary>
public static ulong ProbeHashOf(int[] px, int w, int h, int x0, int x1)
{
    // FNV-1a over 256 cells, each contributing two bits: the 64-bit offset basis here and the
    // prime below.
    ulong hash = 14695981039346656037ul;
    var span = Math.Max(1, x1 - x0);
    for (var row = 0; row < 8; row++)
    {
        // Integer division splits the band into 8 rows and 32 columns; inside each cell every
        // second pixel in both directions is sampled.
        int y0 = row * h / 8, y1 = (row + 1) * h / 8;
        for (var col = 0; col < 32; col++)
        {
            int cx0 = x0 + col * span / 32, cx1 = x0 + (col + 1) * span / 32;
            int count = 0, bright = 0, dark = 0;
            for (var y = y0; y < y1 && y < h; y += 2)
                for (var x = cx0; x < cx1 && x < w; x += 2)
                {
                    count++;
                    var luma = ProbeHash.Luma(px[y * w + x]);
                    if (luma >= 150) bright++; else if (luma <= 70) dark++;
                }
            // Example: 40 samples with 4 at luma 150 or more give 40 >= 40, so the cell is lit.
            ulong lit = count > 0 && bright * 10 >= count ? 1ul : 0ul;
            ulong shade = count > 0 && dark * 10 >= count ? 1ul : 0ul;
            hash = (hash ^ (lit | shade << 1)) * 1099511628211ul;
        }
    }
    return hash;
}

private void Dropped(string text, string why)
{
    // A "not text" reason counts as dropped, and a shape verdict counts as filtered.
    if (why.StartsWith("not text", StringComparison.Ordinal)) DroppedLines++; else FilteredLines++;
    Record("dropped «" + Str.Take(text, 60) + "»: " + why);
}
private void Record(string s)
{
    // Only the last 40 entries are kept.
    var line = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " + s;
    lock (_recordsLock) { _records.Add(line); if (_records.Count > 40) _records.RemoveRange(0, _records.Count - 40); }
}

/// <summary>
/// Re-sends the stored caption only when the lane is active and id is both the last shown and the
/// current caption; otherwise it is ignored.
/// </summary>
public void Gone(string id) => Post(() =>
{
    if (!_active || _lastShow is not (var shownId, var ar, var area, var words) || shownId != id
        || _captions.CurrentId != id) return;
    _tv.Box2Show(id, ar, area, _settings.SizeScale, _settings.Opacity, words);
});

private void Step(SecondBoxCaptions.Step s)
{
    switch (s)
    {
        case SecondBoxCaptions.Step.Clear clear:
            _tv.Box2Clear(clear.Id);
            // _lastShow is forgotten only when it belongs to the caption being cleared.
            if (_lastShow?.Item1 == clear.Id) _lastShow = null;
            ShownArabic = null; Changed?.Invoke();
            break;
        case SecondBoxCaptions.Step.Show show:
            Translate(show.Id, show.Read);
            break;
    }
}

/// <summary>Translate off the lane and hand the result back to the loop: show it only if
/// the caption is still current (a fast caption isn't sent to the TV once gone), and send
/// the frame that makes the box land where it was read. The English is masked before the
/// translator sees it and unmasked afterwards. The translation is remembered by its English.</summary>
private void Translate(string id, SecondBoxRead read)
{
    var masked = Prompts.Mask(read.Text);
    // Generation, settings and first-seen time are captured now, so a late result is judged
    // against and drawn with the state at request time.
    var gen = _generation;
    var settings = _settings;
    var seen = _firstSeen.TryGetValue(read.Text, out var t) ? t : NowMs();
    string Show(string ar)
    {
        _ = Post(() =>
        {
            // The result is dropped if the game changed, the lane stopped or the tracker moved to
            // another caption.
            if (gen != _generation || _captions.CurrentId != id) return;
            _tv.Box2Show(id, ar, read.Area, settings.SizeScale, settings.Opacity, read.Words);
            _lastShow = (id, ar, read.Area, read.Words);
            _lastKeepAt = NowMs();
            var a = read.Area;
            Record($"shown in {NowMs() - seen} ms «{Str.Take(read.Text, 80)}» → «{Str.Take(ar, 80)}» · sent area {Str.F(a.X, 4)},{Str.F(a.Y, 4)},{Str.F(a.W, 4)},{Str.F(a.H, 4)} (x,y,w,h of the screen), {a.Lines} rows as one box, solid {Str.SwiftDouble(settings.Opacity)}");
            ShownArabic = ar; Changed?.Invoke();
        });
        return ar;
    }
    // A cached translation skips the translator but is still shown through the chain.
    if (_lru.Get(read.Text) is { } cached) { Show(cached); return; }
    // The translator runs off the chain; a null, a throw or a result rejected by CleanQuick leaves
    // the English and is only logged.
    _ = Task.Run(async () =>
    {
        string? quickAr = null;
        try { quickAr = _quick != null ? await _quick.Translate(masked.Text).ConfigureAwait(false) : null; }
        catch { quickAr = null; }
        if (quickAr != null && Reading.CleanQuick(quickAr) is { } clean)
        {
            var ar = Softening.Shared.Soften(Prompts.Unmask(clean, masked.Tokens));
            _lru.Put(read.Text, ar);
            Show(ar);
        }
        else _ = Post(() => Record("no Arabic for «" + Str.Take(read.Text, 60) + "»: the English stays"));
    });
}

/// <summary>A row becomes a box line; a row that isn't text or fails the shape becomes none.</summary>
public static SecondBoxRead? Lines(OcrResult r, StripPixels sp, PxRect crop, Box b,
    SubtitleShape? shape, Action<string, string> onDropped)
{
    // Each OCR line enters as a one-word row input; Rows groups them, then each row's text is
    // space-joined and its rects unioned.
    var rows = SecondBoxText.Rows(r.Lines.Select(l => (IReadOnlyList<SecondBoxWord>)new[] { new SecondBoxWord(l.Text, l.Rect) }).ToList());
    var texts = new List<string>(); var rects = new List<PxRect>();
    foreach (var row in rows)
    {
        var text = string.Join(" ", row.Select(w => w.Text));
        if (!SecondBoxRead.Keeps(text)) { onDropped(text, "not text (signs, a number, a code)"); continue; }
        texts.Add(text); rects.Add(row.Select(w => w.Rect).Aggregate(row[0].Rect, (a, c) => a.Union(c)));
    }
    // Lines failing the shape check are removed with their reason, keeping texts and rects
    // index-aligned.
    if (shape != null && texts.Count > 0)
    {
        // Shape from the same resolved pixels the dialogue reads (strip coordinates).
        var verdicts = shape.Read(texts.Select((t, i) => ShapeLineOf(new OcrLine(t, rects[i]), crop, sp, new Box(0, b.Y, 1, b.H))).ToList());
        var kt = new List<string>(); var kr = new List<PxRect>();
        for (var i = 0; i < verdicts.Count; i++)
        {
            if (verdicts[i].Pass()) { kt.Add(texts[i]); kr.Add(rects[i]); }
            else onDropped(texts[i], verdicts[i].Reason());
        }
        texts = kt; rects = kr;
    }
    var sw = (double)sp.W; var sh = (double)sp.H;
    return SecondBoxRead.Of(texts.Select((t, i) =>
    {
        var sr = rects[i];
        // Strip rects become screen fractions. Example: sw 1920, crop.Left 480, sr.Left 20 gives x
        // ≈ 0.260; b.Y 0.8, b.H 0.15, sh 162, sr.Top 81 gives y = 0.875.
        return new SecondBoxLine(t, new Box((crop.Left + sr.Left) / sw, b.Y + sr.Top / sh * b.H,
            sr.Width / sw, sr.Height / sh * b.H));
    }).ToList());
}

/// <summary>The same rect the dialogue reads (in strip coordinates): the scan pixels,
/// the background and the drawing weight.</summary>
private static ShapeLine ShapeLineOf(OcrLine l, PxRect crop, StripPixels sp, Box box)
{
    // Scale is fixed at 1, so OCR rects map one-to-one onto strip pixels.
    const int scale = 1;
    var fx = (double)scale; var fy = (double)scale;
    double sw = sp.W, sh = sp.H;
    int rx0 = crop.Left + l.Rect.Left / scale, rx1 = crop.Left + (l.Rect.Right + scale - 1) / scale;
    int ry0 = crop.Top + l.Rect.Top / scale, ry1 = crop.Top + (l.Rect.Bottom + scale - 1) / scale;
    var look = LineLook.Measure(sp.Px, sp.W, rx0, ry0, rx1, ry1);
    // The factor relates strip height to a 1080-line screen. Example: b.H 0.15 over 162 px gives
    // 1.0, so ink is 1; over 81 px it gives 2. Values are clamped to 0.25..4, and within 0.02 of 1
    // they snap to 1.
    double factor = sh > 0 ? 1080d * box.H / sh : 1d;
    var ink = Math.Abs(factor - 1) < 0.02 ? 1d : Math.Min(4d, Math.Max(0.25, factor));
    var drawing = LineDraw.Profile(sp.Px, sp.W, rx0, ry0, rx1, ry1, ink, box.Y * 1080d);
    return new ShapeLine(l.Text.Trim(), (crop.Left + l.Rect.Left / fx) / sw,
        box.Y + (crop.Top + l.Rect.Top / fy) / sh * box.H,
        l.Rect.Width / fx / sw, l.Rect.Height / fy / sh * box.H, look,
        drawing?.Both, drawing?.Light, drawing?.Base);
}

private void CountMinutes(bool final = false)
{
    // Nothing is billed without a game or server, or while the dialogue runs; the clock restarts
    // so those seconds are never billed later.
    if (_gameId is not { } g || _server is null || _dialogueRunning())
    { _heartbeatAtMs = NowMs(); return; }
    var secs = (int)((NowMs() - _heartbeatAtMs) / 1000);
    // Heartbeats wait for 60 s, or 1 s on the final count. Example: 75.9 s sends 75.
    if (secs < (final ? 1 : 60)) return;
    _heartbeatAtMs = NowMs();
    // A 402 reply marks minutes out and stops the lane; other failures are ignored.
    _ = Task.Run(async () =>
    {
        try { await _server.Heartbeat(g, secs).ConfigureAwait(false); }
        catch (ApiException e) when (e.Http == 402) { _setupLog.Add("box2", "minutes ended: the second box stops"); MinutesOut = true; Changed?.Invoke(); Stop(); }
        catch { }
    });
}

/// <summary>
/// A copy under the lock, safe to enumerate while reads are still appended.
/// </summary>
public IReadOnlyList<long> VisionMs { get { lock (_recordsLock) return _readMs.ToList(); } }

// ── introspection for the log and the help ────────────────────
public string Describe
{
    get
    {
        List<long> reads;
        // Sorted so the median is reads[count / 2] (the upper middle for even counts), or -1 with
        // no reads.
        lock (_recordsLock) reads = _readMs.OrderBy(x => x).ToList();
        if (Probes == 0 && reads.Count == 0) return "second box: off";
        List<string> recent;
        lock (_recordsLock) recent = _records.ToList();
        var line = $"second box (the dialogue's scheme, no button reading): probes {Probes} · reads {Reads} (ocr p50 {(reads.Count == 0 ? -1 : reads[reads.Count / 2])} ms; {Yielded} gave way to the dialogue; {UnchangedSkips} unchanged, not read) · captions shown {_captions.Shown}, held {_captions.Held} · dropped {DroppedLines} not text, {FilteredLines} by its text filter";
        return string.Join("\n", new[] { line }.Concat(recent.Select(r => "  box2 " + r)));
    }
}
} // class SecondBoxLane
