/*
 * Holds the outcome of checking one signature as init-only records, with SignerCertificate
 * summarizing the signer's certificate by name, organization, issuer and expiry.
 */
using System.Security.Cryptography.X509Certificates;

namespace Beldefen.Core;

/// <summary>
/// Record equality compares Chain by list reference, not by contents, so two results holding equal
/// names in separate lists are unequal.
/// </summary>
public sealed record VerifiedSignature
{
    public string Field { get; init; } = "";
    public string Signer { get; init; } = "";
    public bool DocumentTimestamp { get; init; }
    public string Status { get; init; } = "";
    public string StatusReason { get; init; } = "";
    public bool Unsupported { get; init; }
    public bool Integrity { get; init; }
    public bool SignatureValid { get; init; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from both true and false.
    /// </summary>
    public bool? Trusted { get; init; }
    public string? TrustMessage { get; init; }
    public List<string> Chain { get; init; } = [];
    public DateTimeOffset? SigningTime { get; init; }
    public bool TimeFromTimestamp { get; init; }
    public SignatureTimestamp? Timestamp { get; init; }
    public string Modification { get; init; } = "";
    public string Revocation { get; init; } = "";
    public DateTimeOffset? RevokedAt { get; init; }
    public bool EmbeddedRevocationData { get; init; }
    public bool Qualified { get; init; }
    public string? Reason { get; init; }
    public string? Location { get; init; }
    public SignerCertificate? Certificate { get; init; }
    public string SubFilter { get; init; } = "";
}

public sealed record SignerCertificate(
    string CommonName, string? Organization, string Issuer, DateTimeOffset NotAfter);
