using System.Globalization;

namespace Dratafen.Engine;

/// Composes the parts of a translation session. Start opens the line cache,
/// starts pack sync, builds the pipeline, fetches config and heartbeats.
/// The box is the user's alone and is never learnt, and the timing bands
/// default to the PS ones. All pipeline work runs on one SerialQueue that
/// this class owns.
public sealed class TranslationEngine : IDisposable
{
    public readonly SetupLog SetupLog;                  // engine lifecycle and pack-sync lines when a log sink is given
    public readonly SpeedLog SpeedLog = new(300);       // the per-subtitle record; Sink forwards each line to the log
    public readonly ServerClient Server;
    public readonly CacheRepo CacheRepo;
    public readonly TvLink Tv;

    public Box Box { get; private set; } = Box.Default;
    public bool DiagUpload { get; set; } = true;

    private readonly IQuickTranslator? _quick;
    private readonly IClock _clock;
    private readonly IStore _store;
    private readonly SerialQueue _pipeline;             // the single pipeline serial queue
    private string _sessionStartedAt = "";
    private readonly List<long> _diagSent = [];
    public long SessionStartMs { get; private set; }

    private volatile bool _running;
    private readonly object _stopGate = new();
    private int _generation;
    private CatPipeline? _cat;
    private CatOptions? _catOptionsRan;
    private PackSync? _packSync;
    private IFrameSource? _source;
    private IOcrReader? _reader;
    private string? _gameId;
    private long _lastHeartbeatMs;
    private SecondBoxLane? _lane;
    private SecondBoxSettings _secondBox = new();

    private volatile bool _filterOn = true;

    public bool Running => _running;
    public string AppVersion { get; set; }
    public string Device { get; set; }
    public CatPipeline? Cat => _cat;
    public SecondBoxLane? Lane => _lane;

    public event Action<CatPipeline.ShownLine>? Shown;
    public event Action<QuickLineResult>? Timed;
    public event Action<string>? Error;
    public event Action<bool>? RunningChanged;

    /// Timing results of the quick translator, summarised in the speed log header.
    public readonly QuickCompare Compare = new();

    public TranslationEngine(IServer server, IStore store, ITvSink tv, IClock clock,
                             ILog? log = null, IQuickTranslator? quick = null,
                             string appVersion = "0", string device = "Windows")
    {
        _clock = clock; _store = store; _quick = quick;
        AppVersion = appVersion; Device = device;
        SetupLog = new SetupLog(null, 400) { Sink = log };
        SpeedLog.Sink = log;                                   // each speed line goes to the log too
        Server = new ServerClient(server);
        CacheRepo = new CacheRepo(Server, store);
        Tv = new TvLink(tv, clock, SetupLog);
        // A faulting step logs without killing the worker.
        _pipeline = new SerialQueue("p0-pipeline", ThreadPriority.AboveNormal,
            e => SetupLog.Add("engine", "error: " + e.Message));
    }
    public void Dispose() { Stop(); Tv.Dispose(); _pipeline.Dispose(); }

    private long Now() => _clock.NowMs();

    // The box is the user's alone: exactly what they dragged, never a learnt value.
    public void SetBox(Box b)
    {
        Box = b;   // exactly what they dragged, never a learnt value
        _cat?.SetBox(b);
    }

    /// Live TV re-style push from a control. Just goes out.
    public void UpdateStyle(TvStyle style) => Tv.SendStyle(style);

    /// Turns the text filter on or off.
    public void UpdateFilter(bool on) => _filterOn = on;

    public void UpdateSecondBox(SecondBoxSettings s)
    {
        _secondBox = s;
        if (_gameId != null) s.Save(_store, _gameId);
        if (!_running || _lane == null || _source == null || _gameId == null) return;
        if (s.On) _lane.Start(_gameId, _source, s);
        else _lane.Stop();
    }

