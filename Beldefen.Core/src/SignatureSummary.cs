namespace Beldefen.Core;

/// <summary>
/// The rules that decide what a signature is worth, and that every client shows: which verdict
/// it earns, and what must be said alongside it. Pure — built on <see cref="VerifiedSignature"/>,
/// so the same facts always earn the same verdict.
/// </summary>
public sealed record SignatureSummary
{
    public required VerifiedSignature Verification { get; init; }
    /// <summary>
    /// Verdict members run from best to worst; Worst takes their Max, so reordering them changes
    /// what a document earns.
    /// </summary>
    public required Verdict Status { get; init; }
    public Why? Reason { get; init; }
    public IReadOnlyList<Note> Notes { get; init; } = [];

    /// <summary>What a signature is worth.</summary>
    public enum Verdict { Valid, Unknown, Invalid }

    /// <summary>What decided <see cref="Verdict.Unknown"/> or <see cref="Verdict.Invalid"/>.</summary>
    public enum Why
    {
        UnsupportedKind, CertificateNotChecked, NotTrusted,
        DocumentChanged, SignatureDamaged, ContentChangedAfter, Revoked, TimestampInvalid,
        CertificateNotValidThen,
    }

    /// <summary>What must be said next to a verdict.</summary>
    public enum Note { AnnotationsChanged, MoreSignatures, RevocationNotChecked }

    public static SignatureSummary Of(VerifiedSignature v)
    {
        Verdict status;
        Why? reason = null;
        switch (v.Status)
        {
            case "valid": status = Verdict.Valid; break;
            case "indeterminate":
                status = Verdict.Unknown;
                // Unsupported wins over trust; a null Trusted means trust was never checked rather
                // than refused.
                reason = v.Unsupported ? Why.UnsupportedKind : v.Trusted is null ? Why.CertificateNotChecked : Why.NotTrusted;
                break;
            // Any status other than valid or indeterminate, including an unrecognised one, is
            // Invalid.
            default:
                status = Verdict.Invalid;
                // The first failed check names the reason; when none of them failed,
                // CertificateNotValidThen is what remains.
                reason = !v.Integrity ? Why.DocumentChanged
                    : !v.SignatureValid ? Why.SignatureDamaged
                    : v.Modification == "content" ? Why.ContentChangedAfter
                    : v.Revocation == "revoked" ? Why.Revoked
                    : v.Timestamp is { Valid: false } ? Why.TimestampInvalid
                    : Why.CertificateNotValidThen;
                break;
        }
        var notes = new List<Note>();
        // Notes qualify a verdict that stands, so an invalid one carries none.
        if (status != Verdict.Invalid)
        {
            if (v.Modification == "annotations") notes.Add(Note.AnnotationsChanged);
            if (v.Modification == "signatures") notes.Add(Note.MoreSignatures);
            // A document timestamp is not flagged for an unchecked revocation.
            if (v.Revocation is null && !v.DocumentTimestamp) notes.Add(Note.RevocationNotChecked);
        }
        return new SignatureSummary { Verification = v, Status = status, Reason = reason, Notes = notes };
    }

    /// <summary>The worst verdict among them, so the document earns exactly what its weakest
    /// signature does.</summary>
    public static Verdict Worst(IEnumerable<SignatureSummary> summaries)
        => summaries.Select(s => s.Status).DefaultIfEmpty(Verdict.Valid).Max();

    /// <summary>Who it says signed, by the same rule everywhere it is shown.</summary>
    public string? SignerName
        => Verification.DocumentTimestamp ? Verification.Timestamp?.Authority : Verification.Certificate?.CommonName ?? Verification.Signer;

    /// <summary>Whether the signature proves the time, not just the signer's clock.</summary>
    public bool TimeIsTimestamped => Verification.Timestamp?.Valid == true;
}
