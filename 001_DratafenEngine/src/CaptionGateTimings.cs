namespace Dratafen.Engine;

/// <summary>
/// Every time threshold the caption gate uses, in one place.
/// </summary>
public sealed record CaptionGateTimings
{
    /// <summary>
    /// Properties are init-only, so this shared instance can't be altered; derive variants with
    /// `with` expressions instead.
    /// </summary>
    public static readonly CaptionGateTimings Default = new();

    /// <summary>The PS timings, the bands every surface defaults to: the same values as Default.</summary>
    public static readonly CaptionGateTimings Ps = Default;

    /// <summary>
    /// Property initializers run with this constructor, so `new()` yields the same values as
    /// Default.
    /// </summary>
    public CaptionGateTimings()
    {
    }

    /// <summary>How often the recogniser looks at the window.</summary>
    public long ProbeMs { get; init; } = 125;

    public long MinTriggerGapMs { get; init; } = 250;
    public long RecheckMs { get; init; } = 350;
    public int AnimatedProbes { get; init; } = 6;

    /// <summary>
    /// Floor on the gap between two scheduled OCR passes.
    /// </summary>
    public long OcrMinGapMs { get; init; } = 125;

    /// <summary>
    /// Age of the oldest captured frame an OCR result is still admitted for.
    /// </summary>
    public long FrameMaxAgeMs { get; init; } = 800;

    /// <summary>How long an unclaimed OCR result is held before it is dropped.</summary>
    public long ResultMaxAgeMs { get; init; } = 1200;

    /// <summary>The largest rectangle the probe ROI is resampled to.</summary>
    public int ProbeMaxW { get; init; } = 640;

    /// <summary>
    /// Together with ProbeMaxW this caps the resampled probe at 640 by 160, a 4:1 rectangle.
    /// </summary>
    public int ProbeMaxH { get; init; } = 160;

    /// <summary>
    /// No initializer, so this defaults to zero unless a caller sets it.
    /// </summary>
    public long CompleteSentenceMs { get; init; }
    public long NewLineMs { get; init; } = 150;
    public long NothingShownMs { get; init; } = 300;

    public long VariantMinMs { get; init; } = 250;
    public long VariantMaxMs { get; init; } = 600;

    public long HigherConfidenceMs { get; init; } = 350;
    /// <summary>
    /// Stored as float fractions, unlike the double values used for cadences and letter share.
    /// </summary>
    public float HigherConfidenceMin { get; init; } = 0.75f;
    public float HigherConfidenceGain { get; init; } = 0.12f;

    /// <summary>A confirmed caption that only grew a word is extended in place.</summary>
    public long ExtendsWithinMs { get; init; } = 300;

    public long StableMs { get; init; } = 120;
    public long GrowingMs { get; init; } = 550;
    public long OneWordEditMs { get; init; } = 650;
    public long SmallEditLongLineMs { get; init; } = 800;

    /// <summary>A line this long counts as a "long line" for the edit windows.</summary>
    public int LongLineChars { get; init; } = 24;

    public long WindowShortMs { get; init; } = 600;
    public double WindowShortCadence { get; init; } = 1.5;
    public long WindowLongMs { get; init; } = 1200;
    public double WindowLongCadence { get; init; } = 2.0;

    public long PendingKeepMs { get; init; } = 4000;
    public long ConfirmedKeepMs { get; init; } = 1000;
    public long GoneAfterMs { get; init; } = 2200;
    public long LateAcceptMs { get; init; } = 300;

    /// <summary>
    /// Declared int while the other millisecond values are long, so assigning it a long needs an
    /// explicit cast.
    /// </summary>
    public int CaptionTtlMs { get; init; } = 2600;
    public long ResendEveryMs { get; init; } = 400;

    public long EmptyBoxMs { get; init; } = 1600;

    public int FastShortKeep { get; init; } = 2;
    public long FastShortMaxAgeMs { get; init; } = 300;

    public long JoinWithinMs { get; init; } = 2500;
    public int JoinMaxChars { get; init; } = 220;
    public int LineMaxCodePoints { get; init; } = 240;
    public int ReadMaxChars { get; init; } = 600;

    public int LruSize { get; init; } = 128;
    public int SystemUiMinHits { get; init; } = 2;
    public long SystemUiPauseMs { get; init; } = 2000;

    public int CompleteMinChars { get; init; } = 8;
    public double CompleteLetterShare { get; init; } = 0.6;
}
