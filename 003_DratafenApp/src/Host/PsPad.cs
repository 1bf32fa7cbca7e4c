using System.Runtime.InteropServices;
using Dratafen.Remote;

namespace Dratafen.App.Host;

/// <summary>
/// The PC's game controller (XInput, the first pad connected) while started: raises
/// <see cref="Changed"/> with the console's controller state whenever what it reads changes.
/// </summary>
public sealed class PsPad : IDisposable
{
    /// <summary>
    /// Polling every 8 ms gives about 125 reads a second.
    /// </summary>
    private const int PollMs = 8;
    private readonly object _gate = new();
    private Timer? _timer;
    private ControllerState _last = ControllerState.Idle;

    public event Action<ControllerState>? Changed;

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState(uint userIndex, out XInputState state);

    private static readonly (ushort X, PadButtons Ps)[] Map =
    [
        (0x0001, PadButtons.DpadUp), (0x0002, PadButtons.DpadDown), (0x0004, PadButtons.DpadLeft), (0x0008, PadButtons.DpadRight),
        (0x0010, PadButtons.Options), (0x0020, PadButtons.Create), (0x0040, PadButtons.L3), (0x0080, PadButtons.R3),
        (0x0100, PadButtons.L1), (0x0200, PadButtons.R1),
        (0x1000, PadButtons.Cross), (0x2000, PadButtons.Circle), (0x4000, PadButtons.Square), (0x8000, PadButtons.Triangle),
    ];

    public void Start()
    {
        // ??= keeps a second Start from adding a timer. A due time of 0 takes the first read at
        // once.
        lock (_gate) _timer ??= new Timer(_ => Poll(), null, 0, PollMs);
    }

    public void Stop()
    {
        lock (_gate) { _timer?.Dispose(); _timer = null; }
        // Idle is raised even if the pad was already idle, so any held state is cleared.
        Raise(ControllerState.Idle);   // let go of everything held
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Without the XInput library, a poll is skipped, and the last state stands.
    /// </summary>
    private void Poll()
    {
        ControllerState st;
        try
        {
            // A pad that is not connected reads as idle.
            if (XInputGetState(0, out var x) != 0) st = ControllerState.Idle;
            else
            {
                var b = PadButtons.None;
                // Only mapped bits count; any other bit XInput sets is ignored.
                foreach (var (bit, ps) in Map) if ((x.Gamepad.Buttons & bit) != 0) b |= ps;
                // XInput's sticks count up as positive; the console's count down.
                st = new ControllerState(b, x.Gamepad.LeftTrigger, x.Gamepad.RightTrigger,
                    x.Gamepad.ThumbLX, Flip(x.Gamepad.ThumbLY), x.Gamepad.ThumbRX, Flip(x.Gamepad.ThumbRY));
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return; }
        // Only a change is passed on.
        Raise(st);
    }

    /// <summary>
    /// The clamp is needed because -(-32768) is 32768, which does not fit a short; it becomes
    /// 32767.
    /// </summary>
    private static short Flip(short v) => (short)Math.Clamp(-v, short.MinValue, short.MaxValue);

    private void Raise(ControllerState st)
    {
        lock (_gate)
        {
            // Compare and store happen under the lock, so two polls cannot both raise the same
            // state. The event is raised outside the lock.
            if (st == _last) return;
            _last = st;
        }
        Changed?.Invoke(st);
    }
}
