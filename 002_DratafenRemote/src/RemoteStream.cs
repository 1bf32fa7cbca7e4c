using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Dratafen.Remote;

/// <summary>
/// Runs the stream from the console: starts the session, watches it and reconnects after losses.
/// </summary>
public sealed class RemoteStream : IDisposable
{
    public const long RetryEveryMs = 3000;

    public const long QuietGapMs = 3000;

    public const string InUseReason = "in use";

    readonly object _gate = new();
    readonly SynchronizationContext? _sync;
    readonly Func<long> _nowMs;
    readonly Action<string, string> _log;
    readonly System.Threading.Timer? _timer;

    readonly StreamMachine _machine = new StreamMachine();
    readonly StreamWatchdog _watchdog = new StreamWatchdog();
    readonly MovedConsoleRule _moved = new MovedConsoleRule();

    IRemoteSession? _session;
    long _generation;
    bool _wanted;
    bool _unreachable;
    bool _refused;
    bool _selftestEvent, _selftestVideo;
    bool _connectingReported;
    StreamConfig? _cfg;
    long _connectedAtMs = -1;
    long _startedAtMs = -1;
    long _lastPacketMs = -1;
    long _sessionEndedMs = -1;
    string? _coreDead;
    System.Threading.CancellationTokenSource? _pendingRestart;
    int _busyTries;

