namespace Dratafen.Remote;

/// <summary>
/// The state of a console stream, as far as the launcher cares, so a view of it reads off a value of this type rather than re-deriving
/// from a pile of flags.
/// </summary>
public enum StreamStateKind
{
    /// <summary>
    /// Nothing asked for, or the session was closed.
    /// </summary>
    Idle,

    /// <summary>
    /// The session is starting, before it has said whether it has connected.
    /// </summary>
    Connecting,

    /// <summary>
    /// The console has the session.
    /// </summary>
    Connected,

    /// <summary>
    /// The console asks who is at it, with the PIN it read on its screen.
    /// </summary>
    NeedsLoginPin,

    /// <summary>
    /// The current title is protected content the remote play stream cannot show.
    /// </summary>
    CantDisplay,

    /// <summary>
    /// The stream came down and says why. <c>Error</c> says whether it ended for an error.
    /// </summary>
    Ended,

    /// <summary>
    /// The session could not even start.
    /// </summary>
    NotStarted,

    /// <summary>
    /// The session is down and the launcher is connecting a fresh one.
    /// </summary>
    Reconnecting,
}

/// <summary>
/// What a console stream is doing, as a value: a state and the reason, so there is no pile of flags to keep in step and no reading off
/// a string to learn how the stream ended.
/// </summary>
/// <param name="Kind">The state.</param>
/// <param name="Reason">Why, where one was given.</param>
/// <param name="Error">Whether <see cref="StreamStateKind.Ended"/> was for an error, this says so without parsing the reason.</param>
/// <param name="PinIncorrect">Whether <see cref="StreamStateKind.NeedsLoginPin"/> came back after the PIN was wrong, so the display can
/// say so rather than only asking again.</param>
/// <param name="Attempt">Which go this is, where the session is being connected again.</param>
public sealed record StreamState(
    StreamStateKind Kind,
    string? Reason = null,
    bool Error = false,
    bool PinIncorrect = false,
    int Attempt = 0)
{
    /// <summary>Nothing asked for, or the session was closed.</summary>
    public static readonly StreamState Idle = new(StreamStateKind.Idle);

    /// <summary>
    /// This is a shared instance. Records compare by value, so a fresh Connecting equals it.
    /// </summary>
    public static readonly StreamState Connecting = new(StreamStateKind.Connecting);

    /// <summary>The console asks who is at it, with the PIN it read on its screen; the session is not connected until it has been told.</summary>
    public static StreamState NeedsLoginPin(bool incorrect) => new(StreamStateKind.NeedsLoginPin, PinIncorrect: incorrect);

    public static readonly StreamState Connected = new(StreamStateKind.Connected);

    /// <summary>
    /// The current title is protected content the remote play stream cannot show, while the session is kept.
    /// </summary>
    public static readonly StreamState CantDisplay = new(StreamStateKind.CantDisplay);

    public static StreamState Ended(string? reason, bool error) => new(StreamStateKind.Ended, reason, Error: error);

    public static StreamState NotStarted(string reason) => new(StreamStateKind.NotStarted, reason);

    public static StreamState Reconnecting(string reason, int attempt) => new(StreamStateKind.Reconnecting, reason, Attempt: attempt);

    /// <summary>
    /// Only the kinds that carry data print it. The rest print the enum name, such as "Connected".
    /// </summary>
    public override string ToString() => Kind switch
    {
        StreamStateKind.Ended => $"ended({Reason}, error {Error})",
        StreamStateKind.NotStarted => $"notStarted({Reason})",
        StreamStateKind.Reconnecting => $"reconnecting({Reason}, attempt {Attempt})",
        StreamStateKind.NeedsLoginPin => $"needsLoginPin(incorrect {PinIncorrect})",
        _ => Kind.ToString(),
    };
}

/// <summary>
/// What the console stream has told the launcher, or what the launcher has told it to do.
/// </summary>
public abstract record StreamEvent
{
    /// <summary>
    /// The launcher has asked for the session.
    /// </summary>
    public sealed record Start : StreamEvent;

    /// <summary>
    /// The session is up, the console has the stream.
    /// </summary>
    public sealed record Connected : StreamEvent;

