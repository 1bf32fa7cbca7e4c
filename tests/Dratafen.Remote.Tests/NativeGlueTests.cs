/*
 * Exercises the library's native glue against a loaded core, covering initialization, console
 * discovery, registration, a full stream session, and the token-server account lookup over a local
 * HTTP listener. xUnit builds a new instance for each test, so Core.Ready is called before every
 * test body. Core.Lines, the log output the tests search, is read only under its own lock. Tests
 * in the "p0core" collection never run in parallel with each other.
 */
using System.Net;
using Dratafen.Remote;
using Xunit;

namespace Dratafen.Remote.Tests;

/// <summary>The library's own native glue, run through the p0core stand-in.</summary>
[Collection("p0core")]
public class NativeGlueTests
{
    public NativeGlueTests() => Core.Ready();

    [Fact]
    public void InitializeChecksTheVersionAndTheLayoutsAndHandsOnTheLog()
    {
        // The out reason is passed as the assertion message, so a failure shows why the core is
        // not available.
        Assert.True(RemoteCore.IsAvailable(out var why), why);
        Assert.True(RemoteCore.IsInitialized);
        Assert.Equal(3, RemoteCore.ApiVersion);
        // The core's log output must have reached Lines during initialization.
        lock (Core.Lines) Assert.Contains(Core.Lines, l => l.Contains("initialised"));
    }

    [Fact]
    public void DiscoveryReportsItsHostListEveryPing()
    {
        var lists = 0;
        // At least two HostsChanged calls are needed, which shows the list is reported again and
        // again even while it stays empty.
        using (var d = new ConsoleDiscovery(["127.0.0.1"], 20u))
        {
            d.HostsChanged += _ => Interlocked.Increment(ref lists);
            Assert.True(Core.Until(() => Volatile.Read(ref lists) >= 2));
            Assert.Empty(d.Hosts);
        }
        // Wakeup is a static call made after the discovery is disposed; the test only needs it not
        // to throw.
        ConsoleDiscovery.Wakeup("127.0.0.1", Core.Console.RpRegistKey);
    }

    [Fact]
    public async Task RegistrationFailsOrIsCanceled()
    {
        // A run that completes comes back as Failed with no console, not as an exception.
        var failed = await ConsoleRegistration.RunAsync("127.0.0.1", true, [1, 2, 3, 4, 5, 6, 7, 8], 12345678, false, CancellationToken.None);
        Assert.Equal(RegistrationOutcome.Failed, failed.Outcome);
        Assert.Null(failed.Console);

        using var cts = new CancellationTokenSource();
        // Canceling right after the start ends the run as Canceled rather than throwing.
        var run = ConsoleRegistration.RunAsync("127.0.0.1", true, [1, 2, 3, 4, 5, 6, 7, 8], 12345678, false, cts.Token);
        cts.Cancel();
        Assert.Equal(RegistrationOutcome.Canceled, (await run).Outcome);

        // A two-byte account id throws RemoteError, unlike the eight-byte runs above, which return
        // an outcome.
        await Assert.ThrowsAsync<RemoteError>(() => ConsoleRegistration.RunAsync("127.0.0.1", true, [1, 2], 12345678, false, CancellationToken.None));
    }

    [Fact]
    public void StreamRunsRealSessionsThroughTheCore()
    {
        var states = new List<StreamStateKind>();
        var events = new List<SessionEventType>();
        // FindConsole always answers null, and autoTick is off.
        using var stream = new RemoteStream((_, _) => { }, null, null, autoTick: false)
        {
            FindConsole = (_, _) => Task.FromResult<string?>(null),
        };
        stream.StateChanged += s => { lock (states) states.Add(s.Kind); };
        stream.Event += e => { lock (events) events.Add(e.Type); };

        stream.Start(Core.Console, "127.0.0.1", [1, 2, 3, 4, 5, 6, 7, 8]);
        Assert.True(Core.Until(() => stream.State.Kind == StreamStateKind.Connected));
        stream.SetLoginPin("1234");
        stream.RequestIdr();
        stream.SetController(new ControllerState(PadButtons.Cross, 0, 0, 0, 0, 0, 0));
        Thread.Sleep(1200);   // past the glue check: the selftest reached C#
        Assert.Equal(StreamStateKind.Connected, stream.State.Kind);

        stream.StopForGood();
        Assert.Equal(StreamStateKind.Idle, stream.State.Kind);
        // The recorded kinds must be exactly these three in order, so no extra state such as
        // Reconnecting may appear.
        lock (states) Assert.Equal([StreamStateKind.Connecting, StreamStateKind.Connected, StreamStateKind.Idle], states);
        lock (Core.Lines) Assert.Contains(Core.Lines, l => l.Contains("login PIN taken"));
    }

    [Fact]
    public async Task AccountIdComesFromTheTokenServersUserId()
    {
        using var listener = new HttpListener();
        // The listener takes a random port in [20000, 40000), and the token URL is pointed at it
        // before the lookup runs.
        var port = Random.Shared.Next(20000, 40000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Core.SetTokenUrl($"http://127.0.0.1:{port}/token");
        string? body = null, auth = null;
        // The server expects exactly two requests, in order. The first is a POST carrying the
        // code, answered with access_token "tok". The second is a GET whose path ends in
        // /token/tok, answered with the user_id.
        var server = Task.Run(async () =>
        {
            var post = await listener.GetContextAsync();
            auth = post.Request.Headers["Authorization"];
            body = await new StreamReader(post.Request.InputStream).ReadToEndAsync();
            await Answer(post, "{\"access_token\":\"tok\"}");
            var get = await listener.GetContextAsync();
            Assert.EndsWith("/token/tok", get.Request.Url!.AbsolutePath);
            await Answer(get, "{\"user_id\":\"1311768467463790320\"}");
        });

        var id = await PsnAuth.AccountIdFromCodeAsync("abc123");
        await server;

        // The decimal user_id string becomes the same eight bytes that BitConverter.GetBytes gives
        // for that number.
        Assert.Equal(BitConverter.GetBytes(1311768467463790320UL), id);
        Assert.Equal("Basic dGVzdDp0ZXN0", auth);
        Assert.Contains("code=abc123", body);
        // A user id that is not a decimal number gives null.
        Assert.Null(PsnAuth.AccountIdFromUserId("12ab"));
    }

    /// <summary>
    /// Writes the JSON as UTF-8 with a JSON content type, then closes the response so the client's
    /// request completes.
    /// </summary>
    static async Task Answer(HttpListenerContext c, string json)
    {
        var b = System.Text.Encoding.UTF8.GetBytes(json);
        c.Response.ContentType = "application/json";
        await c.Response.OutputStream.WriteAsync(b);
        c.Response.Close();
    }
}
