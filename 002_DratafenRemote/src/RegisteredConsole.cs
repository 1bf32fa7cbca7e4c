namespace Dratafen.Remote;

/// <summary>
/// A console this client is paired with, as registration gave it (the native <c>P0RegisteredHost</c>),
/// plus the address it was last reached at. <see cref="ServerMacHex"/> is the console's host id, as
/// discovery reports it.
/// </summary>
public sealed record RegisteredConsole
{
    public required string Nickname { get; init; }
    public bool Ps5 { get; init; } = true;
    /// <summary>The native target code (the console model and firmware generation).</summary>
    public int Target { get; init; }
    public required string ServerMacHex { get; init; }
    public required byte[] RpRegistKey { get; init; }
    public uint RpKeyType { get; init; }
    public required byte[] RpKey { get; init; }
    public string? LastIp { get; init; }

    /// <summary>The pairing as a dial target: the host id, the last address and both keys.</summary>
    public ConsoleTarget AsTarget => new(ServerMacHex, LastIp ?? "", [.. RpRegistKey, .. RpKey]);

    internal static unsafe RegisteredConsole From(Native.P0RegisteredHost* h) => new()
    {
        Nickname = Native.FixedStr(h->server_nickname, 33),
        Ps5 = h->ps5 != 0,
        Target = h->target,
        ServerMacHex = Convert.ToHexString(new ReadOnlySpan<byte>(h->server_mac, 6)),
        RpRegistKey = new ReadOnlySpan<byte>(h->rp_regist_key, 16).ToArray(),
        RpKeyType = h->rp_key_type,
        RpKey = new ReadOnlySpan<byte>(h->rp_key, 16).ToArray(),
    };
}
