/*
 * Test helpers for the remote-play tests. TestSession records the calls made on a session and lets
 * a test raise session events itself. TestTime is a manual clock whose timers fire only inside
 * Advance. Core sets environment variables with libc setenv and then initialises RemoteCore once,
 * in its static constructor, collecting the log lines the core writes.
 */
using System.Runtime.InteropServices;
using Dratafen.Remote;

namespace Dratafen.Remote.Tests;

/// <summary>The console's side of a session, played by the test.</summary>
sealed class TestSession(StreamConfig cfg, Action<SessionEvent> onEvent, VideoUnitHandler onVideo) : IRemoteSession
{
    public readonly StreamConfig Config = cfg;
    public bool Started, Stopped;
    public string? Pin;
    public string UserPointer => "test";

    public int Selftest()
    {
        onEvent(new SessionEvent(SessionEventType.Selftest));
        // Selftest sends one Selftest event and then one four-byte H264 video unit to the handler,
        // and returns 0.
        onVideo([0, 0, 0, 1], new VideoUnitInfo(0, 0, 0, false, false, VideoCodec.H264, true));
        return 0;
    }

    public void Start() => Started = true;
    public void Stop() => Stopped = true;
    public void SetLoginPin(string pin) => Pin = pin;
    public void RequestIdr() { }
    public void SetController(in ControllerState state) { }
    public void Dispose() { }
    public void Raise(SessionEvent e) => onEvent(e);
}

/// <summary>The stream's clock and timers, run by the test: nothing fires until the test moves time.</summary>
sealed class TestTime
{
    public long Now = 1_000_000;
    readonly List<(long Due, CancellationToken Ct, Action Run)> _pending = [];

    /// <summary>
    /// The due time is relative to the current Now.
    /// </summary>
    public void After(long ms, CancellationToken ct, Action run) { lock (_pending) _pending.Add((Now + ms, ct, run)); }

    public void Advance(long ms)
    {
        Now += ms;
        while (true)
        {
            (long Due, CancellationToken Ct, Action Run) next;
            lock (_pending)
            {
                // Takes the first due timer in the order timers were added, not the earliest due
                // time.
                var i = _pending.FindIndex(p => p.Due <= Now);
                if (i < 0) return;
                next = _pending[i];
                _pending.RemoveAt(i);
            }
            // Runs outside the lock, so a timer may call After. A timer added with a due time at
            // or before Now still runs within this same Advance. Cancelled timers are removed
            // without running.
            if (!next.Ct.IsCancellationRequested) next.Run();
        }
    }
}

/// <summary>The stand-in p0core, initialised once, with its PSN addresses pointed at this machine.</summary>
static class Core
{
    /// <summary>
    /// Guarded by locking the list itself, since the core's log callback adds to it.
    /// </summary>
    public static readonly List<string> Lines = [];

    /// <summary>
    /// Uses libc's setenv so the variables are set in the native process environment that the core
    /// reads.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetEnv(string name, string value, int overwrite);

    /// <summary>
    /// A static constructor runs once, before Core is first used, so these variables are in place
    /// before Initialize.
    /// </summary>
    static Core()
    {
        SetEnv("P0_PSN_REDIRECT_URL", "http://127.0.0.1/redirect", 1);
        SetEnv("P0_PSN_BASIC_AUTH", "Basic dGVzdDp0ZXN0", 1);
        RemoteCore.Initialize((level, line) => { lock (Lines) Lines.Add(line); }, LogLevel.All);
    }

    public static void SetTokenUrl(string url) => SetEnv("P0_PSN_TOKEN_URL", url, 1);

    /// <summary>
    /// Empty on purpose: calling it runs the static constructor and so initialises the core.
    /// </summary>
    public static void Ready() { }

    /// <summary>
    /// A new object on each read; the two keys are the bytes 1–16 and 17–32.
    /// </summary>
    public static RegisteredConsole Console => new()
    {
        Nickname = "PS5-123", ServerMacHex = "A1B2C3D4E5F6", LastIp = "127.0.0.1",
        RpRegistKey = [.. Enumerable.Range(1, 16).Select(i => (byte)i)],
        RpKey = [.. Enumerable.Range(17, 16).Select(i => (byte)i)],
    };

    public static bool Until(Func<bool> done, int ms = 5000)
    {
        var end = Environment.TickCount64 + ms;
        // Polls every 10 ms, with one last check after the 5 s default deadline.
        while (Environment.TickCount64 < end) { if (done()) return true; Thread.Sleep(10); }
        return done();
    }
}
