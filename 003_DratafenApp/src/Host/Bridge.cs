/*
 * Runs the page's calls on the host. Handle looks up a handler registered by name, awaits it and
 * posts back a reply with the same id, turning failures into an error code and message. Replies
 * and events reach the WebView through the UI dispatcher. The handlers proxy server requests,
 * report sign-in state and device details, read and write prefs, open links and take log lines.
 * SendLog builds a report from both in-memory logs, caps its size and posts it to /diag; if the
 * server rejects kind link, it switches to setup for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Dratafen.App.Host
{
    /// <summary>
    /// One call from the page: { id, name, args }. One answer: { id, ok, result | error }.
    /// Events go the other way with no id. Only calls registered with On() run.
    /// </summary>
    public sealed class Bridge
    {
        private readonly System.Windows.Threading.Dispatcher _ui;
        private readonly Func<Microsoft.Web.WebView2.Core.CoreWebView2?> _view;
        private readonly Prefs _prefs;
        private readonly Api _api;

        public Bridge(System.Windows.Threading.Dispatcher ui, Func<Microsoft.Web.WebView2.Core.CoreWebView2?> view, Prefs prefs, Api api)
        {
            _ui = ui; _view = view; _prefs = prefs; _api = api;
            On("api", ApiCall);
            On("auth.state", _ => Task.FromResult<JsonNode?>(new JsonObject { ["signedIn"] = TokenStore.Token != null, ["deviceId"] = _prefs.DeviceId }));
            On("auth.signOut", _ => { TokenStore.Token = null; AppLog.Line("signed out"); return Task.FromResult<JsonNode?>(null); });
            On("auth.google", GoogleCall);
            On("device.info", _ =>
            {
                var d = DeviceInfo();
                d["deviceId"] = _prefs.DeviceId;
                d["trialKey"] = Prefs.DeviceKey();
                return Task.FromResult<JsonNode?>(d);
            });
            On("prefs.get", a => Task.FromResult<JsonNode?>(_prefs.Get(Str(a, "key"))));
            On("prefs.set", a => { _prefs.Set(Str(a, "key"), a["value"]); return Task.FromResult<JsonNode?>(null); });
            On("open.url", a =>
            {
                var url = Str(a, "url");
                // Only https and mailto links are handed to the shell; anything else fails with
                // bad_url.
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                    throw new BridgeError("bad_url");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                return Task.FromResult<JsonNode?>(null);
            });
            On("log.line", a =>
            {
                AppLog.Line("ui: " + Str(a, "text"));
                // Only a setup value starting with "[play] " is passed on to SetupLine; the text
                // itself is always logged.
                if (a["setup"] is JsonValue sv && sv.TryGetValue<string>(out var setup) && setup.StartsWith("[play] ", StringComparison.Ordinal))
                    SetupLine?.Invoke(setup);
                return Task.FromResult<JsonNode?>(null);
            });
            On("log.send", LogSend);
        }

        private readonly Dictionary<string, Func<JsonObject, Task<JsonNode?>>> _calls = new();
        /// <summary>
        /// Registering a name again replaces its handler.
        /// </summary>
        public void On(string name, Func<JsonObject, Task<JsonNode?>> handler) => _calls[name] = handler;
        public event Action<string>? SetupLine;

        /// <summary>What the page is told about this PC.</summary>
        public static JsonObject DeviceInfo() => new()
        {
            ["deviceId"] = null,
            ["appVersion"] = Paths.Version,
            ["os"] = $"Windows {Environment.OSVersion.Version}",
            ["platform"] = "windows",
            ["build"] = Environment.GetEnvironmentVariable("DRATAFEN_BUILD") ?? BuildInfo.Commit,
            ["ocr"] = WinOcr.InstalledLanguages,
        };

        /// <summary>One line from the page, one answer.</summary>
        public async void Handle(JsonObject m)
        {
            // The id is cloned because a JSON node can belong to only one parent, and the original
            // still belongs to m.
            var id = m["id"]?.DeepClone();
            var name = m["name"]?.GetValue<string>() ?? "";
            var args = m["args"] as JsonObject ?? new JsonObject();
            JsonObject reply;
            try
            {
                // A missing name reads as empty and so fails as unknown_call.
                if (!_calls.TryGetValue(name, out var f)) throw new BridgeError("unknown_call", name);
                var result = await f(args);
                reply = new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result };
            }
            catch (BridgeError e) { reply = Fail(id, e.Code, e.Message); }
            catch (Exception e) { AppLog.Line($"call {name}: {e}"); reply = Fail(id, "host_error", e.Message); }
            // Both success and failure end here, so the page gets a reply either way; a handler
            // returning null yields result null.
            Post(reply.ToJsonString());
        }

        private static JsonObject Fail(JsonNode? id, string code, string message)
            => new() { ["id"] = id, ["ok"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

        public void Emit(string ev, JsonNode? data = null) => Post(new JsonObject { ["event"] = ev, ["data"] = data }.ToJsonString());

        /// <summary>
        /// The WebView is touched only on the UI thread; with no view the message is dropped, and a
        /// failed post is ignored.
        /// </summary>
        private void Post(string json) => _ui.InvokeAsync(() => { try { _view()?.PostWebMessageAsJson(json); } catch { } });

        /// <summary>
        /// A missing key fails as bad_args naming the key; a value that is not a string fails in
        /// GetValue and is answered as host_error.
        /// </summary>
        private static string Str(JsonObject a, string key) => a[key]?.GetValue<string>() ?? throw new BridgeError("bad_args", key);

        private async Task<JsonNode?> ApiCall(JsonObject a)
        {
            var method = a["method"]?.GetValue<string>() ?? "GET";
            var path = Str(a, "path");
            // The page may name only a relative path: anything starting with "http" or containing
            // ".." fails with bad_path.
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase) || path.Contains("..")) throw new BridgeError("bad_path");
            // With no timeoutMs the call gets 10 s; Send clamps whatever is given.
            var timeout = a["timeoutMs"]?.GetValue<int>() ?? 10000;
            Dictionary<string, string>? headers = null;
            if (a["headers"] is JsonObject h)
                headers = h.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? "");
            // The body is re-serialized from the args as JSON text; no body means no content.
            var ans = await _api.Send(method, path, a["body"]?.ToJsonString(), timeout, headers);
            // Any token in the answer goes to TokenStore, and the page sees "stored" in its place.
            var body = Api.StripToken(ans.Body);
            JsonNode? parsed = null;
            // An empty body becomes null, and a body that is not JSON is passed on as a JSON
            // string of its raw text.
            try { parsed = body.Length > 0 ? JsonNode.Parse(body) : null; } catch { parsed = body; }
            return new JsonObject { ["status"] = ans.Status, ["json"] = parsed, ["etag"] = ans.Etag, ["ms"] = ans.Ms };
        }

        private async Task<JsonNode?> GoogleCall(JsonObject a)
        {
            // a client id from the server's config wins over the built-in one
            var clientId = "YOUR_GOOGLE_DESKTOP_CLIENT_ID.apps.googleusercontent.com";
            // A failed or slow /config answer has no client id field, so the built-in one stays.
            var cfg = await _api.Send("GET", "/config", null, 5000);
            try
            {
                var id = JsonNode.Parse(cfg.Body)?["google_desktop_client_id"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(id)) clientId = id;
            }
            catch { }
            if (clientId.Length == 0) throw new BridgeError("google_unavailable", "no desktop client id yet");
            try
            {
                var ans = await GoogleSignIn.SignIn(_api, _prefs, clientId, default);
                var body = Api.StripToken(ans.Body);   // the token lands in TokenStore, never the page
                return new JsonObject { ["status"] = ans.Status, ["json"] = JsonNode.Parse(body) };
            }
            catch (GoogleSignIn.Cancelled) { throw new BridgeError("cancelled"); }
        }

        /// <summary>A log send asked for by the page.</summary>
        private async Task<JsonNode?> LogSend(JsonObject a)
        {
            var screen = a["screen"]?.GetValue<string>() ?? "";
            var kind = a["kind"]?.GetValue<string>() ?? "button";
            // Sends asked for by the page pass auto as false, so they skip the upload switch and
            // the once-a-minute limit.
            var status = await SendLog(kind, screen, a["gameId"]?.GetValue<string>(), false);
            return new JsonObject { ["status"] = status };
        }

        /// <summary>The logger, called from the page and from the engine. Automatic sends keep the UI prefs' gate.</summary>
        public async Task<int> SendLog(string reason, string screen, string? gameId, bool auto)
        {
            if (auto)
            {
                // Only an explicit false stored under diag_upload stops automatic sends; a missing
                // or non-boolean value lets them through.
                if (_prefs.Get("diag_upload") is JsonValue v && v.TryGetValue<bool>(out var on) && !on)
                { AppLog.Line($"log not sent ({reason}): auto upload is off"); return 0; }
                var m = Environment.TickCount64;
                // A _lastAutoMs of -1 means no automatic send yet; after one, another is refused
                // for 60 s, measured on the monotonic tick count.
                if (_lastAutoMs >= 0 && m - _lastAutoMs < 60_000) { AppLog.Line($"log not sent ({reason}): one a minute"); return 0; }
                _lastAutoMs = m;   // counted on the attempt, so a flaky server is polled once a minute, not on every keystroke
            }
            AppLog.Line($"sending the log: {reason}");
            // The report is a short header of reason, screen, build and OCR languages, then the
            // app log, then the speed log.
            var body = $"reason: {reason}\nscreen: {screen}\nbuild: {BuildInfo.Commit}\nocr: {WinOcr.InstalledLanguages}\n--- app ---\n{AppLog.AppText()}\n--- speed ---\n{AppLog.SpeedText()}";
            var text = HeadAndTail(body, LogMaxBytes);
            // The kind is read once, so the fallback below can change it for this send and,
            // through _logKind, for later ones.
            var kind = _logKind;
            var res = await Post(kind, text, gameId);
            if (res.Status == 400 || res.Status == 422)
            {
                // a server that refuses kind link gets this and every later log as setup
                if (kind == "link") { AppLog.Line($"server refused kind link (HTTP {res.Status}): sending as setup"); _logKind = kind = "setup"; res = await Post(kind, text, gameId); }
            }
            // Any 2xx counts as sent; otherwise the status and the first 200 characters of the
            // body are logged.
            AppLog.Line(res.Status >= 200 && res.Status < 300
                ? $"log sent as {kind}: HTTP {res.Status} ({Encoding.UTF8.GetByteCount(text)} bytes)"
                : $"log NOT sent ({reason}): HTTP {res.Status} {Trim(res.Body, 200)}");
            return res.Status;
        }

        /// <summary>The most a sent log may weigh, in UTF-8 bytes.</summary>
        public const int LogMaxBytes = 65536;
        /// <summary>
        /// Starts as link and turns to setup after the first refusal, for the rest of the run.
        /// </summary>
        private string _logKind = "link";
        private long _lastAutoMs = -1;

        private Task<ApiAnswer> Post(string kind, string text, string? gameId)
        {
            // game_id falls back from the argument to the game_id pref, then to an empty string.
            var body = new JsonObject
            {
                ["kind"] = kind, ["app_version"] = Paths.Version, ["tv_version"] = "", ["protocol"] = "",
                ["game_id"] = gameId ?? _prefs.Get("game_id")?.ToString() ?? "",
                ["device"] = $"Windows {Environment.OSVersion.Version} PC",
                ["started_at"] = AppLog.StartedAt.ToString("o"), ["text"] = text,
            }.ToJsonString();
            // Log posts get a 20 s deadline instead of the default 10 s.
            return _api.Send("POST", "/diag", body, timeoutMs: 20_000);
        }

        private static string Trim(string s, int n) => s.Length > n ? s[..n] : s;

        /// <summary>
        /// A short log comes through whole; a long one as its head and tail, shrunk until it fits.
        /// </summary>
        public static string HeadAndTail(string s, int maxBytes)
        {
            if (Encoding.UTF8.GetByteCount(s) <= maxBytes) return s;
            // Counted in characters, the head gets a quarter of the budget and the tail the rest
            // less 64 for the marker: for 65536 that is 16384 and 49088.
            var head = maxBytes / 4;
            var tail = maxBytes - head - 64;
            while (true)
            {
                var h = s[..Math.Min(head, s.Length)];
                var t = s[Math.Max(0, s.Length - tail)..];
                var j = h + "\n…(cut)…\n" + t;
                // Character counts can exceed the byte limit for non-ASCII text, so the joined
                // string is measured in bytes. If it is too large, both parts shrink by a quarter:
                // 16384 and 49088 become 12288 and 36816.
                if (Encoding.UTF8.GetByteCount(j) <= maxBytes) return j;
                head = head * 3 / 4; tail = tail * 3 / 4;
            }
        }
    }
}
