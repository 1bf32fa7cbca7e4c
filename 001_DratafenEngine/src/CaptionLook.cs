using System.Text.Json.Serialization;

namespace Dratafen.Engine;

/// <summary>
/// Wire names and display labels of the caption fonts.
/// </summary>
public static class CaptionFonts
{
    /// <summary>
    /// Any font without its own case, Plex included, maps to the Plex wire name, and FromWire turns
    /// unknown names into Plex, so the two round-trip.
    /// </summary>
    public static string Wire(this CaptionFont f) => f switch
    {
        CaptionFont.Cairo => "cairo",
        CaptionFont.Tajawal => "tajawal",
        CaptionFont.Naskh => "noto_naskh_arabic",
        _ => "ibm_plex_sans_arabic",
    };

    public static string Label(this CaptionFont f) => f switch
    {
        CaptionFont.Cairo => "Cairo",
        CaptionFont.Tajawal => "Tajawal",
        CaptionFont.Naskh => "Noto Naskh Arabic",
        _ => "IBM Plex Sans Arabic",
    };

    public static CaptionFont FromWire(string s) => s switch
    {
        "ibm_plex_sans_arabic" => CaptionFont.Plex,
        "cairo" => CaptionFont.Cairo,
        "tajawal" => CaptionFont.Tajawal,
        "noto_naskh_arabic" => CaptionFont.Naskh,
        _ => CaptionFont.Plex,
    };
}

/// <summary>
/// Every look setting of the caption.
/// </summary>
public sealed record CaptionLook
{
    /// <summary>
    /// The defaults here must match the fallbacks that Clamped uses.
    /// </summary>
    [JsonPropertyName("font")] public string Font { get; init; } = "ibm_plex_sans_arabic";
    [JsonPropertyName("sizeSp")] public int SizeSp { get; init; } = 30;
    [JsonPropertyName("textColor")] public string TextColor { get; init; } = "#FFFFFF";
    [JsonPropertyName("bgColor")] public string BgColor { get; init; } = "#070708";
    [JsonPropertyName("bgOpacity")] public double BgOpacity { get; init; } = 1;
    [JsonPropertyName("bold")] public bool Bold { get; init; } = true;
    [JsonPropertyName("sizeScale")] public double SizeScale { get; init; } = 1;

    public const int MinSizeSp = 14;
    public const int MaxSizeSp = 96;
    public const double MinSizeScale = 0.8;
    public const double MaxSizeScale = 1.5;
    /// <summary>
    /// Clamped always sets BgOpacity to this value, so a clamped look never carries the user's
    /// opacity; CoverOpacity reads it from the unclamped look.
    /// </summary>
    public const double Opaque = 1;        // top of the opacity scale, the most opaque

    /// <summary>
    /// The look brought within its allowed ranges: an unknown font becomes the
    /// default one, an unreadable colour the default colour, the size and scale
    /// are clamped, and the background is always opaque.
    /// </summary>
    public CaptionLook Clamped() => this with
    {
        Font = CaptionFonts.Wire(CaptionFonts.FromWire(Font)),
        SizeSp = Num.Clamp(SizeSp, MinSizeSp, MaxSizeSp),
        TextColor = ColorHex.Format(ColorHex.Parse(TextColor) ?? 0xFFFFFF),
        BgColor = ColorHex.Format(ColorHex.Parse(BgColor) ?? 0x070708),
        BgOpacity = Opaque,
        SizeScale = Num.Clamp(double.IsFinite(SizeScale) ? SizeScale : 1, MinSizeScale, MaxSizeScale),
    };
}

/// <summary>
/// The caption background's opacity as the cover-opacity style feature carries it.
/// </summary>
public static class CoverOpacity
{
    public const string Feature = "cover_opacity";

    /// <summary>The least - the most transparent the background may be made to be.</summary>
    public const double Least = 0.5;

    /// <summary>The whole of the range - the most opaque.</summary>
    public const double Whole = 1;

    /// <summary>The opacity of the look, clamped to the range and rounded to hundredths.</summary>
    public static double Of(CaptionLook look) =>
        !double.IsFinite(look.BgOpacity)
            ? Whole
            : Num.Rounded(Num.Clamp(look.BgOpacity, Least, Whole) * 100) / 100;

