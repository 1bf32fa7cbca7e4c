using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Dratafen.Remote;

namespace Dratafen.App.Host;

/// <summary>Sign-in with Google, the way desktop sign-ins work: the browser opens, you pick an account, and the answer comes back on a small
/// page this app is listening on, on a free local port. Google is told to ask which account every time.</summary>
public static class GoogleSignIn
{
    /// <summary>The app's own sign-in client id.</summary>
    public const string BuiltInClientId = "GOOGLE_CLIENT_ID_PLACEHOLDER.apps.googleusercontent.com";

    public sealed class Cancelled : Exception { public Cancelled() : base("cancelled") { } }

    /// <summary>Lets the person choose the account and gives back the one-use code. Once the code exists the account session is created from
    /// that, so after a cancel nothing is left half done.</summary>
    public static async Task<(string Code, string Verifier, string Redirect)> Authorize(string clientId, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(clientId)) throw new InvalidOperationException("no_client");

        var port = FreePort();
        var redirect = $"http://127.0.0.1:{port}/cb";                      // the full address is what the sign-in app is told to come back to
        var verifier = B64(RandomNumberGenerator.GetBytes(48));            // the PKCE verifier: sent at the end so nobody who only sees the code can use it
        // This is the S256 challenge: the base64url form of the SHA-256 of the verifier's ASCII
        // bytes. Only the verifier sent later with the code can match it.
        var challenge = B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = B64(RandomNumberGenerator.GetBytes(16));

        using var http = new HttpListener();
        // The listener takes the whole root, so stray requests such as a favicon reach the loop
        // below and get a 404 instead of ending the wait.
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var url = "https://accounts.google.com/o/oauth2/v2/auth"
            + "?response_type=code&scope=openid%20email%20profile&prompt=select_account"
            + "&client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirect)
            + "&code_challenge=" + challenge + "&code_challenge_method=S256&state=" + state;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        HttpListenerContext ctx;
        while (true)
        {
            var getCtx = http.GetContextAsync();
            // Delay(-1) ends only when the linked token fires. ContinueWith swallows its
            // cancellation, so WhenAny returns the delay without throwing. Five minutes or a
            // caller cancel both end as Cancelled.
            if (await Task.WhenAny(getCtx, Task.Delay(-1, timeout.Token).ContinueWith(_ => { })).ConfigureAwait(false) != getCtx)
                throw new Cancelled();
            ctx = await getCtx.ConfigureAwait(false);
            if (ctx.Request.Url?.AbsolutePath == "/cb") break;
            ctx.Response.StatusCode = 404; ctx.Response.Close();
        }

        var q = System.Web.HttpUtility.ParseQueryString(ctx.Request.Url.Query);
        // The state must equal the value sent out and a code must be present. Anything else counts
        // as failed.
        var ok = q["state"] == state && !string.IsNullOrEmpty(q["code"]);
        var body = Encoding.UTF8.GetBytes("<!doctype html><html dir=rtl lang=ar><meta charset=utf-8><title>DRATAFEN</title>"
            + "<body style=\"background:#070708;color:#EDEDED;font:20px system-ui;display:grid;place-items:center;height:90vh\">"
            + (ok ? "تم تسجيل الدخول. ارجع لبرنامج DRATAFEN." : "ما تم تسجيل الدخول. ارجع لبرنامج DRATAFEN وحاول مرة ثانية.") + "</body></html>");
        ctx.Response.ContentType = "text/html; charset=utf-8"; ctx.Response.ContentLength64 = body.Length;
        // The result page is written before any throw, so the browser shows success or failure
        // either way.
        await ctx.Response.OutputStream.WriteAsync(body.AsMemory(), ct).ConfigureAwait(false);
        ctx.Response.Close();
        if (!ok) throw new Cancelled();
        return (q["code"], verifier, redirect);
    }

    public static async Task<ApiAnswer> SignIn(Api api, Prefs prefs, string clientId, CancellationToken ct)
    {
        var (code, verifier, redirect) = await Authorize(clientId, ct).ConfigureAwait(false);
        // The code is exchanged by the server, together with the verifier and the exact redirect
        // used in the request.
        var payload = new JsonObject { ["code"] = code, ["code_verifier"] = verifier, ["redirect_uri"] = redirect, ["device_id"] = prefs.DeviceId, ["platform"] = "windows" }.ToJsonString();
        return await api.Send("POST", "/auth/google/code", payload, 15000, null, ct).ConfigureAwait(false);
    }

    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
    /// <summary>
    /// This is base64url without padding. The 48-byte verifier gives 64 characters, and the 16-byte
    /// state gives 24 characters minus "==", which is 22.
    /// </summary>
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
