using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dratafen.Remote;

/// <summary>
/// The managed unicast console search: asks each address with the console's discovery request
/// (<c>SRCH</c> over UDP, to the PS5 and the PS4 port) and reads the answer into a
/// <see cref="ProbedHost"/>. A sweep covers the connected private subnets (<see cref="ProbeTargets"/>).
/// </summary>
public sealed class ConsoleProbe
{
    public const int Ps5Port = 9302;
    public const int Ps4Port = 987;
    public const string Ps5Protocol = "00030010";
    public const string Ps4Protocol = "00020020";

    readonly int _answerMs;
    readonly CancellationTokenSource _stop = new();

    public Action<string>? Log { get; set; }

    /// <param name="answerMs">How long a sweep still listens after its last request.</param>
    public ConsoleProbe(int answerMs) { _answerMs = answerMs; }

    /// <summary>Ends every search of this probe; what they found so far is kept.</summary>
    public void Stop() => _stop.Cancel();

    /// <summary>The discovery request for one console kind.</summary>
    public static byte[] Request(bool ps5) =>
        Encoding.ASCII.GetBytes($"SRCH * HTTP/1.1\ndevice-discovery-protocol-version:{(ps5 ? Ps5Protocol : Ps4Protocol)}\n");

    /// <summary>A console's answer, or null for anything else: <c>200</c> is on, <c>620</c> in standby.</summary>
    public static ProbedHost? Parse(string addr, string reply)
    {
        var lines = reply.Replace("\r", "").Split('\n');
        var status = lines[0].Split(' ', 3);
        if (status.Length < 2 || !status[0].StartsWith("HTTP/")) return null;
        var state = status[1] switch { "200" => HostState.Ready, "620" => HostState.Standby, _ => HostState.Unknown };
        if (state == HostState.Unknown) return null;
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var l in lines.Skip(1))
            if (l.IndexOf(':') is var i and > 0) h.TryAdd(l[..i].Trim(), l[(i + 1)..].Trim());
        return new ProbedHost(addr, state, h.GetValueOrDefault("host-name"), h.GetValueOrDefault("host-id"),
            h.GetValueOrDefault("host-type"), h.GetValueOrDefault("system-version"),
            h.GetValueOrDefault("device-discovery-protocol-version"),
            int.TryParse(h.GetValueOrDefault("host-request-port"), out var port) ? port : 0,
            h.GetValueOrDefault("running-app-name"));
    }

    /// <summary>Asks one address up to <paramref name="tries"/> times, waiting
    /// <paramref name="timeoutMs"/> for each answer; null when nothing answered.</summary>
    public ProbedHost? Probe(string ip, int tries, int timeoutMs)
    {
        if (!IPAddress.TryParse(ip, out var addr)) return null;
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        for (var t = 0; t < tries && !_stop.IsCancellationRequested; t++)
        {
            Send(udp, addr);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            wait.CancelAfter(timeoutMs);
            try
            {
                while (true)
                {
                    var r = udp.ReceiveAsync(wait.Token).AsTask().GetAwaiter().GetResult();
                    if (!r.RemoteEndPoint.Address.Equals(addr)) continue;
                    if (Parse(ip, Encoding.UTF8.GetString(r.Buffer)) is { } host)
                    {
                        Log?.Invoke($"{ip} answers: {host.HostType} {host.State}");
                        return host;
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (SocketException e) { Log?.Invoke($"{ip}: {e.Message}"); }
        }
        Log?.Invoke($"{ip} did not answer");
        return null;
    }

    /// <summary>
    /// Asks <paramref name="first"/> and then every address of the local prefixes (and, unless
    /// <paramref name="localOnly"/>, the common private ones), each answer once through
    /// <paramref name="onFound"/>; gives every console that answered.
    /// </summary>
    public async Task<List<ProbedHost>> FindAsync(string[]? first, bool localOnly, Action<ProbedHost>? onFound, CancellationToken ct)
    {
        var targets = ProbeTargets.Sweep(first, ProbeTargets.Prefixes(localOnly));
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var found = new List<ProbedHost>();
        var listen = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var r = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
                    var ip = r.RemoteEndPoint.Address.ToString();
                    if (Parse(ip, Encoding.UTF8.GetString(r.Buffer)) is not { } host) continue;
                    lock (found)
                    {
                        if (found.Any(f => f.Addr == ip)) continue;
                        found.Add(host);
                    }
                    Log?.Invoke($"{ip} answers: {host.HostType} {host.State}");
                    onFound?.Invoke(host);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
        });
        Log?.Invoke($"sweep of {targets.Count} addresses");
        try
        {
            for (var i = 0; i < targets.Count && !cts.IsCancellationRequested; i++)
            {
                if (IPAddress.TryParse(targets[i], out var addr)) Send(udp, addr);
                // A short pause every few requests, so a sweep never floods the network.
                if (i % 16 == 15) await Task.Delay(2, cts.Token).ConfigureAwait(false);
            }
            await Task.Delay(_answerMs, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        cts.Cancel();
        await listen.ConfigureAwait(false);
        lock (found) return [.. found];
    }

    static void Send(UdpClient udp, IPAddress addr)
    {
        try
        {
            udp.Send(Request(true), new IPEndPoint(addr, Ps5Port));
            udp.Send(Request(false), new IPEndPoint(addr, Ps4Port));
        }
        catch (SocketException) { }
    }
}
