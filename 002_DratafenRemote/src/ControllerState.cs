namespace Dratafen.Remote;

/// <summary>
/// A controller input snapshot: buttons in <see cref="PadButtons"/>, 8-bit triggers
/// and the four stick axes.
/// </summary>
public record struct ControllerState(
    PadButtons Buttons,
    byte L2,
    byte R2,
    short LeftX,
    short LeftY,
    short RightX,
    short RightY)
{
    /// <summary>Centered sticks, no buttons, triggers up.</summary>
    public static ControllerState Idle => default;
}
