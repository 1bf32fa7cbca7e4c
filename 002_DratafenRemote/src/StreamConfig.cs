/*
 * Immutable settings for a streaming session: the target host, the console keys and account id,
 * and the video and audio options.
 */
namespace Dratafen.Remote;

/// <summary>What to stream and where.</summary>
public sealed record StreamConfig
{
    public required string Host { get; init; }

    public bool Ps5 { get; init; } = true;

    public required byte[] RpRegistKey { get; init; }
    public required byte[] RpKey { get; init; }
    public required byte[] AccountId { get; init; }

    public int Resolution { get; init; } = 1080;

    public int Fps { get; init; } = 60;

    public int BitrateKbps { get; init; }

    public VideoCodec Codec { get; init; }

    public bool Audio { get; init; }

    public bool Video { get; init; } = true;

    public bool DualSense { get; init; } = true;

    /// <summary>
    /// Takes Ps5 and both keys from the registered console, sharing the same arrays rather than
    /// copies. BitrateKbps stays 0, Codec stays default, Audio stays false, and Video and DualSense
    /// stay true.
    /// </summary>
    public static StreamConfig For(RegisteredConsole c, string host, byte[] accountId,
        int resolution = 1080, int fps = 60) => new()
    {
        Host = host,
        Ps5 = c.Ps5,
        RpRegistKey = c.RpRegistKey,
        RpKey = c.RpKey,
        AccountId = accountId,
        Resolution = resolution,
        Fps = fps,
    };
}
