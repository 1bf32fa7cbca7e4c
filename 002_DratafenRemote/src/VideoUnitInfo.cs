/*
 * Immutable metadata for one received video unit.
 */
namespace Dratafen.Remote;

public readonly record struct VideoUnitInfo(
    long RecvUs,
    uint Index,
    int FramesLost,
    bool Recovered,
    bool IsHeader,
    VideoCodec Codec,
    bool Selftest);
