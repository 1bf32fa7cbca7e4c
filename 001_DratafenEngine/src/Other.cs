/*
 * Fuzzy decides whether two strings count as the same text. Matches and SameLine both require
 * identical digit sequences and a bounded Levenshtein distance over Unicode scalars. Matches also
 * rejects pairs that differ only by a flipped negation, and it derives its edit budget from a
 * threshold. RetryBackoff separately turns success and failure reports into the next wait.
 */
namespace Dratafen.Engine;

public static class Fuzzy {
    public static readonly HashSet<string> NegationWords =
        ["not", "no", "never", "nothing", "nobody", "none", "nowhere", "neither", "nor"];

    public static readonly Dictionary<string, string> Contractions = new() {
        ["dont"] = "do", ["cant"] = "can", ["cannot"] = "can", ["wont"] = "will",
        ["didnt"] = "did", ["doesnt"] = "does", ["isnt"] = "is", ["arent"] = "are",
        ["wasnt"] = "was", ["werent"] = "were", ["havent"] = "have", ["hasnt"] = "has",
        ["hadnt"] = "had", ["shouldnt"] = "should", ["wouldnt"] = "would",
        ["couldnt"] = "could", ["mustnt"] = "must", ["neednt"] = "need", ["aint"] = "is",
    };

    public const double MaxEditFraction = 0.15;

    /// <summary>
    /// Levenshtein distance between the scalar sequences of two strings, computing
    /// at most one more than `limit` and stopping once that's exceeded (a row's
    /// minimum is a lower bound on every path through it). Returns the exact
    /// distance when it's ≤ `limit`; otherwise returns `limit + 1`.
    /// </summary>
    public static int EditDistance(string a, string b, int limit = int.MaxValue) {
        var av = TextUtil.Scalars(a);
        var bv = TextUtil.Scalars(b);
        // The length gap is a lower bound on the distance, so a larger gap exits early; the
        // ternary avoids computing int.MaxValue + 1.
        if (Math.Abs(av.Length - bv.Length) > limit) return limit == int.MaxValue ? limit : limit + 1;
        var prev = new int[bv.Length + 1];
        var cur = new int[bv.Length + 1];
        for (var j = 0; j <= bv.Length; j++) prev[j] = j;
        if (av.Length == 0) return bv.Length;
        for (var i = 1; i <= av.Length; i++) {
            cur[0] = i;
            var rowMin = i;
            for (var j = 1; j <= bv.Length; j++) {
                var cost = av[i - 1] == bv[j - 1] ? 0 : 1;
                // Cheapest of a deletion, an insertion or a substitution, which is free when the
                // scalars match.
                var v = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                cur[j] = v;
                if (v < rowMin) rowMin = v;
            }
            // No later row can drop below this row's minimum, so the final distance already
            // exceeds limit.
            if (rowMin > limit) return limit + 1;
            (prev, cur) = (cur, prev);
        }
        return prev[bv.Length];
    }

    public static int Length(string s) => Str.ScalarCount(s);

    public static int ServerMaxEdits(int maxLen, double threshold) {
        if (maxLen < 4) return 0;
        if (maxLen < 8) return 1;
        // Example: maxLen 10 with threshold 0.8 gives 1.9999999999999996 in doubles; the 1e-9
        // nudge makes the floor 2, not 1.
        return Math.Max(1, (int)Math.Floor((1.0 - threshold) * maxLen + 1e-9));
    }

    /// <summary>Lowercase ASCII words of `s`, apostrophes dropped.</summary>
    private static List<string> Tokens(string s) {
        var words = new List<string>();
        var cur = new System.Text.StringBuilder();
        foreach (var c in Str.Chars(s.Replace("'", "").ToLowerInvariant())) {
            if (TextUtil.IsAsciiLower(c)) cur.Append(c);
            else if (cur.Length > 0) { words.Add(cur.ToString()); cur.Clear(); }
        }
        if (cur.Length > 0) words.Add(cur.ToString());
        return words;
    }

    /// <summary>Count of negation words plus contraction forms.</summary>
    public static int Negations(string s) => Tokens(s).Count(t => NegationWords.Contains(t) || Contractions.ContainsKey(t));

