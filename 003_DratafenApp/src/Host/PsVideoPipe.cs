using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Dratafen.Remote;

namespace Dratafen.App.Host;

/// <summary>
/// Carries the remote session's video and audio to the page through one
/// shared buffer:
///   1. each encoded video unit is written into the video ring and the page
///      gets a ps.chunk message with its offset and length in the buffer;
///   2. each opus packet goes into the audio ring after <see cref="AudioAt"/>
///      and the page gets a ps.audio message for it;
///   3. every chunk message carries pt, the epoch ms of the flush that posts
///      it, and rt, the epoch moment of the frame's own timestamp.
/// </summary>
public sealed class PsVideoPipe
{
    /// <summary>16 MiB in all: 15 MiB for the picture, 1 MiB for the sound. A
    /// video chunk that will not fit is dropped and a keyframe is asked for.</summary>
    public const long BufferBytes = 16 * 1024 * 1024;
    /// <summary>Where the audio ring starts in the shared buffer; the page is
    /// told the same number with the buffer.</summary>
    public const long AudioAt = 15 * 1024 * 1024;

    private readonly Dispatcher _ui;
    private readonly CoreWebView2Environment _env;
    private readonly Func<CoreWebView2> _view;
    private readonly WebCodecsPacker _packer = new(VideoCodec.H264);
    private readonly ConcurrentQueue<Msg> _queue = new();
    /// <summary>
    /// Starts 10 s in the past so the first keyframe request passes the once-a-second check at
    /// once.
    /// </summary>
    private long _lastIdrAskMs = -10_000;

    private enum Kind { Text, Chunk, Audio }
    private readonly record struct Msg(Kind Kind, string Text, long Off, int Len, bool Key, long Ts, double Rt);
    private CoreWebView2SharedBuffer? _buffer;
    private VideoChunkRing? _video, _audio;
    private int _flushScheduled;
    private string? _audioConfig;     // first, and resent after a reattach

    public long Chunks, Dropped, AudioPackets;

    public string Codec => _packer.Codec;

    public PsVideoPipe(Dispatcher ui, CoreWebView2Environment env, Func<CoreWebView2> view)
    {
        _ui = ui; _env = env; _view = view;
    }

    /// <summary>Once per renderer: create the shared buffer (the first time)
    /// and post it. A reconnect is a new renderer and a new PostSharedBufferToScript
    /// - the same buffer, the page maps it again.</summary>
    public void Attach()
    {
        // Everything below touches WebView2 objects, so a call from another thread is run on the
        // ui thread and waits for it.
        if (!_ui.CheckAccess()) { _ui.Invoke(Attach); return; }
        var view = _view();
        if (view is null) return;
        // The buffer and both rings are made once and kept across reattaches, so offsets already
        // handed out keep pointing into the same mapping.
        if (_buffer is null)
        {
            _buffer = _env.CreateSharedBuffer(BufferBytes);
            var b = _buffer.Buffer;
            // two rings in one mapping: video first, audio from AudioAt on
            _video = new VideoChunkRing(b, AudioAt);
            // The audio ring covers the last 1 MiB. Its offsets count from its own start, which is
            // why audio messages add AudioAt back.
            _audio = new VideoChunkRing(b + (nint)AudioAt, BufferBytes - AudioAt);
        }
        try
        {
            view.PostSharedBufferToScript(_buffer, CoreWebView2SharedBufferAccess.ReadOnly,
                $"{{\"type\":\"ps.buffer\",\"size\":{BufferBytes},\"audioAt\":{AudioAt}}}");
            if (_packer.Codec is { } c) view.PostWebMessageAsJson(ConfigJson(c));
            // a new renderer has no config for the audio node: send it again with the header
            if (_audioConfig is { } ac) view.PostWebMessageAsJson(ac);
        }
        catch (Exception e) { AppLog.Line("ps: shared buffer: " + e.Message); }
    }

    public bool Ready => _video is not null;

    /// <summary>A fresh session needs a fresh decoder: reset the packer and
    /// send the page the current config again.</summary>
    public void ResetForKey()
    {
        _packer.Reset();
        if (_packer.Codec is { } c) PostText(ConfigJson(c));
    }

    /// <summary>Any message for the page on <c>ps.</c> (stats, cam, occlusion,
    /// build), posted in order on the ui thread.</summary>
    public void PostText(string json)
    {
        _queue.Enqueue(new(Kind.Text, json, 0, 0, false, 0, 0));
        Schedule();
    }

    private static string ConfigJson(string codec) =>
        "{\"type\":\"ps.config\",\"codec\":\"" + codec + "\"}";