    /// Starts a session. The setup runs on the pipeline queue and is guarded by
    /// the generation, so a Stop that lands in between starts nothing.
    public void Start(string gameId, Box box, IFrameSource source, IOcrReader reader,
                      IOcrReader? secondReader = null,
                      CaptionGateTimings? catTimings = null, CatOptions? options = null)
    {
        Stop();
        // The generation is bumped after Stop so every closure posted by an earlier Start sees a
        // mismatch and returns without touching the new session.
        int gen = Interlocked.Increment(ref _generation);
        _running = true; _gameId = gameId; Box = box; _source = source; _reader = reader;
        SessionStartMs = Now();                       // when the engine actually started, for the catch-up donation
        // The server callbacks are rebound on every Start; both handlers return early once
        // _running is false, so a late callback after Stop does nothing.
        Server.OnPaymentRequired = PaymentRequired;   // 402 on any call: stop, then say so
        Server.OnPlayingElsewhere = PlayingElsewhere; // the license is moving to another device: stop too
        _sessionStartedAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        _secondBox = SecondBoxSettings.Load(_store, gameId);
        RunningChanged?.Invoke(true);

        _pipeline.Post(() =>
        {
            Server.Warm();                                 // warm the connection before the config's 6 s wait
            // The play lease, once per session: a 402 or a 409 playing_elsewhere stops the run through the hooks above.
            _ = Task.Run(async () => { try { await Server.PlayStart(gameId).ConfigureAwait(false); } catch { } });

            RemoteConfig config;
            try
            {
                var fetch = Server.FetchConfig();
                // If the config has not arrived within 6000 ms the last known Server.Config is
                // used and setup goes on; a faulted fetch lands in the catch and degrades the same
                // way.
                config = fetch.Wait(6000) ? fetch.Result : Server.Config; // 6 s wait; degrade to defaults
            }
            catch { config = Server.Config; }

            LineCache cache = CacheRepo.Open(gameId);
            // Opening the cache and fetching the config can take seconds, so the generation is
            // checked again before anything long-lived is created.
            if (gen != _generation || !_running)
            {
                SpeedLog.AddEvent($"{Clock()} stopped before the first frame: the pipeline is not started");
                return;
            }

            // Pack sync, started before the pipeline.
            var packSync = new PackSync(gameId, Server, CacheRepo, cache, SetupLog, Now);
            packSync.Start();
            _packSync = packSync;
            CacheRepo.StartLive(cache);

            _ = Softening.Shared.Count;

            var timings = catTimings ?? CaptionGateTimings.Ps;
            var catOptions = options ?? new CatOptions(false, false);
            var cat = new CatPipeline(gameId, box, source, reader, _quick, Server, cache, Tv,
                SpeedLog, SetupLog, _clock, _store, timings, packSync.Index, catOptions, () => QuickMode.Apple,
                () => _filterOn, () => (TextFilterAdopted.Config, 0));
            SpeedLog.AddEvent($"text filter at start: {(_filterOn ? "on" : "off")} (adopted, always on) · level 4");
            cat.Shown += s => Shown?.Invoke(s);
            // Timing results are kept under Compare's lock for the speed log header.
            cat.Timed += r => { lock (Compare) Compare.Add(r); Timed?.Invoke(r); };

            // A Stop that landed meanwhile: the cat was constructed but never started;
            // release it instead of starting the pipeline.
            if (gen != _generation || !_running)
            {
                // Everything started since the last check is undone here, in reverse order: pack
                // sync, live cache, then the unstarted cat.
                packSync.Stop(); _packSync = null; CacheRepo.StopLive();
                SpeedLog.AddEvent($"{Clock()} stopped before the first frame: the pipeline is not started");
                cat.Dispose();
                return;
            }
            // The options are kept apart from _cat so the speed log header can still describe what
            // ran.
            _cat = cat; _catOptionsRan = cat.Options;
            var shapeMemory = new ShapeMemory(_store);
            // The server's game shape is fetched off the queue; if it fails only the local memory
            // is used, and a reported seed is offered to the running cat.
            _ = Task.Run(async () =>
            {
                GameShape? serverShape;
                try { serverShape = await Server.GameShape(gameId).ConfigureAwait(false); }
                catch { return; }   // errored: local memory only
                shapeMemory.SetServerShape(gameId, serverShape);
                if (serverShape?.Seed is { } reported) cat.OfferSeed(reported);
            });
            Tv.StartPings();
            cat.Start();

            // A Stop that landed meanwhile: stop the cat and the pack sync and start nothing else.
            if (gen != _generation || !_running)
            {
                // Stop has already cleared _cat and _packSync by this point, so the locals are
                // stopped here directly.
                cat.Stop(); packSync.Stop();
                return;
            }
            // The second box: its own independent loop. Started only when a second engine is there to read
            // it; the toggle controls whether the loop runs, the engine decides whether it can.
            if (secondReader != null)
            {
                var lane = new SecondBoxLane(Tv, _quick, Server, SetupLog, () => _running, secondReader, _clock);
                Tv.OnGone2 = lane.Gone;
                _lane = lane;
                if (_secondBox.On) lane.Start(gameId, source, _secondBox);
            }
            // Heartbeat at the config's cadence, clamped to 15..120 s, while this generation runs.
            ScheduleLoop(_pipeline, Num.Clamp(config.Usage.HeartbeatS, 15, 120) * 1000L, gen, Heartbeat);
            // The heartbeat clock starts once setup completes, so the first tick reports the
            // seconds since here and not since Start.
            _lastHeartbeatMs = Now();
            // Setup log donation: once shortly after start and once at stop.
            _pipeline.PostAfter(5000, () => { if (gen == _generation) UploadDiag("setup"); });
            // Speed log donation: once shortly after start and every minute while playing.
            _pipeline.PostAfter(30000, () => { if (gen == _generation) UploadDiag("speed"); });
            // The first speed loop upload waits 90 s so it does not land within the per-minute
            // limit right after the 30 s one.
            ScheduleLoop(_pipeline, 60000, gen, () => UploadDiag("speed"), firstDelay: 90000);
        });
    }

