namespace Dratafen.App.Host;

/// <summary>Result of an DRATAFEN server call.</summary>
public sealed record ApiAnswer(int Status, string Body, string? Etag, long Ms);
