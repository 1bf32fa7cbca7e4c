namespace Dratafen.Remote;

/// <summary>
/// Which transport losses are worth searching for after, and how many failed sweeps it
/// takes before the question of pairing the console again is earned.
/// </summary>
public sealed class MovedConsoleRule
{
    /// <summary>Consecutive unreachable attempts before a sweep.</summary>
    public const int UnreachableBeforeSearch = 2;
    /// <summary>
    /// Failed sweeps in a row before AskToPair turns true and sweeps stop.
    /// </summary>
    public const int SweepsBeforeAsking = 2;

    public int UnreachableInARow { get; private set; }
    public bool Searching { get; private set; }
    public int FailedSweeps { get; private set; }
    /// <summary>True once FailedSweeps reaches SweepsBeforeAsking.</summary>
    public bool AskToPair => FailedSweeps >= SweepsBeforeAsking;

    /// <summary>Returns true on exactly one call per fired episode.</summary>
    public bool Lost(bool unreachable)
    {
        // Any reachable failure breaks the run; only back-to-back unreachable attempts count.
        UnreachableInARow = unreachable ? UnreachableInARow + 1 : 0;
        // No sweep while one is running or after pairing is to be asked, so one episode fires
        // once.
        if (UnreachableInARow < UnreachableBeforeSearch || Searching || AskToPair) return false;
        Searching = true;
        return true;
    }

    /// <summary>The address the caller should remember when the sweep
    /// named one different from the dialled one, else null.</summary>
    public string? Found(string? addr, string? dialled)
    {
        // A result with no sweep running is ignored, keeping Lost and Found paired.
        if (!Searching) return null;
        Searching = false;
        if (string.IsNullOrEmpty(addr)) { FailedSweeps++; return null; }
        FailedSweeps = 0;
        UnreachableInARow = 0;
        // Same address as dialled means the console was found where expected, so there is nothing
        // new to remember.
        return addr != dialled ? addr : null;
    }

    /// <summary>A new window starts the unreachable count over.</summary>
    public void NewWindow() => UnreachableInARow = 0;

    /// <summary>
    /// Searching is left as is, so an in-flight sweep's Found still lands.
    /// </summary>
    public void Reset()
    {
        UnreachableInARow = 0;
        FailedSweeps = 0;
    }
}
