namespace Dratafen.Remote;

/// Normalize what the user pasted before it hits Core.
public static class PsnInput {
    public const string RedirectPrefix = "https://remoteplay.dl.playstation.net/remoteplay/redirect";

    static Dictionary<string, string>? QueryParams(string input) {
        var s = input.Trim();
        string q;
        // Everything after the first '?' is treated as the query, whatever the host is.
        if (s.Contains('?')) q = s[(s.IndexOf('?') + 1)..];
        else if (s.StartsWith("code=") || s.StartsWith("error=")) q = s;
        else return null;
        var hash = q.IndexOf('#');
        // The fragment is dropped after the query is taken. A code that appears only in the
        // fragment, with no '?' or leading code=, is not found here.
        if (hash >= 0) q = q[..hash];
        var dict = new Dictionary<string, string>();
        foreach (var pair in q.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var eq = pair.IndexOf('=');
            var key = SafeUnescape(eq >= 0 ? pair[..eq] : pair);
            // The '+' to space swap happens only in values, before unescaping, so an encoded %2B
            // still decodes to a literal plus.
            var val = SafeUnescape((eq >= 0 ? pair[(eq + 1)..] : "").Replace('+', ' '));
            // The first occurrence of a key wins, and later duplicates are ignored.
            if (!dict.ContainsKey(key)) dict[key] = val;
        }
        return dict;
    }

    static string SafeUnescape(string s) {
        // Malformed percent escapes leave the text as it was instead of throwing.
        try { return Uri.UnescapeDataString(s); } catch { return s; }
    }

    static bool IsBareCode(string s)
        => s.Length is >= 4 and <= 128
           && s.All(c => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_' or '.' or '~');

    /// Authorization code from a URL, a k=v query, a fragment, or the bare code itself.
    public static string? Code(string input) {
        var s = input.Trim();
        if (s.Length == 0) return null;
        var q = QueryParams(s);
        if (q != null) {
            var c = q.GetValueOrDefault("code")?.Trim();
            return string.IsNullOrEmpty(c) ? null : c;
        }
        return IsBareCode(s) ? s : null;
    }

    /// If this is a Sony error page, the error= value.
    public static string? Error(string input) {
        var q = QueryParams(input);
        var e = q?.GetValueOrDefault("error");
        return string.IsNullOrWhiteSpace(e) ? null : e;
    }

    public static bool LooksLikeRedirect(string input)
        => input.Contains("code=") || input.Contains("error=") || input.Contains("://");

    /// Decode as an 8-byte account ID: decimal digits (little-endian bytes) or base64 / base64url.
    /// null when it isn't a valid ID (it may be a code or redirect URL).
    public static byte[]? AccountId(string input) {
        var s = input.Trim().Replace(" ", "");
        if (s.Length == 0 || LooksLikeRedirect(s)) return null;
        // numeric
        if (s.All(char.IsAsciiDigit)) {
            // 20 digits is the length of ulong.MaxValue. Longer input or overflow fails TryParse,
            // and zero is rejected as not a real ID.
            if (s.Length > 20 || !ulong.TryParse(s, out var v) || v == 0) return null;
            var le = BitConverter.GetBytes(v);
            // Little-endian is forced on every platform. For example, 1 becomes 01 00 00 00 00 00
            // 00 00.
            if (!BitConverter.IsLittleEndian) Array.Reverse(le);
            return le;
        }
        // base64 characters only, standard or url alphabet
        if (!s.All(c => char.IsAsciiLetterOrDigit(c) || "+/=-_".Contains(c))) return null;
        // The url alphabet is mapped to the standard one and then re-padded. An 8-byte ID is 11
        // characters unpadded, so one '=' is added.
        var b = s.TrimEnd('=').Replace('-', '+').Replace('_', '/');
        while (b.Length % 4 != 0) b += "=";
        try {
            var bytes = Convert.FromBase64String(b);
            return bytes.Length == 8 ? bytes : null;
        } catch (FormatException) {
            return null;
        }
    }

    /// Account ID in its base64 wire form.
    public static string ToBase64(byte[] id) => Convert.ToBase64String(id);

    /// Account ID as a decimal number (bytes read little-endian).
    public static string ToNumber(byte[] id) {
        ulong v = 0;
        // Rebuilds the value little-endian, the inverse of AccountId's numeric path. id must have
        // at least 8 bytes.
        for (var i = 7; i >= 0; i--) v = (v << 8) | id[i];
        return v.ToString();
    }
}
