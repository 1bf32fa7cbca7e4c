/*
 * Exchanges a PSN authorization code for an 8-byte account ID. The token URL, the Authorization
 * value and the form body come from p0core. The code posts the body, reads access_token from the
 * JSON reply, then sends a GET to the token URL with the token appended and converts the returned
 * user_id. Each failure surfaces as a Failure whose Kind separates network trouble, a rejected
 * code and everything else.
 */
namespace Dratafen.Remote;

/// PSN Remote Play OAuth. We drive the URLs and parsing; Core does the Sony crypto.
public static partial class PsnAuth {
    public static string LoginUrl   => Native.Str(Native.p0_psn_login_url());
    public static string RedirectUrl => Native.Str(Native.p0_psn_redirect_url());

    /// <summary>
    /// The comparison is ordinal, so case and the exact prefix text must match.
    /// </summary>
    public static bool IsRedirect(string url) =>
        url.StartsWith(PsnInput.RedirectPrefix, StringComparison.Ordinal);

    public sealed class Failure(FailureKind kind, string message) : Exception(message) {
        public FailureKind Kind { get; } = kind;
    }
    public enum FailureKind {
        /// invalid_grant / invalid_request: open a fresh window.
        Expired,
        Network,
        Other,
    }

    /// Exchange a code for the 8-byte account ID.
    public static async Task<byte[]> AccountIdFromCodeAsync(
        string code, HttpClient? http = null, CancellationToken ct = default)
    {
        // The code is trimmed and percent-escaped before TokenBody sees it; a null body means the
        // code was rejected.
        var body = TokenBody(Uri.EscapeDataString(code.Trim()))
            ?? throw new Failure(FailureKind.Other, "Bad code");
        var tokenUrl = Native.Str(Native.p0_psn_token_url());
        var auth = Native.Str(Native.p0_psn_basic_auth());
        // Only a client created here is disposed; a client passed in by the caller stays open
        // after the call.
        var own = http == null;
        var client = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        try {
            var tokenJson = await Send(client, HttpMethod.Post, tokenUrl, auth, body, ct).ConfigureAwait(false);
            var token = JsonStr(tokenJson, "access_token")
                ?? throw new Failure(FailureKind.Other, "No access_token");
            // This request reuses the same Authorization value and sends no body, so Send attaches
            // no content.
            var userJson = await Send(client, HttpMethod.Get, tokenUrl + "/" + token, auth, null, ct).ConfigureAwait(false);
            var uid = JsonStr(userJson, "user_id")
                ?? throw new Failure(FailureKind.Other, "No user_id");
            return AccountIdFromUserId(uid)
                ?? throw new Failure(FailureKind.Other, "Bad user_id");
        } finally {
            if (own) client.Dispose();
        }
    }

    static async Task<string> Send(HttpClient c, HttpMethod m, string url, string auth,
                                   string? body, CancellationToken ct) {
        using var req = new HttpRequestMessage(m, url);
        // TryAddWithoutValidation passes the value through unparsed, so it is sent exactly as
        // p0core produced it.
        req.Headers.TryAddWithoutValidation("Authorization", auth);
        if (body != null)
            req.Content = new StringContent(body, System.Text.Encoding.ASCII, "application/x-www-form-urlencoded");
        HttpResponseMessage resp;
        try {
            resp = await c.SendAsync(req, ct).ConfigureAwait(false);
        } catch (Exception e) when (e is HttpRequestException or TaskCanceledException) {
            throw new Failure(FailureKind.Network, "Sony unreachable: " + e.Message);
        }
        using (resp) {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // A 400 reply whose body names invalid_grant or invalid_request becomes Expired; every
            // other non-2xx reply becomes Other, with the body cut to 200 characters in the
            // message.
            if (code is < 200 or > 299) {
                // invalid_grant/invalid_request: open a fresh window.
                var fresh = code == 400 && (text.Contains("invalid_grant") || text.Contains("invalid_request"));
                throw new Failure(fresh ? FailureKind.Expired : FailureKind.Other,
                    $"Sony {m} {code}: {(text.Length > 200 ? text[..200] : text)}");
            }
            return text;
        }
    }

    static string? JsonStr(string json, string key) {
        try {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object
                || !root.TryGetProperty(key, out var v)) return null;
            return v.ValueKind switch {
                System.Text.Json.JsonValueKind.String => v.GetString(),
                System.Text.Json.JsonValueKind.Number => v.GetRawText(),
                _ => null,
            };
        } catch (System.Text.Json.JsonException) {
            // Unparseable JSON gives null, which the caller turns into a Failure of kind Other.
            return null;
        }
    }
}
