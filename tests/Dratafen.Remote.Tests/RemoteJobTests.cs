/*
 * Runs the remote-play jobs through the library's own classes using fakes. A RemoteStream runs on
 * a manual clock with recorded test sessions, a UDP socket on loopback answers the console probe,
 * and an H.264 access unit goes through the WebCodecs packer into a ring over unmanaged memory.
 * PIN parsing is also checked. RemoteRuleTests checks how probe replies are parsed and how a
 * stored console survives a JSON round trip and the target rule. In the stream test, retries and
 * the watchdog move only when the test advances TestTime.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dratafen.Remote;
using Xunit;

namespace Dratafen.Remote.Tests;

/// <summary>The PlayStation jobs, through the library's own classes as PsHost joins them.</summary>
public class RemoteJobTests
{
    /// <summary>
    /// The eight-byte account id, used both as the AccountId hook and as the Start argument.
    /// </summary>
    static readonly byte[] Account = [1, 2, 3, 4, 5, 6, 7, 8];

    [Fact]
    public void ConnectAsksForTheLoginPinAndALostSessionReconnectsThenEnds()
    {
        var time = new TestTime();
        var sessions = new List<TestSession>();
        var states = new List<StreamState>();
        var console = Core.Console;
        // The clock is injected and autoTick is off, so no retry or timeout fires unless
        // time.Advance is called.
        using var stream = new RemoteStream((_, _) => { }, null, () => time.Now, autoTick: false)
        {
            // MakeSession records each new session so the test can raise events on it and inspect
            // its config, PIN and start and stop flags.
            SavedConsole = () => console,
            AccountId = () => Account,
            After = time.After,
            FindConsole = (_, _) => Task.FromResult<string?>(null),
            MakeSession = (cfg, onEvent, onVideo) => { var s = new TestSession(cfg, onEvent, onVideo); sessions.Add(s); return s; },
        };
        // Handlers run after the lock is let go: another thread may take it meanwhile.
        var lockFree = true;
        // SavedTarget is called on another thread from inside the handler. If the stream still
        // held its lock, the call would block, Wait(2000) would return false, and lockFree would
        // turn false for good.
        stream.StateChanged += s => { states.Add(s); lockFree &= Task.Run(() => stream.SavedTarget()).Wait(2000); };

        stream.Start(console, "127.0.0.1", Account);
        Assert.Equal(StreamStateKind.Connecting, stream.State.Kind);
        var first = Assert.Single(sessions);
        Assert.True(first.Started);
        Assert.Equal(console.RpKey, first.Config.RpKey);
        Assert.Equal("127.0.0.1", first.Config.Host);

        // A Connected event gives Connected, and a PIN request then gives NeedsLoginPin;
        // SetLoginPin hands the PIN to the same session.
        first.Raise(new SessionEvent(SessionEventType.Connected));
        Assert.Equal(StreamStateKind.Connected, stream.State.Kind);
        first.Raise(new SessionEvent(SessionEventType.LoginPinRequest));
        Assert.Equal(StreamStateKind.NeedsLoginPin, stream.State.Kind);
        stream.SetLoginPin("1234");
        Assert.Equal("1234", first.Pin);
        first.Raise(new SessionEvent(SessionEventType.Connected));
        time.Advance(1000);   // the glue check passes: the selftest reached the stream

        // The console drops the session with an error: a reconnect, then a new session.
        first.Raise(new SessionEvent(SessionEventType.Quit) { QuitIsError = true, QuitText = "network lost" });
        // An error quit stops the first session at once, and the second session is only made once
        // RetryEveryMs has passed on the clock.
        Assert.Equal(StreamStateKind.Reconnecting, stream.State.Kind);
        Assert.True(first.Stopped);
        time.Advance(RemoteStream.RetryEveryMs);
        Assert.Equal(2, sessions.Count);
        Assert.True(sessions[1].Started);

        // It keeps failing past the watchdog's window: the stream ends as an error.
        time.Advance(61_000);
        // The quit is raised on the newest session, sessions[^1].
        sessions[^1].Raise(new SessionEvent(SessionEventType.Quit) { QuitIsError = true, QuitText = "network lost" });
        Assert.Equal(StreamStateKind.Ended, stream.State.Kind);
        Assert.True(stream.State.Error);
        // Connected was reported to the handler along the way, not only seen through State.
        Assert.Contains(states, s => s.Kind == StreamStateKind.Connected);

        // A start right after the end waits out the console's gap, connecting meanwhile.
        stream.Start(console, "127.0.0.1", Account);
        Assert.Equal(StreamStateKind.Connecting, stream.State.Kind);
        time.Advance(RemoteStream.RetryEveryMs);
        Assert.True(sessions[^1].Started);
        // Every handler call found the lock free.
        Assert.True(lockFree);
    }

    [Fact]
    public void ProbeReadsTheConsolesAnswerOnLoopback()
    {
        // Binds the PS5 port on loopback, so this socket receives the probe and answers as the
        // console.
        using var console = new UdpClient(new IPEndPoint(IPAddress.Loopback, ConsoleProbe.Ps5Port));
        var answered = Task.Run(async () =>
        {
            var req = await console.ReceiveAsync();
            var text = Encoding.ASCII.GetString(req.Buffer);
            Assert.StartsWith("SRCH * HTTP/1.1", text);
            // The reply uses bare \n line endings, and status 620 is read as Standby.
            var reply = "HTTP/1.1 620 Server Standby\nhost-id:A1B2C3D4E5F6\nhost-type:PS5\nhost-name:PS5-123\n"
                        + "host-request-port:997\ndevice-discovery-protocol-version:00030010\nsystem-version:07000000\n";
            await console.SendAsync(Encoding.ASCII.GetBytes(reply), req.RemoteEndPoint);
        });

        var host = new ConsoleProbe(200).Probe("127.0.0.1", 3, 1500);
        // Waiting lets the fake console's assertions finish before the host is checked.
        answered.Wait(5000);

        Assert.NotNull(host);
        Assert.Equal(HostState.Standby, host!.State);
        Assert.True(host.Ps5);
        Assert.Equal("PS5-123", host.Name);
        Assert.Equal(997, host.RequestPort);
        // The reply's host-id must match the console's ServerMacHex under ConsoleTargetRule.Same.
        Assert.True(ConsoleTargetRule.Same(host.HostId, Core.Console.ServerMacHex));
    }

    [Fact]
    public void VideoUnitGoesThroughThePackerIntoTheRing()
    {
        // The SPS bytes after 0x67 are 64 00 28 (profile, constraint flags, level), which the
        // packer turns into the codec string avc1.640028.
        byte[] sps = [0x67, 0x64, 0x00, 0x28, 0xAC, 0xD9], pps = [0x68, 0xEB, 0xE3], idr = [0x65, 0x88, 0x84, 0x21, 0xA0];
        // SPS and PPS use four-byte start codes, while the IDR slice uses a three-byte one.
        byte[] au = [0, 0, 0, 1, .. sps, 0, 0, 0, 1, .. pps, 0, 0, 1, .. idr];
        byte[] inter = [0, 0, 0, 1, 0x41, 0x9A, 0x02];
        var packer = new WebCodecsPacker(VideoCodec.H264);

        // An inter frame (NAL header 0x41) packed before any keyframe gives no chunk.
        Assert.Null(packer.Pack(inter, new VideoUnitInfo(1, 1, 0, false, false, VideoCodec.H264, false), out _));
        // The keyframe access unit gives a key chunk and sets changed, since its SPS sets the
        // codec string.
        var chunk = packer.Pack(au, new VideoUnitInfo(2, 2, 0, false, false, VideoCodec.H264, false), out var changed);

        Assert.NotNull(chunk);
        Assert.True(chunk!.Value.Key);
        Assert.True(changed);
        Assert.Equal("avc1.640028", packer.Codec);
        var region = System.Runtime.InteropServices.Marshal.AllocHGlobal(64);
        try
        {
            var ring = new VideoChunkRing(region, 64);
            // Write returns 0 here, and the region holds the access unit byte for byte, start
            // codes included.
            Assert.Equal(0, ring.Write(chunk.Value.Data.Span));
            unsafe { Assert.Equal(au, new ReadOnlySpan<byte>((byte*)region, au.Length).ToArray()); }
            // 65 bytes do not fit the 64-byte region, so Write returns -1.
            Assert.Equal(-1, ring.Write(new byte[65]));
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(region); }
    }

    [Fact]
    public void PinMustBeEightDigits()
    {
        // Surrounding spaces are trimmed. Leading zeros count toward the eight digits, so
        // "00001234" gives 1234. Seven digits, nine digits or a letter give null.
        Assert.Equal(12345678u, ConsoleRegistration.ParsePin(" 12345678 "));
        Assert.Equal(1234u, ConsoleRegistration.ParsePin("00001234"));
        Assert.Null(ConsoleRegistration.ParsePin("1234567"));
        Assert.Null(ConsoleRegistration.ParsePin("1234567a"));
        Assert.Null(ConsoleRegistration.ParsePin("123456789"));
    }
}

/// <summary>The rules the PlayStation jobs rest on.</summary>
public class RemoteRuleTests
{
    [Fact]
    public void OnlyAConsolesAnswerIsAProbedHost()
    {
        // A PS4 reply with CRLF line endings and status 200 reads as Ready; without
        // host-request-port the port is 0.
        var ps4 = ConsoleProbe.Parse("10.0.0.5", "HTTP/1.1 200 Ok\r\nhost-id:00AA\r\nhost-type:PS4\r\ndevice-discovery-protocol-version:00020020\r\n");
        Assert.Equal(HostState.Ready, ps4!.State);
        Assert.False(ps4.Ps5);
        Assert.Equal(0, ps4.RequestPort);
        // A 404 reply is rejected even though it has a host-id, and a SRCH request line is not an
        // answer.
        Assert.Null(ConsoleProbe.Parse("10.0.0.5", "HTTP/1.1 404 Not Found\nhost-id:00AA\n"));
        Assert.Null(ConsoleProbe.Parse("10.0.0.5", "SRCH * HTTP/1.1\ndevice-discovery-protocol-version:00030010\n"));
    }

    [Fact]
    public void StoredConsoleReadsBackWholeAndDialsWithBothKeys()
    {
        var c = Core.Console;
        // A JSON round trip must give back an equal target, with its 32 key bytes, id and host.
        var back = System.Text.Json.JsonSerializer.Deserialize<RegisteredConsole>(System.Text.Json.JsonSerializer.Serialize(c))!;
        Assert.Equal(c.AsTarget, back.AsTarget);
        Assert.Equal(32, back.AsTarget.Keys.Length);
        Assert.Equal(("A1B2C3D4E5F6", "127.0.0.1"), (back.AsTarget.Id, back.AsTarget.Host));
        // The same console at a new address counts as a change of target.
        var (dial, changed) = ConsoleTargetRule.Next(back.AsTarget with { Host = "127.0.0.2" }, c.AsTarget)!.Value;
        Assert.Equal("127.0.0.2", dial.Host);
        Assert.True(changed);
    }
}
