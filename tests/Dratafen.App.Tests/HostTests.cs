/*
 * Tests of the app's host classes that run without a window. A module initializer points the data
 * folder at a fresh temporary directory, so every store these tests touch writes there and shares
 * it for the whole run. A local HttpListener plays the server for Api, with each path answering in
 * a fixed way. The on-device translator test starts the sidecar process, then kills it by a pid
 * read back from the app log. The pairing test checks that registration log lines map to the right
 * problem kind.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Dratafen.App.Host;
using Dratafen.Engine;
using Xunit;

namespace Dratafen.App.Tests;

static class TestData
{
    /// <summary>The data folder is a temporary one, set before Paths is first read.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The "N" format gives 32 hex digits with no dashes, so each run of the test assembly gets
        // a folder of its own.
        var dir = Path.Combine(Path.GetTempPath(), "dratafen-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Every test in this assembly shares this one folder, so a token or setting written by one
        // test is still there for the next within the same run.
        Environment.SetEnvironmentVariable("DRATAFEN_DATA_DIR", dir);
    }

    public static bool Until(Func<bool> done, int ms = 10000)
    {
        var end = Environment.TickCount64 + ms;
        // Polls every 20 ms until the condition holds or the time is up.
        while (Environment.TickCount64 < end) { if (done()) return true; Thread.Sleep(20); }
        // One last check after the deadline, so a condition that became true during the final
        // sleep still counts.
        return done();
    }
}

/// <summary>The app's host classes that need no window.</summary>
[Collection("host")]
public class HostTests
{
    [Fact]
    public async Task ServerCallSendsTheTokenKeepsANewOneAndWatchesSessionAndPayment()
    {
        using var listener = new HttpListener();
        // Next excludes its upper bound, so the port falls in 40000 to 59999.
        var port = Random.Shared.Next(40000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Set before the Api below is created, so its calls reach this listener.
        Environment.SetEnvironmentVariable("DRATAFEN_API_BASE", $"http://127.0.0.1:{port}/v1/");
        var auths = new List<string?>();
        var server = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                // Once the listener is stopped, GetContextAsync throws and the loop ends.
                try { c = await listener.GetContextAsync(); } catch { return; }
                // Locked because the test thread reads this list while the server task is still
                // adding to it.
                lock (auths) auths.Add(c.Request.Headers["Authorization"]);
                var (status, body) = c.Request.Url!.AbsolutePath switch
                {
                    "/v1/auth" => (200, "{\"token\":\"tok2\",\"user\":\"u\"}"),
                    "/v1/me" => (401, "{\"error\":\"session_elsewhere\"}"),
                    "/v1/play/start" => (402, "{\"error\":\"payment_required\"}"),
                    _ => (-1, ""),
                };
                // Any other path, such as /slow, answers only after 1.5 s, longer than the 500 ms
                // timeout used at the end.
                if (status < 0) { await Task.Delay(1500); status = 200; body = "{}"; }
                c.Response.StatusCode = status;
                var b = System.Text.Encoding.UTF8.GetBytes(body);
                // Errors are swallowed because the client may already have given up on the
                // request, as it does with the slow one.
                try { await c.Response.OutputStream.WriteAsync(b); c.Response.Close(); } catch { }
            }
        });

        var api = new Api(new Prefs());
        bool? elsewhere = null; var paid = false;
        api.SessionExpired += e => elsewhere = e;
        api.PaymentRequired += () => paid = true;
        TokenStore.Token = "tok1";

        // The server answers with tok2. The asserts show that Api keeps it in TokenStore and that
        // StripToken puts "stored" in the body where the token was.
        var login = await api.Send("POST", "/auth", "{}");
        Assert.Equal(200, login.Status);
        var shown = JsonNode.Parse(Api.StripToken(login.Body))!;
        Assert.Equal("stored", (string?)shown["token"]);
        Assert.Equal("tok2", TokenStore.Token);

        // The path has no leading slash, yet it still reaches /v1/me, since only that path answers
        // 401.
        Assert.Equal(401, (await api.Send("GET", "me", null)).Status);
        Assert.True(elsewhere);
        // Going through ApiServer still raises Api's PaymentRequired event, so both routes report
        // a 402.
        Assert.Equal(402, (await new ApiServer(api).Call("POST", "/play/start", new JsonObject(), 4000)).Status);
        Assert.True(paid);

        var slow = await api.Send("GET", "/slow", null, timeoutMs: 500);
        // A timeout comes back as status 0 with the word in the body, not as an exception.
        Assert.Equal(0, slow.Status);
        Assert.Contains("timeout", slow.Body);
        // Only the first three requests are compared: the login still carries tok1, and every
        // later call carries the tok2 it returned.
        lock (auths) Assert.Equal(["Bearer tok1", "Bearer tok2", "Bearer tok2"], auths.Take(3));
        listener.Stop();
    }

    [Fact]
    public void SettingsAreKeptForTheNextRun()
    {
        var prefs = new Prefs();
        prefs.Set("game_id", JsonValue.Create("game-7"));
        prefs.Set("ps_res", JsonValue.Create(720));
        // Read before the second Prefs is made, so the assert below shows the device id is kept,
        // not made anew.
        var id = prefs.DeviceId;

        var next = new Prefs();
        Assert.Equal("game-7", next.GetString("game_id"));
        Assert.Equal(720, next.Get("ps_res")!.GetValue<int>());
        Assert.Equal(id, next.DeviceId);
        // Setting null removes the key, as the fresh Prefs that follows shows.
        next.Set("game_id", null!);
        Assert.Null(new Prefs().Get("game_id"));
    }

    [Fact]
    public void EngineStoreKeepsKeysAndStreams()
    {
        IStore store = new FileStore();
        // A key with a slash and a colon is still stored and read back by a second FileStore.
        store.Set("shape/game:1", "{\"a\":1}");
        Assert.Equal("{\"a\":1}", new FileStore().Get("shape/game:1"));
        store.Set("shape/game:1", null!);
        Assert.Null(store.Get("shape/game:1"));

        IStreamStore streams = new FileStore();
        streams.Write("cache-game", s => s.Write([1, 2, 3]));
        using (var r = streams.OpenRead("cache-game")!)
        {
            var buf = new byte[8];
            Assert.Equal(3, r.Read(buf));
            Assert.Equal([1, 2, 3], buf[..3]);
        }
        // A name that was never written reads as null, not as an exception.
        Assert.Null(streams.OpenRead("missing"));
    }

    [Fact]
    public async Task OnDeviceTranslatorAnswersByIdAndFailsWhenItExits()
    {
        // The stand-in beside the test assembly, as the app has quick/ beside the exe.
        Directory.CreateDirectory(Path.Combine(QuickSidecar.Dir, "model"));
        Environment.SetEnvironmentVariable("DRATAFEN_FAKE_SERVER_MS", "300");
        using var quick = new QuickSidecar();
        Assert.True(QuickSidecar.Installed);
        quick.Start();
        // Waits up to the default 10 s for the sidecar to report it is ready.
        Assert.True(TestData.Until(() => quick.State == "ready"), "state " + quick.State);

        // Both requests are sent before either is awaited, so they are in flight together and each
        // answer must match its own text.
        var a = quick.Translate("Run!");
        var b = quick.Translate("Where is the key?");
        // Each answer is its own request in Arabic letters: a letter for each Latin letter, the rest kept.
        static bool Answers(string en, string? ar) => ar != null && ar.Length == en.Length
            && en.Zip(ar).All(p => char.IsAsciiLetter(p.First) ? p.Second is >= '\u0621' and <= '\u064A' : p.First == p.Second);
        Assert.True(Answers("Run!", await a));
        Assert.True(Answers("Where is the key?", await b));

        var waiting = quick.Translate("Too late");
        // Takes the last "quick: started pid " entry in the app log, up to the end of that line.
        var pid = int.Parse(AppLog.AppText().Split("quick: started pid ")[^1].Split('\n')[0].Trim());
        // Killing the process while "Too late" is waiting must end that request with null, set the
        // state to failed, and make later requests return null.
        Process.GetProcessById(pid).Kill();
        Assert.Null(await waiting);
        Assert.True(TestData.Until(() => quick.State == "failed"));
        Assert.Null(await quick.Translate("again"));
    }
}

public class PairingProblemTests
{
    [Fact]
    public void RegistrationLogTellsWhyAPairingFailed()
    {
        Assert.Equal(PsLinkProblem.Kind.Unreachable, PsLinkProblem.FromRegistLog(["Regist starting", "Session request connect failed: timeout"]));
        // Shows that matching is narrower than the words "connect failed": without ": timeout" the
        // kind stays Unknown.
        Assert.Equal(PsLinkProblem.Kind.Unknown, PsLinkProblem.FromRegistLog(["Session request connect failed eventually"]));
        Assert.Equal(PsLinkProblem.Kind.Refused, PsLinkProblem.FromRegistLog(["Reported Application Reason: 0x80108b09 (login)"]));
        Assert.Equal(PsLinkProblem.Kind.Busy, PsLinkProblem.FromRegistLog(["Remote Play on Console is already in use"]));
        Assert.Equal("not_reachable", PsLinkProblem.Error(PsLinkProblem.Kind.Unreachable).Code);
        Assert.Equal("pair_failed", PsLinkProblem.Error(PsLinkProblem.Kind.Unknown).Code);
    }
}