    /// <summary>
    /// The console asks who is at it, with the PIN it read on its screen.
    /// </summary>
    /// <param name="Incorrect">Whether the PIN the launcher sent was wrong.</param>
    public sealed record LoginPinRequest(bool Incorrect) : StreamEvent;

    /// <summary>
    /// The console is playing something the remote play stream cannot show, and has said so; the session is kept.
    /// <see cref="Cant"/> is false once a frame comes again.
    /// </summary>
    public sealed record CantDisplay(bool Cant) : StreamEvent;

    /// <summary>
    /// The session has ended, gracefully or not.
    /// </summary>
    /// <param name="Reason">How it ended.</param>
    /// <param name="IsError">Whether it ended for an error.</param>
    /// <param name="Text">What it said about itself, where it said something.</param>
    public sealed record Quit(int Reason, bool IsError, string? Text) : StreamEvent;

    /// <summary>
    /// The session could not even start.
    /// </summary>
    /// <param name="Message">Why.</param>
    public sealed record StartFailed(string Message) : StreamEvent;

    /// <summary>
    /// The session has not got as far as saying whether it has connected.
    /// </summary>
    /// <param name="Why">What it said.</param>
    public sealed record CannotStart(string Why) : StreamEvent;

    /// <summary>
    /// The session is down and the launcher is connecting it again.
    /// </summary>
    /// <param name="Reason">Why it was lost.</param>
    /// <param name="Attempt">Which go this is.</param>
    public sealed record Lost(string Reason, int Attempt) : StreamEvent;

    /// <summary>
    /// The launcher has asked the session to stop.
    /// </summary>
    public sealed record Stopped : StreamEvent;
}

/// <summary>
/// What the console stream is doing: a state rather than a pile of flags.
/// </summary>
public sealed class StreamMachine
{
    /// <summary>
    /// Where the machine is.
    /// </summary>
    public StreamState State { get; private set; } = StreamState.Idle;

    /// <summary>
    /// This flag is separate from State. It can be true while State shows Connecting, for example
    /// after a quit during a reconnect. It can also be set by BeginReconnect before any Lost event
    /// arrives.
    /// </summary>
    public bool Reconnecting { get; private set; }

    /// <summary>
    /// Why the session last went, where it said.
    /// </summary>
    public string? LastQuitReason { get; private set; }