    /// <summary>
    /// True when `a` and `b` differ only by a word whose negation-ness is flipped.
    /// </summary>
    public static bool NegationFlip(string a, string b) {
        static bool Flips(List<string> x, List<string> y) {
            static Dictionary<string, int> Counts(List<string> w) {
                var c = new Dictionary<string, int>();
                foreach (var t in w) c[t] = c.GetValueOrDefault(t) + 1;
                return c;
            }
            var cy = Counts(y);
            var cx = Counts(x);
            foreach (var (w, count) in cx) {
                // Only words that occur more often in x than in y can be the flipped word.
                if (count - cy.GetValueOrDefault(w) <= 0) continue;
                // A contraction lost from x whose expansion gains in y: "dont go" vs "do go" has
                // dont 1 vs 0 and do 0 vs 1, so it returns true.
                if (Contractions.TryGetValue(w, out var expansion) && cy.GetValueOrDefault(expansion) > cx.GetValueOrDefault(expansion)) return true;
                // A negation word whose removal from both sides leaves identical word order, e.g.
                // "i will not go" vs "i will go".
                if (NegationWords.Contains(w)
                    && x.Where(t => t != w).SequenceEqual(y.Where(t => t != w))
                    && cy.GetValueOrDefault(w) < count) return true;
            }
            return false;
        }
        var ta = Tokens(a);
        var tb = Tokens(b);
        return Flips(ta, tb) || Flips(tb, ta);
    }

    /// <summary>The digit characters of `s`, in order.</summary>
    public static string Digits(string s) => new([.. s.Where(TextUtil.IsAsciiDigit)]);

    public static bool Matches(string a, string b, double threshold) {
        if (a == b) return true;
        // Digits must agree exactly, so "10 mg" never matches "100 mg" however small the edit.
        if (Digits(a) != Digits(b)) return false;
        if (NegationFlip(a, b)) return false;
        var maxEdits = ServerMaxEdits(Math.Max(Length(a), Length(b)), threshold);
        // Under 4 scalars the budget is 0, so only the exact equality above can match.
        return maxEdits > 0 && EditDistance(a, b, maxEdits) <= maxEdits;
    }

    /// <summary>
    /// Line length must be within 25% of the reading: reading 20 accepts 15 through 25.
    /// </summary>
    public static bool LengthClose(int reading, int line) => line >= reading * 0.75 && line <= reading * 1.25;

    /// <summary>
    /// Length 10 gives (int)1.5 = 1, which is raised to 2; below 8 only one edit is allowed.
    /// </summary>
    public static int AllowedEdits(int len) => len >= 8 ? Math.Max(2, (int)(len * MaxEditFraction)) : 1;

    public static bool SameLine(string a, string b) {
        if (a == b) return true;
        if (a.Length == 0 || b.Length == 0) return false;
        if (Digits(a) != Digits(b)) return false;
        var maxEdits = AllowedEdits(Math.Max(Length(a), Length(b)));
        return EditDistance(a, b, maxEdits) <= maxEdits;
    }
}

/// <summary>
/// Callers report each attempt's outcome and get the next delay back; Failures is the only state
/// that changes.
/// </summary>
public sealed class RetryBackoff {
    public int NormalMs { get; }
    public int FirstMs { get; }
    public int CeilingMs { get; }
    public int Failures { get; private set; }

    public RetryBackoff(int normalMs, int firstMs = 1000, int ceilingMs = 60000) {
        NormalMs = normalMs;
        FirstMs = firstMs;
        CeilingMs = ceilingMs;
    }

    public int Succeeded() { Failures = 0; return NormalMs; }
    public int Failed() {
        Failures++;
        var shift = Math.Min(Failures - 1, 20);
        // Doubles FirstMs per consecutive failure, clamped between NormalMs and CeilingMs: with
        // normal 5000 and first 1000, failures 1–3 give 5000, failure 4 gives 8000, and failure 7
        // on gives 60000.
        return (int)Math.Min(CeilingMs, Math.Max(NormalMs, (long)FirstMs << shift));
    }
}
