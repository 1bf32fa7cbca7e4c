namespace Dratafen.Remote;

/// <summary>One access unit ready for the WebView: Annex-B bytes, whether it is a keyframe,
/// its timestamp, its index and the frames lost before it.</summary>
public readonly record struct VideoChunk(ReadOnlyMemory<byte> Data, bool Key, long TimestampUs, uint Index, int FramesLost);

/// <summary>
/// Turns core's raw video packets into chunks a WebCodecs <c>VideoDecoder</c> will take.
/// <list type="bullet">
/// <item><description>Nothing is delivered until the first keyframe, and again after
/// <see cref="Reset"/>.</description></item>
/// <item><description>A keyframe that carries no SPS of its own gets the last seen parameter
/// sets prepended.</description></item>
/// </list>
/// </summary>
public sealed class WebCodecsPacker
{
    private readonly VideoCodec _codec;

    /// `VideoDecoder.configure({codec})` string, null until the SPS arrives.
    public string? Codec { get; private set; }

    /// True until the first keyframe is packed, and again after Reset().
    public bool NeedKey { get; private set; } = true;

    /// Units dropped while waiting for a keyframe or for a codec string.
    public long Dropped {
        get;
        private set;
    }

    /// Units packed and returned.
    public long Packed {
        get;
        private set;
    }
    /// <summary>
    /// Latest VPS/SPS/PPS by NAL type, kept across Reset for prepending.
    /// </summary>
    private readonly Dictionary<int, byte[]> _params = new();
    /// <summary>
    /// Shared output buffer: a returned chunk points into it and is overwritten by the next Pack
    /// call.
    /// </summary>
    private byte[] _buf = new byte[512 * 1024];

    public WebCodecsPacker(VideoCodec codec) => _codec = codec;

    /// <summary>Back to waiting for a keyframe, keeping the parameter sets.</summary>
    public void Reset() => NeedKey = true;

    /// <summary>
    /// Repacks one unit. <c>null</c> means drop: nothing to decode, or a stream that cannot be
    /// decoded yet (no keyframe this session, or no usable SPS).
    /// <para><paramref name="codecChanged"/> is set when an SPS yields a codec string different
    /// from the current one.</para>
    /// </summary>
    public VideoChunk? Pack(ReadOnlySpan<byte> au, in VideoUnitInfo info, out bool codecChanged)
    {
        codecChanged = false;
        if (info.Selftest) return null;

        var units = AnnexB.Split(au);
        bool key = false, anyVcl = false;
        bool keyPs = false;   // this unit carries an SPS of its own
        foreach (var (off, len) in units)
        {
            if (len == 0) continue;
            var nal = au.Slice(off, len);
            // len is nonzero here, so nal[0] exists.
            int type = AnnexB.NalType(nal[0], _codec);
            if (AnnexB.IsParameterSet(type, _codec))
            {
                // An identical parameter set arriving on every keyframe is the common case.
                if (!_params.TryGetValue(type, out var old) || !nal.SequenceEqual(old))
                    _params[type] = nal.ToArray();
                if (AnnexB.IsSps(type, _codec))
                {
                    keyPs = true;
                    var fresh = AnnexB.CodecString(nal, _codec);
                    // An SPS that cannot be parsed keeps the previous codec string.
                    if (fresh != null && fresh != Codec)
                    {
                        Codec = fresh;
                        codecChanged = true;
                    }
                }
            }
            else if ((_codec == VideoCodec.H264 && type is >= 1 and <= 5) ||
                     (_codec == VideoCodec.H265 && type <= 31))
            {
                // H.264 types 1–5 and H.265 types 0–31 are slice data; other types cannot start
                // output.
                anyVcl = true;
                if (AnnexB.IsKeyNal(type, _codec)) key = true;
            }
        }
        // No slice data in this unit: nothing to decode.
        if (!anyVcl) return null;

        // Keyframes are the only packets that can start a decode chain.
        if (NeedKey && !key) { Dropped++; return null; }

        // The decoder cannot be configured without a codec string.
        if (Codec == null)
        {
            Dropped++;
            return null;
        }

        int total = au.Length;
        // A keyframe with no parameter sets of its own gets the last ones prepended.
        bool prepend = key && !keyPs;
        // Each prepended set costs a 4-byte start code plus its bytes.
        if (prepend) foreach (var ps in OrderedParams()) total += StartCode.Length + ps.Length;

        // Grows to at least double so a run of slowly larger units does not reallocate every time.
        if (_buf.Length < total) _buf = new byte[Math.Max(total, _buf.Length * 2)];
        int o = 0;
        if (prepend)
            foreach (var ps in OrderedParams())
            {
                StartCode.CopyTo(_buf, o); o += StartCode.Length;
                ps.CopyTo(_buf, o);        o += ps.Length;
            }
        au.CopyTo(_buf.AsSpan(o));
        o += au.Length;

        NeedKey = false;
        Packed++;
        return new VideoChunk(new ReadOnlyMemory<byte>(_buf, 0, o), key, info.RecvUs, info.Index, info.FramesLost);
    }

    private IEnumerable<byte[]> OrderedParams()
    {
        // Parameter sets go out in VPS, SPS, PPS order, the order decoders expect.
        foreach (int id in _codec == VideoCodec.H265 ? (int[])[32, 33, 34] : (int[])[7, 8])
            if (_params.TryGetValue(id, out var v)) yield return v;
    }

    private static readonly byte[] StartCode = [0, 0, 0, 1];
}