    /// Repeats on this serial queue at a fixed rate, stopping with the loop or
    /// once the generation moves.
    private void ScheduleLoop(SerialQueue q, long everyMs, int gen, Action f, long? firstDelay = null)
    {
        q.PostAfter(firstDelay ?? everyMs, () =>
        {
            // Checked before running so a tick queued before Stop or a restart neither runs nor
            // reschedules itself.
            if (!_running || _generation != gen) return;
            f();
            ScheduleLoop(q, everyMs, gen, f);
        });
    }

    private void PaymentRequired()
    {
        if (!_running) return;
        SpeedLog.AddEvent($"{Clock()} the server answered 402 payment_required: the translation stops, the TV is cleared");
        SetupLog.Add("engine", "402 payment_required: the translation stops");
        Error?.Invoke("payment_required");
        // Stop is moved onto the thread pool so the HTTP callback thread never runs the teardown.
        _ = Task.Run(() => Stop());   // off the HTTP callback thread
    }

    /// Another device started playing on this account, so this one stops its translation.
    /// It runs off-thread for the same reason as the payment path.
    private void PlayingElsewhere()
    {
        if (!_running) return;
        SpeedLog.AddEvent($"{Clock()} the server said playing_elsewhere: the translation stops, the TV is cleared");
        SetupLog.Add("engine", "playing_elsewhere: another device of the account translates; this one stops");
        Error?.Invoke("playing_elsewhere");
        _ = Task.Run(() => Stop());
    }

    /// Ends the session. It bumps the generation so queued posts do nothing,
    /// sends the final logs and the last heartbeat seconds, and tears down the
    /// second box, the pipeline and the pack sync.
    public void Stop()
    {
        // Only the first of concurrent or repeated Stop calls proceeds past here.
        lock (_stopGate)
        {
            if (!_running) return;    // also kills a repeat stop
            _running = false;
        }
        Interlocked.Increment(ref _generation);    // invalidates the queued ride along
        string? g = _gameId;
        // The final uploads run before _gameId could change, and still count toward the
        // two-per-minute limit.
        if (g != null && DiagUpload) { UploadDiag("speed"); UploadDiag("setup"); }
        // The seconds since the last heartbeat go out once more, off this thread.
        if (g != null && _lastHeartbeatMs > 0)
        {
            // Whole seconds are truncated, so a stop less than 1 s after the last heartbeat sends
            // nothing.
            int secs = (int)((Now() - _lastHeartbeatMs) / 1000);
            if (secs > 0) _ = Task.Run(async () =>
            {
                try { await Server.Heartbeat(g, secs).ConfigureAwait(false); } catch { }
            });
        }
        // Each field is cleared before its object is stopped so readers on other threads see null
        // and not an object mid-teardown.
        var lane = _lane; _lane = null;
        lane?.Stop();
        var c = _cat; _cat = null; c?.Stop(); c?.Dispose();
        _packSync?.Stop(); _packSync = null;
        Tv.StopPings();
        // StopLive is queued behind any pipeline step still running so it does not race the setup
        // closure.
        _pipeline.Post(() => CacheRepo.StopLive());
        _reader = null;
        RunningChanged?.Invoke(false);
    }

    /// The capture source reports that the stream was lost: frames ended or stopped. The TV is
    /// cleared and the subtitle state closed. Posts to the serial queue and checks _running,
    /// so a late report after Stop does nothing.
    public void StreamLost(string reason)
    {
        _pipeline.Post(() =>
        {
            if (!_running) return;
            SpeedLog.AddEvent($"{Clock()} stream lost: {reason}; TV cleared, reconnecting");
            _cat?.ClearTv();
            Tv.Clear();
        });
    }

    // ---- Log formatting -------

    private static string Clock() => DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    // ---- Heartbeat -------

