using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Beldefen.Core;

/// <summary>
/// Carries a signing profile's choices out to <see cref="SigningCore"/>: reads the certificate a
/// profile remembers and works out whether its stamp shows a face. <see cref="Profile"/> stays
/// pure data; this is where policy becomes options.
/// </summary>
public static class ProfileSigning
{
    /// <summary>
    /// The fingerprint a profile can remember a certificate by: uppercase hex of the SHA-256 of
    /// the DER.
    /// </summary>
    public static string Fingerprint(X509Certificate2 certificate)
        => Convert.ToHexString(SHA256.HashData(certificate.RawData));

    /// <summary>
    /// The fingerprint of the certificate in the personal store with this thumbprint, or null.
    /// </summary>
    public static string? Fingerprint(string thumbprint)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);
        // validOnly false finds expired or untrusted certificates too, so a remembered one still
        // resolves.
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        // Find returns certificates owned here; all are disposed once the first is hashed.
        try { return matches.Count > 0 ? Fingerprint(matches[0]) : null; }
        finally { foreach (var c in matches) c.Dispose(); }
    }

    /// <summary>The certificate, among these, that the profile asks for — else the best to use.</summary>
    public static int Choose(Profile profile, IReadOnlyList<Candidate> candidates)
    {
        // -1 only when there are no candidates; otherwise an index always comes back.
        if (candidates.Count == 0) return -1;
        if (profile.Certificate != "")
        {
            // A remembered fingerprint matching no candidate falls through to the best pick; case
            // is ignored.
            var i = candidates.ToList().FindIndex(c => string.Equals(
                c.Fingerprint, profile.Certificate, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) return i;
        }
        // Valid non-demo ones only: qualified first, then the latest expiry; ties keep list order.
        var best = candidates.Select((c, i) => (c, i))
            .Where(x => x.c.Valid && !x.c.Demo).OrderByDescending(x => x.c.Qualified).ThenByDescending(x => x.c.NotAfter)
            .Select(x => x.i).DefaultIfEmpty(-1).First();
        if (best >= 0) return best;
        // Failing that, the first valid one even if demo, else the first candidate regardless.
        var valid = candidates.ToList().FindIndex(c => c.Valid);
        return valid >= 0 ? valid : 0;
    }

    /// <summary>A stamp shows the face only when the front side has one and it is to be there.</summary>
    public static bool ShowsPicture(Profile profile, string? picturePath)
        => profile.LeftSide != "name" && picturePath is not null && File.Exists(picturePath);

    /// <summary>
    /// The stamp a profile asks for. The whether-to-stamp switch lives in the caller, next to how
    /// a document is named.
    /// </summary>
    public static StampOptions Stamp(Profile profile, string signerName, DateTimeOffset date, bool demo, PdfRect rect)
        => new()
        {
            SignerName = signerName,
            Date = date,
            Demo = demo,
            Language = profile.StampLanguage == "cs" ? "cs" : "en",
            Reason = profile.ShowsReasonAndLocation && profile.Reason != "" ? profile.Reason : null,
            Location = profile.ShowsReasonAndLocation && profile.Location != "" ? profile.Location : null,
            Width = rect.Width,
            Height = rect.Height,
        };

    /// <summary>The portrait decoded once for this run — null when the stamp shows no face.</summary>
    public static Pixels? StampPicture(Profile profile, string? picturePath)
    {
        if (!ShowsPicture(profile, picturePath)) return null;
        // An unreadable portrait drops the face instead of stopping the signing.
        try { return Pictures.Decode(File.ReadAllBytes(picturePath!), Pictures.MaxPixels); }
        catch (Exception e) when (e is IOException or Pictures.UnreadableException) { return null; }
    }

    /// <summary>What a profile asks a signature to say about itself — where it goes, and why.</summary>
    public static SignOptions Sign(Profile profile, Placement placement)
    {
        var timestamp = profile.TimestampURL.Trim();
        // Only an absolute http or https address is used; anything else quietly signs without a
        // timestamp.
        var withTimestamp = profile.Timestamp && Uri.TryCreate(timestamp, UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        // Reason and location are embedded whatever ShowsReasonAndLocation says; that only governs
        // the stamp.
        return new SignOptions
        {
            Reason = profile.Reason == "" ? null : profile.Reason,
            Location = profile.Location == "" ? null : profile.Location,
            Page = placement.Page,
            Rect = placement.Rect,
            FieldName = placement.FieldName,
            TimestampURL = withTimestamp ? timestamp : null,
            LongTermValidation = profile.LongTermValidation,
        };
    }

    /// <summary>The options for a whole document that gets one signature per place, with the
    /// stamp drawn for the first place.</summary>
    public static (SignOptions Options, byte[] First) Sign(
        Profile profile, IReadOnlyList<Placement> places, Func<PdfRect, byte[]> stamp)
    {
        if (places.Count == 0) throw new ArgumentException("no place to sign", nameof(places));
        // Drawn once, shared by the result and the first place.
        var first = stamp(places[0].Rect);
        if (places.Count == 1) return (Sign(profile, places[0]), first);
        // Several places carry their own positions in Places, so the single-place page, rect and
        // field name are cleared.
        var options = Sign(profile, places[0]) with { Page = null, Rect = null, FieldName = null,
            Places = [.. places.Select((p, i) => new SignPlace(p.Page, p.Rect, i == 0 ? first : stamp(p.Rect)))] };
        return (options, first);
    }

    /// <summary>
    /// One certificate the signer found, reduced to what <see cref="Choose"/> needs.
    /// </summary>
    public sealed record Candidate(string Fingerprint, bool Valid, bool Qualified, bool Demo, DateTimeOffset NotAfter);
}
