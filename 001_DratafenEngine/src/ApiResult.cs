namespace Dratafen.Engine;

/// <summary>The client's whole view of one system: status, body, and validator for conditional GET.</summary>
public sealed record ApiResult(int Status, string Json, string ETag = null);
