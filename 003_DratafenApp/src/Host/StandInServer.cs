using System.Text.Json.Nodes;
using Dratafen.Engine;

namespace Dratafen.App.Host;

/// <summary>Until the worker is switched on: answers like the worker would, after a stand-in delay, so the visible path can be proven before the
/// hosted service is turned up.</summary>
public sealed class StandInServer : IServer
{
    readonly int _ms;
    public StandInServer(int ms) { _ms = ms; }
    public async Task<ApiResult> Call(string method, string path, object body, int timeoutMs, IDictionary<string, string> headers = null)
    {
        // Only translate requests wait for the configured delay. Pack and heartbeat answer at once
        // with fixed bodies, and any other path gets an empty object.
        if (path.StartsWith("/translate", StringComparison.Ordinal))
        {
            await Task.Delay(_ms).ConfigureAwait(false);
            var m = body is JsonNode jn ? jn["text"]?.GetValue<string>() ?? "" : "";
            // The key is the first 16 hex digits of the SHA-256 of the UTF-8 text, in lower case.
            // The same text always gives the same key, and a missing text is hashed as "".
            var k = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(m)))[..16].ToLowerInvariant();
            var ans = new JsonObject { ["k"] = k, ["src"] = m, ["ar"] = "ترجمة: " + m, ["v"] = 1, ["status"] = "final", ["server_ms"] = _ms };
            return new ApiResult(200, ans.ToJsonString(), null);
        }
        if (path.Contains("/pack")) return new ApiResult(200, "{\"game_id\":\"generic\",\"version\":1,\"lines\":[],\"deleted\":[]}", null);
        if (path.Contains("/heartbeat")) return new ApiResult(200, "{\"entitlement\":{\"status\":\"active\",\"trial_seconds_left\":3600}}", null);
        return new ApiResult(200, "{}", null);
    }
}
