using System.Collections.Generic;

namespace Dratafen.Engine;

/// <summary>
/// The learned subtitle <see cref="SubtitleShape"/>, read-only: where the game's own words
/// sit, and how confident the picture is.
/// </summary>
public sealed record ShapeReadout(
    int Kept,                                                          // regions that look like a line of words
    List<(string, SubtitleShape.Verdict)> Dropped,                    // what was rejected, and why
    double MedH,                                                       // the line height every score is judged against
    double SpanLeft, double SpanRight, double RowsTop, double RowsBottom, // the learned band
    LineLook? Look,                                                    // the learned look of those words
    string? AdminLine,
    int Learned,
    bool Ready,                                                        // enough steady evidence that its seed is worth keeping
    SubtitleShape.Config Config,
    bool ConfigChanged);
