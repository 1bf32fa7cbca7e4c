/*
 * Turns version strings into lists of numeric components and compares them one component at a time
 * for minimum-version checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratafen.Engine;

/// Semver-ish comparison for minimum-version gates.
public static class Versions
{
    public static List<int> Parts(string v)
    {
        if (v == null) return new List<int>();
        // Drops a leading "v" and anything after '-' or a space, so "v3.9.1-beta" becomes "3.9.1".
        var core = Str.SubstringBefore(Str.SubstringBefore(Str.RemovePrefix(v.Trim(), "v"), '-'), ' ');
        var parts = new List<int>();
        foreach (var p in core.Split('.'))
        {
            var digits = new string(p.TakeWhile(TextUtil.IsAsciiDigit).ToArray());
            // Parsing stops at the first component with no leading digits, so "3.x.1" gives [3].
            if (digits.Length == 0) break;
            parts.Add(int.TryParse(digits, out var n) ? n : 0);
        }
        return parts;
    }

    /// 0: equal, <0: lhs older, >0: lhs newer; missing components read as 0,
    /// so "3.9" == "3.9.0".
    public static int Compare(string a, string b)
    {
        var pa = Parts(a); var pb = Parts(b);
        // A version with no parsable components counts as older than any parsable one.
        if (pa.Count == 0 || pb.Count == 0) return pa.Count == 0 && pb.Count == 0 ? 0 : (pa.Count == 0 ? -1 : 1);
        for (var i = 0; i < Math.Max(pa.Count, pb.Count); i++)
        {
            var x = i < pa.Count ? pa[i] : 0;
            var y = i < pb.Count ? pb[i] : 0;
            // Returns the raw difference, so "3.10" against "3.9" gives 1.
            if (x != y) return x - y;
        }
        return 0;
    }

    public static bool Older(string v, string min) => Compare(v, min) < 0;
}
