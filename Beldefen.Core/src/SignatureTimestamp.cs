namespace Beldefen.Core;

/// <summary>
/// The signing time, when the signature carried one.
/// </summary>
public sealed record SignatureTimestamp(
    bool Valid,
    DateTimeOffset? Time,
    string? Authority,
    bool? Trusted);
