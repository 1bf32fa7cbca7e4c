using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Dratafen.Remote;

namespace Dratafen.App.Host;

/// <summary>
/// The PlayStation side of the Play page. It pairs with the console, starts the native stream and
/// hands the video and audio to the page.
/// </summary>
public sealed partial class PsHost : IDisposable
{
    private readonly MainWindow _win;
    private readonly Bridge _bridge;
    private readonly Prefs _prefs;
    private readonly CoreWebView2Environment _env;
    private readonly Dispatcher _ui;      // the thread that may touch the page
    private readonly PsVideoPipe _pipe;
    private readonly PsPad _pad = new();

    /// <summary>
    /// Guards _stream and the one-time core init. Handlers copy _stream under it and call outside
    /// the lock, so a call into the stream never runs while holding it.
    /// </summary>
    private readonly object _gate = new();
    private RemoteStream? _stream;
    /// <summary>
    /// Max height and frame rate handed to each new stream through SavedQuality. Connect overwrites
    /// it, and only with 360/540/720/1080 and 30/60.
    /// </summary>
    private (int Max, int Fps) _quality = (1080, 60);
    /// <summary>
    /// Set on the first EnsureCore call whether or not init succeeded, so a failed or unavailable
    /// core is never retried and every later caller gets the same _coreWhy.
    /// </summary>
    private bool _coreTried;
    private string? _coreWhy;

    // The native core's log lines (the last 400), for telling a console mismatch from a server failure when a registration fails.
    private readonly ConcurrentQueue<string> _coreLines = new();
    /// <summary>
    /// Counts every core line ever received, unlike the capped queue. Pair takes the difference
    /// between two reads to know how many of the newest queued lines belong to its attempt.
    /// </summary>
    private long _coreLineCount;

    // ps.ping measurement (debug): sequence number -> (waiter, send timestamp).
    private readonly ConcurrentDictionary<int, (TaskCompletionSource<bool> Done, long T0)> _pings = new();
    private int _pingId;

    public PsHost(MainWindow win, Bridge bridge, Prefs prefs, CoreWebView2Environment env,
                  Dispatcher ui, System.Func<CoreWebView2> view)
    {
        _win = win; _bridge = bridge; _prefs = prefs; _env = env; _ui = ui;
        // Page-side decoder trouble asks the console for a fresh IDR through the current stream,
        // if any.
        _pipe = new PsVideoPipe(ui, env, view) { WantKeyframe = RequestPageKeyframe };
        _pad.Changed += PadChanged;

        // Each handler's task becomes the reply to the page. A BridgeError thrown here carries the
        // code and text the page shows.
        bridge.On("ps.state", _ => Task.FromResult<JsonNode?>(State()));
        bridge.On("ps.signIn", _ => SignIn());
        bridge.On("ps.signOut", _ =>
        {
            // Stop the stream before clearing the stored account and console, so a running stream
            // is not left holding values that were just removed.
            Disconnect();
            PsStore.AccountId = null;
            PsStore.Console = null;
            AppLog.Line("ps: signed out, pairing forgotten");
            return Done();
        });
        // Keep the sign-in, drop the pairing. The console's rp_regist_key is per registration, so the
        // other machine of this account cannot use it. Signing in again does not help, the registration does,
        // hence this button instead of a hint.
        bridge.On("ps.forgetConsole", _ =>
        {
            Disconnect();
            PsStore.Console = null;
            AppLog.Line("ps: pairing forgotten (account kept)");
            return Done();
        });
        bridge.On("ps.useAddress", m =>
        {
            string ip = m?["ip"]?.GetValue<string>() ?? "";
            // Only a dotted IPv4 is accepted. Hostnames and IPv6 are refused here, as they are in
            // Pair.
            if (!ProbeTargets.IsIpv4(ip))
                throw new BridgeError("not_reachable", "العنوان لازم يكون أرقام مثل 192.168.1.20");
            // Only the address changes. With nothing paired there is no key to go with the
            // address, so the call fails with no_console.
            PsStore.Console = (PsStore.Console ?? throw new BridgeError("no_console"))
                with { LastIp = ip };
            AppLog.Line("ps: console address set by the player");
            return Done();
        });
        bridge.On("ps.find", m => Find(m));
        bridge.On("ps.pair", m => Pair(m));
        bridge.On("ps.wake", _ => Wake());
        bridge.On("ps.connect", m => Task.FromResult<JsonNode?>(Connect(m!)));
        bridge.On("ps.disconnect", _ => { Disconnect(); return Done(); });
        bridge.On("ps.loginPin", m =>
        {
            RemoteStream? s;
            lock (_gate) s = _stream;
            // An empty string is passed through when the page sends no pin, and it is ignored when
            // no stream exists.
            s?.SetLoginPin(m?["pin"]?.GetValue<string>() ?? "");
            return Done();
        });
        bridge.On("ps.decoderError", m =>
        {
            AppLog.Line("ps: page decoder error: " + (m?["msg"]?.ToString() ?? "?"));
            _pipe.ResetForKey();     // a new head and a keyframe, or the panel stays black
            RemoteStream? s;
            lock (_gate) s = _stream;
            s?.RequestIdr();
            return Done();
        });

        // Debug-only probes, registered only when the CDP port is set.
        if (System.Environment.GetEnvironmentVariable("DRATAFEN_CDP_PORT") is { Length: > 0 })
        {
            // Replay access units and audio packets through the real pipe and report what reached the page.
            // Lets the page latency be timed with no console on the network.
            bridge.On("debug.psFeed", m => DebugFeed(m!));
            // Round-trip: a ps.ping over the real pipe, answered by the page with ps.pong.
            bridge.On("debug.psPing", m => DebugPing(m!));
            bridge.On("debug.psSignInClose", _ =>
            {
                Window? w = PsSignIn.Current;
                JsonObject r = new() { ["open"] = w != null, ["inPrivate"] = PsSignIn.InPrivate, ["title"] = w?.Title };
                w?.Close();
                return Task.FromResult<JsonNode?>(r);
            });
        }
    }

