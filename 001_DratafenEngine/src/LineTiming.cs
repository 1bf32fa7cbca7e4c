/*
 * Holds the timestamps, durations and flags for one subtitle line as it moves from first sighting
 * through capture, OCR, normalization, lookup, translation and display. -1 means a stage has not
 * been stamped yet. The derived properties subtract pairs of stamps and return -1 while the later
 * stamp is still -1. Copy gives a snapshot that can take further corrections without changing the
 * original.
 */
using System.Collections.Generic;

namespace Dratafen.Engine;

/// Per-line lifecycle timestamps. Every duration is kept so an OCR time can be read
/// together with where the rest of the time went.
public sealed class LineTiming
{
    public readonly long FirstSeenMs;
    public long CaptureMs = -1;
    public long OcrStartMs;
    public long OcrDoneMs;
    // Detection and recognition are timed separately; OcrEngine names the runtime.
    public long OcrDetMs = -1, OcrRecMs = -1;
    public long BoxMs = -1;
    public long TvSendMs = -1;
    public long NormalizeDoneMs = -1;
    public long LookupDoneMs = -1;
    public long TranslateDoneMs = -1;
    public long SentMs = -1;

    public long QueueWaitMs = -1;
    public string OcrEngine;

    public long QuickMs = -1, QuickReadyMs = -1;
    public long ProvisionalShownMs = -1, FinalShownMs = -1;
    public long DisplayMs = -1;
    public long TvDrawnMs = -1;

    public LineSource? Source;
    public int? ServerMs;
    public NetTiming Net;

    public TextArea? InkArea, OcrArea, CoverArea;
    public string Sig;
    public double SigDistance = -1;
    public float OcrScore = -1;
    public List<string> OcrCorrections = new();
    public bool SigMiss;
    public readonly bool Speculative;
    public bool SpecCorrected;
    public string QuickSuspect;
    public bool OcrStacked;
    public string OcrPass;
    public string Trace;
    public bool ServerPending;
    public string Note;

    public long EnqueuedMs = -1;
    public long CheckUs = -1;
    public long LockWaitUs = -1;
    public long LookupInnerUs = -1;
    public long GcMs = -1;

    public bool QuickRejected;
    public string QuickRejectedText;

    /// <summary>
    /// Only the first-seen and OCR start and done stamps are required; omitted optional arguments
    /// leave the -1 or null defaults.
    /// </summary>
    public LineTiming(long firstSeenMs, long ocrStartMs, long ocrDoneMs, long captureMs = -1, string boxId = null,
        bool speculative = false, long enqueuedMs = -1, int replacedFrames = 0, string ocrEngine = null)
    {
        FirstSeenMs = firstSeenMs;
        OcrStartMs = ocrStartMs;
        OcrDoneMs = ocrDoneMs;
        CaptureMs = captureMs;
        BoxId = boxId;
        Speculative = speculative;
        EnqueuedMs = enqueuedMs;
        ReplacedFrames = replacedFrames;
        OcrEngine = ocrEngine;
    }

    /// Shallow copy with its own corrections list.
    public LineTiming Copy()
    {
        var copy = (LineTiming)MemberwiseClone();
        // MemberwiseClone would share one corrections list between both objects, so the copy gets
        // a new list holding the same entries.
        copy.OcrCorrections = new List<string>(OcrCorrections);
        return copy;
    }

    /// <summary>
    /// No -1 guard here or in OcrMs, because the constructor always sets these stamps.
    /// </summary>
    public long SeenToOcrStart => OcrStartMs - FirstSeenMs;
    public long StableMs => EnqueuedMs >= 0 ? EnqueuedMs - FirstSeenMs : -1;
    /// <summary>
    /// Measures the queue wait from the enqueue stamp to OCR start, not from first sighting.
    /// </summary>
    public long QueuedMs => EnqueuedMs >= 0 ? OcrStartMs - EnqueuedMs : -1;
    public long OcrMs => OcrDoneMs - OcrStartMs;
    public long NormalizeMs => NormalizeDoneMs >= 0 ? NormalizeDoneMs - OcrDoneMs : -1;
    /// <summary>
    /// With no normalize stamp, lookup time runs from OCR done instead; e.g. OcrDone 100,
    /// NormalizeDone -1, LookupDone 130 gives 30.
    /// </summary>
    public long LookupMs => LookupDoneMs >= 0 ? LookupDoneMs - (NormalizeDoneMs >= 0 ? NormalizeDoneMs : OcrDoneMs) : -1;
    /// <summary>
    /// Needs both stamps, so a skipped lookup gives -1 rather than a time counted from zero.
    /// </summary>
    public long TranslateMs => TranslateDoneMs >= 0 && LookupDoneMs >= 0 ? TranslateDoneMs - LookupDoneMs : -1;
    public long TotalMs => SentMs >= 0 ? SentMs - FirstSeenMs : -1;
    public long ToProvisionalMs => ProvisionalShownMs >= 0 ? ProvisionalShownMs - FirstSeenMs : -1;
    public long ToFinalMs => FinalShownMs >= 0 ? FinalShownMs - FirstSeenMs : -1;
    /// <summary>
    /// True when OCR recorded any correction or a stacked result.
    /// </summary>
    public bool UnconfirmedOcr => OcrCorrections.Count > 0 || OcrStacked;

    public bool? DrawnTextOk;
    public bool ReplacedBeforeShown;
    public bool TooLate;
    public bool GaveUp;
    public int ReplacedFrames;
    public string BoxId;
    public bool Paired;
}