    public RemoteStream(Action<string, string> log, SynchronizationContext? sync = null,
        Func<long>? nowMs = null, bool autoTick = true)
    {
        _log = log;
        _sync = sync;
        _nowMs = nowMs ?? (() => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency);
        if (autoTick)
        {
            _timer = new System.Threading.Timer(_ => Tick(), null, 1000, 1000);
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        StopForGood();
    }

    /// <summary>
    /// The stored console. This object keeps none itself; every restart reads it from here.
    /// </summary>
    public Func<RegisteredConsole?> SavedConsole { get; set; } = () => null;

    /// <summary>
    /// The account id this client is registered with on the console, read on every start.
    /// </summary>
    public Func<byte[]?> AccountId { get; set; } = () => null;

    /// <summary>
    /// Stores a changed address of the console that the stream reached by sweeping.
    /// </summary>
    public Action<RegisteredConsole> SaveConsole { get; set; } = _ => { };

    /// <summary>
    /// Looks for the console on the network; gives the address it answers at, or <c>null</c>.
    /// </summary>
    public Func<RegisteredConsole, System.Threading.CancellationToken, System.Threading.Tasks.Task<string?>> FindConsole { get; set; } = DefaultFind;

    static async System.Threading.Tasks.Task<string?> DefaultFind(RegisteredConsole c, System.Threading.CancellationToken ct)
    {
        // The same probe as the first search, seeded with the last known address
        var hosts = await new ConsoleProbe(200)
            .FindAsync(c.LastIp is { } l ? new[] { l } : null, false, null, ct)
            .ConfigureAwait(false);
        return hosts.FirstOrDefault(h => ConsoleTargetRule.Same(h.HostId, c.ServerMacHex))?.Addr;
    }

    /// <summary>
    /// Creates the session for a stream config.
    /// </summary>
    public SessionMaker MakeSession { get; set; } = (c, e, v) => new RemoteSession(c, e, v);

    public delegate IRemoteSession SessionMaker(StreamConfig cfg, Action<SessionEvent> onEvent, VideoUnitHandler onVideo);

    /// <summary>
    /// The tier asked of the console, from <see cref="LowQuality"/> and <see cref="SavedQuality"/>.
    /// </summary>
    public (int res, int fps) RequestedTier() => StreamQuality.Requested(LowQuality(), SavedQuality());

    /// <summary>
    /// Which console would be used — the stored one, brought to where it was last reached,
    /// if that is known.
    /// </summary>
    public (RegisteredConsole c, string host, bool moved)? SavedTarget(string? host = null)
    {
        if (SavedConsole() is not { } c)
        {
            return null;
        }
        var dialHost = host ?? c.LastIp ?? "";
        ConsoleTarget? last;
        lock (_gate)
        {
            last = LastConsole is { } lc ? lc.AsTarget with { Host = LastHost ?? "" } : null;
        }
        var dial = ConsoleTargetRule.Next(
            // The given address first, then the stored one
            c.AsTarget with { Host = dialHost },
            // Where the console was last reached
            last);
        return dial is { } t ? (c, t.Item1.Host, t.Item2) : null;
    }

    /// <summary>
    /// Starts the stream at the given console and address.
    /// </summary>
    public void Start(RegisteredConsole console, string host, byte[] accountId)
        => StartCore(console, host, accountId, busyRetry: false);

    /// <summary>
    /// Every start first stops the running session, which cancels any pending restart and bumps the
    /// generation, so callbacks of the old session are dropped from here on. busyRetry is true only
    /// for starts scheduled by BusyRetryLocked.
    /// </summary>
    void StartCore(RegisteredConsole console, string host, byte[] accountId, bool busyRetry)
    {
        var posts = new List<Action>();
        IRemoteSession? created = null;
        long gen = 0;   // set with the new session; a put-off start makes none
        lock (_gate)
        {
            StopLocked(posts);
            _wanted = true;
            // A fresh start begins the busy waits anew
            if (!busyRetry) _busyTries = 0;

            // The console needs about 3 s after a session ended before it accepts the
            // next one; restarting faster is answered with "already in use".
            var waitMs = _sessionEndedMs < 0 ? 0 : RetryEveryMs - (_nowMs() - _sessionEndedMs);
            // Example: the session ended 1200 ms ago, so waitMs = 3000 - 1200 = 1800 and the start
            // is put off by 1800 ms. With no earlier session (_sessionEndedMs = -1) waitMs is 0
            // and the start runs at once. Gaps of 50 ms or less are not worth a delay.
            if (waitMs > 50)
            {
                // The machine says: still Connecting, with a retry in sight.
                ConsoleReason = null;
                // The state goes to Connecting at once, even though no session exists yet, so the
                // UI does not show Idle while the wait runs.
                ApplyLocked(new StreamEvent.Start(), posts);
                if (busyRetry && _busyTries > 0)
                {
                    _machine.HoldConnecting(InUseReason);
                    SyncLocked(posts);
                }
                Log(posts, "stream", $"the last session ended {RetryEveryMs - waitMs} ms ago: connecting in {waitMs} ms (the console lets it go first)");
                // own token: the next Stop/Start must be able to overturn it
                var cts = new System.Threading.CancellationTokenSource();
                _pendingRestart = cts;
                After(waitMs, cts.Token, () =>
                {
                    // The deferred start passes busyRetry on unchanged, so a busy wait keeps its
                    // count of tries.
                    if (!cts.IsCancellationRequested) StartCore(console, host, accountId, busyRetry);
                });
                // The posts go out after the lock, as Flush requires; no session was made.
                goto flush;
            }

            // Another console or address: the reconnect state of the old one does not carry over
            var previous = LastConsole;
            // Targets are compared with the host folded in, so the same console at a new address
            // counts as a different target and its reconnect state is cleared too.
            if (previous != null && !(previous.AsTarget with { Host = LastHost ?? "" }).Equals(console.AsTarget with { Host = host }))
            {
                Log(posts, "stream", $"a fresh start: {console.Nickname} at {host} (was {previous.Nickname} at {LastHost ?? "-"})");
                _machine.ClearReconnecting();
                _watchdog.Reset();
                _moved.Reset();
            }
            // A new start means the user wants to try again, so a pending request to pair again is
            // dropped.
            if (LostConsole != null)
            {
                LostConsole = null;
                _moved.Reset();
            }

            var (resolution, fps) = RequestedTier();
            var cfg = StreamConfig.For(console, host, accountId, resolution, fps)
                with { Audio = WantAudio() };
            _cfg = cfg;
            LastConsole = console;
            LastHost = host;
            // The counters are zeroed with Interlocked because OnVideo writes them without taking
            // the lock.
            Interlocked.Exchange(ref _framesReceived, 0);
            Interlocked.Exchange(ref _bytesReceived, 0);
            Interlocked.Exchange(ref _lostPackets, 0);
            _decoded = 0;
            _mark = (_nowMs(), 0, 0);
            _connectedAtMs = -1;
            _startedAtMs = _nowMs();
            _lastPacketMs = -1;
            _coreDead = null;
            _unreachable = false;
            _refused = false;
            ConsoleReason = null;
            _selftestEvent = false;
            _selftestVideo = false;
            _connectingReported = false;

            // The generation is read by the session callbacks below. It must be bumped before
            // MakeSession, so that events from the new session match it and those from the old one
            // do not.
            gen = ++_generation;
            ApplyLocked(new StreamEvent.Start(), posts);
            // The new session talks like "in use" until it shows otherwise
            if (busyRetry && _busyTries > 0)
            {
                _machine.HoldConnecting(InUseReason);
                SyncLocked(posts);
            }
            Log(posts, "stream", $"start {host} {resolution}p{fps} H.264 audio {(cfg.Audio ? "on" : "off")}"
                + (LowQuality() ? " · low quality chosen by the user" : ""));
            try
            {
                // MakeSession runs inside the lock. It may raise events at once; those wait on the
                // lock and see _session set by then.
                created = MakeSession(cfg,
                    ev => OnSessionEvent(gen, ev),
                    (ReadOnlySpan<byte> au, in VideoUnitInfo info) => OnVideo(gen, au, in info));
                _session = created;
            }
            catch (Exception e)
            {
                created = null;
                ApplyLocked(new StreamEvent.StartFailed(e.Message), posts);
                DiagLocked(posts, $"session start failed: {e.Message}");
            }
        }
        flush: Flush(posts);
        // created is null when MakeSession threw or the start was put off. The failure has already
        // been applied and posted.
        if (created == null) return;

        // One selftest through the glue: do the callbacks reach us? Outside the lock.
        int r = created.Selftest();
        lock (_gate)
        {
            Log(posts, "stream", $"session created, user {created.UserPointer}; glue selftest {r}; video callback seen {_selftestVideo}");
        }
        // Start may throw when the connection is impossible; that ends this start only.
        try
        {
            // Start runs outside the lock for the same reason as Selftest.
            created.Start();
        }
        catch (Exception e)
        {
            lock (_gate)
            {
                // A Stop or a newer Start may have replaced the session while Start ran. The
                // failure is then stale and must not move the machine.
                if (ReferenceEquals(_session, created))
                {
                    ApplyLocked(new StreamEvent.StartFailed(e.Message), posts);
                    DiagLocked(posts, $"session start failed: {e.Message}");
                }
            }
            Flush(posts);
            return;
        }

        Flush(posts);
        // A second later the selftest callbacks must have arrived
        After(1000, System.Threading.CancellationToken.None, () =>
        {
            var checkPosts = new List<Action>();
            lock (_gate)
            {
                // A later start or stop makes this check stale, so it does nothing.
                if (_generation != gen || !ReferenceEquals(_session, created)) return;
                if (_selftestEvent && _selftestVideo)
                {
                    Log(checkPosts, "stream", "callback bridge OK (event + video sample reached C#)");
                }
                else
                {
                    Log(checkPosts, "stream", "CALLBACKS NOT WIRED: "
                        + $"event {_selftestEvent} video {_selftestVideo} glue {r} user {created.UserPointer}");
                    // Missing callbacks mean no event or video would ever arrive, so the session
                    // is stopped and reported as CannotStart, which starts no retries.
                    StopLocked(checkPosts);
                    DiagLocked(checkPosts, $"callbacks not wired (glue {r})");
                    ApplyLocked(new StreamEvent.CannotStart(
                        "خلل داخلي في التطبيق: الوصلة بين مشغّل البث والتطبيق ما تشتغل "
                        + $"(event {(_selftestEvent ? 1 : 0)} video {(_selftestVideo ? 1 : 0)} "
                        + $"glue {r}). أرسل «شارك سجل الربط»"), checkPosts);
                }
            }
            Flush(checkPosts);
        });
    }

    /// <summary>
    /// Starts the stored console again. <paramref name="host"/>: the address to dial; otherwise the
    /// stored one and then the one last reached. Does nothing without a stored console or
    /// without an account.
    /// </summary>
    public void Restart(string? host = null)
        => RestartCore(host, busyRetry: false);

    void RestartCore(string? host, bool busyRetry)
    {
        var target = SavedTarget(host);
        var acc = AccountId();
        // Without a stored console or an account id this returns quietly. Retries scheduled
        // through here then simply end.
        if (target is not (var c, var h, _) || acc == null)
        {
            return;
        }
        StartCore(c, h, acc, busyRetry);
    }

    public void Stop()
    {
        var posts = new List<Action>();
        lock (_gate)
        {
            StopLocked(posts);
        }
        Flush(posts);
    }

    /// <summary>
    /// Stops the stream for good. Unlike <see cref="Stop"/>, no retry set up by the
    /// watchdog may start it again.
    /// </summary>
    public void StopForGood()
    {
        var posts = new List<Action>();
        lock (_gate)
        {
            // _wanted false keeps MovedConsoleFound from restarting and from asking to pair after
            // this point.
            _wanted = false;
            _busyTries = 0;
            // The reconnect state is cleared before StopLocked so that the Stopped event it
            // applies is not taken as part of a reconnect.
            _machine.ClearReconnecting();
            _watchdog.Reset();
            StopLocked(posts);
        }
        Flush(posts);
    }

    /// <summary>
    /// The stream cannot even start: no suitable console, no account. No retries.
    /// </summary>
    public void CannotStart(string reason)
    {
        var posts = new List<Action>();
        lock (_gate)
        {
            ApplyLocked(new StreamEvent.CannotStart(reason), posts);
        }
        Flush(posts);
    }

    /// <summary>
    /// Passes the login PIN to the running session.
    /// </summary>
    public void SetLoginPin(string pin)
    {
        IRemoteSession? s;
        lock (_gate) { s = _session; }
        // RemoteError is swallowed because a PIN can arrive after the session has already gone.
        try { s?.SetLoginPin(pin); }
        catch (RemoteError) { /* no session to carry it */ }
    }

    /// <summary>
    /// Asks the console for a full keyframe.
    /// </summary>
    public void RequestIdr()
    {
        IRemoteSession? s;
        lock (_gate)
        {
            s = _session;
        }
        s?.RequestIdr();
    }

    /// <summary>
    /// This reads _session without the lock. A session that was stopped at the same moment may
    /// still receive one last controller state.
    /// </summary>
    public void SetController(in ControllerState st) => _session?.SetController(st);

    /// <summary>
    /// <paramref name="framesDecoded"/> — the frames the decoder has turned into pictures so far.
    /// </summary>
    public void NoteDecoded(long framesDecoded)
    {
        lock (_gate)
        {
            _decoded = framesDecoded;
        }
    }

    /// <summary>
    /// The core's log lines — the console reports its own reasons in them.
    /// </summary>
    public void CoreLine(string msg)
    {
        lock (_gate)
        {
            if (_session == null)
            {
                return;
            }
            // The reason code is kept even when the same line also matches the unreachable or
            // refused rule below.
            var m = Regex.Match(msg, @"Reported Application Reason:\s*(0x[0-9a-fA-F]{8})");
            if (m.Success) ConsoleReason = m.Groups[1].Value.ToLowerInvariant();
            if (ConsoleTargetRule.Unreachable(msg)) { _unreachable = true; return; }
            if (ConsoleTargetRule.RefusedPairing(msg)) { _refused = true; return; }
            // Only Takion lines that name a dead socket count. 10054 and 10038 appear here as
            // plain text to look for.
            if (!msg.StartsWith("Takion")
                || (!msg.Contains("Connection refused")
                    && !msg.Contains("Bad file descriptor")
                    && !msg.Contains("10054")
                    && !msg.Contains("10038"))) return;
            // Only the first dead-socket line is kept until StopLocked clears it. The watchdog
            // reads it on the next Tick, and it is ignored while the stream is in any other state.
            if (_coreDead == null) switch (State.Kind)
            {
                case StreamStateKind.Connecting:
                case StreamStateKind.Connected:
                case StreamStateKind.Reconnecting:
                    _coreDead = msg;
                    _log("stream", "core socket dead: " + msg);
                    break;
            }
        }
    }

    /// <summary>
    /// Throws the session away like it died by itself — from the outside, where the session
    /// itself reports nothing. With retries; overturned by every external start/stop.
    /// </summary>
    public void Lose(string reason)
    {
        var posts = new List<Action>();
        lock (_gate)
        {
            LoseLocked(reason, posts);
        }
        Flush(posts);
    }

    void LoseLocked(string reason, List<Action> posts)
    {
        // With no session and no reconnect running there is nothing to lose, so a Lose after Stop
        // is ignored.
        if (_session == null && !_machine.Reconnecting) return;
        // Rejected pairing: the play screen shows a direct note, retrying is pointless.
        if (_refused) { AskToPairLocked(ConsoleLost.Refused, posts); return; }
        var verdict = _watchdog.Lost(reason, _nowMs());
        if (verdict is StreamWatchdog.Verdict.Reconnect r)
            BeginRetryLocked(r.Reason, r.Attempt, posts);
        else if (verdict is StreamWatchdog.Verdict.GiveUp g)
            GiveUpLocked(g.Reason, posts);
    }

    void OnSessionEvent(long gen, SessionEvent ev)
    {
        var posts = new List<Action>();
        lock (_gate)
        {
            // Events from an earlier generation, or those arriving after Stop, do not change
            // state. They still go to the Event handlers below unless they are selftest events.
            if (gen != _generation || _session == null)
            {
                // Late selftest events are expected and not logged
                if (ev.Type != SessionEventType.Selftest)
                    Log(posts, "stream", $"event from a closed session ignored: {ev}");
            }
            else
            {
                HandleLocked(ev, posts);
            }
        }
        var h = Event;
        if (h != null && ev.Type != SessionEventType.Selftest)
        {
            posts.Add(() => h(ev));
        }
        Flush(posts);
    }

    void HandleLocked(SessionEvent ev, List<Action> posts)
    {
        switch (ev.Type)
        {
            case SessionEventType.Connected:
                _connectedAtMs = _nowMs();
                // A successful connect resets both the busy tries and the moved-console sweep
                // counts.
                _busyTries = 0;
                _moved.Reset();
                ApplyLocked(new StreamEvent.Connected(), posts);
                break;

            case SessionEventType.LoginPinRequest:
                ApplyLocked(new StreamEvent.LoginPinRequest(ev.PinIncorrect), posts);
                break;

            case SessionEventType.CantDisplay:
                ApplyLocked(new StreamEvent.CantDisplay(ev.CantDisplay), posts);
                break;

            case SessionEventType.Quit:
                // The end time feeds the wait in StartCore, so the next start keeps the console's
                // gap of RetryEveryMs.
                _sessionEndedMs = _nowMs();
                // the console says it directly ("Remote Play on Console is already in
                // use", 0x80108b10) if it still holds the old session
                var busy = ConsoleTargetRule.ConsoleBusy(ev.QuitText)
                           || ConsoleReason == "0x80108b10";
                // The busy waits are quiet: the state stays Connecting with "in use" and no Quit
                // is applied, until all BusyWaitsMs entries are used up.
                if (busy && _busyTries < BusyWaitsMs.Length)
                {
                    BusyRetryLocked(ev, posts);
                    return;
                }
                ApplyLocked(new StreamEvent.Quit(ev.QuitReason, ev.QuitIsError, ev.QuitText), posts);
                DiagLocked(posts, $"session quit {ev.QuitReason}{(ev.QuitIsError ? " error" : "")}: {ev.QuitText ?? "-"}");
                // After the last quiet try the reconnect ends outright, with no watchdog retries.
                if (busy)
                {
                    // quiet tries used up: now the console has to say it, on the screen and in the log
                    var words = ev.QuitText is { } u && ConsoleTargetRule.ConsoleBusy(u) ? u
                        : "Remote Play on Console is already in use (0x80108b10)";
                    Log(posts, "stream", $"console still in use after {_busyTries} quiet tries: the play screen says so");
                    _busyTries = 0;
                    EndReconnectLocked("console: " + words, posts);
                }
                else if (_machine.Reconnecting || ConsoleTargetRule.ConsoleBusy(ev.QuitText))
                {
                    LoseLocked("console: " + (ev.QuitText ?? $"quit {ev.QuitReason}"), posts);
                }
                else if (ev.QuitIsError)
                {
                    LoseLocked("quit: " + (ev.QuitText ?? ev.QuitReason.ToString()), posts);
                }
                break;

            case SessionEventType.Selftest:
                _selftestEvent = true;
                break;

            default:
                Log(posts, "stream", $"event {ev.Type}");
                break;
        }
    }

    bool OnVideo(long gen, ReadOnlySpan<byte> au, in VideoUnitInfo info)
    {
        if (info.Selftest)
        {
            lock (_gate)
            {
                // Selftest units are flagged only for the current generation, so a late unit
                // cannot mark a newer session as wired.
                if (gen == _generation) _selftestVideo = true;
            }
            return true;
        }
        // A stopped session may still deliver units; they are not counted.
        if (Interlocked.Read(ref _generation) != gen)
        {
            return true;
        }
        // Data path, no lock: counters only.
        Interlocked.Increment(ref _framesReceived);
        Interlocked.Add(ref _bytesReceived, au.Length);
        if (info.FramesLost > 0) Interlocked.Add(ref _lostPackets, info.FramesLost);
        // The last packet time is written with Volatile because Tick reads it under the lock while
        // this path writes it without one.
        Volatile.Write(ref _lastPacketMs, _nowMs());
        var video = Video;
        // With no Video handler set, units are acknowledged as handled.
        return video == null ? true : video(au, info);
    }

    // --- console still busy ------------------------------------------------

    public static readonly long[] BusyWaitsMs = [3_000, 6_000, 10_000, 15_000];

    void BusyRetryLocked(SessionEvent ev, List<Action> posts)
    {
        // _busyTries is below BusyWaitsMs.Length here, which HandleLocked checks before the call.
        // Example: the third busy quit waits 10 s.
        var wait = BusyWaitsMs[_busyTries];
        _busyTries++;
        Log(posts, "stream", $"console busy ({ev.QuitText ?? "0x80108b10"}): quiet try {_busyTries} of {BusyWaitsMs.Length} in {wait / 1000} s");
        DiagLocked(posts, $"console busy, quiet try {_busyTries}");
        // StopLocked applies Stopped, so HoldConnecting must come after it to show Connecting "in
        // use" again.
        StopLocked(posts);
        _machine.HoldConnecting(InUseReason);
        SyncLocked(posts);
        var cts = new System.Threading.CancellationTokenSource();
        _pendingRestart = cts;
        // RestartCore reads the stored console again, so an address saved in the meantime is used.
        After(wait, cts.Token, () => { if (!cts.IsCancellationRequested) RestartCore(null, busyRetry: true); });
    }

    // --- reconnect and watchdog --------------------------------------------

    void BeginRetryLocked(string reason, int attempt, List<Action> posts)
    {
        NoteLossLocked(posts);
        ReconnectAttempts = attempt;
        Log(posts, "stream", $"watchdog: {reason} (attempt {attempt}); restarting in {RetryEveryMs / 1000} s");
        LastLossReason = reason;
        // SessionLost fires only on the first attempt of a reconnect window, so handlers see one
        // loss and not every retry.
        if (attempt == 1)
        {
            var h = SessionLost;
            if (h != null)
            {
                posts.Add(() => h(reason));
            }
        }
        DiagLocked(posts, $"session dead: {reason} (attempt {attempt})");
        ApplyLocked(new StreamEvent.Lost(reason, attempt), posts);

        // StopLocked cancels the old pending restart, so the new token must be stored after it.
        StopLocked(posts);
        var cts = new System.Threading.CancellationTokenSource();
        // So that a Stop/Start can still overturn it: otherwise the timer would restart
        // what was just stopped.
        _pendingRestart = cts;
        // Restart with no host dials the stored address first, then the one last reached.
        After(RetryEveryMs, cts.Token, () => { if (!cts.IsCancellationRequested) Restart(); });
    }

    void GiveUpLocked(string reason, List<Action> posts)
    {
        NoteLossLocked(posts);
        Log(posts, "stream", $"watchdog: {reason}; giving up after {_watchdog.WindowMs / 1000} s of reconnects");
        EndReconnectLocked(reason, posts);
        DiagLocked(posts, "reconnect given up: " + reason);
    }

    void EndReconnectLocked(string reason, List<Action> posts)
    {
        StopLocked(posts); // pending retry, too
        Log(posts, "stream", _machine.EndReconnect(reason));
        _watchdog.Reset();
        // The moved-console counts start a new window, so a later loss can start a sweep again.
        _moved.NewWindow();
        SyncLocked(posts);
    }

    /// <summary>
    /// The console does not answer at the dialled address — a search runs alongside.
    /// </summary>
    void NoteLossLocked(List<Action> posts)
    {
        var dialled = LastHost ?? "";
        // The sweep runs only when _moved says the losses justify it; _unreachable is passed as a
        // hint. dialled is captured now, because LastHost may change before the search ends.
        if (FindConsole is not { } find || LastConsole is not { } c || !_moved.Lost(_unreachable)) return;

        Log(posts, "stream", $"{c.Nickname} does not answer at {dialled} (2 in a row): looking for it");
        // The search runs on the thread pool once the posts are flushed, never under the lock. Its
        // failure counts as "not found".
        posts.Add(() => _ = System.Threading.Tasks.Task.Run(async () =>
        {
            string? addr = null;
            try { addr = await find(c, System.Threading.CancellationToken.None).ConfigureAwait(false); }
            catch (Exception e) { _log("discover", "search failed: " + e.Message); }
            MovedConsoleFound(c, addr, dialled);
        }));
    }

    void MovedConsoleFound(RegisteredConsole c, string? addr, string dialled)
    {
        var posts = new List<Action>();
        var restart = false;
        lock (_gate)
        {
            var found = _moved.Found(addr, dialled);
            if (found == null)
            {
                Log(posts, "stream", addr == null
                    ? $"{c.Nickname} not found in the sweep ({_moved.FailedSweeps} in a row)"
                    : $"{c.Nickname} answers at {dialled}: same address");
                // Nothing answers: the play screen offers a new pairing now, not only
                // once the watchdog's own limit has passed.
                if (_moved.AskToPair && _wanted && LostConsole == null) AskToPairLocked(ConsoleLost.NotFound, posts);
            }
            else
            {
                // The stored console keeps its own data; only its address changes.
                var saved = SavedConsole();
                // Only the stored entry with the same server MAC is updated, so the other stored
                // fields are kept.
                var updated = (saved != null && saved.ServerMacHex == c.ServerMacHex ? saved : c) with { LastIp = found };
                posts.Add(() => SaveConsole(updated));
                Log(posts, "stream", $"{c.Nickname} found at {found} (was {dialled}): saved, connecting there");
                // A session that is already connected, or waiting for a PIN, is not torn down for
                // the new address.
                restart = _wanted && State.Kind is not StreamStateKind.Connected and not StreamStateKind.NeedsLoginPin;
            }
        }
        Flush(posts);
        if (restart)
        {
            // Restart is called outside the lock and after Flush, since it takes _gate itself.
            Restart();
        }
    }

    /// <summary>
    /// The console is not there any more: it is off, it was reset, or it refused the pairing.
    /// There is <em>no</em> retry here: the play screen offers a new pairing.
    /// </summary>
    void AskToPairLocked(ConsoleLost why, List<Action> posts)
    {
        Log(posts, "stream", $"console lost ({why}): retries stopped, the play screen offers a new pairing");
        // The pending retry must go too, otherwise it would run out later and connect again.
        EndReconnectLocked($"console lost: {why}", posts);
        LostConsole = why;
        DiagLocked(posts, $"console lost: {why}");
    }

    void StopLocked(List<Action> posts)
    {
        _pendingRestart?.Cancel();
        _pendingRestart = null;
        var old = _session;
        _session = null;
        // The bump happens even with no session, so selftest checks and callbacks from before are
        // dropped.
        _generation++;
        if (old != null)
        {
            // The end time is set only when a session really existed. That is the gap StartCore
            // waits out.
            _sessionEndedMs = _nowMs();
            try
            {
                old.Stop();
            }
            catch (Exception)
            {
            }
            // Dispose waits for the session's thread, so it runs off the lock.
            Task.Run(() =>
            {
                try
                {
                    old.Dispose();
                }
                catch (Exception)
                {
                }
            });
        }
        _coreDead = null;
        // Stopped is applied on every call, even when nothing ran. The machine decides what this
        // means while reconnecting.
        ApplyLocked(new StreamEvent.Stopped(), posts);
    }

    void ApplyLocked(StreamEvent e, List<Action> posts)
    {
        var diag = _machine.Apply(e);
        if (diag != null) Log(posts, "stream", diag);
        SyncLocked(posts);
    }

    void SyncLocked(List<Action> posts)
    {
        // Every State change is pushed
        if (!Equals(State, _machine.State))
        {
            State = _machine.State;
            var st = State;
            var h = StateChanged;
            if (h != null)
                posts.Add(() => h(st));
        }
        Reconnecting = _machine.Reconnecting;
        LastQuitReason = _machine.LastQuitReason;

        // A video problem only holds while connected
        if (State.Kind != StreamStateKind.Connected && VideoProblem != null)
        {
            SetProblemLocked(null, posts);
        }
    }

    void SetProblemLocked(string? p, List<Action> posts)
    {
        if (p == VideoProblem) return;
        VideoProblem = p;
        // Every change, in both directions: the UI shows it, and on the way back it removes it again.
        var h = VideoProblemChanged;
        if (h != null) posts.Add(() => h(p));
    }

    // --- watchdog ----------------------------------------------------------

    /// <summary>
    /// Call about once per second: updates the rates and the video status and asks the watchdog
    /// whether the stream is still alive.
    /// </summary>
    public void Tick()
    {
        var posts = new List<Action>();
        lock (_gate)
        {
            // Without a session the watchdog is not asked, so a Tick after Stop cannot start a
            // reconnect.
            if (_session == null)
            {
                return; // after Stop; otherwise it would start a reconnect
            }
            var now = _nowMs();
            RateLocked(now);
            var rx = FramesReceived;
            string status;
            string? problem = null;
            if (State.Kind == StreamStateKind.Connected)
            {
                // Under 3 s after connecting, no problem is reported while video has not arrived
                // yet. The text of the problem is for the user, the status is for the log.
                var age = _connectedAtMs > 0 ? now - _connectedAtMs : 0;
                if (_decoded > 0) status = $"ok · received {rx} packets · decoded {_decoded} frames · {LastMbps:0.0} Mbps {LastFps:0} fps · lost {LostPackets}";
                else if (rx == 0) { status = $"connected {age / 1000} s, no video packets yet";
                    if (age >= 3000) problem = $"ما وصلت صورة من البلايستيشن بعد ({age / 1000} ث بعد الاتصال)"; }
                else { status = $"{rx} packets, nothing decoded yet";
                    // "Not decoded" is a problem only when a Video handler exists, since without
                    // one nothing can decode.
                    if (age >= 3000 && Video != null) problem = $"الصورة توصل ({rx} حزمة) بس ما تنفك"; }
            }
            else
            {
                var age = _startedAtMs > 0 ? now - _startedAtMs : 0;
                status = $"state {State} {age / 1000} s after start · received {rx} packets";
            }
            // The status is logged only when it changes, so a steady stream does not log every
            // second.
            if (status != VideoStatus)
            {
                VideoStatus = status;
                Log(posts, "video", status);
            }
            SetProblemLocked(problem, posts);

            // A console that never connects is reported once
            if (!_connectingReported && State.Kind == StreamStateKind.Connecting
                && _startedAtMs > 0 && now - _startedAtMs >= 20_000)
            {
                _connectingReported = true;
                DiagLocked(posts, "stream still connecting after 20 s");
            }
            // Silence is measured from the connect once connected, otherwise from the start.
            var since = State.Kind == StreamStateKind.Connected ? _connectedAtMs : _startedAtMs;
            var verdict = _watchdog.Check(now, State, since, rx, Volatile.Read(ref _lastPacketMs), _coreDead);
            if (verdict is StreamWatchdog.Verdict.Reconnect r)
                BeginRetryLocked(r.Reason, r.Attempt, posts);
            else if (verdict is StreamWatchdog.Verdict.GiveUp g)
                GiveUpLocked(g.Reason, posts);
        }
        Flush(posts);
    }

    void RateLocked(long t)
    {
        var elapsed = t - _mark.t;
        // Rates are taken over windows of at least 2 s. Example: 5,000,000 bytes in 2.5 s gives
        // 5e6*8/2.5/1e6 = 16.0 Mbps.
        if (elapsed < 2000)
        {
            return;
        }
        var sec = elapsed / 1000.0;
        var bytes = BytesReceived;
        var pkts = FramesReceived;
        LastMbps = (bytes - _mark.bytes) * 8.0 / sec / 1_000_000;
        LastFps = (pkts - _mark.pkts) / sec;
        _mark = (t, bytes, pkts);
    }

    public string Describe()
    {
        StreamConfig? c;
        string text;
        lock (_gate)
        {
            c = _cfg;
            if (c == null)
            {
                text = "stream: not started";
            }
            else
            {
                var br = c.BitrateKbps > 0 ? $"{c.BitrateKbps / 1000} Mbps"
                    : c.Resolution == 1080 ? "preset 15 Mbps" : c.Resolution == 720 ? "preset 10 Mbps" : "preset";
                text = $"stream {c.Resolution}p{c.Fps} {(c.Codec == VideoCodec.H265 ? "H.265" : "H.264")} ({br}"
                       + (LowQuality() ? ", low quality chosen by the user" : "")
                       + $") · received {LastMbps:0.0} Mbps {LastFps:0} fps · decoded {_decoded} · lost {LostPackets}"
                       + $" · reconnects {ReconnectAttempts}"
                       + (LastLossReason != null ? $" (last: {LastLossReason})" : "");
            }
        }
        return text;
    }

    // --- posting outside the lock ------------------------------------------

    // Runs on Flush, outside the lock.
    void Log(List<Action> posts, string tag, string msg)
    {
        posts.Add(() => _log(tag, msg));
    }

    void DiagLocked(List<Action> posts, string what)
    {
        var h = Diag;
        if (h != null)
        {
            posts.Add(() => h(what));
        }
    }

    /// <summary>
    /// Posts run in order. With a SynchronizationContext they run as one Post on that context,
    /// otherwise inline on the caller, after the lock is released in both cases.
    /// </summary>
    void Flush(List<Action> posts)
    {
        if (posts.Count == 0)
        {
            return;
        }
        var batch = posts.ToArray();
        posts.Clear();
        if (_sync != null)
        {
            _sync.Post(_ =>
            {
                foreach (var p in batch)
                {
                    try
                    {
                        p();
                    }
                    catch (Exception)
                    {
                        // A failing handler must not stop the others
                    }
                }
            }, null);
        }
        else
        {
            foreach (var p in batch)
            {
                try
                {
                    p();
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public VideoUnitHandler? Video { get; set; }

    /// <summary>
    /// The state of the stream as the UI shows it.
    /// </summary>
    public StreamState State { get; private set; } = StreamState.Idle;

    /// <summary>
    /// The stream is being set up again after a loss.
    /// </summary>
    public bool Reconnecting { get; private set; }

    /// <summary>
    /// Reason of the last console quit, otherwise <c>null</c>.
    /// </summary>
    public string? LastQuitReason { get; private set; }

    /// <summary>
    /// Set when the console cannot be reached any more and has to be paired again.
    /// <c>null</c> is the normal case.
    /// </summary>
    public ConsoleLost? LostConsole { get; private set; }

    /// <summary>
    /// A problem with the video that the user should see; <c>null</c> when everything is fine.
    /// </summary>
    public string? VideoProblem { get; private set; }

    /// <summary>
    /// The application reason the console reported, e.g. <c>0x80108b10</c>; otherwise <c>null</c>.
    /// </summary>
    public string? ConsoleReason { get; private set; }

    /// <summary>
    /// The console refused the connection with a reason that retrying does not fix.
    /// </summary>
    public bool RefusedForAccount => ConsoleReason is "0x80108b12" or "0x80108b13";

    /// <summary>
    /// Attempt number of the current reconnect.
    /// </summary>
    public int ReconnectAttempts { get; private set; }

    /// <summary>
    /// Why the last reconnect started; <c>null</c> if there was none.
    /// </summary>
    public string? LastLossReason { get; private set; }

    /// <summary>
    /// Raised on every change of <see cref="State"/>.
    /// </summary>
    public event Action<StreamState>? StateChanged;

    /// <summary>
    /// Raised on every change of <see cref="VideoProblem"/>, also back to <c>null</c>.
    /// </summary>
    public event Action<string?>? VideoProblemChanged;

    /// <summary>
    /// Raised once when a session is lost and the first reconnect begins.
    /// </summary>
    public event Action<string>? SessionLost;

    /// <summary>
    /// Diagnostic notes worth keeping.
    /// </summary>
    public event Action<string>? Diag;

    /// <summary>
    /// Every event of the running session.
    /// </summary>
    public event Action<SessionEvent>? Event;

    public long FramesReceived => Interlocked.Read(ref _framesReceived);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public long LostPackets => Interlocked.Read(ref _lostPackets);

    long _framesReceived;
    long _bytesReceived;
    long _lostPackets;
    (long t, long bytes, long pkts) _mark;
    long _decoded;

    public string VideoStatus { get; private set; } = "not started";
    public double LastMbps { get; private set; } = -1;
    public double LastFps { get; private set; } = -1;

    /// <summary>
    /// The console and address of the last start, to tell after Stop/Start whether it is
    /// the same console or another.
    /// </summary>
    public RegisteredConsole? LastConsole { get; private set; }
    public string? LastHost { get; private set; }

    /// <summary>
    /// The resolution and frame rate the user chose.
    /// </summary>
    public Func<(int res, int fps)> SavedQuality { get; set; } = () => (1080, 60);

    /// <summary>
    /// Whether the user chose low quality.
    /// </summary>
    public Func<bool> LowQuality { get; set; } = () => false;

    /// <summary>
    /// Runs an action after a delay unless the token was cancelled.
    /// </summary>
    public Action<long, System.Threading.CancellationToken, Action> After { get; set; }
        = (ms, ct, a) => System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(ms), ct).ContinueWith(t => { if (!t.IsCanceled) a(); }, System.Threading.Tasks.TaskScheduler.Default);

    /// <summary>
    /// Whether the stream should carry audio, read on every start.
    /// </summary>
    public Func<bool> WantAudio { get; set; } = () => false;
}
