/*
 * An immutable record describing one session event, where Type decides which of the optional
 * init-only properties matter; unset ones stay zero, false or null.
 */
namespace Dratafen.Remote;

public sealed record SessionEvent(SessionEventType Type)
{
    public int QuitReason { get; init; }
    public bool QuitIsError { get; init; }
    public string? QuitText { get; init; }
    public bool PinIncorrect { get; init; }

    public byte RumbleLeft { get; init; }
    public byte RumbleRight { get; init; }
    public (byte R, byte G, byte B) Led { get; init; }
    public byte PlayerIndex { get; init; }
    public string? Nickname { get; init; }
    public bool CantDisplay { get; init; }
    public byte TriggerTypeLeft { get; init; }
    public byte TriggerTypeRight { get; init; }
    public byte[]? TriggerLeft { get; init; }
    public byte[]? TriggerRight { get; init; }

    /// <summary>
    /// Quit and LoginPinRequest append their details, and CantDisplay prints its flag; every other
    /// type prints only the enum name.
    /// </summary>
    public override string ToString() => Type switch
    {
        SessionEventType.Quit => $"quit {QuitReason}{(QuitIsError ? " error" : "")} {QuitText}",
        SessionEventType.LoginPinRequest => "login pin request" + (PinIncorrect ? " (incorrect)" : ""),
        SessionEventType.CantDisplay => $"cant display {CantDisplay}",
        _ => Type.ToString(),
    };
}