    private static Task<JsonNode?> Done() => Task.FromResult<JsonNode?>(null);

    public void PageLoaded()
    {
        // On a page reload with the pipe already set up, reattach it so video reaches the new
        // page.
        if (_pipe.Ready) _pipe.Attach();
    }

    private bool EnsureCore(out string why)
    {
        lock (_gate)
        {
            // Runs at most once per host. Both checks happen under _gate, so two callers racing
            // here cannot initialize the core twice.
            if (!_coreTried)
            {
                _coreTried = true;
                try
                {
                    if (!RemoteCore.IsAvailable(out _coreWhy))
                        AppLog.Line("ps: core unavailable: " + _coreWhy);
                    else
                    {
                        RemoteCore.Initialize(OnCoreLog, LogLevel.Error | LogLevel.Warning | LogLevel.Info);
                        AppLog.Line($"ps: core API {RemoteCore.ApiVersion}, chiaki-ng {RemoteCore.ChiakiVersion}");
                    }
                }
                catch (Exception e)
                {
                    _coreWhy = e.Message;
                    AppLog.Line("ps: core init failed: " + e.Message);
                }
            }
            // _coreWhy is null when the core came up fine. Callers read why only when this returns
            // false.
            why = _coreWhy!;
            // Reports the core's own state, not whether this attempt ran, so it stays true after a
            // later call that skips init.
            return RemoteCore.IsInitialized;
        }
    }

    private void OnCoreLog(int level, string line)
    {
        // The count and the trim are separate steps, so readers can briefly see more than 400
        // lines or a count ahead of the queue. Pair clamps against the array length for this
        // reason.
        _coreLines.Enqueue(line);
        Interlocked.Increment(ref _coreLineCount);
        while (_coreLines.Count > 400) _coreLines.TryDequeue(out _);
        AppLog.Line("ps core: " + line);
        // Read without _gate because this runs on the core's thread. A stream swapped in at the
        // same moment may miss a line.
        _stream?.CoreLine(line);
    }

    private static string KindName(StreamStateKind k)
    {
        string s = k.ToString();
        // Lower-cases the first letter only, so Connecting becomes "connecting" and NeedsLoginPin
        // becomes "needsLoginPin". An empty enum name would throw, but enum names are never empty.
        return char.ToLowerInvariant(s[0]) + s.Substring(1);
    }
}
