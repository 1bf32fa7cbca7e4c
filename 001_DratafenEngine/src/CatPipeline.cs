/*
 * Watches a screen region for subtitles, reads them with OCR, translates them to Arabic and shows
 * the Arabic on the TV. Probe runs on the work queue: it hashes a small grab of the box columns,
 * and when ProbeScheduler signals a change it grabs a larger strip and puts it in a single pending
 * slot for the OCR thread. OcrRead filters the lines, optionally through the learned subtitle
 * shape, and posts the read back to the queue, where CaptionGate turns reads into accept and gone
 * events. Accepted text becomes a new block or is held, appended or set up for a shrink against
 * the block on the TV. Each part is answered from recent Arabic, then the lookup, then the server
 * in the background, with the on-device translator racing as a provisional answer; Deliver and
 * ShowBlock push the result through CaptionSender commands. Start must run before any probing, and
 * Stop ends the loops and records every open line.
 */
using System.Diagnostics;

namespace Dratafen.Engine;

/// <summary>The translacat capture line: probe, OCR on change, lookup first, then
/// the server, with the on-device translator as an instant stand-in.</summary>
public sealed class CatPipeline : IDisposable
{
	/// <summary>
	/// The timing set passed in, or CaptionGateTimings.Ps. It is shared by the scheduler, gate,
	/// sender and system UI detector, and it sets the LRU size.
	/// </summary>
	public readonly CaptionGateTimings Timings;
	readonly string _gameId;
	/// <summary>
	/// Guards _box, because Box is read both on the OCR thread (OcrRead) and on the work queue
	/// (ProbeStep), while SetBox may be called from anywhere.
	/// </summary>
	readonly object _boxLock = new();
	Box _box;
	public Box Box { get { lock (_boxLock) return _box; } }
	public void SetBox(Box b) { lock (_boxLock) _box = b; }
	readonly IFrameSource _source;
	readonly IOcrReader _reader;
	readonly IQuickTranslator? _quick;
	readonly ITranslator? _server;
	readonly LineCache? _cache;
	readonly TvLink _tv;
	readonly SpeedLog _speedLog;
	readonly SetupLog _setupLog;
	readonly ShapeMemory _shapeMemory;
	readonly IClock _clock;
	/// <summary>
	/// Every pipeline timing comes from the injected clock. The only exceptions are the wall-clock
	/// stamps on filtered lines and on speed-log entries.
	/// </summary>
	long Now() => _clock.NowMs();
	/// <summary>
	/// Runs probes, lease ticks, gate events and translation results. _lines, _shownAr,
	/// _pendingShrink, _gate and _sender are changed only from work posted here. A failing work
	/// item is logged under "cat".
	/// </summary>
	readonly SerialQueue _work;
	/// <summary>
	/// Holds the microsecond duration of each lookup that reaches CatLookup. It feeds LookupP50Us
	/// and Describe.
	/// </summary>
	readonly RollingStat _lookupUs = new(200);
	/// <summary>
	/// Wakes OcrLoop. It is released once per capture and once more by Stop and Dispose. Extra
	/// releases are harmless, because OcrOnce returns at once when the slot is empty.
	/// </summary>
	readonly SemaphoreSlim _captureSem = new(0);
	/// <summary>
	/// Guards _pendingCapture and _ocrBusy, which the probe on the work queue and the OCR thread
	/// share.
	/// </summary>
	readonly object _captureLock = new();
	Thread? _ocrThread;
	readonly ProbeScheduler _scheduler;
	readonly CaptionGate _gate;
	readonly CaptionSender _sender;
	readonly SystemUiDetector _systemUi;
	readonly TranslationLRU _lru;
	readonly CatLookup _lookup;
	readonly QuickGate _quickGate = new();
	/// <summary>
	/// Read by the OCR thread and the work queue. Once it is false, Probe and Lease stop
	/// rescheduling and OcrLoop exits after its next wake-up.
	/// </summary>
	volatile bool _running;
	/// <summary>
	/// True while OcrOnce is reading. Together with a waiting capture it tells the scheduler that
	/// OCR is occupied. The pending slot holds one strip: a new capture overwrites one not yet
	/// taken, so OCR always reads the newest.
	/// </summary>
	bool _ocrBusy;
	(StripPixels Strip, PxRect Crop, long At)? _pendingCapture;
	int _lineNo;
	public int PackHits { get; private set; }
	public long Probes { get; private set; }
	public long Captures { get; private set; }
	public long OcrRuns { get; private set; }
	public long StaleFrames { get; private set; }
	public long StaleResults { get; private set; }
	public int BoxesSent { get; private set; }
	public int BoxesWithoutArea { get; private set; }
	public int BoxesRefused { get; private set; }
	/// <summary>
	/// Stays -1 until two successive probe hashes differ.
	/// </summary>
	public long LastChangeMs { get; private set; } = -1;
	ulong? _lastHash;

	public readonly CatOptions Options;
	public const bool JoinSentences = false;

	/// <summary>How long the Arabic just shown for a line is reused when the same
	/// line is read again, instead of asking for it again.</summary>
	public const long SameLineAgainMs = 30000;

	(string Src, long At)? _lastAccepted;
	/// <summary>
	/// The lines currently known, by id. NewLine and Shrink add entries, Shrink and Deliver remove
	/// single ones, and gone or Stop clears them all.
	/// </summary>
	readonly Dictionary<string, Block> _lines = [];
	/// <summary>
	/// Maps the normalized source text to the Arabic last shown for it, whether that Arabic was
	/// provisional, and when it was shown. Translate reads it; Deliver writes and prunes it.
	/// </summary>
	readonly Dictionary<string, (string Ar, bool Provisional, long At)> _shownAr = new();
	/// <summary>
	/// At most one shrink waits at a time. Any other accept decision, a gone event, Stop or ClearTv
	/// drops it.
	/// </summary>
	PendingShrink? _pendingShrink;
	(CaptionGate.Read Read, TextArea? Area, long OcrStart, long OcrDone)? _lastRead;

	/// <summary>
	/// Follows the system UI detector. While it is true, reads never reach the gate.
	/// </summary>
	bool _paused;
	public long LookupP50Us => _lookupUs.Percentile(0.5);
	public int Held { get; private set; }
	public int Appended { get; private set; }
	public ShownLine? Current { get; private set; }
	public event Action<ShownLine>? Shown;
	public event Action<bool>? Paused;

	/// <summary>A line's translation timing, or a server failure.</summary>
	public event Action<QuickLineResult>? Timed;

	/// <summary>Every read with the text filter on: the readout for the shape panel.</summary>
	public event Action<ShapeReadout>? ShapeRead;
	/// <summary>
	/// These three delegates are called on every use, so the translator mode, the filter switch and
	/// the shape tuning can change while the pipeline runs.
	/// </summary>
	readonly Func<QuickMode> _quickMode;
	readonly Func<bool> _textFilter;
	readonly Func<(SubtitleShape.Config Config, int ResetSeen)> _shapeTuning;
	readonly SubtitleShape _shape = new(null, null);
	int _shapeResetSeen;
	bool _shapeLoaded;
	/// <summary>
	/// The learned count, drawing heights, baselines and loose flag as last saved or logged. After
	/// each read OcrRead compares against them to decide whether to save and whether to log.
	/// </summary>
	int _shapeSaved;
	bool _looseSaved;
	bool _drawSeeded;
	List<int> _drawSaved = new();
	List<int> _rowsSaved = new();
	string _shapeLineLogged = "";
	public int FilteredLines { get; private set; }

