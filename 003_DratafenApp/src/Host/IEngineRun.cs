/*
 * Contract for a run that is started, stopped, updated with JSON arguments, and reported on
 * asynchronously.
 */
using System.Text.Json.Nodes;
namespace Dratafen.App.Host;

public interface IEngineRun
{
    void Start();
    void Stop();
    void Update(JsonObject args);
    Task<bool> Report(string note);
    void SetupLine(string line);
}
