namespace VelriLia.Services;

/// <summary>A verified update catalogue: the Velopack feed JSON and its signed validity window.</summary>
public sealed record UpdateCatalog(string Feed, DateTimeOffset Issued, DateTimeOffset Expires);