	/// <summary>A subtitle shape from the server, taken at the next read when the
	/// text filter has not learned one yet.</summary>
	public void OfferSeed(SubtitleShape.Saved s) { lock (_seedLock) _offeredSeed = s; }
	/// <summary>
	/// Guards _offeredSeed between the OfferSeed caller and the OCR thread.
	/// </summary>
	readonly object _seedLock = new();
	SubtitleShape.Saved? _offeredSeed;
	/// <summary>
	/// Clears the slot as it takes the seed, so an offered seed is applied at most once.
	/// </summary>
	SubtitleShape.Saved? TakeOfferedSeed()
	{
		lock (_seedLock)
		{
			var s = _offeredSeed;
			_offeredSeed = null;
			return s;
		}
	}

	/// <summary>
	/// When left null, quickMode defaults to QuickMode.Apple, the text filter to off and the tuning
	/// to a default config with reset count 0. The reset count is read now, so a count that is
	/// already nonzero does not wipe the model on the first read.
	/// </summary>
	public CatPipeline(string gameId, Box box, IFrameSource source, IOcrReader reader, IQuickTranslator? quick, ITranslator? server, LineCache? cache, TvLink tv, SpeedLog speedLog, SetupLog setupLog, IClock clock, IStore store, CaptionGateTimings? timings = null, PackIndex? pack = null, CatOptions? options = null, Func<QuickMode>? quickMode = null, Func<bool>? textFilter = null, Func<(SubtitleShape.Config Config, int ResetSeen)>? shapeTuning = null)
	{
		_quickMode = quickMode ?? (() => QuickMode.Apple);
		_textFilter = textFilter ?? (() => false);
		_shapeTuning = shapeTuning ?? (() => (new SubtitleShape.Config(), 0));
		_shapeResetSeen = _shapeTuning().ResetSeen;
		_gameId = gameId; _box = box; _source = source; _reader = reader; _quick = quick; _server = server; _cache = cache; _tv = tv; _speedLog = speedLog; _setupLog = setupLog; _clock = clock; _shapeMemory = new ShapeMemory(store);
		Timings = timings ?? CaptionGateTimings.Ps;
		_scheduler = new ProbeScheduler(Timings);
		_gate = new CaptionGate(Timings);
		_sender = new CaptionSender(Timings);
		_systemUi = new SystemUiDetector(Timings);
		_lru = new TranslationLRU(Timings.LruSize);
		_lookup = new CatLookup(pack, _lru);
		Options = options ?? new CatOptions(false, false);
		_sender.ShowLateLines = Options.ShowLateLines;

		_work = new SerialQueue("p0-cat", ThreadPriority.Highest, e => _setupLog.Add("cat", "error: " + e.Message));
	}

	/// <summary>The full frame width, once seen (the capture grabs whole rows at a scale).</summary>
	int _frameW = -1;
	/// <summary>
	/// Releases the semaphore so a waiting OCR thread wakes, sees _running false and leaves. Unlike
	/// Stop, it neither clears the TV nor records open lines.
	/// </summary>
	public void Dispose()
	{
		_running = false; _captureSem.Release(); _work.Dispose();
	}
	/// <summary>
	/// The widest strip a full capture is taken at; FullScale scales wider frames down to it.
	/// </summary>
	public const int StripMaxW = 1920;

	/// <summary>One OCR line as a line for the shape model: its place and size in the
	/// frame, its look and its drawing, measured on the captured strip.</summary>
	public static ShapeLine ShapeLineOf(OcrLine l, PxRect crop, StripPixels sp, Box box, int scale)
	{
		// OCR rectangles are in the upscaled crop. Dividing by the scale and adding the crop
		// offset maps them back to strip pixels. Left and top round down, while right and bottom
		// round up through (v + scale - 1) / scale; at scale 2 a right edge of 101 becomes 51, not
		// 50.
		int xScale = Math.Max(1, scale); double yScale = xScale;
		double fw = sp.W, fh = sp.H;
		int x = crop.Left + l.Rect.Left / xScale, y = crop.Top + l.Rect.Top / xScale;
		int x2 = crop.Left + (l.Rect.Right + xScale - 1) / xScale, y2 = crop.Top + (l.Rect.Bottom + xScale - 1) / xScale;
		int[] px = sp.Px;
		var look = LineLook.Measure(px, sp.W, x, y, x2, y2);
		// yMag is how many rows of a 1080-row frame one strip row covers. Box.H 0.25 over a
		// 135-row strip gives 270 / 135 = 2.0. A value within 0.02 of 1 snaps to 1; otherwise it
		// is clamped to between 0.25 and 4.
		double yMag = fh > 0 ? 1080.0 * box.H / fh : 1.0, mag = Math.Abs(yMag - 1) < 0.02 ? 1.0 : Math.Min(4.0, Math.Max(0.25, yMag));
		var drawing = LineDraw.Profile(px, sp.W, x, y, x2, y2, mag, box.Y * 1080);
		// The strip spans the full frame width, so x and width are fractions of the frame width. y
		// and height are mapped into frame fractions through the box: box.Y 0.7, box.H 0.3 and a
		// top of 60 on a 180-row strip give 0.7 + 60 / 180 × 0.3 = 0.8.
		return new ShapeLine(l.Text.Trim(), (crop.Left + l.Rect.Left / (double)xScale) / fw, box.Y + (crop.Top + l.Rect.Top / yScale) / fh * box.H, l.Rect.Width / (double)xScale / fw, l.Rect.Height / yScale / fh * box.H, look, drawing?.Both, drawing?.Light, drawing?.Base);
	}

	/// <summary>
	/// Builds a status string; each call also evaluates the text-filter delegate.
	/// </summary>
	public string Describe => $"translacat scheme · probe {Timings.ProbeMs} ms · OCR on change ≥{Timings.MinTriggerGapMs} ms / re-check {Timings.RecheckMs} ms · probes {Probes} captures {Captures} ocr {OcrRuns} (stale frames {StaleFrames}, stale results {StaleResults}) · cadence {_gate.CadenceMs} ms · pack hits {PackHits} · lookup p50 {_lookupUs.Percentile(0.5)} µs · early boxes {BoxesSent} (no area {BoxesWithoutArea}, refused {BoxesRefused}) · held {Held} · appended {Appended} · lru {_lru.Count} · text filter {(_textFilter() ? "on" : "off")} dropped {FilteredLines}";

	/// <summary>
	/// The OCR thread is started first, then the first probe is posted at once and the first lease
	/// after ResendEveryMs.
	/// </summary>
	public void Start()
	{
		_running = true;
		var thread = new Thread(OcrLoop) { Name = "p0-cat-ocr", IsBackground = true, Priority = ThreadPriority.Highest };
		thread.Start();
		_ocrThread = thread;
		_work.Post(Probe);
		_work.PostAfter(Timings.ResendEveryMs, Lease);
	}

