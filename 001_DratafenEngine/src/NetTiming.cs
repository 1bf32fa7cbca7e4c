namespace Dratafen.Engine;

/// One HTTP round-trip: four durations plus protocol, connection reuse and IP family.
public sealed record NetTiming(
    string ProtocolName, bool Reused,
    long DnsMs, long ConnectMs, long TtfbMs, long TotalMs,
    string IpFamily = null);
