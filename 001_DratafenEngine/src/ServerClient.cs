using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dratafen.Engine;

/// <summary>A failed server call: the HTTP status (0 when the request never got an answer), the
/// server's error code, and its message when it sent one.</summary>
public sealed class ApiException : Exception
{
    public int Http { get; }
    public string Error { get; }
    public string? ApiMessage { get; }
    public ApiException(int http, string error, string? message = null)
        : base($"{http} {error}" + (message != null ? ": " + message : "")) { Http = http; Error = error; ApiMessage = message; }
    public override string ToString() => Message;
}

/// <summary>Talks to the translation server through `IServer`. `Call<T>` is the one place that turns
/// a transport, HTTP or decode problem into `ApiException`, with its two helpers – checking a status
/// (`Check`) and reaching the wire (`Raw`). Every public method names its own path and body.</summary>
public sealed class ServerClient : ITranslator
{
    public const int DefaultTimeoutMs = 10_000;

    public RemoteConfig Config { get; private set; } = new();
    public Entitlement? Entitlement { get; set; }
    public Action? OnPaymentRequired { get; set; }
    public Action? OnPlayingElsewhere { get; set; }
    public string LastWarm { get; private set; } = "–";
    private readonly IServer _server;

    public ServerClient(IServer server) { _server = server; }

    private static string Enc(string s) => Uri.EscapeDataString(s);

    private async Task<ApiResult> Raw(string method, string path, object? body, int timeoutMs,
        IDictionary<string, string>? headers = null)
    {
        try { return await _server.Call(method, path, body == null ? null : ApiJson.Node(body), timeoutMs, headers).ConfigureAwait(false); }
        // Every transport throw reaches the caller as `ApiException` with http 0 and error "network",
        // whatever the path.
        catch (Exception e) when (!(e is ApiException)) { throw new ApiException(0, "network", e.Message); }
    }

    // Turns anything that ISN'T a 2xx into an `ApiException` – transport timeout
    // (status 0), an HTTP error (with the server's error/message body when it decodes), or a 402 that
    // also calls the paywall hook first.
    private void Check(ApiResult r)
    {
        int sc = r.Status;
        if (sc is >= 200 and <= 299) return;
        // Status 0 means no answer arrived, and whatever text came back is kept as the message.
        if (sc == 0) throw new ApiException(0, "timeout", r.Json);
        // The paywall hook fires before the body is decoded, and the call still throws afterwards.
        if (sc == 402) OnPaymentRequired?.Invoke();
        ApiErrorBody? body = null;
        // An error body that does not decode falls back to the http_{status} code below.
        try { body = ApiJson.Decode<ApiErrorBody>(r.Json); } catch (JsonException) { }
        // The 409 that means the OTHER machine has this game. Named, so whichever entry point tripped
        // it can put the right sentence on screen.
        if (PlayLease.IsElsewhere(sc, body?.Error)) OnPlayingElsewhere?.Invoke();
        throw new ApiException(sc, body?.Error ?? $"http_{sc}", body?.Message);
    }

    // Transport → status → decode, in the one place that has to get all three right.
    private async Task<T> Call<T>(string method, string path, object? body, int timeoutMs,
                                  IDictionary<string, string>? headers = null) where T : class, new()
    {
        var r = await Raw(method, path, body, timeoutMs, headers).ConfigureAwait(false);
        Check(r);
        // A reply that decodes to null becomes a default T, so callers never get null from Call.
        try { return ApiJson.Decode<T>(r.Json) ?? new T(); }
        catch (JsonException e) { throw new ApiException(r.Status, "bad_json", e.Message); }
    }

    private async Task<int> CallVoid(string method, string path, object? body, int timeoutMs)
    {
        var r = await Raw(method, path, body, timeoutMs).ConfigureAwait(false);
        Check(r);
        return r.Status;
    }

    // ---- Config ----

    public async Task<RemoteConfig> FetchConfig()
    {
        var c = await Call<RemoteConfig>("GET", "/config", null, DefaultTimeoutMs).ConfigureAwait(false);
        Config = c; return c;
    }

    // ---- Game shape ----

    /// <summary>The game's shape, or null for a well-formed reply that carries none. A refusal
    /// throws like any other call.</summary>
    public async Task<GameShape?> GameShape(string gameId)
    {
        var r = await Raw("GET", $"/games/{Enc(gameId)}/shape", null, 5000).ConfigureAwait(false);
        Check(r);
        // Unlike Call, a JSON decode failure here is not wrapped into ApiException.
        return ApiJson.Decode<GameShapeResponse>(r.Json)?.Shape;
    }

    // ---- Packs ----
    // A machine asks for what it is missing, since where it stopped.

    public Task<Pack> PackPage(string gameId, long since) =>
        Call<Pack>("GET", $"/games/{Enc(gameId)}/pack?since={since}&limit=5000", null, DefaultTimeoutMs);

