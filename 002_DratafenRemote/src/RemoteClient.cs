/*
 * Declares the callback shapes, the session contract, and the level, state and button sets used by
 * the remote client.
 */
namespace Dratafen.Remote;

/// <summary>
/// The span is a ref struct and cannot be kept past the call, so a handler that needs the bytes
/// later must copy them.
/// </summary>
public delegate void AudioFrameHandler(ReadOnlySpan<byte> opus);
public delegate void AudioHeaderHandler(int channels, int rate, int frameSize);
public delegate bool VideoUnitHandler(ReadOnlySpan<byte> accessUnit, in VideoUnitInfo info);

public interface IRemoteSession : IDisposable
{
    string UserPointer { get; }
    int Selftest();
    void Start();
    void Stop();
    void SetLoginPin(string pin);
    void RequestIdr();
    void SetController(in ControllerState state);
}

public static class LogLevel
{
    public const uint Error   = 1;
    public const uint Warning = 2;
    public const uint Info    = 4;
    public const uint Verbose = 8;
    public const uint Debug   = 16;
    /// <summary>
    /// All is the bitwise OR of the five levels: 1|2|4|8|16 = 31.
    /// </summary>
    public const uint All     = 31;
}

public enum ConsoleLost { Refused = 0, NotFound = 1 }

public enum HostState { Unknown = 0, Ready = 1, Standby = 2 }

public enum RegistrationOutcome { Success = 0, Failed = 1, Canceled = 2, ServerError = 3 }

public enum SessionEventType
{
    /// <summary>
    /// Members after Connected count up from 1, so Selftest is 11.
    /// </summary>
    Connected = 1, LoginPinRequest, Quit, Rumble, Nickname, LedColor,
    PlayerIndex, MotionReset, TriggerEffects, CantDisplay, Selftest,
}

/// <summary>
/// Each button is a separate bit, so pressed buttons combine with OR; for example, Cross|Circle is
/// 3.
/// </summary>
[Flags]
public enum PadButtons : uint
{
    None = 0, Cross = 1, Circle = 2, Square = 4, Triangle = 8,
    DpadLeft = 16, DpadRight = 32, DpadUp = 64, DpadDown = 128,
    L1 = 256, R1 = 512, L3 = 1024, R3 = 2048,
    Options = 4096, Create = 8192, Touchpad = 16384, PS = 32768,
}

public enum VideoCodec { H264 = 0, H265 = 1 }
