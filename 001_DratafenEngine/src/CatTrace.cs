using System.Globalization;
using Dratafen.Engine;

namespace Dratafen.Engine;

/// <summary>
/// Timing accumulator for one caption's life, from first OCR through delivery.
///
/// Plain millisecond fields. A value of -1 means the stage was not measured and is
/// printed as "-".
/// </summary>
public sealed class CatTrace
{
    public long OcrMs           = -1;
    public long StabilizationMs = -1;
    public long BoxMs           = -1;
    public long QueueMs         = -1;
    public long CacheLookupMs   = -1;
    public long TranslationMs   = -1;
    public long DeliveryMs      = -1;
    public long TotalMs         = -1;

    /// <summary>
    /// Fields print in pipeline order as key=value pairs separated by spaces, e.g. OcrMs 12 with
    /// the rest unmeasured gives "ocr_ms=12 stabilization_ms=- ...".
    /// </summary>
    public string Format() =>
        $"ocr_ms={lp(OcrMs)} stabilization_ms={lp(StabilizationMs)} box_ms={lp(BoxMs)} "
        + $"queue_ms={lp(QueueMs)} cache_lookup_ms={lp(CacheLookupMs)} "
        + $"translation_ms={lp(TranslationMs)} delivery_ms={lp(DeliveryMs)} total_ms={lp(TotalMs)}";

    /// <summary>
    /// Zero is a real measurement and prints as "0"; only negative values become "-". Invariant
    /// culture keeps digits stable across locales.
    /// </summary>
    internal static string lp(long v) =>
        v >= 0 ? v.ToString(CultureInfo.InvariantCulture) : "-";
}
