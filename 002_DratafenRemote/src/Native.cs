/*
 * Declares the C entry points of p0core and the structs passed to them by pointer. Every import
 * uses Cdecl. Handles come back as nint. Callbacks are unmanaged function pointers, so the managed
 * side must pass static UnmanagedCallersOnly methods such as RemoteCore.OnLog. Strings cross as
 * NUL-terminated UTF-8: Utf8Z builds them for C, and Str and FixedStr read them back.
 * RemoteCore.Initialize runs CheckLayout before p0_init, comparing these structs' sizes and field
 * offsets with what the loaded library reports, so a mismatched build fails before any struct is
 * exchanged.
 */
using System.Runtime.InteropServices;

namespace Dratafen.Remote;

/// P/Invoke surface of p0core and the struct layouts shared with it.
internal static unsafe partial class Native {
    internal const string Dll = "p0core";
    /// <summary>
    /// RemoteCore.Initialize compares this with p0_api_version and throws InvalidOperationException
    /// on any difference, before the layout check or p0_init runs.
    /// </summary>
    internal const int ApiVersion = 3;
    /// <summary>
    /// Zero is the only success value; RemoteError.Check turns every other return into a
    /// RemoteError carrying that code.
    /// </summary>
    internal const int P0_OK = 0;
    internal const int P0_ERR_INVALID_ARG = 100;

