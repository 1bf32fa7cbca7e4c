using System.Runtime.CompilerServices;

namespace Dratafen.Remote;

/// <summary>
/// Ring of mapped access-unit bytes. A unit that does not fit before the end of the region
/// is written at its start; a unit larger than the whole region is refused with -1.
/// </summary>
public sealed unsafe class VideoChunkRing
{
    private readonly byte* _base;
    private readonly long _size;
    private long _pos;

    /// <param name="basePtr">start of the mapped region</param>
    /// <param name="size">region length in bytes; must be > 0</param>
    public VideoChunkRing(IntPtr basePtr, long size)
    {
        if (basePtr == IntPtr.Zero || size <= 0)
            throw new ArgumentException("no buffer");
        _base = (byte*)basePtr;
        _size = size;
    }

    public long Size => _size;

    /// <returns>the unit's region-relative offset, or -1 (unit larger than the region)</returns>
    public long Write(ReadOnlySpan<byte> data)
    {
        // Checked before the wrap so a unit that could never fit is refused instead of overwriting
        // the region from offset 0.
        if (data.Length > _size)
            return -1;
        // Wrap rule: the tail gap is skipped, so earlier units from offset 0 onward are
        // overwritten.
        if (_pos + data.Length > _size)
            _pos = 0;
        var offset = _pos;
        data.CopyTo(new Span<byte>(_base + offset, data.Length));
        _pos += data.Length;
        // 8-byte align the next write offset.
        _pos = (_pos + 7) & ~7L;
        return offset;
    }
}
