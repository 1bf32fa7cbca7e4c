namespace Dratafen.Remote;

/// <summary>
/// One console pairing: its id, its host and its remote keys.
/// </summary>
public sealed record ConsoleTarget(string Id, string Host, byte[] Keys)
{
    /// <summary>
    /// Keys are compared by content, since the record's default equality would compare the array by
    /// reference.
    /// </summary>
    public bool Equals(ConsoleTarget? o) =>
        o != null && Id == o.Id && Host == o.Host && Keys.AsSpan().SequenceEqual(o.Keys);

    /// <summary>
    /// Keys stay out of the hash; equal targets still share Id and Host, so hashes agree.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Host);
}

/// <summary>
/// The decision rules around console targets.
/// </summary>
public static class ConsoleTargetRule
{
    /// <summary>The saved target to dial, and whether it differs from the last one; null when
    /// nothing usable is saved.</summary>
    public static (ConsoleTarget, bool)? Next(ConsoleTarget? saved, ConsoleTarget? last)
    {
        // An empty host counts as nothing saved, since there is no address to dial.
        if (saved == null || saved.Host.Length == 0) return null;
        // A first dial with no previous target never counts as changed.
        return (saved, last != null && !last.Equals(saved));
    }

    /// <summary>
    /// A session request whose connect failed outright — the console did not answer
    /// at the dialled address.
    /// </summary>
    public static bool Unreachable(string coreLine) =>
        coreLine.StartsWith("Session request connect failed:") && !coreLine.Contains("eventually");

    /// <summary>
    /// True when a found host id names the saved console.
    /// </summary>
    public static bool Same(string? hostId, string savedId)
    {
        // An empty id never matches, even against an empty saved id.
        return !string.IsNullOrEmpty(hostId)
            && string.Equals(hostId, savedId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The console's "Reported Application Reason:" line carrying one of the login-prompt codes.
    /// Matched on the code, never the prose.
    /// </summary>
    public static bool RefusedPairing(string coreLine) =>
        coreLine.StartsWith("Reported Application Reason:")
            && (coreLine.Contains("0x80108b09") || coreLine.Contains("0x80108b02"));

    /// <summary>
    /// The console refused the session because it is already in use.
    /// </summary>
    public static bool ConsoleBusy(string? quitText)
    {
        if (quitText == null) return false;
        // Lowered so "In use" matches in any case; the code is already lowercase.
        var t = quitText.ToLowerInvariant();
        return t.Contains("in use") || t.Contains("0x80108b10");
    }
}
