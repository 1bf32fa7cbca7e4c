/*
 * Builds the JSON text of each overlay wire message: every public method fills a fresh JsonOut
 * with a "type" tag and its fields and returns its Json string, with no state kept between calls.
 * Area-carrying messages share one encoding through Rect, Rects and RowH, which round coordinates
 * to four decimals. WithSessionSeq runs on a body one of the builders has already produced.
 */
using System.Globalization;

namespace Dratafen.Engine;

/// <summary>TV-overlay display wire messages (UI channel).</summary>
public static class TvMessages {
    public const int KeepTtlMs = 2600;
    public const long KeepEveryMs = 400;

    public const string Box2Feature = "box2";
    public const string Box2IconsFeature = "box2_icons";
    public const string Box2HolesFeature = "box2_holes";
    public const string Box2HolesField = "holes";
    /// <summary>
    /// These are side-length bounds checked by Box2HoleValid, in unit-square coordinates where x+w
    /// and y+h may not exceed 1.0.
    /// </summary>
    public const double Box2HoleSideMin = 0.002;
    public const double Box2HoleSideMax = 0.25;
    public const int IconsMax = 4;
    public const int IconTokensMax = 8;
    public const int IconPngMaxBytes = 4096;
    public const int IconSideMax = 256;

    public static string Keep(string id, int ttlMs = KeepTtlMs) {
        var o = new JsonOut();
        o.Put("type", "sub.keep");
        o.Put("id", id);
        o.Put("ttl_ms", ttlMs);
        return o.Json;
    }

    public static string Sha256Hex(string text) => Hex.Sha256Hex(text);

    /// <summary>Insert "session_seq" just before the body's last '}'.</summary>
    public static string WithSessionSeq(string body, long n) {
        var i = body.LastIndexOf('}');
        if (i < 0) return body;
        var head = body[..i];
        var comma = head.TrimEnd().EndsWith('{') ? "" : ",";
        return head + comma + "\"session_seq\":" + n.ToString(CultureInfo.InvariantCulture) + body[i..];
    }

    /// <summary>
    /// Scales by 10000, rounds through Num.Rounded and scales back, so the value keeps four decimal
    /// places on the wire.
    /// </summary>
    private static double R4(double v) => Num.Rounded(v * 10000.0) / 10000.0;

    private static string Rect(Box b) {
        var o = new JsonOut();
        o.Put("x", R4(b.X));
        o.Put("y", R4(b.Y));
        o.Put("w", R4(b.W));
        o.Put("h", R4(b.H));
        return o.Json;
    }
    private static string Rects(IEnumerable<Box> rs) => "[" + string.Join(",", rs.Select(Rect)) + "]";
    /// <summary>
    /// Row height is sent only when it is set, positive and at most 0.5; otherwise this yields null
    /// and row_h is omitted, so for example 0.6 is dropped.
    /// </summary>
    private static double? RowH(TextArea a) => a.RowH is double r && r > 0.0 && r <= 0.5 ? R4(r) : null;

    public static string Show(string id, string text, bool provisional, int ttlMs, TextArea? area = null, bool withRects = true) {
        var o = new JsonOut();
        o.Put("type", "sub.show");
        o.Put("id", id);
        o.Put("text", Str.Take(text, 500));
        o.Put("provisional", provisional);
        o.Put("ttl_ms", ttlMs);
        if (area is { } a) {
            o.PutRaw("area", Rect(a.Box));
            var rs = a.Rects ?? new List<Box>();
            // Rects are sent only when allowed and there are one to four of them, and then lines
            // equals their count. Otherwise lines falls back to the area's Lines clamped to 1..4,
            // so five rects drop the rects array entirely.
            var r = withRects && rs.Count is >= 1 and <= 4 ? rs : null;
            o.Put("lines", r?.Count ?? Num.Clamp(a.Lines, 1, 4));
            if (r != null) o.PutRaw("rects", Rects(r));
            if (RowH(a) is { } rh) o.Put("row_h", rh);
        }
        return o.Json;
    }

    public static string Replace(string id, string text) {
        var o = new JsonOut();
        o.Put("type", "sub.replace");
        o.Put("id", id);
        o.Put("text", Str.Take(text, 500));
        return o.Json;
    }

    /// <summary>
    /// Uses the same area encoding as Show, but the area is required, no text is sent and the
    /// default TTL is 4000 ms.
    /// </summary>
    public static string BoxMsg(string id, TextArea area, int ttlMs = 4000, bool withRects = true) {
        var o = new JsonOut();
        o.Put("type", "sub.box");
        o.Put("id", id);
        o.PutRaw("area", Rect(area.Box));
        var rs = area.Rects ?? new List<Box>();
        var r = withRects && rs.Count is >= 1 and <= 4 ? rs : null;
        o.Put("lines", r?.Count ?? Num.Clamp(area.Lines, 1, 4));
        if (r != null) o.PutRaw("rects", Rects(r));
        if (RowH(area) is { } rh) o.Put("row_h", rh);
        o.Put("ttl_ms", ttlMs);
        return o.Json;
    }

    public static string Clear(string? id = null) {
        var o = new JsonOut();
        o.Put("type", "sub.clear");
        if (id != null) o.Put("id", id);
        return o.Json;
    }

    /// <summary>
    /// A hole is valid when both sides lie within Box2HoleSideMin..Box2HoleSideMax and it fits
    /// inside the unit square; for example x=0.9 with w=0.2 fails because x+w=1.1.
    /// </summary>
    public static bool Box2HoleValid(Box h) =>
        h.W >= Box2HoleSideMin && h.W <= Box2HoleSideMax && h.H >= Box2HoleSideMin && h.H <= Box2HoleSideMax
        && h.X >= 0 && h.Y >= 0 && h.X + h.W <= 1.0 && h.Y + h.H <= 1.0;

