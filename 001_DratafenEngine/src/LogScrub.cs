namespace Dratafen.Engine;

/// Shareable-export sanitizer: strips query strings and fragments from URLs, masks
/// secret-named parameters and replaces e-mail addresses.
public static class LogScrub
{
    static string Replace(Re re, string s, string template) => re.R.Replace(s, template);

    /// <summary>
    /// Group 1 keeps the scheme, host and path, and everything from the first ? or # is dropped.
    /// </summary>
    static readonly Re Address = new(@"(https?://[^\s?#'""<>]+)[?#][^\s'""<>]*");
    /// <summary>
    /// This runs after URL stripping, so it masks secret-named params left in plain text, such as
    /// key=value pairs outside URLs.
    /// </summary>
    static readonly Re Secret = new(@"(access_token|refresh_token|token|code|key|password|auth[a-z_]*)=[^\s&'""]+", true);
    static readonly Re Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");

    public static string ScrubLog(string text)
    {
        var r = Replace(Address, text, "$1");           // http://host/path?qs -> http://host/path
        r = Replace(Secret, r, "$1=…");                 // secret-named params, wherever they appear
        r = Replace(Email, r, "(e-mail)");
        return r;
    }
}
