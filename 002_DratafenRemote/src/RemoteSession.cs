using System;
using System.Buffers;
using System.Runtime.InteropServices;

namespace Dratafen.Remote;

/// <summary>
/// A managed PS Remote Play session on top of the native p0 bridge. Construct with
/// callbacks, then call Start(). Frames then arrive on your threads.
///
/// SAFETY: callbacks marshal back through a GCHandle that is held for the session's
/// lifetime, so the session cannot be collected while native code still holds its pointer.
/// Always Dispose() (or `using`). The native layer joins and nulls its callbacks before
/// freeing, so no frame can arrive after Dispose.
/// </summary>
public sealed class RemoteSession : IRemoteSession, IDisposable
{
    private IntPtr _handle;
    private GCHandle _self;                 // pins `this` for the callback user pointer
    private readonly object _gate = new();  // guards _handle for Dispose/SetController races
    private readonly Action<SessionEvent>? _onEvent;
    private readonly VideoUnitHandler _onVideo;
    private readonly AudioHeaderHandler? _onAudioHeader;
    private readonly AudioFrameHandler? _onAudio;

    public VideoCodec Codec { get; }

    /// <summary>Creates the native session for <paramref name="cfg"/>; nothing flows until <see cref="Start"/>.</summary>
    public unsafe RemoteSession(StreamConfig cfg, Action<SessionEvent>? onEvent, VideoUnitHandler onVideo,
        AudioHeaderHandler? onAudioHeader = null, AudioFrameHandler? onAudio = null)
    {
        RemoteCore.RequireInit();
        _onEvent = onEvent;
        _onVideo = onVideo;
        _onAudioHeader = onAudioHeader;
        _onAudio = onAudio;
        Codec = cfg.Codec;
        _self = GCHandle.Alloc(this);

        Native.P0SessionConfig c = default;
        c.ps5 = (byte)(cfg.Ps5 ? 1 : 0);
        Fill(c.rp_regist_key, 16, cfg.RpRegistKey);
        Fill(c.rp_key, 16, cfg.RpKey);
        Fill(c.psn_account_id, 8, cfg.AccountId);
        c.resolution = cfg.Resolution;
        c.fps = cfg.Fps;
        c.bitrate_kbps = cfg.BitrateKbps;
        c.codec = (int)cfg.Codec;
        c.audio = (byte)(cfg.Audio ? 1 : 0);
        c.video = (byte)(cfg.Video ? 1 : 0);
        c.dualsense = (byte)(cfg.DualSense ? 1 : 0);

        Native.P0SessionCallbacks cbs = default;
        cbs.on_event = &OnEvent;
        cbs.on_video = &OnVideo;
        cbs.on_audio_header = &OnAudioHeader;
        cbs.on_audio = &OnAudio;
        cbs.user = GCHandle.ToIntPtr(_self);

        int err = 0;
        // The host is pinned for the create call, which takes its own copy.
        fixed (byte* host = Native.Utf8Z(cfg.Host))
        {
            c.host = (nint)host;
            _handle = Native.p0_session_create(&c, &cbs, &err);
        }
        if (_handle == IntPtr.Zero)
        {
            _self.Free();
            throw new RemoteError(err != 0 ? err : Native.P0_ERR_INVALID_ARG, "p0_session_create");
        }
    }

    private static unsafe void Fill(byte* dst, int size, byte[] src)
    {
        for (var i = 0; i < size; i++) dst[i] = i < src.Length ? src[i] : (byte)0;
    }

    /// <summary>The GCHandle in 0xHEX form, or "freed" once it is released.
    /// Diagnostic only, not a stable API.</summary>
    public string UserPointer => _self.IsAllocated
        ? $"0x{GCHandle.ToIntPtr(_self):x}"
        : "freed";

    private IntPtr LiveHandle
    {
        get
        {
            // The field is read once, so the value that is checked is the same value that is
            // returned.
            var h = _handle;
            if (h == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(RemoteSession));
            return h;
        }
    }

    /// <summary>Starts the native session. Throws after Dispose.</summary>
    public void Start() => RemoteError.Check(Native.p0_session_start(LiveHandle), "p0_session_start");

    /// <summary>Stops threads; Dispose also stops. Idempotent.</summary>
    public void Stop()
    {
        var h = _handle;
        // After Dispose the handle is zero and Stop does nothing.
        if (h != IntPtr.Zero) Native.p0_session_stop(h);
    }

    /// <summary>Test-only: runs the native self-test. Returns -1 after Dispose.
    /// Never call in production.</summary>
    public int Selftest()
    {
        var h = _handle;
        return h == IntPtr.Zero ? -1 : Native.p0_session_selftest(h);
    }

    /// <summary>Test-only: clears the native callbacks. Never call in production.</summary>
    public int NullCallbacks() => Native.p0_session_null_callbacks(LiveHandle);

    /// <summary>Test-only: toggles the decoder-saturation dropping predicate.
    /// Never call in production.</summary>
    internal void DebugCantDisplay(bool cant) =>
        Native.p0_session_debug_cantdisplay(LiveHandle, (byte)(cant ? 1 : 0));

    /// <summary>Required before activity on a console that sends the login-PIN request.</summary>
    public void SetLoginPin(string pin)
    {
        unsafe
        {
            // The fixed statement pins the encoded bytes only for the duration of the native call.
            fixed (byte* p = Native.Utf8Z(pin))
                RemoteError.Check(Native.p0_session_set_login_pin(LiveHandle, p), "p0_session_set_login_pin");
        }
    }