    /// Heartbeat = usage clock: reports the seconds played since the last one. The returned
    /// entitlement is not applied here. A 402 or a 401 is reported through Error, and
    /// network blips are ignored.
    private void Heartbeat()
    {
        string? g = _gameId; if (g == null) return;
        long now = Now();
        // The timestamp moves forward before the send, so a failed send drops those seconds and
        // the next tick does not repeat them.
        int secs = (int)((now - _lastHeartbeatMs) / 1000);
        _lastHeartbeatMs = now;
        _ = Task.Run(async () =>
        {
            try { await Server.Heartbeat(g, secs).ConfigureAwait(false); }
            catch (ApiException e) when (e.Http == 402) { Error?.Invoke("payment_required"); }
            // a 401 says why: signed in elsewhere or not authorized
            catch (ApiException e) when (e.Http == 401)
                { Error?.Invoke(e.Error == "signed_in_elsewhere" ? "signed_in_elsewhere" : "unauthorized"); }
            catch { }   // network blips: the next tick goes again
        });
    }

    // ---- Speed log header -------

    /// A box as the mapper describes it (x,y w×h at three decimals); one shared format for the
    /// gate and the burn overlay descriptors.
    public static string ZoneLine(string what, Box b)
        => $"{what} box {Str.F(b.X,3)},{Str.F(b.Y,3)} {Str.F(b.W,3)}×{Str.F(b.H,3)}";

    public string SpeedLogHeader()
    {
        Box b = Box;
        string medians;
        lock (Compare) medians = Compare.Medians;
        return Tv.VersionsLine()
             + $"\nphone: {AppVersion}"
             + $"\ntv: {Tv.TvAppVersion ?? "PC overlay"}"
             + $"\nprotocol: {Tv.Proto ?? "?"}"
             + $"\ndevice: {Device} · {Environment.ProcessorCount} cores\n"
             + $"arabic within 0.3 s: {SpeedLog.AcceptanceLine()}"
             + $"\nprofile: cat · {_cat?.Describe ?? "translacat scheme (not started)"}"
             + $"\noptions: {_catOptionsRan?.Describe ?? "not started"}"
             + $"\n{_packSync?.Describe ?? "pack: not loaded"} · lookup p50 {_cat?.LookupP50Us ?? -1} µs"
             + $"\nzone: user's box {Str.F(b.X,3)},{Str.F(b.Y,3)} {Str.F(b.W,3)}×{Str.F(b.H,3)} (read as is; no learnt zone)"
             + $"\nconnection {Server.LastWarm} · TV rtt p50 {Tv.Rtt.Percentile(0.5)} ms"
             + $"\nOCR engine: {_reader?.Name ?? "none"} · min confidence 0 (TranslaCat's floor on PS) · diag upload {(DiagUpload ? "on" : "off")}"
              + $"\non-device translation: {(_quick != null ? "on" : "none (the server's answer shows)")}"
              + $"\ntranslator switch: apple (store build) · {medians}"
              + (_lane != null ? "\n" + _lane.Describe : "");
    }

    // ---- Setup log ride-along donation -------

    /// Sends the speed or the setup log, fire and forget and never retried. At most two
    /// uploads go out per minute.
    public void UploadDiag(string kind)
    {
        string? g = DiagUpload ? _gameId : null;
        if (g == null) return;
        long now = Now();
        // A sliding window: timestamps 60 s or older are dropped, so with uploads at 0 s and 10 s
        // a third one is refused until 60 s.
        lock (_diagSent) { _diagSent.RemoveAll(x => now - x >= 60000); if (_diagSent.Count >= 2) return; _diagSent.Add(now); }
        string text = kind == "speed" ? SpeedLog.Export(SpeedLogHeader()) : SetupLog.Export(Tv.VersionsLine());
        var req = new DiagRequest { Kind = kind, AppVersion = AppVersion,
            TvVersion = Tv.TvAppVersion ?? "", ProtocolVersion = Tv.Proto ?? "",
            GameId = g, Device = Str.Take(Device, 200), StartedAt = _sessionStartedAt, Text = text };
        _ = Task.Run(async () =>
        {
            try { await Server.Diag(req).ConfigureAwait(false); } catch { } // fire and forget
        });
    }

    /// "This one reads wrong": reports the line showing now with the reporter's note. A line
    /// still being translated goes without its Arabic. Returns false when nothing is showing
    /// or the upload failed.
    public async Task<bool> ReportCurrent(string? note)
    {
        string? g = _gameId;
        // A showing line with no Arabic at all cannot be reported; a provisional one is sent with
        // an empty Ar.
        if (g == null || _cat?.Current is not { } shown || shown.Ar == null) return false;
        try
        {
            await Server.Report(new ReportRequest
            {
                GameId = g, K = Normalize.Key(g, shown.Src), Src = shown.Src,
                Ar = shown.Provisional ? "" : shown.Ar,
                Note = note != null && !Str.IsBlank(note) ? note : null,
            }).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }
}