    /// <summary>One pulled access unit, off the webrtc capture thread. Returns
    /// false when the ring was full and the unit was dropped.</summary>
    public bool OnVideoUnit(ReadOnlySpan<byte> au, in VideoUnitInfo info)
    {
        var ring = _video;
        // A missing ring is not a ring overflow, so this still reports true.
        if (ring is null) return true;          // no page yet: these frames have no reader

        var chunk = _packer.Pack(au, info, out var changed);
        if (changed && _packer.Codec is { } c) PostText(ConfigJson(c));
        // No chunk came out: either a header that only changed the config, or a unit skipped while
        // the packer waits for a keyframe.
        if (chunk is not { } ch)
        {
            // a keyframe-less unit while the decoder waits for one: ask
            if (_packer.NeedKey && !info.IsHeader && !info.Selftest) AskKeyframe();
            return true;                        // drop the config-only unit silently
        }

        var off = ring.Write(ch.Data.Span);
        // After a lost unit the decoder cannot go on. The packer is reset so nothing is sent until
        // a new keyframe arrives, and one is asked for.
        if (off < 0) { Interlocked.Increment(ref Dropped); _packer.Reset(); AskKeyframe(); return false; }
        Interlocked.Increment(ref Chunks);
        // Rt is worked out here at enqueue time, while pt is stamped later at flush time. The gap
        // between them shows how long the unit waited in the queue.
        _queue.Enqueue(new(Kind.Chunk, null!, off, ch.Data.Length, ch.Key, ch.TimestampUs, EpochOfCoreUs(ch.TimestampUs)));
        Schedule();
        return true;
    }

    /// <summary>The opus stream's configuration, off the webrtc media thread.</summary>
    public void OnAudioHeader(int channels, int rate, int frameSize)
    {
        _audioConfig = $"{{\"type\":\"ps.audio.config\",\"channels\":{channels},\"rate\":{rate},\"frameSize\":{frameSize}}}";
        AppLog.Line($"ps: audio {channels} ch {rate} Hz, {frameSize} samples per packet");
        PostText(_audioConfig);
    }

    /// <summary>One pulled opus frame, off the webrtc media thread. Dropped with
    /// no page yet, and dropped (never blocks the media thread) when the ring is
    /// full.</summary>
    public void OnAudio(ReadOnlySpan<byte> opus)
    {
        var ring = _audio;
        // Packets are dropped until the header has arrived, since the page cannot decode opus
        // without its config.
        if (ring is null || _audioConfig is null) return;
        var off = ring.Write(opus);
        if (off < 0) return;                        // consumed too slowly: drop, never block
        Interlocked.Increment(ref AudioPackets);
        // The offset is made absolute in the shared buffer: an audio-ring offset of 100 is posted
        // as 15728740.
        _queue.Enqueue(new(Kind.Audio, null!, AudioAt + off, opus.Length, false, CoreNowUs(), 0));
        Schedule();
    }

    private void AskKeyframe()
    {
        var now = Environment.TickCount64;
        // With asks at 5000 ms and 5600 ms, the second is skipped. Read and exchange are separate
        // steps, so two threads at once may both get through.
        if (now - Interlocked.Read(ref _lastIdrAskMs) < 1000) return;
        Interlocked.Exchange(ref _lastIdrAskMs, now);
        // The callback's exceptions are swallowed so a failing sender never breaks the capture
        // thread.
        try { WantKeyframe?.Invoke(); } catch { }
    }

    /// <summary>Ask the sender for a keyframe, at most once a second. Set by the
    /// remote host once a peer is up.</summary>
    public Action? WantKeyframe { get; set; }

    private void Schedule()
    {
        // Only the caller that flips the flag from 0 to 1 queues a flush. The rest rely on that
        // pending flush to drain their messages.
        if (Interlocked.Exchange(ref _flushScheduled, 1) == 1) return;
        _ui.BeginInvoke(DispatcherPriority.Send, Flush);   // one invoke per batch, not per message
    }

    /// <summary>ui: one post per queued message, in order. pt is read once per
    /// flush and stamped on every chunk.</summary>
    private void Flush()
    {
        // The flag is cleared before draining. A message enqueued during the loop then schedules
        // another flush and is not left in the queue.
        Volatile.Write(ref _flushScheduled, 0);
        var view = _view();
        // Every chunk in this batch carries the same pt.
        var pt = EpochNowMs().ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        while (_queue.TryDequeue(out var m))
        {
            // With no view, queued messages are still dequeued and thrown away rather than kept
            // for later.
            if (view is null) continue;
            var json = m.Kind switch
            {
                Kind.Chunk => $"{{\"type\":\"ps.chunk\",\"off\":{m.Off},\"len\":{m.Len}," +
                    $"\"key\":{(m.Key ? "true" : "false")},\"ts\":{m.Ts}," +
                    $"\"rt\":{m.Rt.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)},\"pt\":{pt}}}",
                Kind.Audio => $"{{\"type\":\"ps.audio\",\"off\":{m.Off},\"len\":{m.Len},\"ts\":{m.Ts}}}",
                _ => m.Text,
            };
            try { view.PostWebMessageAsJson(json); }
            catch { }   // the next handshake reposts everything
        }
    }

    /// <summary>Monotonic microseconds from the Stopwatch.</summary>
    public static long CoreNowUs() =>
        (long)(Stopwatch.GetTimestamp() * (1_000_000.0 / Stopwatch.Frequency));

    /// <summary>Epoch ms, now.</summary>
    public static double EpochNowMs() =>
        (DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds;

    /// <summary>The epoch moment, in ms, a <see cref="CoreNowUs"/> read belongs to.</summary>
    public static double EpochOfCoreUs(long us) =>
        EpochNowMs() - (CoreNowUs() - us) / 1000.0;
}
