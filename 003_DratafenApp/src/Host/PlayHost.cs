/*
 * Runs a subtitle-translation play session for the web panel, which reaches it through bridge
 * messages. "play.start" checks the source and text reader, stops any running session, then builds
 * an EngineRun (a TranslationEngine with its events wired back to the bridge) and starts it under
 * a lock; "play.update" and "play.stop" act on that same run. Picture() picks the page by the
 * current _source, and that page serves as the frame source, the subtitle sink and the page
 * cleared on stop. Xbox page status messages are remembered so they can be sent again or
 * forgotten, and an elevated PowerShell run can add the English text-reader capability.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;
using Dratafen.Engine;

namespace Dratafen.App.Host
{
    // Playing. "play.start" puts the overlay on.
    // args.source "capture" reads the emulator window (PC), "xbox"
    // reads the Xbox page.
    public sealed class PlayHost
    {
        /// <summary>
        /// Guards _run, _tv, _source and _args between bridge handlers, which may arrive on
        /// different threads.
        /// </summary>
        private readonly object _gate = new object();
        private readonly MainWindow _win;
        private readonly Bridge _bridge;
        private readonly Api _api;
        private readonly Prefs _prefs;
        private WinOcr _ocrObj;
        private WinOcr _ocr2Obj;
        /// <summary>
        /// Two reader objects are built lazily on first use, one per reader slot handed to the
        /// engine, and are dropped after an install so the next use builds fresh ones.
        /// </summary>
        private WinOcr Ocr => _ocrObj ?? (_ocrObj = new WinOcr());
        private WinOcr Ocr2 => _ocr2Obj ?? (_ocr2Obj = new WinOcr());
        private PageTvSink _tv;
        private IEngineRun _run;
        private string _source = "";
        private JsonObject _args = new JsonObject();

        // The on-the-device translator, started a little after launch.
        public QuickSidecar Quick { get; } = new QuickSidecar();

        public PlayHost(MainWindow win, Bridge bridge, Api api, Prefs prefs)
        {
            _win = win; _bridge = bridge; _api = api; _prefs = prefs;
            bridge.On("play.start", Start);
            bridge.On("play.stop", _ => { StopNow(); return System.Threading.Tasks.Task.FromResult<JsonNode>(null); });
            bridge.On("play.update", a => { Update(a); return System.Threading.Tasks.Task.FromResult<JsonNode>(null); });
            bridge.SetupLine += line =>
            {
                // The run is copied under the lock and used outside it, so a concurrent StopNow
                // cannot null it mid-call.
                IEngineRun r; lock (_gate) r = _run;
                r?.SetupLine(line);
            };
            bridge.On("play.report", async a =>
            {
                IEngineRun r; lock (_gate) r = _run;
                // With no running session the report answers ok=false without calling the engine.
                bool ok = r != null && await r.Report(a["note"]?.GetValue<string>());
                return new JsonObject { ["ok"] = ok };
            });
            bridge.On("ocr.state", _ =>
                System.Threading.Tasks.Task.FromResult<JsonNode>(new JsonObject
                {
                    ["ready"] = Ocr.Ready,
                    ["language"] = Ocr.Language,
                    ["installed"] = WinOcr.InstalledLanguages,
                }));
            // The normal beat start at once; the AI's model is no hurry.
            _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(
                _ => Quick.Start());
            bridge.On("quick.state", _ =>
                System.Threading.Tasks.Task.FromResult<JsonNode>(new JsonObject
                {
                    ["state"] = Quick.State,
                }));
            bridge.On("ocr.install", async _ =>
            {
                var r = await InstallEnglishOcr();
                // Clearing both fields makes the next Ocr or Ocr2 access construct a new reader
                // that can see the newly installed language.
                _ocrObj = null; _ocr2Obj = null;  // try the new language next time
                return r;
            });
            // The debug handlers are registered only when DRATAFEN_CDP_PORT is set and non-empty.
            if (Environment.GetEnvironmentVariable("DRATAFEN_CDP_PORT") is { Length: > 0 })
            bridge.On("debug.speedLog", _ =>
                System.Threading.Tasks.Task.FromResult<JsonNode>(
                    new JsonObject { ["text"] = AppLog.SpeedText() }));
            // The same check is repeated because each `if` guards only the single registration
            // under it.
            if (Environment.GetEnvironmentVariable("DRATAFEN_CDP_PORT") is { Length: > 0 })
            bridge.On("debug.grabOcr", async a =>
            {
                // Grab the overlay area and read it, as if a line was showing.
                _source = a["source"]?.GetValue<string>() ?? "capture";
                // _source was just set from the arguments, so Picture() returns the Xbox page for
                // "xbox" and the main page otherwise; the new value stays for later Picture()
                // calls.
                var page = Picture()
                    ?? throw new BridgeError("no_page");
                // TickCount64 gives milliseconds, so grabMs and ocrMs below are the grab time and
                // the read time measured separately.
                long t0 = Environment.TickCount64;
                var g = await page.Grab(
                    a["x"]?.GetValue<double>() ?? Box.Default.X,
                    a["y"]?.GetValue<double>() ?? Box.Default.Y,
                    a["w"]?.GetValue<double>() ?? Box.Default.W,
                    a["h"]?.GetValue<double>() ?? Box.Default.H, 1.0, System.Threading.CancellationToken.None)
                    ?? throw new BridgeError("no_picture");
                long t1 = Environment.TickCount64;
                // mode is passed through as null when the argument is missing.
                var lines = await Ocr.Read(g.Bgra, g.Width, g.Height,
                    mode: a["mode"]?.GetValue<int>());
                // Bgr32 with a stride of Width*4 treats each 4-byte BGRA pixel as BGR plus an
                // ignored byte, so the saved PNG has no transparency.
                if (a["save"]?.GetValue<bool>() ?? false)
                {
                    // The grab as a picture file, to compare the passes.
                    var bmp = BitmapSource.Create(g.Width, g.Height, 96, 96,
                        System.Windows.Media.PixelFormats.Bgr32, null,
                        g.Bgra, g.Width * 4);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    using var f = File.Create(Paths.File("grab.png"));
                    enc.Save(f);
                }
                return new JsonObject
                {
                    ["w"] = g.Width, ["h"] = g.Height,
                    ["grabMs"] = t1 - t0, ["ocrMs"] = Environment.TickCount64 - t1,
                    ["text"] = string.Join(" | ", lines.Select(l => l.Text)),
                    ["ocr"] = Ocr.Language,
                };
            });
        }

        // The page the words read from and whose borders the zone is in:
        // the game window while capturing, the Xbox page otherwise.
        private PageLink Picture() => _source == "xbox"
            ? _win.XboxPage : _win.UiPage;

        private System.Threading.Tasks.Task<JsonNode> Start(JsonObject a)
        {
            // Missing arguments default to the capture source and the "generic" game.
            var source = a["source"]?.GetValue<string>() ?? "capture";
            var gameId = a["gameId"]?.GetValue<string>() ?? "generic";
            // Both checks run before StopNow, so a refused start leaves any current session
            // playing.
            if (source == "xbox" && _win.XboxPage == null)
                throw new BridgeError("no_source", "the Xbox page is not open");
            if (!Ocr.Ready) throw new BridgeError("no_ocr", "no English text reader on this PC");
            StopNow();
            lock (_gate)
            {
                _source = source;
                // The stored copy is cloned because a JsonNode can belong to only one parent; the
                // run itself receives `a`.
                _args = (JsonObject)a.DeepClone();
                _tv = new PageTvSink(Picture);
                _run = CreateRun(gameId, a);
                AppLog.Line($"play start: {source} game={gameId} ocr={Ocr.Language}");
                // Start runs inside the lock, so a StopNow racing in finds the run started, stops
                // it, and tells the panel after this running event.
                _run.Start();
                _bridge.Emit("play.state", new JsonObject { ["running"] = true, ["source"] = source });
            }
            return System.Threading.Tasks.Task.FromResult<JsonNode>(new JsonObject { ["ok"] = true });
        }

        // Change the settings from the panel while playing: the zone
        // moves the grab box, the style moves the next subtitle.
        private void Update(JsonObject a)
        {
            lock (_gate)
            {
                // A shallow merge: each top-level key replaces the stored one whole, so a new
                // "style" object replaces the old style entirely rather than merging its fields.
                foreach (var kv in a) _args[kv.Key] = kv.Value?.DeepClone();
                _run?.Update(a);
            }
        }

        // Also called when the page this was playing from goes away.
        public void StopNow()
        {
            IEngineRun r;
            // Taking and clearing _run in one locked step makes a second StopNow return early, so
            // the cleanup and the "running: false" event happen once per run.
            lock (_gate) { r = _run; _run = null; }
            if (r == null) return;
            // A failing Stop is only logged, so the overlay is still cleared and the panel still
            // told.
            try { r.Stop(); } catch (Exception ex) { AppLog.Line("play stop: " + ex.Message); }
            _tv?.Detach();
            // Clearing the shown subtitle is best-effort; a missing page or a send error is
            // ignored.
            try { Picture()?.SendTv("{\"type\":\"sub.clear\"}"); } catch { }
            AppLog.Line("play stopped");
            _bridge.Emit("play.state", new JsonObject { ["running"] = false });
        }

        public void OnXboxMessage(string type, JsonObject m)
        {
            // Only "xbox.probe" messages with an object payload are handled; everything else is
            // dropped silently.
            if (type != "xbox.probe" || m["msg"] is not JsonObject msg) return;
            var t = msg["type"]?.GetValue<string>();
            if (t == "status")
            {
                var st = msg["state"]?.GetValue<string>() ?? "";
                // Status is emitted only on change, so repeated reports of the same state do not
                // flood the panel.
                if (st != _lastXboxState)
                {
                    _lastXboxState = st;
                    _lastXboxMsg = msg["msg"]?.DeepClone();
                    AppLog.Line("xbox: " + st);
                    _bridge.Emit("xbox.state", new JsonObject
                    {
                        ["page"] = st,
                        ["msg"] = msg["msg"]?.DeepClone(),
                    });
                }
            }
            else if (t == "event")
                AppLog.Line("xbox event: " + msg["event"]?.ToJsonString());
        }
        private string _lastXboxState = "";
        private JsonNode _lastXboxMsg;

        // The last page state sent again, for a screen that missed it.
        public void ReEmitXboxState()
        {
            // Nothing has been seen yet, or ForgetXboxState cleared it, so there is nothing to
            // resend.
            if (_lastXboxState.Length == 0) return;
            AppLog.Line("xbox: state again for the screen: " + _lastXboxState);
            _bridge.Emit("xbox.state", new JsonObject
            {
                ["page"] = _lastXboxState,
                ["msg"] = _lastXboxMsg?.DeepClone(),
            });
        }
        // A fresh visit of the page: the next "here it is" is news again.
        public void ForgetXboxState()
        {
            // With the state blank, the next status is different from it and is emitted even if it
            // repeats the old value.
            _lastXboxState = "";
            _lastXboxMsg = null;
        }

        private static async System.Threading.Tasks.Task<JsonNode> InstallEnglishOcr()
        {
            // Verb "runas" with UseShellExecute asks Windows for elevation, since adding a Windows
            // capability needs administrator rights.
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -Command \"" +
                "Get-WindowsCapability -Online | Where-Object { " +
                "$_.Name -like 'Language.OCR*en-US*' } | " +
                "Add-WindowsCapability -Online\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            try
            {
                using var p = Process.Start(psi)
                    ?? throw new BridgeError("install_failed");
                await p.WaitForExitAsync();
                AppLog.Line($"ocr install exit {p.ExitCode}");
                return new JsonObject
                {
                    ["exit"] = p.ExitCode,
                    ["installed"] = WinOcr.InstalledLanguages,
                };
            }
            catch (System.ComponentModel.Win32Exception)
            {
                throw new BridgeError("cancelled");
            }
        }

        // The engine's sides bound to the PC page, for the game the user picked.
        private IEngineRun CreateRun(string gameId, JsonObject args)
        {
            // DRATAFEN_FAKE_SERVER_MS puts a stand-in in place of the server, in debug runs only.
            IServer server = Environment.GetEnvironmentVariable("DRATAFEN_CDP_PORT") is { Length: > 0 } &&
                int.TryParse(Environment.GetEnvironmentVariable("DRATAFEN_FAKE_SERVER_MS"), out int ms)
                ? new StandInServer(ms) : new ApiServer(_api);
            // Both server choices are passed in as IServer, so EngineRun is the same either way.
            return new EngineRun(this, gameId, args, server);
        }

        // The translation engine wired to the bridge, one per play session.
        private sealed class EngineRun : IEngineRun
        {
            private readonly PlayHost _host;
            private readonly string _gameId;
            private readonly TranslationEngine _engine;
            private readonly PageTvSink _tv;
            private readonly IFrameSource _source;
            private JsonObject _args;
            private CatPipeline.ShownLine _last;

            public EngineRun(PlayHost host, string gameId, JsonObject args, IServer server)
            {
                _host = host;
                _gameId = gameId;
                _args = args;
                // The sink is the one Start created just before CreateRun, shared so StopNow can
                // detach it.
                _tv = host._tv;
                _source = new PageFrameSource(host.Picture);
                // A quick translator whose state is "failed" is not given to the engine at all.
                var quick = host.Quick.State == "failed" ? null : host.Quick;
                _engine = new TranslationEngine(server, new FileStore(), _tv, new SystemClock(),
                    new AppLogger(), quick, Paths.Version, $"Windows {Environment.OSVersion.Version} PC");
                // Upload stays on unless the saved "diag_upload" is a real JSON boolean false:
                // missing gives true, true gives true, false gives false, and a string "false"
                // fails TryGetValue and gives true.
                _engine.DiagUpload = !(host._prefs.Get("diag_upload") is JsonValue dv && dv.TryGetValue<bool>(out var du)) || du;

                _engine.Shown += l =>
                {
                    // Lines with an empty Id do not replace _last, so the Timed handler still
                    // reports the last real line; the event then carries last = null.
                    _last = l.Id.Length == 0 ? _last : l;
                    _host._bridge.Emit("play.state", new JsonObject
                    {
                        ["running"] = true,
                        ["translating"] = true,
                        ["last"] = l.Id.Length == 0 ? null : new JsonObject
                        {
                            ["src"] = l.Src,
                            ["ar"] = l.Ar,
                            ["provisional"] = l.Provisional,
                        },
                    });
                };
                _engine.Timed += t =>
                {
                    // Timings are paired with the line last shown, not with one carried by the
                    // timing itself; before any line it sends null src and ar.
                    var l = _last;
                    _host._bridge.Emit("play.line", new JsonObject
                    {
                        ["src"] = l?.Src, ["ar"] = l?.Ar,
                        ["ms"] = t.Ms, ["via"] = t.Source.ToString(),
                    });
                };
                _engine.Error += e =>
                {
                    AppLog.Line("engine: " + e);
                    // Only these four error codes reach the panel; "unauthorized" is the one
                    // marked as not elsewhere.
                    if (e == "payment_required") _host._bridge.Emit("minutes.out", null);
                    else if (e == "signed_in_elsewhere" || e == "unauthorized" ||
                             e == "playing_elsewhere")
                        _host._bridge.Emit("session.expired", new JsonObject
                        {
                            ["elsewhere"] = e != "unauthorized",
                            ["reason"] = e,
                        });
                };
                _engine.RunningChanged += on =>
                {
                    // Translating off turns the button off everywhere; it follows
                    // the panel's play state.
                    _host._bridge.Emit("play.state", new JsonObject
                    {
                        ["running"] = on,
                        ["translating"] = on,
                        ["quick"] = quick != null,
                    });
                };
            }

            public void Start()
            {
                // With first set, Apply skips the zone, which instead becomes the starting box
                // below, falling back to Box.Default when incomplete.
                Apply(_args, first: true);
                var box = ZoneOf(_args) ?? Box.Default;
                _engine.Start(_gameId, box, _source,
                    new WinOcrReader(_host.Ocr), new WinOcrReader(_host.Ocr2));
                _engine.SetupLog.Add("play", TranslationEngine.ZoneLine("zone", box));
                AppLog.Line("engine started: " + _gameId + ", quick " + _host.Quick.State);
            }

            /// <summary>
            /// The slice drops the first seven characters, the length of "[play] "; a line shorter
            /// than that throws.
            /// </summary>
            public void SetupLine(string line) => _engine.SetupLog.Add("play", line["[play] ".Length..]);

            public System.Threading.Tasks.Task<bool> Report(string note) => _engine.ReportCurrent(note);

            public void Update(JsonObject args)
            {
                // Merge so Stop sees the latest style/zone. TranslationEngine moves
                // its own grab box on SetBox, so we don't need to push it anywhere.
                foreach (var kv in args) _args[kv.Key] = kv.Value?.DeepClone();
                // Only the new keys are applied, while the merged _args keep the full state for
                // the next Start.
                Apply(args, first: false);
            }

            private void Apply(JsonObject a, bool first)
            {
                // A new zone moves the grab box; the first one goes to Start.
                if (!first && ZoneOf(a) is { } zone) _engine.SetBox(zone);

                // An empty style object changes nothing; any field it lacks goes through as null.
                if (a["style"] is JsonObject s && s.Count > 0)
                    _engine.UpdateStyle(new TvStyle
                    {
                        SizeScale = s["size_scale"]?.GetValue<double>(),
                        BgOpacity = s["bg_opacity"]?.GetValue<double>(),
                        Font = s["font"]?.GetValue<string>(),
                        TextColor = s["text_color"]?.GetValue<string>(),
                        // "cover" is the only placement; the rest name where it goes.
                        Position = "cover",
                    });
                // The filter changes only when "on" is present.
                if (a["filter"] is JsonObject f && f["on"] is JsonValue on)
                    _engine.UpdateFilter(on.GetValue<bool>());

                if (a["secondBox"] is JsonObject sb)
                {
                    // Settings are per game: loaded from the store, overwritten only by the fields
                    // present, saved back, then given to the engine, so a partial update keeps the
                    // other saved values.
                    var settings = SecondBoxSettings.Load(new FileStore(), _gameId);
                    if (sb["on"] is JsonValue onv) settings.On = onv.GetValue<bool>();
                    if (ZoneOf(sb) is { } zone2) settings.Box = zone2;
                    if (sb["size_scale"] is JsonValue szv) settings.SizeScale = szv.GetValue<double>();
                    if (sb["opacity"] is JsonValue opv)
                    {
                        settings.Opacity = opv.GetValue<double>();
                        // Marks the opacity as picked by the user, apart from any default.
                        settings.OpacityChosen = true;
                    }
                    settings.Save(new FileStore(), _gameId);
                    _engine.UpdateSecondBox(settings);
                }
            }

            // JSON → Box. Null if any corner or size is missing.
            private static Box? ZoneOf(JsonObject a, string key = "zone")
            {
                // A null or missing key gives null, and GetValue throws if a value is not a
                // number.
                if (a[key] is not JsonObject z || z["x"] == null || z["y"] == null
                    || z["w"] == null || z["h"] == null) return null;
                return new Box(
                    z["x"]!.GetValue<double>(), z["y"]!.GetValue<double>(),
                    z["w"]!.GetValue<double>(), z["h"]!.GetValue<double>()).Clamped();
            }

            public void Stop()
            {
                // The speed header is logged before Stop so it reflects the session just ended;
                // Dispose comes last, after the server is told play stopped.
                AppLog.SpeedLine(_engine.SpeedLogHeader());
                _engine.Stop();
                _engine.Server.PlayStop();
                _engine.Dispose();
            }
        }
    }
}