    /// <summary>
    /// The <c>style.set</c> message that asks for the wanted opacity - null when
    /// the feature is not offered or the TV already shows the wanted value.
    /// </summary>
    public static string Message(double wanted, double onTv, IReadOnlySet<string> features)
    {
        // Exact equality works because both sides are rounded to hundredths by Of; null means no
        // message needs to be sent.
        if (!features.Contains(Feature) || wanted == onTv) return null;
        var j = new JsonOut();
        j.Put("type", "style.set");
        j.Put(Feature, wanted);
        return j.Json;
    }
}

/// <summary>
/// Placing the caption area over an English caption so it is covered.
/// </summary>
public static class CaptionLayout
{
    /// <summary>
    /// All boxes use fractions of the screen from 0 to 1.
    /// </summary>
    public const double Safe = 0.05;               // the safe-zone margin, 5% of each side
    private const double MinW = 0.05;
    private const double MinH = 0.03;

    public static Box ClampSafe(Box b)
    {
        // Clamping the position first leaves room for the minimum size; for example X 0.97 becomes
        // 0.90, and W is then capped at 0.05.
        var x = Num.Clamp(b.X, Safe, 1 - Safe - MinW);
        var y = Num.Clamp(b.Y, Safe, 1 - Safe - MinH);
        // Math.Max keeps the upper bound from dropping under the lower one, which Clamp would not
        // accept.
        var w = Num.Clamp(b.W, MinW, Math.Max(MinW, 1 - Safe - x));
        var h = Num.Clamp(b.H, MinH, Math.Max(MinH, 1 - Safe - y));
        return new(x, y, w, h);
    }

    /// <summary>The English caption's box grown by a pad on each side, kept in the safe zone.</summary>
    public static Box Cover(Box eng, double pad = 0.01) => ClampSafe(
        new(eng.X - pad, eng.Y - pad, eng.W + 2 * pad, eng.H + 2 * pad));

    /// <summary>Rounded to four decimal places.</summary>
    static double Round4(double v) => Num.Rounded(v * 10000) / 10000;

    /// <summary>
    /// The style that draws the caption over the English one: the covering box,
    /// the clamped look, and the English area it covers.
    /// </summary>
    public static TvStyle CoverStyle(Box english, CaptionLook look)
    {
        var l = look.Clamped();
        // Cover already clamps, so a second ClampSafe returns the same box.
        var b = ClampSafe(Cover(english));
        var area = english.Clamped();
        return new()
        {
            X = Round4(b.X), Y = Round4(b.Y), W = Round4(b.W), H = Round4(b.H),
            Valign = "center",
            SizeSp = l.SizeSp, BgColor = l.BgColor, BgOpacity = Round4(l.BgOpacity),
            TextColor = l.TextColor, Bold = l.Bold, Font = l.Font,
            Position = "cover", Area = new(Round4(area.X), Round4(area.Y), Round4(area.W), Round4(area.H)),
            SizeScale = Round4(l.SizeScale),
        };
    }
}

/// <summary>Colours as #RRGGBB strings and rrggbb numbers.</summary>
public static class ColorHex
{
    /// <summary>
    /// A rrggbb number for a colour as 6 hex digits with an optional leading #,
    /// or null when it cannot be read.
    /// </summary>
    public static int? Parse(string s)
    {
        if (s == null) return null;
        var t = s.Trim();
        if (t.StartsWith('#')) t = t[1..];
        // Str.Count counts characters rather than UTF-16 units, so short forms like "#FFF" are
        // rejected and fall back to the defaults.
        if (Str.Count(t) != 6) return null;
        return int.TryParse(t, System.Globalization.NumberStyles.AllowHexSpecifier,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// Masking keeps only the low 24 bits, so any int formats to exactly six upper-case digits.
    /// </summary>
    public static string Format(int rgb) => "#" + (rgb & 0xFFFFFF).ToString("X6",
        System.Globalization.CultureInfo.InvariantCulture);
}
