/*
 * Sends every request through one shared HttpClient, adding the bearer token from TokenStore and a
 * per-call deadline. Timeouts and network failures come back as answers with status 0 and a small
 * JSON error body, not as exceptions. Each real answer passes through Watch, which raises
 * PaymentRequired on 402 and SessionExpired on a qualifying 401, whichever caller made the
 * request. Callers use StripToken to move a token out of an answer body into TokenStore before
 * passing the body on.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Dratafen.App.Host
{
    /// <summary>
    /// The one HTTP client to the server: bearer token, timeouts, and a watch on 401 and 402 answers.
    /// </summary>
    public sealed class Api
    {
        private readonly Prefs _prefs;
        private readonly HttpClient _http;

        public event Action<bool>? SessionExpired;
        public event Action? PaymentRequired;

        public Api(Prefs prefs)
        {
            _prefs = prefs;
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                AutomaticDecompression = DecompressionMethods.All,
                EnableMultipleHttp2Connections = true,
            };
            // The client timeout is infinite because each Send sets its own deadline; the default
            // 100-second client timeout would otherwise cut off calls that may run up to 120
            // seconds.
            _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan, DefaultRequestVersion = HttpVersion.Version20 };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"DRATAFEN-PC/{Paths.Version} (Windows NT {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor})");
        }

        public string Base => _prefs.ApiBase;

        public async Task<ApiAnswer> Send(string method, string path, string? jsonBody, int timeoutMs = 10000,
            IDictionary<string, string>? headers = null, CancellationToken ct = default)
        {
            // A path starting with "http" is used as the whole URL; any other is joined to Base
            // with exactly one slash, so "users" and "/users" both become Base + "/users".
            var url = path.StartsWith("http", StringComparison.Ordinal) ? path : Base + (path.StartsWith('/') ? path : "/" + path);
            using var req = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), url)
            {
                Version = HttpVersion.Version20,
                VersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            };
            var token = TokenStore.Token;
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (jsonBody != null) req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            if (headers != null)
            {
                // A header the request refuses, such as a content header, is tried on the body
                // instead; with no body it is dropped.
                foreach (var (key, value) in headers)
                    if (!req.Headers.TryAddWithoutValidation(key, value))
                        req.Content?.Headers.TryAddWithoutValidation(key, value);
            }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Deadlines are clamped to 0.5–120 seconds: 100 becomes 500 ms and 300000 becomes
            // 120000 ms. The linked source also ends the call when the caller cancels.
            cts.CancelAfter(Math.Clamp(timeoutMs, 500, 120_000));
            var t0 = Environment.TickCount64;
            try
            {
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                var status = (int)resp.StatusCode;
                var etag = resp.Headers.ETag?.ToString();
                Watch(status, body);
                return new ApiAnswer(status, body, etag, Environment.TickCount64 - t0);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only a cancellation the caller did not ask for is reported as a timeout; the
                // caller's own cancellation propagates.
                return new ApiAnswer(0, "{\"error\":\"timeout\"}", null, Environment.TickCount64 - t0);
            }
            catch (HttpRequestException e)
            {
                AppLog.Line($"net {method} {path}: {e.Message}");
                return new ApiAnswer(0, "{\"error\":\"network\"}", null, Environment.TickCount64 - t0);
            }
        }

        private void Watch(int status, string body)
        {
            if (status == 402) PaymentRequired?.Invoke();
            // A 401 counts only while a token is held, and the error code in the body decides
            // whether the session is over. The bool tells listeners whether it ended by being
            // replaced or signed in elsewhere. An unparsable body leaves the code empty and raises
            // nothing.
            if (status == 401 && TokenStore.Token != null)
            {
                var error = "";
                try { error = JsonNode.Parse(body)?["error"]?.GetValue<string>() ?? ""; } catch { }
                if (error.StartsWith("session", StringComparison.Ordinal) || error == "unauthorized" || error == "bad_token" || error == "signed_out")
                    SessionExpired?.Invoke(error.Contains("elsewhere") || error.Contains("replaced"));
            }
        }

        /// <summary>Keeps a token from the answer in TokenStore and hands on the body without it.</summary>
        public static string StripToken(string body)
        {
            try
            {
                // Only a top-level object with a non-empty string token is rewritten, with the
                // token replaced by "stored"; anything else, including text that is not JSON,
                // comes back unchanged.
                if (JsonNode.Parse(body) is JsonObject o && o["token"] is JsonValue v
                    && v.TryGetValue<string>(out var token) && token.Length > 0)
                {
                    TokenStore.Token = token;
                    o["token"] = "stored";
                    return o.ToJsonString();
                }
            }
            catch { }
            return body;
        }
    }
}