    /// <summary>Each install keeps the ETag of the pack it has and sends it back, so an unchanged
    /// pack is a 304 and nothing to download. `etag` is null before the first one.</summary>
    public async Task<(Pack? Pack, string? ETag)> PackDelta(string gameId, long since, string? etag)
    {
        var h = etag == null ? null : new Dictionary<string, string> { ["If-None-Match"] = etag };
        var r = await Raw("GET", $"/games/{Enc(gameId)}/pack?since={since}&limit=5000", null, 8000, h).ConfigureAwait(false);
        // On 304 the caller's own ETag is handed back, so it keeps being sent on the next request.
        if (r.Status == 304) return (null, etag);
        Check(r);
        // ETag comes from this reply and may differ from the one sent.
        return (ApiJson.Decode<Pack>(r.Json) ?? new Pack(), r.ETag);
    }

    // ---- Translation ----
    // The text is capped at 500 characters and the context at its last three lines; every request
    // carries a fresh idempotency key.
    public async Task<(TranslateResponse Answer, NetTiming Timing)> TranslateRead(string gameId, string text, IReadOnlyList<string> context, string? prevK, bool ocrCorrected)
    {
        var req = new TranslateRequest
        {
            GameId = gameId,
            Text = Str.Take(text, 500),
            Context = context.Skip(Math.Max(0, context.Count - 3)).ToList(),
            PrevK = prevK,
            OcrCorrected = ocrCorrected ? true : null,
        };
        var a = await Call<TranslateResponse>("POST", "/translate", req, Config.Timeouts.RequestMs,
            new Dictionary<string, string> { ["X-Idempotency-Key"] = Idempotency.NewKey() }
        ).ConfigureAwait(false);
        // Timing is always null here.
        return (a, null!);
    }

    // ---- Lines (`/games/{id}/lines` + `/lines/seen`) ----

    /// <summary>The game's confirmed lines, up to `limit`.</summary>
    public async Task<GameLines> GetGameLines(string gameId, int limit = 200)
    {
        // A 404/405 means the server has no lines to give: an empty list, not an error.
        try { return await Call<GameLines>("GET", $"/games/{Enc(gameId)}/lines?limit={limit}", null, 5000).ConfigureAwait(false); }
        catch (ApiException e) when (e.Http == 404 || e.Http == 405) { return new GameLines(); }
    }

    /// <summary>Record what this machine has SHOWN, at most 50 lines at a time. `zone` travels ALONG,
    /// not as its own request.</summary>
    public async Task LinesSeen(string gameId, IReadOnlyList<SeenLine> seen, SharedZone? zone = null)
    {
        // A call carrying no lines and no zone makes no request at all. A zone with an empty line
        // list still posts.
        if (seen.Count == 0 && zone == null) return;
        await CallVoid("POST", "/lines/seen",
            new LinesSeenRequest { GameId = gameId, Seen = seen.Take(50).ToList(), Zone = zone }, 5000).ConfigureAwait(false);
    }

    /// <summary>A diagnostics report, posted once rather than per frame. A failure only means this
    /// report is lost: the caller logs it.</summary>
    public Task<int> Diag(DiagRequest r)
    {
        // The text is fitted to the server's limit here too, before it is sent.
        var req = new DiagRequest
        {
            Kind = r.Kind,
            AppVersion = r.AppVersion, TvVersion = r.TvVersion, ProtocolVersion = r.ProtocolVersion,
            GameId = r.GameId, Device = r.Device, StartedAt = r.StartedAt,
            Text = DiagRequest.Fit(r.Text),
        };
        return CallVoid("POST", "/diag", req, 15_000);
    }
    public Task Warm() { LastWarm = "host"; return Task.CompletedTask; }

    // ---- Usage / entitlement gate / reports ----

    public async Task<Entitlement> Heartbeat(string gameId, int activeSeconds)
    {
        var r = await Call<HeartbeatResponse>("POST", "/usage/heartbeat",
            new HeartbeatRequest { GameId = gameId, ActiveSeconds = Num.Clamp(activeSeconds, 0, 120) }, DefaultTimeoutMs).ConfigureAwait(false);
        Entitlement = r.Entitlement; return r.Entitlement;
    }

    public async Task<Entitlement?> PlayStart(string gameId)
    {
        var r = await Call<PlayStartResponse>("POST", "/play/start", new PlayStartRequest { GameId = gameId }, 4000).ConfigureAwait(false);
        if (r.Entitlement != null) Entitlement = r.Entitlement;
        return r.Entitlement;
    }

    public async Task PlayStop()
    {
        try { await CallVoid("POST", "/play/stop", null, 4000).ConfigureAwait(false); }
        catch (ApiException) { /* bounded by the server lease if the call misses */ }
    }

    public Task Report(ReportRequest r) => CallVoid("POST", "/reports", r, DefaultTimeoutMs);
}