    [DllImport(Dll, EntryPoint = "p0_error_string", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_error_string(int err);
    [DllImport(Dll, EntryPoint = "p0_api_version", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_api_version();
    [DllImport(Dll, EntryPoint = "p0_chiaki_version", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_chiaki_version();
    [DllImport(Dll, EntryPoint = "p0_init", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_init(delegate* unmanaged[Cdecl]<int, byte*, nint, void> log_cb, nint user, uint level_mask);
    [DllImport(Dll, EntryPoint = "p0_now_us", CallingConvention = CallingConvention.Cdecl)]
    internal static extern long p0_now_us();
    [DllImport(Dll, EntryPoint = "p0win_layout", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0win_layout(int* out_, int max);

    [DllImport(Dll, EntryPoint = "p0_psn_login_url", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_psn_login_url();
    [DllImport(Dll, EntryPoint = "p0_psn_redirect_url", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_psn_redirect_url();
    [DllImport(Dll, EntryPoint = "p0_psn_token_url", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_psn_token_url();
    [DllImport(Dll, EntryPoint = "p0_psn_basic_auth", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_psn_basic_auth();
    [DllImport(Dll, EntryPoint = "p0_psn_code_from_redirect", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_psn_code_from_redirect(byte* url, byte* code_out, nuint size);
    [DllImport(Dll, EntryPoint = "p0_psn_token_body", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_psn_token_body(byte* code, byte* out_, nuint size);
    [DllImport(Dll, EntryPoint = "p0_psn_account_id_from_user_id", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_psn_account_id_from_user_id(byte* user_id, byte* out8);
    [DllImport(Dll, EntryPoint = "p0_psn_account_id_to_base64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_psn_account_id_to_base64(byte* id8, byte* out_, nuint size);
    [DllImport(Dll, EntryPoint = "p0_psn_account_id_from_base64", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_psn_account_id_from_base64(byte* b64, byte* out8);

    [DllImport(Dll, EntryPoint = "p0_discovery_start", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_discovery_start(byte** addrs, nuint count, uint ping_ms,
        delegate* unmanaged[Cdecl]<P0DiscoveredHost*, nuint, nint, void> cb, nint user, int* err_out);
    [DllImport(Dll, EntryPoint = "p0_discovery_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void p0_discovery_free(nint d);
    [DllImport(Dll, EntryPoint = "p0_wakeup", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_wakeup(byte* host, byte* rp_regist_key16, byte ps5);
    [DllImport(Dll, EntryPoint = "p0_regist_start", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_regist_start(byte* host, byte broadcast, byte ps5, byte* account_id8, uint pin,
        delegate* unmanaged[Cdecl]<int, P0RegisteredHost*, nint, void> cb, nint user, int* err_out);
    [DllImport(Dll, EntryPoint = "p0_regist_cancel", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void p0_regist_cancel(nint r);
    [DllImport(Dll, EntryPoint = "p0_regist_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void p0_regist_free(nint r);

    [DllImport(Dll, EntryPoint = "p0_session_create", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint p0_session_create(P0SessionConfig* cfg, P0SessionCallbacks* cbs, int* err_out);
    [DllImport(Dll, EntryPoint = "p0_session_start", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_session_start(nint s);
    [DllImport(Dll, EntryPoint = "p0_session_stop", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_session_stop(nint s);
    [DllImport(Dll, EntryPoint = "p0_session_null_callbacks", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_session_null_callbacks(nint s);
    [DllImport(Dll, EntryPoint = "p0_session_debug_cantdisplay", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void p0_session_debug_cantdisplay(nint s, byte cant);
    [DllImport(Dll, EntryPoint = "p0_session_selftest", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_session_selftest(nint s);
    [DllImport(Dll, EntryPoint = "p0_session_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void p0_session_free(nint s);
    [DllImport(Dll, EntryPoint = "p0_session_set_login_pin", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_session_set_login_pin(nint s, byte* pin);
    [DllImport(Dll, EntryPoint = "p0_session_request_idr", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_session_request_idr(nint s);
    [DllImport(Dll, EntryPoint = "p0_session_goto_bed", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_session_goto_bed(nint s);
    [DllImport(Dll, EntryPoint = "p0_controller_state_idle", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void p0_controller_state_idle(P0ControllerState* st);
    [DllImport(Dll, EntryPoint = "p0_session_set_controller", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int p0_session_set_controller(nint s, P0ControllerState* st);

    /// <summary>
    /// A zero pointer yields null; otherwise the bytes up to the first NUL are decoded as UTF-8.
    /// </summary>
    internal static string? Str(nint p) =>
        p != 0 ? Marshal.PtrToStringUTF8(p) : null;

    internal static string? Str(byte* p) =>
        p != null ? Marshal.PtrToStringUTF8((nint)p) : null;

    /// NUL-terminated UTF-8 copy of s.
    internal static byte[] Utf8Z(string s) {
        // The extra byte holds the terminator. The new array is zero-filled, so the last byte
        // stays 0: "ab" becomes { 0x61, 0x62, 0 }.
        var buf = new byte[System.Text.Encoding.UTF8.GetByteCount(s) + 1];
        System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, buf, 0);
        return buf;
    }

    /// UTF-8 text of a fixed char buffer, up to the first NUL or max bytes.
    internal static string FixedStr(byte* p, int max) {
        // Counting stops at the first zero byte or at max, whichever comes first, so no more than
        // max bytes are read. For example, a 33-byte server_nickname holding "Room" followed by
        // zeros gives len 4.
        var len = 0;
        while (len < max && p[len] != 0) len++;
        return System.Text.Encoding.UTF8.GetString(p, len);
    }

    /// Sizes and offsets the C side must agree with, in the order p0win_layout reports them.
    internal static int[] ManagedLayout() => [
        1,
        sizeof(P0DiscoveredHost),
        Off<P0DiscoveredHost>("request_port"),
        Off<P0DiscoveredHost>("addr"),
        Off<P0DiscoveredHost>("running_app_name"),
        sizeof(P0RegisteredHost),
        Off<P0RegisteredHost>("server_nickname"),
        Off<P0RegisteredHost>("server_mac"),
        Off<P0RegisteredHost>("rp_key_type"),
        Off<P0RegisteredHost>("rp_key"),
        sizeof(P0SessionConfig),
        Off<P0SessionConfig>("rp_regist_key"),
        Off<P0SessionConfig>("psn_account_id"),
        Off<P0SessionConfig>("resolution"),
        Off<P0SessionConfig>("codec"),
        Off<P0SessionConfig>("dualsense"),
        sizeof(P0Event),
        Off<P0Event>("quit_reason_str"),
        Off<P0Event>("nickname"),
        Off<P0Event>("trigger_right"),
        Off<P0Event>("cant_display"),
        sizeof(P0VideoFrameInfo),
        Off<P0VideoFrameInfo>("recovered"),
        Off<P0VideoFrameInfo>("codec"),
        Off<P0VideoFrameInfo>("selftest"),
        sizeof(P0SessionCallbacks),
        Off<P0SessionCallbacks>("user"),
        sizeof(P0ControllerState),
        Off<P0ControllerState>("left_x"),
        Off<P0ControllerState>("touch0"),
        Off<P0ControllerState>("gyro_x"),
        Off<P0ControllerState>("has_motion"),
        1,
    ];

    /// <summary>
    /// Marshal.OffsetOf throws ArgumentException if the name matches no field, so every string in
    /// ManagedLayout must match a field name exactly.
    /// </summary>
    static int Off<T>(string field) where T : unmanaged => (int)Marshal.OffsetOf<T>(field);

    /// null when C and C# agree on every struct, otherwise what differs.
    internal static string? CheckLayout() {
        var native = NativeLayout();
        var managed = ManagedLayout();
        // Lengths are checked first because an index-by-index comparison of lists with different
        // lengths would pair unrelated entries.
        if (native.Length != managed.Length)
            return $"p0win_layout has {native.Length} entries, Dratafen.Remote expects {managed.Length}";
        var diffs = new List<string>();
        for (var i = 0; i < native.Length; i++) {
            // Each mismatch is reported with its index, for example "#2: C 4 C# 6" if the two
            // sides place request_port differently.
            if (native[i] != managed[i])
                diffs.Add($"#{i}: C {native[i]} C# {managed[i]}");
        }
        return diffs.Count != 0 ? "struct layout differs: " + string.Join(", ", diffs) : null;
    }

    /// <summary>
    /// Default sequential layout with natural alignment: buttons is at offset 0, l2 at 4, r2 at 5
    /// and left_x at 6. The two 6-byte touches run from 14 to 26, so gyro_x is padded to 28. Field
    /// order and types must stay identical to the C struct.
    /// </summary>
    internal struct P0ControllerState {
        public uint buttons;
        public byte l2;
        public byte r2;
        public short left_x;
        public short left_y;
        public short right_x;
        public short right_y;
        public P0Touch touch0;
        public P0Touch touch1;
        public float gyro_x;
        public float gyro_y;
        public float gyro_z;
        public float accel_x;
        public float accel_y;
        public float accel_z;
        public byte has_motion;
    }

    /// <summary>
    /// state is at offset 0, ps5 at 4 and request_port at 6; the nint fields are pointers to
    /// NUL-terminated strings, read with Str.
    /// </summary>
    internal struct P0DiscoveredHost {
        public int state;
        public byte ps5;
        public ushort request_port;
        public nint addr;
        public nint name;
        public nint host_id;
        public nint host_type;
        public nint system_version;
        public nint running_app_titleid;
        public nint running_app_name;
    }

    /// <summary>
    /// The fixed buffers are inline byte arrays, so led takes 3 bytes in place and each trigger
    /// block takes 10. quit_reason_str and nickname are string pointers, read with Str.
    /// </summary>
    internal unsafe struct P0Event {
        public int type;
        public int quit_reason;
        public byte quit_is_error;
        public nint quit_reason_str;
        public byte pin_incorrect;
        public byte rumble_left;
        public byte rumble_right;
        public fixed byte led[3];
        public byte player_index;
        public nint nickname;
        public byte trigger_type_left;
        public byte trigger_type_right;
        public fixed byte trigger_left[10];
        public fixed byte trigger_right[10];
        public byte cant_display;
    }

    /// <summary>
    /// Because target is an int, 3 padding bytes follow ps5. server_nickname is read with
    /// FixedStr(p, 33), so a name without a NUL stops at 33 bytes.
    /// </summary>
    internal unsafe struct P0RegisteredHost {
        public byte ps5;
        public int target;
        public fixed byte server_nickname[33];
        public fixed byte server_mac[6];
        public fixed byte rp_regist_key[16];
        public uint rp_key_type;
        public fixed byte rp_key[16];
    }

    /// <summary>
    /// Every callback receives user as its last argument, which is how native calls find their
    /// managed owner. on_video returns a byte to C.
    /// </summary>
    internal unsafe struct P0SessionCallbacks {
        public delegate* unmanaged[Cdecl]<P0Event*, nint, void> on_event;
        public delegate* unmanaged[Cdecl]<byte*, nuint, P0VideoFrameInfo*, nint, byte> on_video;
        public delegate* unmanaged[Cdecl]<int, int, int, nint, void> on_audio_header;
        public delegate* unmanaged[Cdecl]<byte*, nuint, nint, void> on_audio;
        public nint user;
    }

    /// <summary>
    /// host is a pointer to a NUL-terminated UTF-8 string, such as a Utf8Z buffer, which has to
    /// stay pinned while C reads it. The key and account-ID buffers are fixed inline arrays of 16,
    /// 16 and 8 bytes.
    /// </summary>
    internal unsafe struct P0SessionConfig {
        public nint host;
        public byte ps5;
        public fixed byte rp_regist_key[16];
        public fixed byte rp_key[16];
        public fixed byte psn_account_id[8];
        public int resolution;
        public int fps;
        public int bitrate_kbps;
        public int codec;
        public byte audio;
        public byte video;
        public byte dualsense;
    }

    internal struct P0Touch {
        public sbyte id;
        public ushort x;
        public ushort y;
    }

    /// <summary>
    /// On 64-bit, recv_us takes 8 bytes, so recovered lands at 16, codec at 20, selftest at 24, and
    /// the size rounds up to 32.
    /// </summary>
    internal struct P0VideoFrameInfo {
        public long recv_us;
        public uint index;
        public int frames_lost;
        public byte recovered;
        public byte is_header;
        public int codec;
        public byte selftest;
    }
}