	/// <summary>
	/// Runs on the work queue and waits for it. The sender's reset commands go out, the gate is
	/// reset, and every part of every line is recorded as "stopped". Probe and Lease see _running
	/// false and stop rescheduling.
	/// </summary>
	public void Stop()
	{
		_running = false;
		_captureSem.Release();
		_work.Sync(() =>
		{
			_pendingShrink = null;
			foreach (var cmd in _sender.Reset())
				Send(cmd);
			_gate.Reset();
			foreach (var block in _lines.Values.ToList())
				RecordAll(block, Now(), "stopped");
			_lines.Clear();
		});
	}

	/// <summary>
	/// The same TV and gate reset as Stop, but posted without waiting. The pipeline keeps running
	/// and the known lines stay in _lines.
	/// </summary>
	public void ClearTv()
	{
		_work.Post(() =>
		{
			_pendingShrink = null;
			foreach (var cmd in _sender.Reset())
				Send(cmd);
			_gate.Reset();
		});
	}

	/// <summary>
	/// Before the frame width is known, probes use half scale. Afterwards the width is capped at
	/// ProbeMaxW: if ProbeMaxW were 480, a 3840-wide frame would be probed at 0.125.
	/// </summary>
	double ProbeScale => _frameW > 0 ? Math.Min(1.0, (double)Timings.ProbeMaxW / _frameW) : 0.5;
	/// <summary>
	/// Frames up to 1920 wide are captured at 1.0, and a 3840-wide frame at 0.5. Before the width
	/// is known the scale is 1.0, so the first capture gives the true width.
	/// </summary>
	double FullScale => _frameW > 0 ? Math.Min(1.0, StripMaxW / (double)_frameW) : 1.0;

	public const int GrabWaitMs = 1000;