    /// <summary>Requests an IDR frame. No-op after Dispose.</summary>
    public void RequestIdr()
    {
        // Under the gate, so Dispose cannot free the session during the call.
        lock (_gate) { var h = _handle; if (h != IntPtr.Zero) Native.p0_session_request_idr(h); }
    }

    /// <summary>Sends the go-to-bed request. Throws after Dispose.</summary>
    public void GotoBed() => RemoteError.Check(Native.p0_session_goto_bed(LiveHandle), "p0_session_goto_bed");

    /// <summary>Sends the latest controller state. No-op after Dispose.</summary>
    public unsafe void SetController(in ControllerState s)
    {
        var h = _handle;
        // Dispose zeroes the handle under the gate, so the call checks it again there and a
        // concurrent Dispose cannot free the session under it.
        if (h == IntPtr.Zero) return;     // quiet no-op: stray input after Dispose
        Native.P0ControllerState ns;
        // The native idle state is filled in first, so any native fields that ControllerState does
        // not set keep their idle values.
        Native.p0_controller_state_idle(&ns);
        ns.buttons = (uint)s.Buttons;
        ns.l2 = s.L2;
        ns.r2 = s.R2;
        ns.left_x = s.LeftX;
        ns.left_y = s.LeftY;
        ns.right_x = s.RightX;
        ns.right_y = s.RightY;
        lock (_gate) if (_handle == h) Native.p0_session_set_controller(h, &ns);
    }

    public void Dispose()
    {
        IntPtr h;
        lock (_gate)
        {
            h = _handle;
            // The handle is swapped to zero under the lock, so only one caller ever gets a nonzero
            // value; a second Dispose returns early and the native free never runs twice.
            _handle = IntPtr.Zero;
        }
        if (h == IntPtr.Zero) return;
        // Free must finish before the GCHandle is released, because native threads may still call
        // back with this handle as their user pointer until the free call returns.
        Native.p0_session_free(h);             // joins threads, then callbacks → null
        if (_self.IsAllocated) _self.Free();
    }

    // ---- native → managed callback trampolines ---------------------------
    // [UnmanagedCallersOnly] gives AOT-safe function pointers (no per-invocation delegates
    // — critical for the allocation-free audio callback). Never throw across the boundary.

    private static RemoteSession? Me(IntPtr user)
        => user != IntPtr.Zero ? GCHandle.FromIntPtr(user).Target as RemoteSession : null;

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnEvent(Native.P0Event* e, IntPtr user)
    {
        try
        {
            var self = Me(user);
            if (self == null || e == null) return;
            var type = (SessionEventType)e->type;
            self._onEvent?.Invoke(new SessionEvent(type)
            {
                QuitReason = e->quit_reason,
                QuitIsError = e->quit_is_error != 0,
                QuitText = Native.Str(e->quit_reason_str),
                PinIncorrect = e->pin_incorrect != 0,
                RumbleLeft = e->rumble_left,
                RumbleRight = e->rumble_right,
                Led = (e->led[0], e->led[1], e->led[2]),
                PlayerIndex = e->player_index,
                Nickname = Native.Str(e->nickname),
                CantDisplay = e->cant_display != 0,
                TriggerTypeLeft = e->trigger_type_left,
                TriggerTypeRight = e->trigger_type_right,
                TriggerLeft = type == SessionEventType.TriggerEffects ? new ReadOnlySpan<byte>(e->trigger_left, 10).ToArray() : null,
                TriggerRight = type == SessionEventType.TriggerEffects ? new ReadOnlySpan<byte>(e->trigger_right, 10).ToArray() : null,
            });
        }
        catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe byte OnVideo(byte* buf, nuint size, Native.P0VideoFrameInfo* info, IntPtr user)
    {
        // Every exception is caught here and reported as 0, because throwing across an
        // UnmanagedCallersOnly boundary is not allowed.
        try
        {
            var self = Me(user);
            // Bad input returns 1 so that the unit counts as consumed and is not handed back
            // again.
            if (self == null || buf == null || info == null) return 1; // unit "consumed" on bad input
            // A size above int.MaxValue makes the checked cast throw, which the catch turns into a
            // 0 result instead of letting it cross into native code.
            var span = new ReadOnlySpan<byte>(buf, checked((int)size));
            var unit = new VideoUnitInfo(
                info->recv_us, info->index, info->frames_lost,
                info->recovered != 0, info->is_header != 0,
                (VideoCodec)info->codec, info->selftest != 0);
            // The handler's bool becomes the native byte: true is 1 and false is 0.
            return self._onVideo(span, unit) ? (byte)1 : (byte)0;
        }
        catch { return 0; }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static void OnAudioHeader(int channels, int rate, int frameSize, IntPtr user)
    {
        // Both the session and the header handler may be null, and then the callback does nothing.
        try { Me(user)?._onAudioHeader?.Invoke(channels, rate, frameSize); }
        catch { }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe void OnAudio(byte* opus, nuint size, IntPtr user)
    {
        try
        {
            var self = Me(user);
            // An empty packet never reaches the handler, so the handler never sees a zero-length
            // span.
            if (self == null || self._onAudio == null || opus == null || size == 0) return;
            // Span over the callback's own buffer — valid only until the handler
            // returns. Zero copy, zero alloc.
            self._onAudio(new ReadOnlySpan<byte>(opus, checked((int)size)));
        }
        catch { }
    }

    void IRemoteSession.SetController(in ControllerState state) => SetController(in state);
}