    /// <summary>
    /// Takes one thing the stream has done and returns what to print, where there is something to print.
    /// </summary>
    /// <param name="e">What happened.</param>
    /// <returns>A line for the launcher's diagnostics, or <c>null</c> where there is nothing to say.</returns>
    public string? Apply(StreamEvent e)
    {
        switch (e)
        {
            case StreamEvent.Start:
                {
                    // A fresh start forgets the last quit; during a reconnect the state stays Reconnecting.
                    LastQuitReason = null;
                    // Both checks are needed: the state must show Reconnecting and the flag must
                    // be set. A Start that arrives after BeginReconnect, while Reconnecting is
                    // showing, leaves the reconnect state and its attempt number in place instead
                    // of falling back to Connecting.
                    if (State.Kind == StreamStateKind.Reconnecting && Reconnecting) return null;
                    State = StreamState.Connecting;
                    return null;
                }

            case StreamEvent.Connected:
                State = StreamState.Connected;
                // Reaching Connected is what ends a reconnect. After this, a Quit ends the stream
                // as usual.
                Reconnecting = false;
                return "connected";

            case StreamEvent.LoginPinRequest p:
                // Each request replaces the state, so a repeated wrong PIN simply shows the same
                // incorrect state again.
                State = StreamState.NeedsLoginPin(p.Incorrect);
                return p.Incorrect
                    ? "console: the login PIN was wrong, it asks again"
                    : "console: asks for the login PIN";

            case StreamEvent.CantDisplay d:
                // Only the true case changes State. When Cant is false, State stays CantDisplay
                // until another event replaces it.
                if (d.Cant)
                {
                    State = StreamState.CantDisplay;
                    return "console: cannot display (protected content)";
                }

                // A frame came again; only the line is reported.
                return "console: can display again";

            case StreamEvent.Quit q:
                {
                    // When the quit gives no text, the number stands in. For example, Reason 3
                    // with no text gives "quit 3". LastQuitReason then holds that fallback rather
                    // than null.
                    var text = q.Text ?? $"quit {q.Reason}";
                    LastQuitReason = text;

                    // During a reconnect a quit does not end the stream; the reconnect carries on.
                    if (Reconnecting)
                    {
                        // While the flag is set, a quit never produces Ended. If the state already
                        // shows Reconnecting, that state and its attempt number stay. Any other
                        // state goes back to Connecting so the view waits for the fresh session.
                        if (State.Kind != StreamStateKind.Reconnecting) State = StreamState.Connecting;
                        return "session ended during a reconnect: " + text;
                    }

                    State = StreamState.Ended(text, q.IsError);
                    // A missing text leaves a trailing space. For example, Reason 3 with IsError
                    // true gives "quit 3 error ".
                    return $"quit {q.Reason}{(q.IsError ? " error" : "")} {q.Text ?? ""}";
                }

            case StreamEvent.StartFailed f:
                // A failed start is shown as an Ended error rather than NotStarted. The
                // Reconnecting flag is left as it was.
                State = StreamState.Ended(f.Message, error: true);
                return "start failed: " + f.Message;

            case StreamEvent.CannotStart c:
                // A session that could not start also ends any reconnect. This lets a later Quit
                // report Ended instead of being absorbed.
                Reconnecting = false;
                State = StreamState.NotStarted(c.Why);
                return "not started: " + c.Why;

            case StreamEvent.Lost l:
                // The flag is set here as well as in BeginReconnect, so a later Quit or Start is
                // treated as part of the reconnect.
                Reconnecting = true;
                // The attempt number is taken as given. This machine never counts attempts itself.
                State = StreamState.Reconnecting(l.Reason, l.Attempt);
                return $"session dead: {l.Reason}; reconnect attempt {l.Attempt}";

            case StreamEvent.Stopped:
                // A stop leaves an end, a failed start or a reconnect showing; anything else goes back to Idle.
                if (State.Kind is not (StreamStateKind.Ended or StreamStateKind.NotStarted or StreamStateKind.Reconnecting))
                {
                    // Ended, NotStarted and Reconnecting already describe the outcome, so a stop
                    // leaves them showing for the view.
                    State = StreamState.Idle;
                }

                return null;

            // An event type this machine does not know changes nothing and prints nothing.
            default:
                return null;
        }
    }

    /// <summary>
    /// Says a reconnect is running, because asking to start while the session is still down is not the launch.
    /// </summary>
    public void BeginReconnect()
    {
        // The flag goes up before the new session's Start arrives, so the Start case can tell it
        // apart from a launch.
        Reconnecting = true;

        // The new session starting, so whatever the old one quit with is not what this reconnect's quit is to be measured against.
        LastQuitReason = null;
    }

    /// <summary>
    /// Says the reconnect has ended.
    /// </summary>
    public void ClearReconnecting() => Reconnecting = false;

    /// <summary>
    /// Puts the state back on Connecting, with the reason where one is given, unless a reconnect is showing.
    /// </summary>
    public void HoldConnecting(string? reason = null)
    {
        // This uses the same two-part test as the Start case. A reconnect is only kept on screen
        // while it both shows Reconnecting and has the flag set. If either is missing, Connecting
        // replaces whatever was showing.
        if (State.Kind != StreamStateKind.Reconnecting || !Reconnecting)
        {
            // A reason given here is kept on the Connecting state but is not printed by ToString.
            State = reason is null ? StreamState.Connecting : new StreamState(StreamStateKind.Connecting, reason);
        }
    }

    /// <summary>
    /// Gives up on a reconnect, so the session is Ended as an error.
    /// </summary>
    /// <param name="reason">Why.</param>
    /// <returns>A line for the launcher's diagnostics.</returns>
    public string EndReconnect(string reason)
    {
        // The flag is cleared first, so later quits are no longer absorbed as part of the
        // reconnect.
        Reconnecting = false;
        State = StreamState.Ended(reason, error: true);
        return "reconnect given up: " + reason;
    }
}