	/// <summary>
	/// Waits at most GrabWaitMs. A timeout or any exception returns null, and the caller then skips
	/// that grab.
	/// </summary>
	StripPixels? Grab(Box strip, double scale)
	{
		try
		{
			var task = _source.Grab(strip, scale, CancellationToken.None);
			return task.Wait(GrabWaitMs) ? task.Result : null;
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Reschedules itself after ProbeMs minus the time the step took, and never sooner than 1 ms.
	/// With ProbeMs 100, a 30 ms step waits 70 ms and a 120 ms step waits 1 ms.
	/// </summary>
	void Probe()
	{
		if (!_running) return;
		long t0 = Now();
		ProbeStep(t0);
		long work = Now() - t0;
		_work.PostAfter(Math.Max(1, Timings.ProbeMs - work), Probe);
	}

	void ProbeStep(long t0)
	{
		Probes++;
		var box = Box;
		// Probes and captures grab the whole rows of the box; the hash is taken
		// over the box's columns only.
		var stripBox = new Box(0, box.Y, 1, box.H);
		var small = Grab(stripBox, ProbeScale);
		if (small != null)
		{
			// Both column bounds are clamped so the hashed range has at least one column. On a
			// 480-wide grab, box X 0.25 and W 0.5 hash columns 120 to 360.
			int sx0 = Num.Clamp((int)(box.X * small.W), 0, small.W - 1), sx1 = Num.Clamp((int)((box.X + box.W) * small.W), sx0 + 1, small.W);
			ulong h = ProbeHash.Hash(small.Px, small.W, small.H, sx0, 0, sx1, small.H);
			// LastChangeMs moves only when an earlier hash exists and differs from this one.
			if (_lastHash is { } p && p != h) LastChangeMs = t0;
			_lastHash = h;
			bool ocrBusy;
			// Read under the lock because the OCR thread sets _ocrBusy and takes the slot.
			lock (_captureLock) ocrBusy = _ocrBusy || _pendingCapture != null;
			bool pulse = _scheduler.Feed(h, t0, ocrBusy);
			if (pulse)
			{
				double scale = FullScale;
				var strip = Grab(stripBox, scale);
				if (strip != null)
				{
					// The frame width is learned from the first full capture; a 3840-wide strip
					// taken at 1.0 sets it to 3840, and later captures then use 0.5.
					if (_frameW < 0 && scale > 0) _frameW = (int)Math.Round(strip.W / scale);
					int x0 = Num.Clamp((int)(box.X * strip.W), 0, strip.W - 1), x1 = Num.Clamp((int)((box.X + box.W) * strip.W), x0 + 1, strip.W);
					Captures++;
					// Overwrites any capture the OCR thread has not taken yet.
					lock (_captureLock) _pendingCapture = (strip, new PxRect(x0, 0, x1, strip.H), t0);
					_captureSem.Release();
				}
			}
		}
		// Runs even when a grab failed, so gate timeouts, due shrinks and sender resends go on.
		Tick(t0);
	}

	/// <summary>
	/// A separate loop every ResendEveryMs. It keeps the sender's resends and the shrink check
	/// going even while probes are slow.
	/// </summary>
	void Lease()
	{
		if (!_running) return;
		long now = Now();
		ShrinkIfDue(now);
		foreach (var cmd in _sender.Tick(now))
			Send(cmd);
		_work.PostAfter(Timings.ResendEveryMs, Lease);
	}

	/// <summary>
	/// Blocks on the semaphore between captures and exits on its first wake-up after _running turns
	/// false.
	/// </summary>
	void OcrLoop()
	{
		while (_running)
		{
			_captureSem.Wait();
			if (!_running) return;
			OcrOnce();
		}
	}

	/// <summary>
	/// An empty slot returns at once, which covers the extra releases. Exceptions are logged, and
	/// _ocrBusy is cleared in finally, so a failed read never leaves OCR marked busy.
	/// </summary>
	void OcrOnce()
	{
		(StripPixels Strip, PxRect Crop, long At)? item;
		lock (_captureLock)
		{
			if (_pendingCapture == null || _pendingCapture.Value.Strip == null) return;
			item = _pendingCapture;
			_pendingCapture = null;
			_ocrBusy = true;
		}
		try
		{
			OcrRead(item.Value.Strip, item.Value.Crop, item.Value.At);
		}
		catch (Exception ex)
		{
			_setupLog.Add("cat", "ocr error: " + ex.Message);
		}
		finally
		{
			lock (_captureLock) _ocrBusy = false;
		}
	}

	/// <summary>
	/// The scale of the last read handed to the gate, set on the work queue. MakeOpen copies it
	/// into each part for its record note.
	/// </summary>
	int _lastReadScale = 1;

	/// <summary>Picks the scale the strip is read at, from the heights of the lines read.</summary>
	readonly SmallTextUpscale _upscale = new();
	/// <summary>
	/// A strip older than FrameMaxAgeMs when the OCR thread gets to it is counted as stale and
	/// never read.
	/// </summary>
	void OcrRead(StripPixels sp, PxRect crop, long capturedAt)
	{
		var t0 = Now();
		if (t0 - capturedAt > Timings.FrameMaxAgeMs) { StaleFrames++; return; }
		int scale = Options.UpscaleSmallText ? _upscale.Scale : 1;
		// A null crop ends the read with nothing counted.
		var readStrip = sp.Crop(crop, scale);
		if (readStrip == null) return;
		OcrResult? res;
		// A reader failure becomes a null result. Texts and rectangles are then empty, yet the
		// read still goes to the gate.
		try { var raw = _reader.Read(readStrip, CancellationToken.None).GetAwaiter().GetResult(); res = OcrResult.Of(raw.Lines, raw.Ms, 0f); }
		catch (Exception) { res = null; }
		// The upscale chooser learns from the line heights at the current scale, including an
		// empty list.
		if (Options.UpscaleSmallText) _upscale.Read((res?.Lines ?? new List<OcrLine>()).Select(l => l.Rect.Height).ToList(), scale);
		var done = Now();
		OcrRuns++;
		_lastOcrMs = done - t0;
		// A result older than ResultMaxAgeMs counts as an OCR run but is dropped.
		if (done - capturedAt > Timings.ResultMaxAgeMs) { StaleResults++; return; }
		var texts = res?.Lines.Select(l => l.Text).ToList() ?? [];
		var rects = res?.Lines.Select(l => l.Rect).ToList() ?? [];
		// Lines are matched back to kept by their trimmed text, so two OCR lines with the same
		// text are kept or dropped together.
		var kept = LineFilters.Filter(texts, Timings);
		bool shapeChanged = false;
		// The shape filter runs only when it is switched on, a result exists and some line
		// survived LineFilters.
		if (_textFilter() && res != null && kept.Count > 0)
		{
			var keptLines = res.Lines.Where(l => kept.Contains(l.Text.Trim())).ToList();
			var shapeResults = keptLines.Select(l => ShapeLineOf(l, crop, sp, Box, scale)).ToList();
			var (shapeConfig, resetSeen) = _shapeTuning();
			var seedSaved = SubtitleSeeds.Saved(_gameId);
			// A built-in drawing with its rows holds the drawing fixed and strict.
			if (seedSaved?.Draw is { } && seedSaved?.Rows is { })
				shapeConfig = shapeConfig with { DrawFixed = true, DrawStrict = true };
			// Compared before Update, so the readout can tell that the tuning changed on this
			// read.
			var shapeTuningChanged = shapeConfig != _shape.Cfg;
			_shape.Update(shapeConfig);
			// A changed reset count wipes the learned shape and the stored memory. It also marks
			// the model as loaded, so the wiped memory is not reloaded.
			if (resetSeen != _shapeResetSeen)
			{
				_shapeResetSeen = resetSeen;
				_shapeLoaded = true;
				_shape.Reset();
				_shapeSaved = 0;
				_shapeMemory.Forget(_gameId);
			}
			// Loads once: first the stored memory, otherwise the starting seed. _shapeSaved is set
			// to the learned count, so loading alone does not trigger a save.
			if (!_shapeLoaded)
			{
				_shapeLoaded = true;
				if (_shapeMemory.Load(_gameId) is { } saved)
				{
					_shape.Restore(saved); _setupLog.Add("cat", $"text filter: the subtitle style of {_gameId} kept from an earlier session ({_shape.Learned} sentences)");
				}
				else if (_shapeMemory.StartingSeed(_gameId) is { Item1: { } from, Item2: { } what })
				{ _shape.Restore(from); _setupLog.Add("cat", $"text filter: {what} of {_gameId}"); }
				_shapeSaved = _shape.Learned;
			}
			// The server's shape, when the model is not ready yet.
			if (TakeOfferedSeed() is { } offered && !_shape.Ready)
			{
				_shape.Restore(offered);
				_shapeSaved = _shape.Learned;
				_setupLog.Add("cat", $"text filter: the server's subtitle place of {_gameId}, just answered");
			}
			// The built-in drawing is given once, and again whenever the model has lost its
			// drawing heights or baselines.
			if (seedSaved?.Draw is { } seedDraw && seedSaved?.Rows is { } seedRows && (!_drawSeeded || _shape.DrawHeights.Count == 0 || !_shape.HasBaselines))
			{
				_drawSeeded = true;
				_shape.GiveDrawing(seedDraw, seedRows);
				_drawSaved = _shape.DrawHeights; _rowsSaved = _shape.DrawBaselines;
				_speedLog.AddEvent($"text filter drawing, built in for {_gameId}: letters {SwiftList(_drawSaved)} rows tall on the rows {SwiftList(_rowsSaved)} of 1080; every line must be drawn so");
			}
			// One verdict per shape line, in the same order; the Zip calls below rely on this.
			var verdicts = _shape.Read(shapeResults);
			var bars = _shape.DrawHeights; var rowsBars = _shape.DrawBaselines;
			bool looseNow = _shape.DrawLoose;
			// A change in learned count, drawing heights or baselines makes the model be saved
			// after the read is posted.
			shapeChanged = _shape.Learned != _shapeSaved || !bars.SequenceEqual(_drawSaved) || !rowsBars.SequenceEqual(_rowsSaved);
			// Logs only a change of drawing, rows or the loose flag, not every learned sentence.
			if (!bars.SequenceEqual(_drawSaved) || !rowsBars.SequenceEqual(_rowsSaved) || looseNow != _looseSaved)
			{
				_drawSaved = bars; _rowsSaved = rowsBars; _looseSaved = looseNow;
				_speedLog.AddEvent($"text filter drawing: letters {SwiftList(bars)} rows tall on the rows {SwiftList(rowsBars)} (no rows = the rows rule is off){(looseNow ? " · the built-in drawing was given up: this player's subtitles sit elsewhere" : "")}");
			}
			// The readout for the shape panel.
			ShapeRead?.Invoke(new ShapeReadout(verdicts.Count(v => v.Pass()), [.. shapeResults.Zip(verdicts).Where(p => !p.Second.Pass()).Select(p => (p.First.Text, p.Second))], _shape.MedH, _shape.SpanLeft, _shape.SpanRight, _shape.RowsTop, _shape.RowsBottom, _shape.Look, _shape.AdminLine, _shape.Learned, _shape.Ready, shapeConfig, shapeTuningChanged));
			// When any line fails, kept is rebuilt from the passing lines only, as trimmed texts.
			if (verdicts.Any(v => !v.Pass()))
			{
				long shapeNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				foreach (var (line, v) in shapeResults.Zip(verdicts))
					if (!v.Pass()) { _speedLog.AddFiltered(shapeNow, line.Text, v.Reason()); FilteredLines++; }
				kept = [.. keptLines.Zip(verdicts).Where(p => p.Second.Pass()).Select(p => p.First.Text.Trim())];
			}
		}
		// Only the confidences of kept lines count, so the filtered lines do not lower the minimum
		// or the average.
		var confidences = res?.Lines.Where(l => kept.Contains(l.Text.Trim())).Select(l => l.Confidence).ToList() ?? [];
		// The caption's own place, in the full frame, from the kept lines.
		TextArea? area = null;
		if (res != null && kept.Count > 0)
		{
			// When no OCR line matches a kept text, the rows of all read lines are used instead.
			var rows = res.Lines.Where(l => kept.Contains(l.Text.Trim())).Select(l => l.Rect).ToList();
			var stripBox = new Box(0, Box.Y, 1, Box.H);
			var built = OcrInput.RowsArea(OcrInput.GroupRows(rows.Count == 0 ? rects : rows), stripBox, crop.Top, sp.H, sp.W, scale, crop.Left);
			if (built is { } on)
			{
				// The area's row height is the median of its row heights.
				on.RowH = Num.Median(on.Rows.Select(b => b.H));
				built = on;
			}
			area = built;
		}
		var readText = CatNormalize.Apply(string.Join(" ", kept));

		// With no kept line, both confidences are 0. At is the capture time, not the OCR time.
		var read = new CaptionGate.Read(readText, confidences.Count == 0 ? 0 : (float)confidences.Min(), confidences.Count == 0 ? 0 : (float)confidences.Average(), capturedAt);
		// The system UI detector sees every read text, before filtering, stamped with the OCR end
		// time.
		_work.Post(() =>
		{
			// The console's own system UI on screen pauses the translation.
			bool ui = _systemUi.Feed(texts, done);
			if (ui != _paused)
			{
				_paused = ui;
				_setupLog.Add("cat", ui ? "PS5 system UI: translation paused" : "translation resumed");
				Paused?.Invoke(ui);
			}
			// A paused read goes no further: _lastRead and _lastReadScale keep their earlier
			// values.
			if (_paused) return;
			_lastReadScale = scale;
			GateRead(read, area, t0, done);
		});
		// The model is saved on the OCR thread after the read is posted. Its learned line is
		// logged only when it differs from the last one logged.
		if (shapeChanged)
		{
			_shapeSaved = _shape.Learned;
			_shapeMemory.Save(_gameId, _shape.Snapshot());
			if (_shape.AdminLine is { } line && line != _shapeLineLogged)
			{
				_shapeLineLogged = line;
				var lk = _shape.Look is { } lkv ? " · letters " + Str.F(lkv.Lum, 0) + "/" + Str.F(lkv.Con, 0) : "";
				_setupLog.Add("cat", $"text filter learned for {_gameId} (top bottom row left right): {line}{lk} · {_shape.Learned} sentences");
			}
		}
	}

	/// <summary>The rows as a Swift-style list, for the drawing log.</summary>
	static string SwiftList(IEnumerable<int> xs) => "[" + string.Join(", ", xs) + "]";

	/// <summary>
	/// _lastRead supplies the area and OCR times that Accepted, MakeOpen, NewLine and Append use
	/// for lines accepted from this read.
	/// </summary>
	void GateRead(CaptionGate.Read read, TextArea? area, long ocrStart, long ocrDone)
	{
		_lastRead = (read, area, ocrStart, ocrDone);
		foreach (var e in _gate.Feed(read))
			Apply(e, ocrDone);
	}

	/// <summary>
	/// Gate timeouts are applied first, then a due shrink, then the sender's timed commands.
	/// </summary>
	void Tick(long t)
	{
		foreach (var e in _gate.Tick(t))
			Apply(e, t);
		ShrinkIfDue(t);
		foreach (var cmd in _sender.Tick(t))
			Send(cmd);
	}

	/// <summary>
	/// Uses the read's own time for both OCR start and end.
	/// </summary>
	public void FeedForTest(CaptionGate.Read read, TextArea? area) => _work.Sync(() => GateRead(read, area, read.At, read.At));
	public void TickForTest(long t) => _work.Sync(() => Tick(t));

	/// <summary>Waits for the work already posted to the queue.</summary>
	public void SyncForTest() => _work.Sync(() => { });

	/// <summary>One probe step, synchronously on the work queue.</summary>
	public void ProbeForTest()
	{
		// Sets _running without starting the loops, so only this one step runs.
		_running = true;
		_work.Sync(() => ProbeStep(Now()));
	}

	/// <summary>
	/// Runs OCR on the caller's thread, then waits for the read it posted.
	/// </summary>
	public void OcrForTest() { OcrOnce(); SyncForTest(); }

	/// <summary>
	/// Src joins the texts of the block's parts; Ar is null until one part has Arabic. A gone event
	/// sends an all-empty line.
	/// </summary>
	public sealed record ShownLine(string Id, string Src, string? Ar, bool Provisional);

	/// <summary>
	/// Gone drops a pending shrink, sends the sender's clear commands, records every part, empties
	/// _lines and announces an empty line.
	/// </summary>
	void Apply(CaptionGate.Event e, long t)
	{
		switch (e)
		{
			case CaptionGate.Event.Accept a:
				Accepted(a.Text, a.Kind, a.DwellMs, a.Reads, a.FirstReadMs, t);
				break;
			case CaptionGate.Event.Gone g:
				_pendingShrink = null;
				foreach (var cmd in _sender.Gone(t))
					Send(cmd);
				foreach (var block in _lines.Values.ToList())
					RecordAll(block, t, $"gone after {g.AfterMs} ms");
				_lines.Clear();
				Current = null;
				Shown?.Invoke(new ShownLine("", "", null, false));
				break;
		}
	}

	/// <summary>
	/// A part is alive only while its block is still the very object registered under that id. A
	/// gone event, a Stop, or a Shrink that moved it away leaves the part dead.
	/// </summary>
	Block? Alive(Open o) => o.Block != null && _lines.TryGetValue(o.Block.Id, out var b) && ReferenceEquals(b, o.Block) ? b : null;

	/// <summary>
	/// Only the block the sender currently shows can absorb the text. Without it every accept
	/// becomes a new line.
	/// </summary>
	void Accepted(string text, string kind, long dwell, int reads, long firstRead, long t)
	{
		var currentOwner = _sender.Current is { } cur && _lines.TryGetValue(cur.Id, out var owner) ? owner : null;
		var decision = currentOwner != null ? LineHold.Classify(text, currentOwner.Texts) : LineHold.Decision.NewLine;
		if (currentOwner != null)
		{
			switch (decision)
			{
				case LineHold.Decision.Same s:
					_pendingShrink = null;
					Hold(text, kind, dwell, reads, currentOwner, s.Why);
					return;
				case LineHold.Decision.Partial:
					_pendingShrink = null;
					Hold(text, kind, dwell, reads, currentOwner, "partial read");
					return;
				// The comparison of nullable counts is false when either area is missing, so such
				// an Append falls through to a new line.
				case LineHold.Decision.Append a when _lastRead?.Area?.Lines > currentOwner.Area?.Lines:
					// Only a real widening (more rows than the line already has)
					// makes the new rows a part of their own.
					_pendingShrink = null;
					Append(a.Extra, kind, dwell, reads, firstRead, currentOwner, t);
					return;
				// A later Shrink decision replaces this one and restarts the wait from its own
				// time.
				case LineHold.Decision.Shrink s:
					// Rows may have left the screen: held until the variant has
					// stood for the variant time.
					_pendingShrink = new PendingShrink(currentOwner.Id, s.From, s.To, text, t, _lastRead?.Area);
					Hold(text, kind, dwell, reads, currentOwner, $"rows left? waiting {Timings.VariantMaxMs} ms");
					return;
				default:
					break;
			}
		}
		_pendingShrink = null;
		NewLine(text, kind, dwell, reads, firstRead, t);
	}

	/// <summary>
	/// OCR times come from the last read, or t when there was none. The part takes that read's
	/// area, OCR duration and scale, and the dwell as its stabilization time.
	/// </summary>
	Open MakeOpen(string id, string src, Block block, long firstRead, long dwell, long t)
	{
		long ocrStart = _lastRead?.OcrStart ?? t, ocrDone = _lastRead?.OcrDone ?? t;
		var timing = new LineTiming(firstRead, ocrStart, ocrDone, -1, block.Id, false, firstRead, 0, _reader.Name)
		{ NormalizeDoneMs = t };
		return new Open(id, src, timing, _lastRead?.Area, t, block)
		{ Trace = { OcrMs = _lastOcrMs, StabilizationMs = dwell }, ReadScale = _lastReadScale };
	}

	/// <summary>
	/// From and To are the range of part indexes to keep, To exclusive.
	/// </summary>
	sealed record PendingShrink(string BlockId, int From, int To, string Text, long At, TextArea? Area);
	long _lastOcrMs = -1;

	/// <summary>
	/// Ids come from one counter shared with Append and Shrink, so no id repeats within a pipeline.
	/// Box timings are set only when the box was actually sent.
	/// </summary>
	void NewLine(string text, string kind, long dwell, int reads, long firstRead, long t)
	{
		_lineNo++;
		var id = $"cat-{_lineNo}";
		var block = new Block(id, _lastRead?.Area);
		var o = MakeOpen(id, text, block, firstRead, dwell, t);
		block.Parts.Add(o);
		_lines[id] = block;
		_setupLog.Add("cat", $"accepted {kind} after {dwell} ms, {reads} read(s): {Str.Take(text, 60)}");
		foreach (var cmd in _sender.Accepted(id, text, t))
			if (cmd is CaptionSender.Cmd.BoxCmd) { if (SendBox(id, block.Area)) { long n = Now(); o.Timing.BoxMs = n - o.Timing.FirstSeenMs; o.Trace!.BoxMs = n - firstRead; } }
			else Send(cmd, block.Area);
		// Older lines with Arabic that are no longer on the TV are recorded.
		foreach (var (oid, b) in _lines.ToList()) if (oid != id && b.Arabic() != null && _sender.OnTv?.Id != oid) RecordAll(b, t, "replaced");
		// Translated on its own; join is false here.
		Translate(o, join: false);
	}

	/// <summary>
	/// Only counts and logs. The held text is not stored.
	/// </summary>
	void Hold(string text, string kind, long dwell, int reads, Block up, string why)
	{
		Held++;
		_setupLog.Add("cat", $"held by {up.Id} ({why}; {kind} after {dwell} ms, {reads} read(s)): {Str.Take(text, 60)}");
	}

	/// <summary>
	/// The new part gets its own id but lives in the owner's block, and its TV id is the block's
	/// id.
	/// </summary>
	void Append(string extra, string kind, long dwell, int reads, long firstRead, Block up, long t)
	{
		Appended++;
		_lineNo++;
		var id = $"cat-{_lineNo}";
		var o = MakeOpen(id, extra, up, firstRead, dwell, t);
		o.Timing.Note = "appended to " + up.Id;
		up.Parts.Add(o);
		_setupLog.Add("cat", $"appended to {up.Id} ({kind} after {dwell} ms, {reads} read(s)): {Str.Take(extra, 60)}");
		// The line takes the wider area of the latest read.
		if (_lastRead?.Area is { } a)
		{
			up.Area = a;
			if (SendBox(up.Id, a)) { long n = Now(); o.Timing.BoxMs = n - o.Timing.FirstSeenMs; o.Trace!.BoxMs = n - firstRead; }
		}
		Translate(o, join: false);
	}

	/// <summary>A pending shrink that has stood for the variant time, on the line still
	/// shown, with the same text still read, splits the kept parts off.</summary>
	void ShrinkIfDue(long t)
	{
		// Due once VariantMaxMs has passed; with 800 and At 1000, that is at t 1800. It then goes
		// ahead only while the block exists, is still the sender's current line, the gate still
		// shows the same text, and To is within the parts. Otherwise the shrink is dropped.
		var p = _pendingShrink;
		if (p == null || t - p.At < Timings.VariantMaxMs) return;
		_pendingShrink = null;
		if (_lines.TryGetValue(p.BlockId, out var b) && _sender.Current?.Id == b.Id && _gate.Shown is { } shown && LineHold.Same(shown, p.Text) != null && p.To <= b.Parts.Count)
			Shrink(b, p, t);
	}

	/// <summary>
	/// With three parts, From 1 and To 3, parts 1 and 2 stay and part 0 leaves.
	/// </summary>
	void Shrink(Block b, PendingShrink p, long t)
	{
		var keep = b.Parts.GetRange(p.From, p.To - p.From);
		var leave = b.Parts.Where(o => !keep.Any(k => ReferenceEquals(k, o))).ToList();
		// None of the leaving parts has Arabic yet: they are dropped in place.
		if (leave.All(o => o.Ar == null))
		{
			// The block keeps its id, and nothing is resent to the TV.
			foreach (var o in leave) Record(o, t, "left the screen untranslated");
			b.Parts = keep;
			return;
		}
		foreach (var o in leave) Record(o, t, "row left the screen");
		_lineNo++;
		var id = $"cat-{_lineNo}";
		// The kept parts become a new line, in the area of the narrow read.
		var block = new Block(id, p.Area.HasValue ? p.Area : b.Area);
		// Each moved part points at the new block and TV id, so Alive and the TV's drawn report
		// follow it, while the old block dies.
		foreach (var o in keep) { o.Block = block; o.TvId = id; block.Parts.Add(o); }
		b.Parts.Clear();
		_lines.Remove(b.Id);
		_lines[id] = block;
		_setupLog.Add("cat", $"rows left: {b.Id} → {id} ({keep.Count} of {keep.Count + leave.Count} parts stay)");
		foreach (var cmd in _sender.Accepted(id, p.Text, t))
			if (cmd is CaptionSender.Cmd.BoxCmd) SendBox(id, block.Area);
			else Send(cmd, block.Area);
		// The new block's box and Arabic go out under its new id.
		ShowBlock(block, t);
	}

	void Translate(Open o, bool join)
	{
		o.Timing.LookupDoneMs = Now();
		// The same line again shows its Arabic just shown, without asking again.
		var lookupStart = Stopwatch.GetTimestamp();
		var srcKey = CatNormalize.Apply(o.Src);
		if (_shownAr.TryGetValue(srcKey, out var prev) && o.Timing.LookupDoneMs - prev.At <= SameLineAgainMs)
		{
			o.Timing.Source = LineSource.CacheExact;
			o.Timing.Note = (o.Timing.Note != null ? o.Timing.Note + "; " : "") + "same line again: its Arabic kept";
			o.Mode = _quickMode();
			Deliver(o, prev.Ar, prev.Provisional, QuickLineResult.Kind.Memory);
			return;
		}

		// A memory hit returns before this point, so _lookupUs times CatLookup only. Stopwatch
		// ticks are converted to microseconds by ×1e6 / Frequency.
		var hit = _lookup.First(o.Src);
		_lookupUs.Add((long)((Stopwatch.GetTimestamp() - lookupStart) * (1_000_000.0 / Stopwatch.Frequency)));
		o.Trace.CacheLookupMs = Now() - o.Timing.LookupDoneMs;
		if (hit is { Item1: { } showAr })
		{
			o.Timing.Source = hit.Value.Item2 == CatLookup.Source.Pack ? LineSource.CachePack : LineSource.CacheExact;
			if (hit.Value.Item2 == CatLookup.Source.Pack) PackHits++;
			o.Mode = _quickMode();
			Deliver(o, showAr, false, QuickLineResult.Kind.Memory);
			return;
		}

		string text = o.Src;
		if (join && _lastAccepted is { } last && SentenceJoin.Join(last.Src, last.At, o.Src, o.AcceptedAt, Timings) is { } joined)
		{
			text = joined;
			o.Timing.Note = "joined with the previous line";
		}
		// Updated only on the server path, because memory and lookup hits return earlier.
		_lastAccepted = (o.Src, o.AcceptedAt);

		var masked = Prompts.Mask(text);
		// The translator mode now, not the one the session started with.
		var mode = _quickMode();
		o.Mode = mode;
		bool askQuick = false;
		// The gate answers ask, busy or slow; only ask sends the line to the on-device translator
		// now.
		if (_quick != null && mode == QuickMode.Apple)
		{
			var take = _quickGate.Take();
			askQuick = take == QuickGate.Why.Ask;
			// A busy or slow on-device translator leaves the line to the server.
			if (!askQuick)
				o.Timing.Note = (o.Timing.Note != null ? o.Timing.Note + "; " : "") + (take == QuickGate.Why.Busy ? "on-device busy: server only" : "on-device slow: server first");
		}

		if (askQuick) AskQuick(o, masked);
		var src = o.Src;
		var serverKind = _quick == null ? QuickLineResult.Kind.Deepseek : QuickLineResult.Kind.Server;

		// When the server gives nothing, the on-device translator is asked after all,
		// if it was skipped and the line is still alive.
		void Fallback()
		{
			// Only a part that skipped the on-device translator, still has no Arabic and is still
			// alive asks it now.
			if (_quick != null && mode == QuickMode.Apple && !askQuick && o.Ar == null && Alive(o) != null)
			{
				_quickGate.TakeForFallback();
				AskQuick(o, masked);
			}
		}

		// The server call runs on the thread pool. Its outcome is posted back to the work queue,
		// so the part and the shared state change only there. A null _server throws inside the try
		// and takes the failure branch.
		_ = Task.Run(async () =>
		{
			var serverStart = Now();
			TranslateResponse r;
			NetTiming net;
			try
			{
				(r, net) = await _server!.TranslateRead(_gameId, src, Array.Empty<string>(), null, false).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				_work.Post(() =>
				{
					o.Timing.TranslateDoneMs = Now(); o.Timing.Note = (o.Timing.Note != null ? o.Timing.Note + "; " : "") + "server: " + ex.Message;
					// With DeepSeek chosen there is no other translator: the line failed.
					if (mode == QuickMode.Deepseek && o.Ar == null) ServerFailed(o, ShortWhy(ex)); else Fallback();
				});
				return;
			}
			_work.Post(() =>
			{
				o.Timing.TranslateDoneMs = Now();
				o.Timing.ServerMs = r.ServerMs;
				o.Timing.Net = net;
				o.Trace!.TranslationMs = Math.Max(o.Trace.TranslationMs, Now() - serverStart);
				// A not-text answer is reported as a failure in QuickMode.Deepseek but never
				// brings in the fallback; an empty answer brings it in elsewhere.
				if (r.NotText || r.Ar is not { } a)
				{
					if (mode == QuickMode.Deepseek && o.Ar == null) ServerFailed(o, r.NotText ? "not text" : "empty");
					else if (!r.NotText) Fallback();
					return;
				}
				// The answer is stored even when the part already has Arabic; Deliver runs only
				// while it has none.
				_lru.Put(src, a);
				if (r.K is { } k) _cache?.Upsert(new CachedLine(k, r.Src ?? src, a, r.V, r.Status, r.DurationMs));
				if (o.Ar == null) Deliver(o, a, false, serverKind);
			});
		});
	}

	/// <summary>Whether the on-device translator is currently skipped as slow.</summary>
	public bool QuickSlow => _quickGate.Slow;

	/// <summary>Asks the on-device translator for an instant stand-in, masked like the
	/// server's own input.</summary>
	void AskQuick(Open o, Prompts.Masked masked)
	{
		// Callers reach this only when _quick is set. The measured time is fed back to the gate,
		// which decides later asks.
		var quick = _quick!;
		_ = Task.Run(async () =>
		{
			string? quickAr;
			var q0 = Now();
			try { quickAr = await quick.Translate(masked.Text).ConfigureAwait(false); }
			catch (Exception) { quickAr = null; }
			_quickGate.Done(Now() - q0);
			_work.Post(() =>
			{
				o.Timing.QuickMs = Now() - q0;
				string? quickClean = quickAr is { } qa ? Reading.CleanQuick(qa) : null;
				if (quickClean is { } cleanQuick)
				{
					o.Timing.QuickReadyMs = Now();
					// Unmasked and softened, then shown as provisional, and only while the part
					// still has no Arabic.
					if (o.Ar == null) Deliver(o, Softening.Shared.Soften(Prompts.Unmask(cleanQuick, masked.Tokens)), provisional: true, QuickLineResult.Kind.Apple);
				}
				else
				{
					// No answer, or an answer the cleaning rejected: kept for the diagnostics.
					o.Timing.QuickRejected = quickAr != null;
					o.Timing.QuickRejectedText = quickAr;
				}
			});
		});
	}

	/// <summary>
	/// The timing of -1 marks a failure with no display time.
	/// </summary>
	void ServerFailed(Open o, string why)
	{
		o.Timing.Note = (o.Timing.Note != null ? o.Timing.Note + "; " : "") + "deepseek did not answer (" + why + ")";
		Timed?.Invoke(new QuickLineResult(QuickLineResult.Kind.DeepseekFailed, -1, why));
	}

	/// <summary>A short reason for a server error: the HTTP status of an
	/// <see cref="ApiException"/> (else its error), "timeout" for a timeout or
	/// cancellation, else empty.</summary>
	public static string ShortWhy(Exception e) => e switch
	{
		ApiException api => api.Http > 0 ? api.Http.ToString() : api.Error,
		TaskCanceledException or TimeoutException => "timeout",
		_ => "",
	};

	/// <summary>The Arabic a line shows, the on-device stand-in or the server's,
	/// found by the line's block, so a late arrival lands where it belongs.</summary>
	void Deliver(Open o, string ar, bool provisional, QuickLineResult.Kind source)
	{
		// When NoSwap refuses the part's current Arabic, nothing changes.
		long now = Now();
		if (!NoSwap.Accepts(o.Ar)) return;
		o.Ar = ar; o.Provisional = provisional;
		// Remembered for the same line read again.
		var key = CatNormalize.Apply(o.Src);
		// Memory is refreshed when missing, expired or different. The same Arabic again keeps its
		// first time, so if shown at 0 and again at 20000, it still expires after 30000.
		if (!_shownAr.TryGetValue(key, out var prev) || now - prev.At > SameLineAgainMs || prev.Ar != ar)
			_shownAr[key] = (ar, provisional, now);
		// Once over 200 entries, only expired ones are pruned, so fresh entries can push the count
		// above 200.
		if (_shownAr.Count > 200)
			foreach (var k in _shownAr.Where(x => now - x.Value.At > SameLineAgainMs).Select(x => x.Key).ToList())
				_shownAr.Remove(k);
		if (provisional) o.Timing.ProvisionalShownMs = now; else o.Timing.FinalShownMs = now;
		if (o.Trace!.TranslationMs < 0) o.Trace.TranslationMs = now - o.AcceptedAt;
		var block = Alive(o);
		// A part whose block died is recorded as too late, and nothing is sent.
		if (block == null) { o.Timing.TooLate = true; Record(o, now, "superseded before shown"); return; }
		// False means the sender issued no commands. The part leaves the block, and a block none
		// of whose parts was ever sent is forgotten.
		if (!ShowBlock(block, now))
		{
			o.Timing.TooLate = true;
			Record(o, now, "superseded before shown");
			block.Parts.RemoveAll(p => ReferenceEquals(p, o));
			if (!block.Parts.Any(p => p.Timing.SentMs >= 0)) _lines.Remove(block.Id);
			return;
		}
		// The reported latency is send time plus TV send cost minus accept time: accepted 1000,
		// sent 1400 and 20 ms to send give 420.
		var sent = o.Timing.SentMs;
		if (sent >= 0)
			Timed?.Invoke(new QuickLineResult(source, sent + Math.Max(0, o.Timing.TvSendMs) - o.AcceptedAt, ""));
		o.Trace.QueueMs = Math.Max(0, sent - now);
		o.Trace.TotalMs = sent - o.Timing.FirstSeenMs;
		// Current covers the whole block, with one line of Arabic per translated part.
		Current = new ShownLine(block.Id, string.Join(" ", block.Texts), block.Arabic(), block.Provisional());
		Shown?.Invoke(Current);
	}

	/// <summary>
	/// A block with no Arabic counts as shown. A change in the sender's late count marks the parts
	/// sent now as late.
	/// </summary>
	bool ShowBlock(Block b, long t)
	{
		var ar = b.Arabic();
		if (ar == null) return true;
		int late = _sender.LateShownCount;
		var cmds = _sender.Translated(b.Id, ar, b.Provisional(), t);
		if (cmds.Count == 0) return false;
		bool wasLate = _sender.LateShownCount != late;
		long s0 = Now();
		foreach (var c in cmds) Send(c, b.Area);
		long sendMs = Now() - s0;
		// Only parts newly sent get their send time, so a resend keeps the first.
		foreach (var o in b.Parts)
			if (o.Ar != null && o.Timing.SentMs < 0)
			{
				o.Timing.SentMs = s0;
				// The TV send cost, kept apart from the sent time.
				o.Timing.TvSendMs = sendMs;
				o.Trace!.DeliveryMs = sendMs;
				if (wasLate) o.LateShown = true;
			}
		return true;
	}

	/// <summary>Sends the caption's box ahead of its text, in the given area or the
	/// line's own; false when there is no area or the TV refused it.</summary>
	bool SendBox(string id, TextArea? area)
	{
		// The area falls back to the block's own area. Every call adds to exactly one of the three
		// box counters.
		var a = area ?? (_lines.TryGetValue(id, out var b) ? b.Area : null);
		if (a is not { } t) { BoxesWithoutArea++; return false; }
		if (_tv.BoxSent(id, t, (int)Timings.EmptyBoxMs)) { BoxesSent++; return true; }
		BoxesRefused++;
		return false;
	}

	/// <summary>
	/// Show uses the given area or else the block's. Keep asks the TV to keep the caption when it
	/// can, and otherwise re-shows the block's Arabic; a block without Arabic gets nothing.
	/// </summary>
	void Send(CaptionSender.Cmd c, TextArea? area = null)
	{
		switch (c)
		{
			case CaptionSender.Cmd.BoxCmd b:
				SendBox(b.Id, area);
				break;
			case CaptionSender.Cmd.Show s:
				_tv.Show(s.Id, s.Text, s.Provisional, Timings.CaptionTtlMs, area ?? (_lines.TryGetValue(s.Id, out var bs) ? bs.Area : null));
				break;
			case CaptionSender.Cmd.Keep k:
				if (_tv.KeepOn) _tv.Keep(k.Id);
				else if (_lines.TryGetValue(k.Id, out var bk) && bk.Arabic() is { } kar)
					_tv.Show(k.Id, kar, bk.Provisional(), Timings.CaptionTtlMs, bk.Area);
				break;
			case CaptionSender.Cmd.Clear cl:
				_tv.Clear(cl.Id);
				break;
		}
	}

	/// <summary>
	/// Record skips parts already recorded, so calling this twice on a block is harmless.
	/// </summary>
	void RecordAll(Block b, long t, string why)
	{
		foreach (var o in b.Parts)
			Record(o, t, why);
	}

	/// <summary>
	/// Runs once per part. DisplayMs measures from the send; a part never sent and without Arabic
	/// is marked as given up. The note gains the read scale, the late flag and the translator mode,
	/// then ends with why; the speed log gets a copy of the timing.
	/// </summary>
	void Record(Open o, long t, string why)
	{
		if (o.Recorded) return;
		o.Recorded = true;
		if (o.Timing.SentMs >= 0) o.Timing.DisplayMs = t - o.Timing.SentMs;
		else if (o.Ar == null) { o.Timing.GaveUp = true; o.Timing.DisplayMs = 0; }
		// When the TV reported drawing the caption.
		if (_tv.DrawnFor(o.TvId) is { } drawn)
		{ o.Timing.TvDrawnMs = drawn.AtMs - o.Timing.FirstSeenMs; o.Timing.DrawnTextOk = drawn.TextOk; }
		o.Timing.Trace = o.Trace.Format();
		// The read scale rides the note.
		if (Options.UpscaleSmallText) o.Timing.Note = (o.Timing.Note != null ? o.Timing.Note + "; " : "") + $"read at {o.ReadScale}x";
		if (o.LateShown) o.Timing.Note = (o.Timing.Note != null ? o.Timing.Note + "; " : "") + "late line shown";
		// The translator mode the line was asked with rides the note too.
		o.Timing.Note = (o.Timing.Note != null ? o.Timing.Note + "; " : "") + "translator " + QuickModeNames.RawValue(o.Mode);
		o.Timing.Note = o.Timing.Note == null ? why : o.Timing.Note + "; " + why;
		_speedLog.Add(new SpeedEntry(System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), o.Timing.Copy(), o.Src));
	}

	/// <summary>
	/// Parts are kept in accept order, and Shrink can replace the list.
	/// </summary>
	sealed class Block
	{
		public readonly string Id;
		public TextArea? Area;
		public List<Open> Parts = [];
		public Block(string id, TextArea? area) { Id = id; Area = area; }

		public List<string> Texts => Parts.Select(p => p.Src).ToList();

		/// <summary>The Arabic of the parts that have it, one per line; null when none has.</summary>
		public string? Arabic()
		{
			var ar = Parts.Where(p => p.Ar != null).Select(p => p.Ar!).ToList();
			return ar.Count == 0 ? null : string.Join("\n", ar);
		}

		/// <summary>Provisional while any translated part is provisional.</summary>
		public bool Provisional() => Parts.Any(p => p.Ar != null && p.Provisional);
	}

	/// <summary>
	/// One accepted piece of text. Block and TvId change only when Shrink moves the part.
	/// </summary>
	sealed class Open
	{
		public readonly string Id, Src;
		public readonly LineTiming Timing;
		public Block? Block;
		public string TvId;
		public TextArea? Area;
		public readonly long AcceptedAt;
		public readonly CatTrace Trace = new();
		public string? Ar;
		public bool Provisional, Recorded, LateShown;
		public int ReadScale = 1;

		/// <summary>The translator mode chosen when the line was asked.</summary>
		public QuickMode Mode = QuickMode.Apple;
		public Open(string id, string src, LineTiming timing, TextArea? area, long acceptedAt, Block block)
		{ Id = id; Src = src; Timing = timing; Area = area; AcceptedAt = acceptedAt; Block = block; TvId = block.Id; }
	}
}
