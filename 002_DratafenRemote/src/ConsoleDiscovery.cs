using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dratafen.Remote;

/// <summary>One console answered a discovery probe.</summary>
public sealed record DiscoveredHost(
    HostState State, bool Ps5, string Addr, string Name, string HostId, string HostType,
    string? SystemVersion, string? RunningAppTitleId, string? RunningAppName, int RequestPort);

/// <summary>Console discovery on the local network: every reply updates <see cref="Hosts"/>.
/// Waking a console is a static call (<see cref="Wakeup"/>), not a knob on this object.</summary>
public sealed class ConsoleDiscovery : IDisposable
{
    /// <summary>
    /// Owned native engine handle; Dispose swaps it to zero under _gate, so the engine is freed at
    /// most once.
    /// </summary>
    private IntPtr _handle;
    /// <summary>
    /// Pins this object for the native callback; OnHosts gets it back through the user pointer and
    /// Dispose frees it after the engine.
    /// </summary>
    private GCHandle _self;
    private readonly object _gate = new();

    /// <summary>The latest host list; replaced wholesale, so grab the reference.</summary>
    public IReadOnlyList<DiscoveredHost> Hosts { get; private set; } = Array.Empty<DiscoveredHost>();

    /// <summary>The new list, any thread.</summary>
    public event Action<IReadOnlyList<DiscoveredHost>>? HostsChanged;

    /// <summary>
    /// Called from native code with the C calling convention, so it must be static and must never
    /// let an exception escape.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static unsafe void OnHosts(Native.P0DiscoveredHost* hosts, nuint count, nint user)
    {
        try
        {
            // A zero user pointer or a collected target drops the reply instead of failing.
            ConsoleDiscovery? d = user != IntPtr.Zero
                ? GCHandle.FromIntPtr(user).Target as ConsoleDiscovery
                : null;
            if (d is null) return;
            // The list is built fresh on every callback, so readers holding an earlier Hosts
            // reference never see it change.
            var list = new List<DiscoveredHost>((int)count);
            for (nuint i = 0; i < count; i++)
            {
                Native.P0DiscoveredHost h = hosts[i];
                // Missing required strings become empty; the optional fields stay null.
                list.Add(new DiscoveredHost(
                    (HostState)h.state, h.ps5 != 0,
                    Native.Str(h.addr) ?? "", Native.Str(h.name) ?? "",
                    Native.Str(h.host_id) ?? "", Native.Str(h.host_type) ?? "",
                    Native.Str(h.system_version), Native.Str(h.running_app_titleid),
                    Native.Str(h.running_app_name), h.request_port));
            }
            // Hosts is set before the event fires, so handlers that read Hosts see the same list
            // they receive.
            d.Hosts = list;
            d.HostsChanged?.Invoke(list);
        }
        catch
        {
            // Never unwind into native code.
        }
    }

    /// <summary>Starts discovery: the core asks <paramref name="targets"/> every
    /// <paramref name="pingMs"/> ms and reports the host list through <see cref="HostsChanged"/>.</summary>
    public unsafe ConsoleDiscovery(IReadOnlyList<string> targets, uint pingMs)
    {
        RemoteCore.RequireInit();
        _self = GCHandle.Alloc(this);
        var bufs = targets.Select(Native.Utf8Z).ToArray();
        var pins = bufs.Select(b => GCHandle.Alloc(b, GCHandleType.Pinned)).ToArray();
        try
        {
            var addrs = stackalloc byte*[Math.Max(1, bufs.Length)];
            for (int i = 0; i < pins.Length; i++) addrs[i] = (byte*)pins[i].AddrOfPinnedObject();
            int err = 0;
            _handle = Native.p0_discovery_start(addrs, (nuint)bufs.Length, pingMs, &OnHosts, GCHandle.ToIntPtr(_self), &err);
            if (_handle == IntPtr.Zero)
            {
                _self.Free();
                throw new RemoteError(err != 0 ? err : Native.P0_ERR_INVALID_ARG, "p0_discovery_start");
            }
        }
        finally
        {
            foreach (var p in pins) p.Free();
        }
    }

    /// <summary>Frees the engine handle.</summary>
    public void Dispose()
    {
        IntPtr h;
        lock (_gate)
        {
            h = _handle;
            _handle = IntPtr.Zero;
        }
        // A second Dispose finds the handle already zero and returns without freeing anything.
        if (h == IntPtr.Zero) return;
        Native.p0_discovery_free(h);
        if (_self.IsAllocated) _self.Free();
    }

    /// <summary>Send the WAKEUP packet to a console.</summary>
    public static unsafe void Wakeup(string host, ReadOnlySpan<byte> rpRegistKey, bool ps5 = true)
    {
        RemoteCore.RequireInit();
        // The key is always exactly 16 bytes: a shorter input is zero-padded and any bytes past 16
        // are ignored.
        byte* key = stackalloc byte[16];
        for (int i = 0; i < 16; i++) key[i] = i < rpRegistKey.Length ? rpRegistKey[i] : (byte)0;
        fixed (byte* h = Native.Utf8Z(host))
            RemoteError.Check(Native.p0_wakeup(h, key, (byte)(ps5 ? 1 : 0)), "p0_wakeup");
    }

    /// <summary>The targets a sweep needs: the limited broadcast, plus the directed
    /// broadcast of every usable interface subnet.</summary>
    public static IReadOnlyList<string> BroadcastTargets()
    {
        var targets = new List<string> { "255.255.255.255" };
        foreach ((IPAddress addr, IPAddress mask, IPAddress bcast) in LocalSubnets())
        {
            // A directed broadcast equal to the interface's own address is skipped.
            if (bcast.Equals(addr)) continue;
            if (PrefixLength(mask) >= 31) continue; // /31 and /32 have no usable broadcast
            string t = bcast.ToString();
            // Interfaces sharing a subnet add its broadcast only once, and the limited broadcast
            // stays first.
            if (!targets.Contains(t)) targets.Add(t);
        }
        return targets;
    }

    private static int PrefixLength(IPAddress mask)
    {
        int bits = 0;
        foreach (byte b in mask.GetAddressBytes()) bits += BitOperations.PopCount(b);
        return bits;
    }

    /// <summary>`(addr, mask, broadcast)` for every IPv4 address of every up, non-loopback
    /// interface, best candidate first: interfaces carrying a default gateway, then the
    /// fastest. Link-local addresses are skipped.</summary>
    public static IReadOnlyList<(IPAddress Addr, IPAddress Mask, IPAddress Broadcast)> LocalSubnets()
    {
        var result = new List<(IPAddress, IPAddress, IPAddress)>();
        NetworkInterface[] nics;
        try
        {
            nics = NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (NetworkInformationException)
        {
            // No enumerable interfaces: the limited broadcast still works.
            return result;
        }
        foreach (NetworkInterface nic in nics
                     .Where(n => n.OperationalStatus == OperationalStatus.Up
                              && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                     .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count > 0)
                     .ThenByDescending(n => n.Speed))
        {
            foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
            {
                if (u.Address.AddressFamily != AddressFamily.InterNetwork || u.IPv4Mask == null) continue;
                byte[] a = u.Address.GetAddressBytes();
                byte[] m = u.IPv4Mask.GetAddressBytes();
                if (a[0] == 169 && a[1] == 254) continue; // link-local APIPA is never a route
                var b = new byte[4];
                for (int i = 0; i < 4; i++) b[i] = (byte)(a[i] | ~m[i]);
                result.Add((u.Address, u.IPv4Mask, new IPAddress(b)));
            }
        }
        return result;
    }
}