    /// <summary>
    /// Normalizes rather than rejects: a negative x or y becomes 0, and w and h are capped by the
    /// space left to the edge, floored to four decimals so rounding cannot push x+w past 1.0. For
    /// x=0.95 and w=0.1 the space left is 0.05, so w becomes 0.05.
    /// </summary>
    private static string HoleRect(Box b) {
        var x = R4(Math.Max(0.0, b.X));
        var y = R4(Math.Max(0.0, b.Y));
        var w = Math.Min(R4(b.W), Math.Floor((1.0 - x) * 10000.0) / 10000.0);
        var h = Math.Min(R4(b.H), Math.Floor((1.0 - y) * 10000.0) / 10000.0);
        var o = new JsonOut();
        o.Put("x", x);
        o.Put("y", y);
        o.Put("w", w);
        o.Put("h", h);
        return o.Json;
    }

    /// <summary>
    /// Unlike Show, rects are used whenever there are one to four of them, with no opt-out. The id
    /// and text go through Str.Take with 64 and 300, and a null or empty list leaves its field out.
    /// </summary>
    public static string Box2Show(string id, string text, TextArea area, int ttlMs = KeepTtlMs,
                                  double? sizeScale = null, double? opacity = null, int? words = null,
                                  IReadOnlyList<Box2Icon>? icons = null, IReadOnlyList<Box>? holes = null) {
        var o = new JsonOut();
        o.Put("type", "box2.show");
        o.Put("id", Str.Take(id, 64));
        o.Put("text", Str.Take(text, 300));
        o.PutRaw("area", Rect(area.Box));
        var rs = area.Rects ?? new List<Box>();
        var r = rs.Count is >= 1 and <= 4 ? rs : null;
        o.Put("lines", r?.Count ?? Num.Clamp(area.Lines, 1, 4));
        if (r != null) o.PutRaw("rects", Rects(r));
        if (RowH(area) is { } rh) o.Put("row_h", rh);
        if (words is { } w) o.Put("words", Num.Clamp(w, 1, 999));
        // TTL is clamped to 200..3000 ms, so the 2600 default passes through and 5000 becomes
        // 3000; size_scale is held to 0.8..1.5 and opacity to 0.5..1.0 before rounding.
        o.Put("ttl_ms", Num.Clamp(ttlMs, 200, 3000));
        if (sizeScale is { } ss) o.Put("size_scale", R4(Math.Min(1.5, Math.Max(0.8, ss))));
        if (opacity is { } op) o.Put("opacity", R4(Math.Min(1.0, Math.Max(0.5, op))));
        if (icons is { Count: > 0 }) {
            // Only the first IconsMax icons are written, each with its fields as given.
            o.PutRaw("icons", "[" + string.Join(",", icons.Take(IconsMax).Select(i => {
                var io = new JsonOut();
                io.Put("id", i.Id);
                io.Put("png", i.Png);
                io.Put("w", i.W);
                io.Put("h", i.H);
                return io.Json;
            })) + "]");
        }
        if (holes is { Count: > 0 }) {
            // At most four holes are sent, each passed through HoleRect.
            o.PutRaw(Box2HolesField, "[" + string.Join(",", holes.Take(4).Select(HoleRect)) + "]");
        }
        return o.Json;
    }

    public static string Box2Keep(string id, int ttlMs = KeepTtlMs) {
        var o = new JsonOut();
        o.Put("type", "box2.keep");
        o.Put("id", Str.Take(id, 64));
        o.Put("ttl_ms", Num.Clamp(ttlMs, 200, 3000));
        return o.Json;
    }

    public static string Box2Clear(string? id = null) {
        var o = new JsonOut();
        o.Put("type", "box2.clear");
        if (id != null) o.Put("id", Str.Take(id, 64));
        return o.Json;
    }

    public static string Test(string id, string text, int ttlMs = 5000) {
        var o = new JsonOut();
        o.Put("type", "test.show");
        o.Put("id", id);
        // The text is written as given, without the Str.Take limit that the other text messages
        // apply.
        o.Put("text", text);
        o.Put("ttl_ms", ttlMs);
        return o.Json;
    }

    public static string Ping(long t) {
        var o = new JsonOut();
        o.Put("type", "ping");
        o.Put("t", t);
        return o.Json;
    }

    /// <summary>style.set; null fields omitted.</summary>
    public static string Style(TvStyle s) {
        var o = new JsonOut();
        o.Put("type", "style.set");
        if (s.X is { } x) o.Put("x", x);
        if (s.Y is { } y) o.Put("y", y);
        if (s.W is { } w) o.Put("w", w);
        if (s.H is { } h) o.Put("h", h);
        if (s.Valign != null) o.Put("valign", s.Valign);
        if (s.SizeSp is { } sp) o.Put("size_sp", sp);
        if (s.BgColor != null) o.Put("bg_color", s.BgColor);
        if (s.BgOpacity is { } b) o.Put("bg_opacity", b);
        if (s.TextColor != null) o.Put("text_color", s.TextColor);
        if (s.Bold is { } bold) o.Put("bold", bold);
        if (s.Font != null) o.Put("font", s.Font);
        if (s.Position != null) o.Put("position", s.Position);
        // Style values are written as given, without the R4 rounding applied to areas elsewhere.
        if (s.Area is { } ar) {
            var ao = new JsonOut();
            ao.Put("x", ar.X);
            ao.Put("y", ar.Y);
            ao.Put("w", ar.W);
            ao.Put("h", ar.H);
            o.PutRaw("area", ao.Json);
        }
        if (s.SizeScale is { } ss) o.Put("size_scale", ss);
        return o.Json;
    }
}
