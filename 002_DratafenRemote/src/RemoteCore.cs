namespace Dratafen.Remote;

/// Any non-zero Core return; Code is the value Core returned.
public sealed class RemoteError(int code, string call) : Exception($"{call}: {RemoteCore.ErrorString(code)} ({code})") {
    public int Code { get; } = code;
    public string Call { get; } = call;

    internal static void Check(int r, string call) {
        // Only 0 counts as success, matching P0_OK.
        if (r != 0) throw new RemoteError(r, call);
    }
}

public static unsafe class RemoteCore {
    static readonly object Gate = new();
    static bool _initialized;

    /// <summary>
    /// The field is volatile so the native logging thread sees updates made from any other thread.
    /// </summary>
    static volatile Action<int, string>? _log;

    public static bool IsInitialized => _initialized;

    [System.Runtime.InteropServices.UnmanagedCallersOnly(
        CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    static void OnLog(int level, byte* msg, nint user) {
        try {
            var cb = _log;
            if (cb == null || msg == null) return;
            // A null from Str is replaced with an empty string, so the callback never receives
            // null.
            cb(level, Native.Str(msg) ?? "");
        } catch {
            // never unwind into native code
        }
    }

    /// <summary>
    /// Checks that the loaded p0core speaks this binding's API version and struct layouts, then hands
    /// it the log callback. A second call only replaces the log.
    /// </summary>
    public static void Initialize(Action<int, string> log, uint levelMask) {
        lock (Gate) {
            _log = log;
            if (_initialized) return;
            var v = Native.p0_api_version();
            if (v != Native.ApiVersion)
                throw new InvalidOperationException($"p0core API version {v}, Dratafen.Remote.dll expects {Native.ApiVersion}");
            if (Native.CheckLayout() is { } diff)
                throw new InvalidOperationException(diff);
            RemoteError.Check(Native.p0_init(&OnLog, 0, levelMask), "p0_init");
            _initialized = true;
        }
    }

    /// p0core.dll present on disk AND loadable: the DLL may exist while a DLL it depends on is
    /// missing, so Load fails just as with no DLL. why names whichever it was.
    public static bool IsAvailable(out string? why) {
        try {
            // The library is loaded and freed at once only to prove it resolves. The DllImport
            // calls still load it separately.
            System.Runtime.InteropServices.NativeLibrary.Free(
                System.Runtime.InteropServices.NativeLibrary.Load(Native.Dll, typeof(RemoteCore).Assembly, null));
            why = null;
            return true;
        } catch (Exception e) {
            var dir = Path.GetDirectoryName(typeof(RemoteCore).Assembly.Location) ?? "";
            why = File.Exists(Path.Combine(dir, "p0core.dll"))
                ? $"p0core.dll is in {dir} but does not load (a DLL it needs is missing?): {e.Message}"
                : $"p0core.dll not found next to Dratafen.Remote.dll ({dir})";
            return false;
        }
    }

    // thin wrappers own no state
    public static int ApiVersion => Native.p0_api_version();
    public static string ChiakiVersion => Native.Str(Native.p0_chiaki_version()) ?? "unknown";

    public static string ErrorString(int err) {
        try {
            return Native.Str(Native.p0_error_string(err)) ?? $"error {err}";
        } catch (DllNotFoundException) {
            return $"error {err}";
        }
    }

    /// Monotonic microsecond clock from Core.
    public static long NowUs() => Native.p0_now_us();

    internal static void RequireInit() {
        if (!_initialized)
            throw new RemoteError(101, "RemoteCore.Initialize not called");
    }
}
