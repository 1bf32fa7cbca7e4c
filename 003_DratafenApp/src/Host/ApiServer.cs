using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Dratafen.Engine;

namespace Dratafen.App.Host
{
    /// <summary>
    /// The engine's IServer over the app's Api, so the engine and the page share one client.
    /// </summary>
    public sealed class ApiServer : IServer
    {
        private readonly Api _api;
        public ApiServer(Api api) { _api = api; }

        /// <summary>
        /// The answer's status, body and ETag pass through unchanged; a timeout or network failure
        /// arrives as status 0 with an error body rather than as an exception.
        /// </summary>
        public async Task<ApiResult> Call(string method, string path, object? body, int timeoutMs,
            IDictionary<string, string>? headers = null)
        {
            // body arrives as a JsonNode (what the engine builds), a string, or a POCO. All three
            // become the same wire string before they reach Api.Send.
            string? json = body switch
            {
                null => null,
                JsonNode n => n.ToJsonString(),
                string s => s,
                _ => JsonSerializer.Serialize(body),
            };
            // ConfigureAwait(false) keeps the engine's calls off the UI thread's context.
            var answer = await _api.Send(method, path, json, timeoutMs, headers).ConfigureAwait(false);
            return new ApiResult(answer.Status, answer.Body, answer.Etag);
        }
    }
}
