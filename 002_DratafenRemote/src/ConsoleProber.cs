using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dratafen.Remote;

/// <summary>A subnet host that answered a unicast probe.</summary>
public sealed record ProbedHost(
    string Addr, HostState State, string? Name, string? HostId, string? HostType,
    string? SystemVersion, string? ProtocolVersion, int RequestPort, string? RunningAppName)
{
    /// <summary>True for the <c>00030010</c> protocol version or a PS5 host type.</summary>
    public bool Ps5 =>
        ProtocolVersion == ConsoleProbe.Ps5Protocol ||
        string.Equals(HostType, "PS5", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Build probe target lists off the engine: whole <c>/24</c> sweeps of the local
/// prefixes and of common private prefixes.</summary>
public static class ProbeTargets
{
    /// <summary>
    /// Ordered from most to least likely, because a sweep walks the prefixes front to back.
    /// </summary>
    public static readonly string[] CommonPrefixes = new[]
    {
        "192.168.1", "192.168.0", "192.168.100", "192.168.8", "10.0.0",
        "192.168.2", "192.168.10", "192.168.31", "192.168.43", "192.168.50",
        "192.168.68", "192.168.178", "172.16.0", "172.16.1", "10.0.1", "10.1.1",
    };

    public static bool IsIpv4(string s) =>
        System.Net.IPAddress.TryParse(s, out System.Net.IPAddress? a)
        && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && s.Count(c => c == '.') == 3;

    /// <summary>One queue: <paramref name="first"/> addresses ahead of
    /// <paramref name="prefixes"/> swept completely (<c>.1</c>–<c>.254</c>).</summary>
    public static List<string> Sweep(IEnumerable<string>? first = null, IEnumerable<string>? prefixes = null)
    {
        var targets = new List<string>();
        var seen = new HashSet<string>();
        // Explicit addresses are checked as IPv4, deduplicated, and kept in their given order
        // ahead of any sweep.
        foreach (string a in first ?? Array.Empty<string>())
            if (IsIpv4(a) && seen.Add(a)) targets.Add(a);
        // Prefixes are not validated; each one expands to its 254 hosts, and addresses already
        // queued are skipped.
        foreach (string p in prefixes ?? CommonPrefixes)
            for (int host = 1; host <= 254; host++)
            {
                string addr = $"{p}.{host}";
                if (seen.Add(addr)) targets.Add(addr);
            }
        return targets;
    }

    /// <summary>The <c>/24</c> prefix of every usable local interface address, each once.</summary>
    public static List<string> LocalPrefixes()
    {
        var list = new List<string>();
        foreach ((System.Net.IPAddress Addr, System.Net.IPAddress _, System.Net.IPAddress _)
                 in ConsoleDiscovery.LocalSubnets())
        {
            byte[] o = Addr.GetAddressBytes();
            // Always takes the first three octets whatever the real mask is, so a /16 interface
            // still yields only its own /24.
            string p = $"{o[0]}.{o[1]}.{o[2]}";
            if (!list.Contains(p)) list.Add(p);
        }
        return list;
    }

    /// <summary>The prefixes a scan walks, front to back: the local interface prefixes,
    /// then, unless <paramref name="localOnly"/>, the <see cref="CommonPrefixes"/>.</summary>
    public static List<string> Prefixes(bool localOnly)
    {
        // Local prefixes come first and common ones follow, each listed once.
        var list = LocalPrefixes();
        if (!localOnly)
            foreach (string p in CommonPrefixes)
                if (!list.Contains(p)) list.Add(p);
        return list;
    }
}
