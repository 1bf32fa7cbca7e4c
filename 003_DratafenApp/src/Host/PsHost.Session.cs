/*
 * Serves the bridge calls for the PlayStation link: reporting state, signing in, finding and
 * pairing a console, waking it, and connecting or disconnecting the stream, plus debug replay and
 * ping probes. Each call that needs the native core checks EnsureCore first and turns failures
 * into BridgeError codes. The live RemoteStream sits in _stream and is always copied out under
 * _gate before use. Connect creates it once through MakeStream and later connects reuse it. Pair
 * reads the tail of the core log that OnCoreLog counts, and page replies arrive through
 * OnPageMessage, which feeds decoder counts and completes ping waiters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Dratafen.Remote;

namespace Dratafen.App.Host;

// The PlayStation side: pairing, a session, and the video pipe to the page.
public sealed partial class PsHost
{
    /// <summary>
    /// The stream part is null when there is no stream or it is Idle. The first call may also
    /// initialise the core through EnsureCore.
    /// </summary>
    private JsonObject State()
    {
        bool avail = EnsureCore(out string why);
        RegisteredConsole? rc = PsStore.Console;
        RemoteStream? s;
        // Copied under the lock and used outside it, so a concurrent Dispose that nulls the field
        // cannot change the reference mid-read.
        lock (_gate) s = _stream;
        JsonObject? stream = null;
        if (s != null && s.State.Kind != StreamStateKind.Idle)
        {
            stream = new JsonObject
            {
                ["kind"] = KindName(s.State.Kind),
                ["line"] = StreamStateText.Line(s.State, rc != null),
                ["reason"] = s.State.Reason,
                ["problem"] = s.VideoProblem,
            };
        }
        return new JsonObject
        {
            ["available"] = avail,
            ["why"] = avail ? null : why,
            ["signedIn"] = PsStore.AccountId != null,
            ["console"] = rc == null ? null : new JsonObject
            {
                ["name"] = rc.Nickname, ["ps5"] = rc.Ps5, ["ip"] = rc.LastIp, ["mac"] = rc.ServerMacHex,
            },
            ["stream"] = stream,
        };
    }

    /// <summary>
    /// Any BridgeError passes through unchanged because of the filter. A cancelled window maps to
    /// "cancelled", a network auth failure to "network", and every other failure to "failed".
    /// </summary>
    private async Task<JsonNode?> SignIn()
    {
        if (!EnsureCore(out string why)) throw new BridgeError("unavailable", why);
        try
        {
            // The account id is stored only when the sign-in window completes. Any exception
            // leaves the previous value in place.
            PsStore.AccountId = await PsSignIn.Run(_win, _env).ConfigureAwait(true);
            return new JsonObject { ["ok"] = true };
        }
        catch (PsSignIn.Cancelled) { throw new BridgeError("cancelled"); }
        catch (PsnAuth.Failure f)
        {
            AppLog.Line($"ps sign-in failed: {f.Kind} {f.Message}");
            if (f.Kind == PsnAuth.FailureKind.Network)
                throw new BridgeError("network", "ما قدرنا نوصل لسوني. تأكد من الإنترنت وجرّب مرة ثانية");
            throw new BridgeError("failed", "ما اكتمل تسجيل الدخول في سوني. جرّب مرة ثانية");
        }
        catch (Exception e) when (e is not BridgeError)
        {
            AppLog.Line("ps sign-in failed: " + e.Message);
            throw new BridgeError("failed", "ما اكتمل تسجيل الدخول في سوني. جرّب مرة ثانية");
        }
    }

    // ---- find ----

    // Search for a console. Two paths run side by side and anything that answers joins the list:
    //   broadcast: the native SRCH on the broadcast targets.
    //   sweep:     SRCH to the typed address and the last known one, plus the sweep of the connected
    //              private subnets. This is what finds a console on another subnet.
    // It ends at the deadline, when the sweep is done, or once something was found and 1.5 s have passed.
    private async Task<JsonNode?> Find(JsonObject? m)
    {
        // A missing timeout means 6000 ms, and the value is clamped to 1000..30000. For example,
        // 500 becomes 1000 and 60000 becomes 30000.
        int timeoutMs = Math.Clamp(m?["timeoutMs"]?.GetValue<int>() ?? 6000, 1000, 30000);
        bool avail = EnsureCore(out string why);
        var found = new ConcurrentDictionary<string, JsonObject>();
        var sw = Stopwatch.StartNew();

        // Both paths call this, possibly at the same time, hence the concurrent dictionary. The
        // key is the lower-cased host id, or the address when there is no id. A console reported
        // as "ABC" by broadcast and "abc" by the sweep therefore merges into one entry.
        void Record(string addr, string name, bool ps5, HostState st, string? id, string via)
        {
            string key = string.IsNullOrEmpty(id) ? addr : id.ToLowerInvariant();
            var entry = new JsonObject
            {
                ["ip"] = addr, ["name"] = name ?? "", ["ps5"] = ps5,
                ["state"] = st == HostState.Ready ? "on" : "standby",
                ["id"] = id ?? "",
            };
            // Only the first sighting is logged. A later sighting replaces the entry only when it
            // reports Ready, so a standby report never overwrites an "on" one.
            if (found.TryAdd(key, entry))
                AppLog.Line($"ps find: {name} at {addr} ({st}) via {via} in {sw.ElapsedMilliseconds} ms");
            else if (st == HostState.Ready) found[key] = entry;  // keep the sharper icon when both paths saw it
        }

        // Broadcast discovery is optional. If the core is unavailable or the constructor throws,
        // disc stays null and only the sweep runs.
        ConsoleDiscovery? disc = null;
        if (avail)
        {
            try
            {
                disc = new ConsoleDiscovery(ConsoleDiscovery.BroadcastTargets(), 500u);
                disc.HostsChanged += list =>
                {
                    foreach (DiscoveredHost h in list)
                        Record(h.Addr, h.Name, h.Ps5, h.State, h.HostId, "broadcast");
                };
            }
            catch (Exception e) { AppLog.Line("ps find: discovery: " + e.Message); }
        }

        // Cancelled once polling ends, to stop the sweep. It is disposed in the outer finally.
        var cts = new CancellationTokenSource();
        try
        {
            var probe = new ConsoleProbe(200) { Log = l => AppLog.Line("ps find: " + l) };
            string? addr = m?["ip"]?.GetValue<string>();
            var targets = new List<string>();
            // A typed address counts only if it is IPv4. The last known address is added without
            // duplicating it. An empty list is passed as null.
            if (addr is { Length: > 0 } && ProbeTargets.IsIpv4(addr)) targets.Add(addr);
            string? last = PsStore.Console?.LastIp;
            if (last is not null && !targets.Contains(last)) targets.Add(last);

            Task<List<ProbedHost>> sweep = probe.FindAsync(targets.Count > 0 ? targets.ToArray() : null, true,
                h => Record(h.Addr, h.Name, h.Ps5, h.State, h.HostId, "sweep"), cts.Token);

            // Poll instead of hanging until the sweep's and the queries' private timeouts.
            try
            {
                // The loop ends at the timeout, when the sweep finishes, or when something was
                // found and 1500 ms have passed. A console found at 300 ms still leaves the other
                // path until 1500 ms to report. Each wait lasts at most 100 ms.
                while (sw.ElapsedMilliseconds < timeoutMs && !sweep.IsCompleted)
                {
                    if (!found.IsEmpty && sw.ElapsedMilliseconds >= 1500) break;
                    await Task.WhenAny(sweep, Task.Delay(100)).ConfigureAwait(true);
                }
            }
            finally
            {
                // Discovery is disposed on a worker without being awaited, so the reply does not
                // wait for it.
                probe.Stop();
                cts.Cancel();
                if (disc is not null) _ = Task.Run(disc.Dispose);
            }
            // Cancellation or any fault from the sweep is swallowed, so whatever was gathered is
            // still returned.
            try { await sweep.ConfigureAwait(true); } catch { }

            AppLog.Line($"ps find: {found.Count} console(s) in {sw.ElapsedMilliseconds} ms");
            var arr = new JsonArray();
            // A JsonNode can have only one parent, so clones are added rather than the
            // dictionary's own objects.
            foreach (JsonObject o in found.Values) arr.Add(o.DeepClone());
            return new JsonObject { ["consoles"] = arr, ["ms"] = sw.ElapsedMilliseconds };
        }
        finally { cts.Dispose(); }
    }

    // ---- pairing ----

    // Register over the console's regist port with the PIN the console shows, through the native chiaki-ng
    // implementation.
    private async Task<JsonNode?> Pair(JsonObject? m)
    {
        string ip = m?["ip"]?.GetValue<string>() ?? "";
        // A missing ps5 flag means a PS5.
        bool ps5 = m?["ps5"]?.GetValue<bool>() ?? true;
        if (!ProbeTargets.IsIpv4(ip))
            throw new BridgeError("not_reachable", "العنوان لازم يكون أرقام مثل 192.168.1.20");
        // Pairing needs the account id: the console's rp_regist_key is derived from it.
        byte[] account = PsStore.AccountId ?? throw new BridgeError("no_account", "سجّل دخول حساب سوني أول");
        // ParsePin returns null for anything it rejects, which becomes wrong_pin. Address, account
        // and PIN are all validated before the core is touched.
        uint pin = ConsoleRegistration.ParsePin(m?["pin"]?.ToString() ?? "")
            ?? throw new BridgeError("wrong_pin", "الرقم لازم يكون 8 أرقام");
        if (!EnsureCore(out string why)) throw new BridgeError("unavailable", why);

        AppLog.Line($"ps pair: start {ip} ps5={ps5}");
        // Identify the address up front so a pairing that times out can say whether something is there at all.
        Task<ProbedHost?> probeTask = Task.Run(() => new ConsoleProbe(200)
        {
            Log = l => AppLog.Line("ps pair: " + l),
        }.Probe(ip, 3, 1500));
        // The mark is taken before registration starts, so the later difference counts the core
        // lines logged during this attempt.
        long mark = Interlocked.Read(ref _coreLineCount);
        RegistrationResult r;
        // Registration is bounded to 45 seconds by the token.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
            r = await ConsoleRegistration.RunAsync(ip, ps5, account, pin, false, cts.Token).ConfigureAwait(true);

        // The probe result only shapes the log line, the nickname fallback and the unreachable
        // fallback.
        ProbedHost? p = await probeTask.ConfigureAwait(true);
        AppLog.Line($"ps pair: {r.Outcome}; {ip} {(p == null ? "did not answer SRCH" : $"answers ({p.HostType}, {p.State})")}");
        if (r.Outcome == RegistrationOutcome.Success && r.Console is {} rc)
        {
            // The nickname comes from the console's own name, then the name the probe heard, and
            // finally "PlayStation".
            string nick = rc.Nickname.Length > 0 ? rc.Nickname : (p?.Name is { Length: > 0 } n ? n : "PlayStation");
            // LastIp is the address that worked now.
            PsStore.Console = rc with { LastIp = ip, Nickname = nick };
            AppLog.Line("ps pair: success " + nick);
            return new JsonObject { ["ok"] = true, ["name"] = nick };
        }
        // A server error is reported as unreachable directly, without reading the log.
        if (r.Outcome == RegistrationOutcome.ServerError) throw PsLinkProblem.Error(PsLinkProblem.Kind.Unreachable);

        // The native registration's own log says what the console answered with. Take the lines of this attempt.
        string[] all = _coreLines.ToArray();
        // The count is capped by the queue length because the queue keeps at most 400 lines. With
        // a mark of 1000 and a count of 1010 now, the last 10 lines are taken. At a count of 1520,
        // all 400 are taken.
        int n2 = (int)Math.Min(all.Length, Interlocked.Read(ref _coreLineCount) - mark);
        // all[^n2..] is the last n2 lines of the snapshot.
        PsLinkProblem.Kind kind = PsLinkProblem.FromRegistLog(all[^n2..]);
        // A bare timeout with nothing answering is a network problem, not a rejected pin.
        if (kind == PsLinkProblem.Kind.Unknown && p == null) kind = PsLinkProblem.Kind.Unreachable;
        throw PsLinkProblem.Error(kind);
    }

    // ---- wake ----

    // Wake the paired console at its last known address.
    private Task<JsonNode?> Wake()
    {
        // Needs a paired console with a known address. The call returns as soon as the wake is
        // sent, without confirming the console woke.
        RegisteredConsole rc = PsStore.Console ?? throw new BridgeError("no_console");
        if (!EnsureCore(out string why)) throw new BridgeError("unavailable", why);
        string ip = rc.LastIp ?? throw new BridgeError("no_console");
        ConsoleDiscovery.Wakeup(ip, rc.RpRegistKey, rc.Ps5);
        AppLog.Line("ps: wake sent to " + rc.Nickname + " at " + ip);
        return Task.FromResult<JsonNode?>(new JsonObject { ["ok"] = true });
    }

    // ---- stream ----

    private RemoteStream MakeStream()
    {
        // The property callbacks read PsStore, _quality and prefs each time they run, so changes
        // made after the stream is created are still seen. Stream events are posted to the UI
        // dispatcher's context.
        var s = new RemoteStream(
            (tag, line) => AppLog.Line("ps " + tag + ": " + line),
            new DispatcherSynchronizationContext(_ui), null, true)
        {
            SavedConsole = () => PsStore.Console,
            AccountId = () => PsStore.AccountId,
            SaveConsole = c => PsStore.Console = c,
            SavedQuality = () => _quality,
            LowQuality = () => _prefs.Get("ps_low") is JsonValue v && v.TryGetValue(out bool b) && b,
            WantAudio = () => true,
            Video = _pipe.OnVideoUnit,
        };
        // Each session the stream creates sends its audio header and packets straight to the pipe.
        s.MakeSession = (cfg, onEvent, onVideo) => new RemoteSession(
            cfg, onEvent, onVideo,
            _pipe.OnAudioHeader,
            _pipe.OnAudio);

        s.StateChanged += st =>
        {
            // Resets the pipe the same way a decoder error does, before the new connection's video
            // arrives.
            if (st.Kind == StreamStateKind.Connecting) _pipe.ResetForKey();
            _bridge.Emit("ps.state", new JsonObject
            {
                ["kind"] = KindName(st.Kind),
                ["line"] = StreamStateText.Line(st, PsStore.Console != null),
                ["reason"] = st.Reason,
                ["problem"] = s.VideoProblem,
                ["pinIncorrect"] = st.PinIncorrect,
                ["refusal"] = s.RefusedForAccount && st.Kind != StreamStateKind.NeedsLoginPin ? "account" : null,
            });
            // ps.lost is reported as "refused" when the console refused, and as "not_found"
            // otherwise.
            if (s.LostConsole is { } lost)
                _bridge.Emit("ps.lost", new JsonObject { ["why"] = lost == ConsoleLost.Refused ? "refused" : "not_found" });
            // Put the failure into the error log the user can send, so what happened can be reconstructed
            // without asking. Only the terminal outcomes, so a normal reconnect loop does not spam it.
            if (st.Kind == StreamStateKind.NotStarted
                || (st.Kind == StreamStateKind.Reconnecting && st.Attempt <= 1)
                || (st.Kind == StreamStateKind.Ended && st.Error))
                _ = Task.Run(async () =>
                {
                    // Give the logs a moment to land first.
                    await Task.Delay(1500).ConfigureAwait(false);
                    // Runs off the UI thread, after the delay.
                    await _bridge.SendLog($"ps link: {KindName(st.Kind)} {st.Reason}", "play", null, true);
                });
        };
        // A video-problem change resends ps.state without the pin and refusal fields, and always
        // passes true for the paired-console flag.
        s.VideoProblemChanged += p => _bridge.Emit("ps.state", new JsonObject
        {
            ["kind"] = KindName(s.State.Kind),
            ["line"] = StreamStateText.Line(s.State, true),
            ["reason"] = s.State.Reason, ["problem"] = p,
        });
        // Sends a sub.clear message to the page's TV view. Any failure there is ignored.
        s.SessionLost += _ => { try { _win.UiPage?.SendTv("{\"type\":\"sub.clear\"}"); } catch { } };
        s.Diag += d => AppLog.Line("ps diag: " + d);
        return s;
    }

    private JsonNode? Connect(JsonObject a)
    {
        if (!EnsureCore(out string why)) throw new BridgeError("unavailable", why);
        byte[] account = PsStore.AccountId ?? throw new BridgeError("no_account");
        RegisteredConsole rc = PsStore.Console ?? throw new BridgeError("no_console");
        if (string.IsNullOrEmpty(rc.LastIp)) throw new BridgeError("no_console");
        // Resolution and frame rate come from the message, then from prefs, and default to 1080
        // and 60.
        int res = a["res"] is { } rn ? rn.GetValue<int>()
            : _prefs.Get("ps_res") is JsonValue rv && rv.TryGetValue(out int ri) ? ri : 1080;
        int fps = a["fps"] is { } fn ? fn.GetValue<int>()
            : _prefs.Get("ps_fps") is JsonValue fv && fv.TryGetValue(out int fi) ? fi : 60;
        // Values outside the allowed sets fall back, so 480 becomes 1080 and 120 fps becomes 60.
        _quality = (res is 360 or 540 or 720 or 1080 ? res : 1080, fps is 30 or 60 ? fps : 60);
        _pipe.Attach();

        RemoteStream s;
        // The stream is created once under the lock. Later connects call Start on the same
        // instance.
        lock (_gate) s = _stream ??= MakeStream();
        s.Start(rc, rc.LastIp!, account);
        _pad.Start();
        AppLog.Line($"ps: connect {rc.Nickname} at {rc.LastIp} {_quality.Max}p{_quality.Fps}, sound on");
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>
    /// Stops the stream but keeps _stream, so the next Connect reuses it. Only Dispose clears the
    /// field.
    /// </summary>
    public void Disconnect()
    {
        RemoteStream? s;
        lock (_gate) s = _stream;
        if (s == null) return;
        s.StopForGood();
        _pad.Stop();
        _pipe.PostText("{\"type\":\"ps.end\"}");        // page drops the PS key so d-pad again means page controls
        AppLog.Line("ps: " + s.Describe());
        // Tie off the connect -> disconnect pair in the error log.
        AppLog.Line("ps: disconnected");
    }

    /// <summary>
    /// Returns true when the message was one of the PlayStation page messages handled here.
    /// </summary>
    public bool OnPageMessage(JsonObject m)
    {
        switch (m["type"]?.GetValue<string>())
        {
            case "ps.decoded":
                // The decoded count reaches the stream only when it is an integer. The stats are
                // stored either way, for DebugFeed to report.
                if (m["count"] is JsonValue jv && jv.TryGetValue(out long n))
                {
                    RemoteStream? s2;
                    lock (_gate) s2 = _stream;
                    s2?.NoteDecoded(n);
                }
                _pageStats = (JsonObject)m.DeepClone();
                return true;
            case "ps.pong":
                // Only a ping still waiting in _pings is completed. A repeated pong for the same
                // id finds nothing.
                if (m["pid"] is JsonValue jp && jp.TryGetValue(out int pid)
                    && _pings.TryRemove(pid, out var pp)) pp.Done.TrySetResult(true);
                return true;
            case "ps.log":
                AppLog.Line("ps page: " + m["text"]);
                return true;
        }
        return false;
    }

    /// <summary>
    /// The field is cleared under the lock so later handlers see no stream. Errors from disposing
    /// the stream are swallowed.
    /// </summary>
    public void Dispose()
    {
        RemoteStream? s;
        lock (_gate) { s = _stream; _stream = null; }
        try { s?.Dispose(); } catch { }
        _pad.Dispose();
    }

    // Last page->host decoder stats, surfaced on the next debug.psFeed result.
    private JsonObject? _pageStats;

    // Replay recorded h265 access units and Opus packets through the pipe's own callbacks, paced to the
    // frame rate, and report what reached the page.
    private async Task<JsonNode?> DebugFeed(JsonObject m)
    {
        // Units and audio packets arrive as base64 strings.
        static byte[] B(JsonNode n) => Convert.FromBase64String(n.GetValue<string>());
        var list = new List<byte[]>();
        if (m["units"] is JsonArray arr) foreach (JsonNode n in arr) list.Add(B(n));
        var audio = new List<byte[]>();
        if (m["audio"] is JsonArray audioArray) foreach (JsonNode n in audioArray) audio.Add(B(n));
        int fps = m["fps"]?.GetValue<int>() ?? 60;
        int audioMs = m["audioMs"]?.GetValue<int>() ?? 20;
        _pipe.Attach();
        _pipe.ResetForKey();
        // The frame size is always computed at 48000 Hz, whatever audioRate says. At 20 ms that
        // gives 48000 * 20 / 1000 = 960.
        if (audio.Count > 0)
            _pipe.OnAudioHeader(m["audioChannels"]?.GetValue<int>() ?? 2, m["audioRate"]?.GetValue<int>() ?? 48000,
                48000 * audioMs / 1000);
        (long c0, long a0) = (_pipe.Chunks, _pipe.AudioPackets);

        // Both loops share one stopwatch. Video unit i is due at i * 1000 / fps ms, so at 60 fps
        // unit 3 is due at 50 ms. Audio packet i is due at i * audioMs.
        var sw = Stopwatch.StartNew();
        Task videoTask = Task.Run(() =>
        {
            for (int i = 0; i < list.Count; i++)
            {
                Until(sw, i * 1000.0 / fps);
                var info = new VideoUnitInfo(PsVideoPipe.CoreNowUs(), (uint)i, 0, false, false, VideoCodec.H265, false);
                _pipe.OnVideoUnit(list[i], info);
            }
        });
        Task audioTask = Task.Run(() =>
        {
            for (int i = 0; i < audio.Count; i++)
            {
                Until(sw, (double)i * audioMs);
                _pipe.OnAudio(audio[i]);
            }
        });
        await Task.WhenAll(videoTask, audioTask).ConfigureAwait(false);
        // A fixed beat, long enough for the last chunk to reach the page.
        await Task.Delay(500).ConfigureAwait(false);
        // Chunk and audio counts are differences from the values taken before the replay, so
        // earlier traffic is not counted.
        return new JsonObject
        {
            ["units"] = list.Count,
            ["chunks"] = _pipe.Chunks - c0,
            ["audio"] = _pipe.AudioPackets - a0,
            ["codec"] = _pipe.Codec,
            ["ms"] = sw.ElapsedMilliseconds,
            ["page"] = _pageStats?.DeepClone(),
        };
    }

    /// <summary>
    /// Sleeps 1 ms at a time while more than 17 ms remain, then spins up to the target. It returns
    /// at once if the target has already passed.
    /// </summary>
    private static void Until(Stopwatch sw, double ms)
    {
        while (true)
        {
            double w = ms - sw.Elapsed.TotalMilliseconds;
            if (w <= 0) return;
            if (w > 17) Thread.Sleep(1); else Thread.SpinWait(100);
        }
    }

    // ---- pipe round trip (debug only) ----

    // Send ps.ping over the real message pipe, await the page's ps.pong reply.
    // Sequential calls measure the page's round-trip latency.
    private async Task<JsonNode?> DebugPing(JsonObject m)
    {
        // The count defaults to 50 and is clamped to 1..500.
        int n = Math.Clamp(m["n"]?.GetValue<int>() ?? 50, 1, 500);
        var rtts = new List<double>();
        for (int i = 0; i < n; i++)
        {
            int id = Interlocked.Increment(ref _pingId);
            // Asynchronous continuations keep the TrySetResult in OnPageMessage from running this
            // loop inline on the caller's thread.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            long t0 = Stopwatch.GetTimestamp();
            _pings[id] = (tcs, t0);
            await Task.Run(() => _pipe.PostText($"{{\"type\":\"ps.ping\",\"pid\":{id}}}")).ConfigureAwait(false);
            // A ping not answered within 1000 ms is left out, so the reported n counts only
            // answered pings.
            if (await Task.WhenAny(tcs.Task, Task.Delay(1000)).ConfigureAwait(false) == tcs.Task)
                rtts.Add(Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
            await Task.Delay(15).ConfigureAwait(false);
        }
        rtts.Sort();
        // Nearest-rank percentile over the sorted times: with 50 samples, p95 takes index 47. It
        // returns -1 when there are none.
        double P(double q) => rtts.Count == 0 ? -1 : rtts[Math.Min(rtts.Count - 1, (int)(q * rtts.Count))];
        return new JsonObject
        {
            ["n"] = rtts.Count, ["p50"] = P(0.5), ["p95"] = P(0.95),
            ["max"] = rtts.Count == 0 ? -1 : rtts[^1],
        };
    }
}
