using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dratafen.App.Host;

/// <summary>
/// Handles the page's app.update request, an explicit user act: it takes a link on
/// the download host only (https), downloads the setup into the update folder while
/// reporting progress, checks it against the SHA-256 the request carries (or the
/// .sha256 file beside the download), and only then runs the new setup silently and
/// quits so it can replace the app.
/// </summary>
public sealed class Updater
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(20) };
    private readonly Bridge _bridge;
    private readonly Action _quit;
    private int _busy;

    public Updater(Bridge bridge, Action quit)
    {
        _bridge = bridge;
        _quit = quit;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DRATAFEN-PC/" + Paths.Version);
        bridge.On("app.update", Run);
    }

    /// <summary>The download host over https. A test host is allowed only when both
    /// DRATAFEN_CDP_PORT and DRATAFEN_UPDATE_TEST_HOST are set.</summary>
    private static bool Allowed(Uri u)
    {
        // Only https on the one download host, compared without regard to case.
        if (u.Scheme == Uri.UriSchemeHttps && u.Host.Equals("dl.quarinex.com", StringComparison.OrdinalIgnoreCase))
            return true;
        var test = Environment.GetEnvironmentVariable("DRATAFEN_CDP_PORT");
        var host = Environment.GetEnvironmentVariable("DRATAFEN_UPDATE_TEST_HOST");
        // The test host is matched by name only, with no scheme check.
        return test is { Length: > 0 } && host is { Length: > 0 } && u.Host.Equals(host, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<JsonNode?> Run(JsonObject a)
    {
        var url = a["url"]?.GetValue<string>() ?? "";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !Allowed(u))
            throw new BridgeError("bad_url", "not our download link");
        // One update at a time. The flag is cleared only on failure: after a successful start the
        // app quits, so the flag never needs resetting.
        if (Interlocked.Exchange(ref _busy, 1) == 1) throw new BridgeError("busy", null);
        try
        {
            // The hash is normalised to lower case, to match the lower-case hex computed below.
            var sha = (a["sha256"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(sha, "^[0-9a-f]{64}$"))
            {
                // no hash in the request: read it from the .sha256 beside the download
                sha = Regex.Match((await _http.GetStringAsync(url + ".sha256")).ToLowerInvariant(), "[0-9a-f]{64}").Value;
                if (sha.Length != 64) throw new BridgeError("no_hash", "no sha256 for the new version");
            }
            var dir = Paths.Dir("update");
            // Old files are cleared first so a leftover setup can never be picked up. Files that
            // are locked are skipped.
            foreach (var f in Directory.GetFiles(dir)) { try { File.Delete(f); } catch { } }
            var file = Path.Combine(dir, "DRATAFEN-setup.exe");
            AppLog.Line("update: downloading " + u.Host + u.AbsolutePath);
            // ResponseHeadersRead streams the body instead of buffering a possibly large installer
            // in memory.
            using (var resp = await _http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? -1;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(file);
                using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buf = new byte[1 << 20];
                long done = 0, lastPct = -1;
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    // The hash is built from the same bytes that are written, so no second read of
                    // the file is needed.
                    h.AppendData(buf, 0, n);
                    done += n;
                    // Progress is sent only when the whole percent changes. 1048576 of 50000000
                    // bytes gives 2. With no Content-Length, pct stays -1 and is sent once.
                    var pct = total > 0 ? done * 100 / total : -1;
                    if (pct != lastPct) { lastPct = pct; _bridge.Emit("update.progress", new JsonObject { ["done"] = done, ["total"] = total, ["pct"] = pct }); }
                }
                var got = Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
                // The file is left on disk but is never started.
                if (got != sha)
                {
                    // never run a file that does not match the pin
                    AppLog.Line("update: sha256 " + got + " is not " + sha);
                    throw new BridgeError("bad_hash", "the download does not match");
                }
            }
            AppLog.Line("update: sha256 ok, installing silently");
            _bridge.Emit("update.progress", new JsonObject { ["installing"] = true });
            Process.Start(new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true });
            // The reply below goes back to the page first, and the app quits 800 ms later so the
            // setup can replace it.
            _ = Task.Delay(800).ContinueWith(_ => _quit());
            return new JsonObject { ["ok"] = true };
        }
        catch (BridgeError) { Interlocked.Exchange(ref _busy, 0); throw; }
        catch (Exception e)
        {
            Interlocked.Exchange(ref _busy, 0);
            AppLog.Line("update failed: " + e.Message);
            throw new BridgeError("failed", e.Message);
        }
    }
}
