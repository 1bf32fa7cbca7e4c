using System.Buffers.Binary;
using System.Text;

namespace Dratafen.Remote;

/// <summary>
/// Splits an Annex-B byte stream (00 00 00 01 / 00 00 01 delimited NAL units) into its NAL units.
/// </summary>
public static class AnnexB
{
    /// <summary>Start offset of each NAL unit's payload (start code excluded) and its length.</summary>
    public static List<(int Offset, int Length)> Split(ReadOnlySpan<byte> b)
    {
        var units = new List<(int, int)>();
        int start = -1;
        int i = 0;
        // Only a 3-byte pattern is matched; a 4-byte start code leaves its leading zero at the end
        // of the previous unit, removed by TrimEnd.
        while (i + 2 < b.Length)
        {
            if (b[i] == 0 && b[i + 1] == 0 && b[i + 2] == 1)
            {
                // Bytes before the first start code belong to no unit and are skipped.
                if (start >= 0) units.Add((start, TrimEnd(b, start, i) - start));
                i += 3;
                start = i;
            }
            else i++;
        }
        // The tail after the last start code is the final unit; a start code at the very end adds
        // nothing.
        if (start >= 0 && start < b.Length) units.Add((start, b.Length - start));
        return units;
    }

    // The start code may be 3 or 4 bytes; trailing zeros before the next start code are dropped.
    private static int TrimEnd(ReadOnlySpan<byte> b, int start, int end)
    {
        while (end > start && b[end - 1] == 0) end--;
        // Example: units "AA 00" and "BB" joined by 00 00 00 01 give "AA" and "BB".
        return end;
    }

    /// <summary>H.264 carries a 5-bit NAL type in the low bits of the first byte; H.265 a 6-bit one
    /// in the middle.</summary>
    public static int NalType(byte first, VideoCodec codec) =>
        codec == VideoCodec.H265 ? (first >> 1) & 0x3F : first & 0x1F;

    /// <summary>
    /// H.265 VPS, SPS, PPS (32–34); H.264 SPS and PPS (7, 8).
    /// </summary>
    public static bool IsParameterSet(int type, VideoCodec codec) =>
        codec == VideoCodec.H265 ? type is 32 or 33 or 34 : type is 7 or 8;

    /// <summary>Keyframe slice types: H.264 type 5, H.265 the IRAP range 16..21.</summary>
    public static bool IsKeyNal(int type, VideoCodec codec) =>
        codec == VideoCodec.H265 ? type is >= 16 and <= 21 : type == 5;

    public static bool IsSps(int type, VideoCodec codec) =>
        codec == VideoCodec.H265 ? type == 33 : type == 7;

    /// <summary>Remove emulation-prevention bytes (00 00 03 → 00 00) from a NAL.</summary>
    public static byte[] Unescape(ReadOnlySpan<byte> nal, int max = int.MaxValue)
    {
        // max caps output bytes, not input, so a short read still yields the full count after
        // escapes are dropped.
        var output = new List<byte>(Math.Min(nal.Length, max));
        int zeros = 0;
        for (int i = 0; i < nal.Length && output.Count < max; i++)
        {
            byte x = nal[i];
            // Example: 00 00 03 01 becomes 00 00 01; the zero run restarts after the dropped byte.
            if (zeros >= 2 && x == 0x03) { zeros = 0; continue; }   // emulation byte, drop it
            output.Add(x);
            zeros = x == 0 ? zeros + 1 : 0;
        }
        return output.ToArray();
    }

    /// <summary>
    /// RFC 6381 codec string from the SPS — what WebCodecs configure() needs. For H.265 the
    /// profile, tier, compatibility and constraint flags and level are read out of the
    /// profile_tier_level bytes into an "hev1." string.
    /// </summary>
    public static string? CodecString(ReadOnlySpan<byte> spsNal, VideoCodec codec)
    {
        if (codec == VideoCodec.H264)
        {
            // nal_unit_type, profile_idc, the constraint flags byte, then level_idc.
            var h = Unescape(spsNal, 4);
            // Example: bytes 67 64 00 1F give "avc1.64001F".
            return h.Length < 4 ? null : $"avc1.{h[1]:X2}{h[2]:X2}{h[3]:X2}";
        }

        // 2 header bytes, 1 byte of ids and sub-layers, then 12 PTL bytes.
        var s = Unescape(spsNal, 15);                                  // enough for the PTL plus 6 constraint bytes
        if (s.Length < 15) return null;

        // After the two-byte NAL header comes the sequence_parameter_set_rbsp proper:
        // 4 bits of vps id, 3 bits max_sub_layers, 1 bit temporal_id_nesting, then the PTL.
        var rbsp = s.AsSpan(2);
        // rbsp[1] holds the PTL's first byte: profile space, tier flag and profile idc.
        int subLayers = (rbsp[1] >> 6) & 0x07;
        bool tier = (rbsp[1] & 0x20) != 0;
        int profile = rbsp[1] & 0x1F;
        uint compat = BinaryPrimitives.ReadUInt32BigEndian(rbsp.Slice(2, 4));
        // The codec string writes the profile-compatibility flags bit-reversed.
        uint reversed = 0;
        for (int b = 0; b < 32; b++) if ((compat & (1u << b)) != 0) reversed |= 1u << (31 - b);
        var constraint = rbsp.Slice(6, 6).ToArray();
        // general_level_idc, e.g. 153 for level 5.1, written in decimal.
        int level = rbsp[12];

        var c = new StringBuilder("hev1.");
        // A letter only for a nonzero profile space: 1 gives A, 2 B, 3 C.
        if (subLayers > 0) c.Append((char)('A' + subLayers - 1));
        // Example: profile 1, compat 0x60000000 reversed to 6, main tier, level 93 give
        // "hev1.1.6.L93".
        c.Append(profile).Append('.').Append(reversed.ToString("X")).Append('.').Append(tier ? 'H' : 'L').Append(level);
        int n = constraint.Length;
        while (n > 0 && constraint[n - 1] == 0) n--;                   // trailing zero bytes are legal to omit
        for (int i = 0; i < n; i++) c.Append('.').Append(constraint[i].ToString("X2"));
        return c.ToString();
    }
}
