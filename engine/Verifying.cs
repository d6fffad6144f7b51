/*
 * Reads a PDF's signature fields and, for each signed value, reports what its bytes, its CMS
 * signature, its timestamp, its certificate chain and any later updates show, as one JSON object
 * of facts per signature. Verify walks the form fields through Collect, gathers the DSS
 * certificates and whether revocation data is present, then hands each value to One. One does the
 * cryptography with Hash, Digest and SignedAttributesCheck, asks Chain about trust and dates, and
 * asks Modification (with Same, Without, AnnotationsKind and IsSignatureWidget) what later
 * incremental updates touched. VerifyPdf is the native entry point that parses the options and
 * returns the array as JSON.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Beldefen.Core;

namespace Beldefen.Engine;

/// <summary>
/// The facts about every signature and document timestamp a PDF carries, in the order they were
/// made; SignatureSummary in the core turns them into a verdict.
/// </summary>
static unsafe class Verifying
{
    /// <summary>
    /// The PKCS #9 message-digest and signing-time attributes, and the CMS unsigned attribute that
    /// carries an RFC 3161 timestamp token.
    /// </summary>
    const string MessageDigest = "1.2.840.113549.1.9.4", SigningTime = "1.2.840.113549.1.9.5", TimestampToken = "1.2.840.113549.1.9.16.2.14";

    /// <summary>
    /// The anchors are tried only when the system's trust fails; online turns on revocation
    /// checking in Chain and adds the revocation fact.
    /// </summary>
    internal static JsonArray Verify(byte[] pdf, bool online, X509Certificate2Collection anchors)
    {
        var file = new PdfFile(pdf);
        var found = new List<(string Name, PdfDict Value)>();
        // With no /AcroForm or no /Fields array nothing is collected, and the result is an empty
        // array.
        if (file.Resolve(file.Dict(file.Catalog.GetValueOrDefault("AcroForm"))?.GetValueOrDefault("Fields")) is List<object?> fields)
            Collect(file, fields, "", null, found, 0);
        var dss = file.Dict(file.Catalog.GetValueOrDefault("DSS"));
        // True when the DSS has a non-empty OCSPs or CRLs array; it is ORed into every signature's
        // facts below, whatever that signature carries itself.
        var embedded = dss is not null && new[] { "OCSPs", "CRLs" }.Any(k => file.Resolve(dss.GetValueOrDefault(k)) is List<object?> { Count: > 0 });
        var dssCertificates = new X509Certificate2Collection();
        // DSS certificates only add material for chain building; ones that fail to parse are
        // skipped.
        if (file.Resolve(dss?.GetValueOrDefault("Certs")) is List<object?> certs)
            foreach (var c in certs)
                if (file.Resolve(c) is PdfStream s)
                    try { dssCertificates.Add(X509CertificateLoader.LoadCertificate(file.Decode(s))); } catch (CryptographicException) { }

        var signatures = new List<(long End, JsonObject Facts)>();
        foreach (var (name, value) in found)
        {
            // A value without a four-entry ByteRange yields no facts at all, not even an invalid
            // entry.
            if (file.Resolve(value.GetValueOrDefault("ByteRange")) is not List<object?> { Count: 4 } range) continue;
            // PDF numbers resolve as doubles and are truncated to byte offsets.
            var r = range.Select(v => (long)(double)file.Resolve(v)!).ToArray();
            var facts = One(file, name, value, r, online, anchors, dssCertificates);
            facts["embeddedRevocationData"] = embedded || (bool?)facts["embeddedRevocationData"] == true;
            // The sort key is where the signed revision ends, so for ranges [0 100 200 50] and [0
            // 400 500 80] the one ending at 250 comes before the one ending at 580.
            signatures.Add((r[2] + r[3], facts));
        }
        return new JsonArray([.. signatures.OrderBy(s => s.End).Select(s => (JsonNode)s.Facts)]);
    }

    /// <summary>The signature fields that carry a value, with their qualified names.</summary>
    static void Collect(PdfFile file, List<object?> fields, string prefix, PdfName? inherited, List<(string, PdfDict)> found, int depth)
    {
        foreach (var item in fields)
        {
            // Past 32 levels of Kids the items are ignored, which stops cycles in the field tree
            // from recursing without end.
            if (file.Dict(item) is not { } field || depth > 32) continue;
            // A field without /T keeps its parent's name; a parent "form" with a kid "sig1" gives
            // "form.sig1".
            var name = field.GetValueOrDefault("T") is PdfString t ? (prefix == "" ? t.Text : prefix + "." + t.Text) : prefix;
            // The field type is inherited from the nearest ancestor that sets /FT, so a kid widget
            // under a Sig field counts as Sig.
            var type = file.Resolve(field.GetValueOrDefault("FT")) as PdfName ?? inherited;
            if (type?.Value == "Sig" && file.Dict(field.GetValueOrDefault("V")) is { } value) found.Add((name, value));
            if (file.Resolve(field.GetValueOrDefault("Kids")) is List<object?> kids) Collect(file, kids, name, type, found, depth + 1);
        }
    }

    /// <summary>
    /// Fills in the facts for one signature and picks its status; crypto and ASN.1 read errors are
    /// caught so a broken signature still yields an entry.
    /// </summary>
    static JsonObject One(PdfFile file, string field, PdfDict value, long[] range, bool online, X509Certificate2Collection anchors, X509Certificate2Collection extra)
    {
        var pdf = file.Data;
        var subFilter = (file.Resolve(value.GetValueOrDefault("SubFilter")) as PdfName)?.Value ?? "";
        var contents = (file.Resolve(value.GetValueOrDefault("Contents")) as PdfString)?.Bytes ?? [];
        var facts = new JsonObject
        {
            ["field"] = field,
            ["subFilter"] = subFilter,
            ["reason"] = (file.Resolve(value.GetValueOrDefault("Reason")) as PdfString)?.Text,
            ["location"] = (file.Resolve(value.GetValueOrDefault("Location")) as PdfString)?.Text,
            ["documentTimestamp"] = subFilter == "ETSI.RFC3161",
            ["revocation"] = null,
        };
        // The range must run from the first byte to the end of its revision, leaving out exactly
        // the hex string of /Contents.
        var end = range[2] + range[3];
        // For range [0 1000 9194 306], byte 1000 must be the opening '<' of /Contents, byte 9193
        // its closing '>', the end 9500 must lie within the file, and the eight bytes before 9500
        // must contain "%%EOF".
        var shaped = range[0] == 0 && range[1] > 0 && range[1] < range[2] && end <= pdf.Length
            && pdf[range[1]] == '<' && pdf[range[2] - 1] == '>'
            && Encoding.Latin1.GetString(pdf, (int)Math.Max(0, end - 8), (int)Math.Min(8, end)).Contains("%%EOF");
        // The two covered segments joined; it is built only when a digest is actually compared.
        byte[] Signed() => [.. pdf.AsSpan(0, (int)range[1]), .. pdf.AsSpan((int)range[2], (int)range[3])];

        bool integrity = false, signatureValid = false, unsupported = false;
        X509Certificate2? signer = null;
        X509Certificate2Collection carried = [];
        // The time starts as /M; a signing-time attribute replaces it only when /M is missing, and
        // a valid timestamp replaces either.
        DateTimeOffset? time = Date(value.GetValueOrDefault("M") is PdfString m ? m.Text : null);
        var timeFromTimestamp = false;
        try
        {
            // For a document timestamp, integrity means the token's message imprint equals the
            // hash of the covered bytes; CheckSignature(true) checks the token's signature without
            // validating its certificate chain.
            if (subFilter == "ETSI.RFC3161")
            {
                if (!Rfc3161TimestampToken.TryDecode(contents, out var token, out _)) throw new CryptographicException("not a timestamp token");
                var cms = token!.AsSignedCms();
                carried = cms.Certificates;
                signer = cms.SignerInfos[0].Certificate;
                integrity = shaped && Hash(token.TokenInfo.HashAlgorithmId.Value) is { } algorithm
                    && token.TokenInfo.GetMessageHash().Span.SequenceEqual(Digest(algorithm, Signed()));
                signatureValid = Checks(() => cms.CheckSignature(true));
                time = token.TokenInfo.Timestamp;
                // The time is marked as coming from a timestamp only when the token's signature
                // checked.
                timeFromTimestamp = signatureValid;
                facts["timestamp"] = new JsonObject { ["valid"] = integrity && signatureValid, ["time"] = Text(token.TokenInfo.Timestamp), ["authority"] = signer?.GetNameInfo(X509NameType.SimpleName, false), ["trusted"] = signer is null ? null : Chain(signer, carried, extra, anchors, null, false).Trusted };
            }
            else if (subFilter is "ETSI.CAdES.detached" or "adbe.pkcs7.detached")
            {
                // The covered bytes are the detached content, and integrity compares the
                // messageDigest attribute, an OCTET STRING, with their hash under the signer's
                // digest algorithm.
                var cms = new SignedCms(new ContentInfo(Signed()), detached: true);
                cms.Decode(contents);
                carried = cms.Certificates;
                var info = cms.SignerInfos[0];
                signer = info.Certificate;
                var algorithm = Hash(info.DigestAlgorithm.Value);
                var digest = info.SignedAttributes.Cast<CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == MessageDigest)?.Values[0].RawData;
                // An unknown digest algorithm leaves integrity false and marks the signature
                // unsupported.
                if (algorithm is null) unsupported = true;
                else integrity = shaped && digest is not null && new AsnReader(digest, AsnEncodingRules.BER).ReadOctetString().AsSpan().SequenceEqual(Digest(algorithm.Value, Signed()));
                // The signature over the signed attributes is checked directly with the signer's
                // key; the content digest is judged apart, as integrity.
                signatureValid = signer is not null && SignedAttributesCheck(contents, signer, algorithm, ref unsupported);
                if (time is null && info.SignedAttributes.Cast<CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == SigningTime) is { } at)
                    time = new Pkcs9SigningTime(at.Values[0].RawData).SigningTime;
                // The embedded timestamp is verified against this SignerInfo's signature value;
                // when valid, its time overrides /M and the signing-time attribute.
                if (info.UnsignedAttributes.Cast<CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == TimestampToken) is { } stamp)
                {
                    var valid = Rfc3161TimestampToken.TryDecode(stamp.Values[0].RawData, out var token, out _)
                        && token!.VerifySignatureForSignerInfo(info, out _);
                    var authority = token?.AsSignedCms().SignerInfos[0].Certificate;
                    facts["timestamp"] = new JsonObject
                    {
                        ["valid"] = valid,
                        ["time"] = token is null ? null : Text(token.TokenInfo.Timestamp),
                        ["authority"] = authority?.GetNameInfo(X509NameType.SimpleName, false),
                        ["trusted"] = authority is null ? null : Chain(authority, token!.AsSignedCms().Certificates, extra, anchors, null, false).Trusted,
                    };
                    if (valid) (time, timeFromTimestamp) = (token!.TokenInfo.Timestamp, true);
                }
                // The presence of this signed attribute is one source of embeddedRevocationData;
                // Verify ORs in the DSS result afterwards.
                facts["embeddedRevocationData"] = info.SignedAttributes.Cast<CryptographicAttributeObject>().Any(a => a.Oid.Value == "1.2.840.113583.1.1.8");
            }
            else unsupported = true;
        }
        catch (Exception error) when (error is CryptographicException or AsnContentException)
        {
            // Because the final status reason is assigned with ??=, this read-error message is
            // kept, while the status still follows the checks, which stay false here.
            facts["statusReason"] = "The signature could not be read: " + error.Message;
        }

        facts["integrity"] = integrity;
        facts["signatureValid"] = signatureValid;
        facts["unsupported"] = unsupported;
        facts["signingTime"] = time is { } t ? Text(t) : null;
        facts["timeFromTimestamp"] = timeFromTimestamp;
        // The /Name entry wins when non-empty, then the certificate's common name, then an empty
        // string.
        facts["signer"] = value.GetValueOrDefault("Name") is PdfString n && n.Text != "" ? n.Text : signer?.GetNameInfo(X509NameType.SimpleName, false) ?? "";
        bool? trusted = null;
        var timeValid = true;
        if (signer is not null)
        {
            facts["certificate"] = new JsonObject
            {
                ["commonName"] = signer.GetNameInfo(X509NameType.SimpleName, false),
                ["organization"] = signer.SubjectName.EnumerateRelativeDistinguishedNames().FirstOrDefault(r => r.GetSingleElementType().Value == "2.5.4.10")?.GetSingleElementValue(),
                ["issuer"] = signer.GetNameInfo(X509NameType.SimpleName, true),
                ["notAfter"] = Text(new DateTimeOffset(signer.NotAfter)),
            };
            facts["qualified"] = Signing.QcStatements(signer).Contains("0.4.0.1862.1.1");
            // The chain is judged at the signing time worked out above, which may come from a
            // timestamp, and falls back to now inside Chain when there is none.
            var checkedChain = Chain(signer, carried, extra, anchors, time, online);
            trusted = checkedChain.Trusted;
            timeValid = checkedChain.TimeValid;
            facts["chain"] = new JsonArray([.. checkedChain.Names.Select(x => (JsonNode)x)]);
            if (checkedChain.Message is { } message) facts["trustMessage"] = message;
            // Revocation stays null offline; only the online check sets it.
            if (online) facts["revocation"] = checkedChain.Revocation;
        }
        facts["trusted"] = trusted;
        var modification = Modification(file, range[2] + range[3]);
        facts["modification"] = modification;

        // The first failing check in this order decides. For example, intact bytes, a valid
        // signature, "annotations" changes, no revocation, no timestamp, valid dates, a supported
        // kind but no trusted chain give "indeterminate".
        var timestampBad = facts["timestamp"] is JsonObject ts && (bool?)ts["valid"] == false;
        (string status, string reason) = !integrity ? ("invalid", "The document was changed after it was signed.")
            : !signatureValid ? ("invalid", "The signature does not match its certificate.")
            : modification == "content" ? ("invalid", "The content was changed after signing.")
            : (string?)facts["revocation"] == "revoked" ? ("invalid", "The certificate is revoked.")
            : timestampBad ? ("invalid", "The timestamp is not valid.")
            : !timeValid ? ("invalid", "The certificate was not valid when it signed.")
            : unsupported ? ("indeterminate", $"The signature's kind ({subFilter}) can't be checked here.")
            : trusted != true ? ("indeterminate", "The certificate's chain does not reach a trusted authority.")
            : ("valid", "The signature is valid.");
        facts["status"] = status;
        facts["statusReason"] ??= reason;
        return facts;
    }

    /// <summary>
    /// Turns a CryptographicException into false; any other exception goes on to the caller.
    /// </summary>
    static bool Checks(Action check)
    {
        try { check(); return true; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Maps SHA-1 and SHA-2 digest OIDs to names; any other OID gives null, which makes integrity
    /// fail or the signature unsupported.
    /// </summary>
    static HashAlgorithmName? Hash(string? oid) => oid switch
    {
        "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
        "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
        "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
        "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
        _ => null,
    };

    static byte[] Digest(HashAlgorithmName algorithm, byte[] data)
    {
        using var hash = IncrementalHash.CreateHash(algorithm);
        hash.AppendData(data);
        return hash.GetHashAndReset();
    }

    /// <summary>Whether the signature over the signed attributes checks with the signer's key.</summary>
    static bool SignedAttributesCheck(byte[] contents, X509Certificate2 signer, HashAlgorithmName? algorithm, ref bool unsupported)
    {
        // Walks ContentInfo, then SignedData: version, digest algorithms and encapsulated content,
        // then skips the optional [0] certificates and [1] CRLs before the SignerInfos.
        var content = new AsnReader(contents, AsnEncodingRules.BER).ReadSequence();
        content.ReadObjectIdentifier();
        var data = content.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        data.ReadInteger();
        data.ReadSetOf();
        data.ReadSequence();
        while (data.PeekTag().TagClass == TagClass.ContextSpecific) data.ReadEncodedValue();
        // Only the first SignerInfo is read: version, signer identifier, digest algorithm, then
        // the signed attributes.
        var info = data.ReadSetOf().ReadSequence();
        info.ReadInteger();
        info.ReadEncodedValue();
        info.ReadSequence();
        // Without signed attributes there is nothing to check here, and the signature counts as
        // invalid.
        if (info.PeekTag() != new Asn1Tag(TagClass.ContextSpecific, 0, true)) return false;
        var attributes = info.ReadEncodedValue().ToArray();
        // The signed attributes are signed as a DER SET OF, so the implicit [0] tag byte is
        // replaced with the SET tag before verifying.
        attributes[0] = 0x31;
        var signatureAlgorithm = info.ReadSequence().ReadObjectIdentifier();
        var signature = info.ReadOctetString();
        if (algorithm is not { } hash) return false;
        // RSA keys are checked with PKCS #1 v1.5 padding under the SignerInfo's digest algorithm,
        // for the plain RSA OID and the listed hash-with-RSA OIDs.
        if (signer.GetRSAPublicKey() is { } rsa && signatureAlgorithm is "1.2.840.113549.1.1.1" or "1.2.840.113549.1.1.11" or "1.2.840.113549.1.1.12" or "1.2.840.113549.1.1.13" or "1.2.840.113549.1.1.5")
            return rsa.VerifyData(attributes, signature, hash, RSASignaturePadding.Pkcs1);
        // Any ECDSA signature algorithm is accepted, with the signature in DER-sequence form.
        if (signer.GetECDsaPublicKey() is { } ec && signatureAlgorithm.StartsWith("1.2.840.10045.", StringComparison.Ordinal))
            return ec.VerifyData(attributes, signature, hash, DSASignatureFormat.Rfc3279DerSequence);
        // Any other key or algorithm leaves the signature false and marks it unsupported.
        unsupported = true;
        return false;
    }

    /// <summary>
    /// The chain from the signer: whether it reaches a trust anchor (the system's or one given),
    /// whether the signer was within its dates then, and, online, its revocation.
    /// </summary>
    static (bool Trusted, bool TimeValid, List<string> Names, string? Message, string? Revocation) Chain(
        X509Certificate2 signer, X509Certificate2Collection carried, X509Certificate2Collection extra, X509Certificate2Collection anchors, DateTimeOffset? at, bool online)
    {
        // Builds one chain using the certificates carried in the signature plus those from the
        // DSS; with custom set, only the given anchors count as roots.
        X509Chain Build(bool custom)
        {
            var chain = new X509Chain();
            chain.ChainPolicy.ExtraStore.AddRange(carried);
            chain.ChainPolicy.ExtraStore.AddRange(extra);
            chain.ChainPolicy.RevocationMode = online ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
            // Certificate dates are ignored while building because they are checked separately
            // against the signing time below.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreCtlNotTimeValid;
            if (at is { } when) chain.ChainPolicy.VerificationTime = when.LocalDateTime;
            if (custom)
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(anchors);
            }
            chain.Build(signer);
            return chain;
        }
        // Statuses that do not count against trust; revocation is reported on its own, and dates
        // are judged by timeValid.
        const X509ChainStatusFlags Soft = X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation
            | X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.Revoked;
        bool Reaches(X509Chain chain) => chain.ChainStatus.All(s => (s.Status & ~Soft) == 0);
        // The system store is tried first; the anchors are used only if it fails, and their chain
        // is kept only if it reaches.
        var built = Build(false);
        if (!Reaches(built) && anchors.Count > 0)
        {
            var custom = Build(true);
            if (Reaches(custom)) built = custom;
        }
        var trusted = Reaches(built);
        var statuses = built.ChainStatus.Select(s => s.Status).Aggregate(X509ChainStatusFlags.NoError, (a, b) => a | b);
        // With no signing time known, the signer's dates are checked against the present.
        var when = at?.LocalDateTime ?? DateTime.Now;
        var timeValid = when >= signer.NotBefore && when <= signer.NotAfter;
        string? revocation = !online ? null
            : (statuses & X509ChainStatusFlags.Revoked) != 0 ? "revoked"
            : (statuses & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0 ? "unknown"
            : "good";
        // The message lists only the statuses that broke trust, each text once.
        var message = trusted ? null : string.Join(" ", built.ChainStatus.Where(s => (s.Status & ~Soft) != 0).Select(s => s.StatusInformation.Trim()).Distinct());
        // The common names along the built chain, starting with the signer.
        return (trusted, timeValid, [.. built.ChainElements.Select(e => e.Certificate.GetNameInfo(X509NameType.SimpleName, false))], message, revocation);
    }

    /// <summary>
    /// What the updates after the revision ending at this offset changed: "" nothing,
    /// "signatures" only signatures and what they bring (fields, widgets, appearances, DSS),
    /// "annotations" other annotations too, "content" anything else.
    /// </summary>
    internal static string Modification(PdfFile now, long end)
    {
        // Nothing past the revision, or only spaces, line breaks and NUL bytes, means no later
        // update.
        if (end >= now.Data.Length - 2 || now.Data.AsSpan((int)end).IndexOfAnyExcept(" \r\n\0"u8) < 0) return "";
        // The file cut at the signed revision stands for the document as it was signed.
        var then = new PdfFile(now.Data[..(int)end]);
        var level = 0;
        var pages = then.Pages();
        // Page objects and their content streams as they were at signing; changes to these are
        // judged strictly below.
        var thenPages = pages.Select(p => p.Ref.Number).ToHashSet();
        var thenContents = new HashSet<int>();
        foreach (var (_, page, _) in pages)
            foreach (var c in page.GetValueOrDefault("Contents") switch { PdfRef one => [one], List<object?> many => many.OfType<PdfRef>(), _ => [] })
                thenContents.Add(c.Number);
        var catalogNumber = ((PdfRef)now.Trailer["Root"]!).Number;
        var formNumber = (then.Catalog.GetValueOrDefault("AcroForm") as PdfRef)?.Number;
        // Every object number of the current file is compared with its generation-0 form at
        // signing; the worst change found decides the result.
        for (int number = 1; number < now.Size; number++)
        {
            var after = now.Resolve(new PdfRef(number, 0));
            var before = number < then.Size ? then.Resolve(new PdfRef(number, 0)) : null;
            if (Same(before, after)) continue;
            var dict = after as PdfDict ?? (after as PdfStream)?.Dict;
            var type = (now.Resolve(dict?.GetValueOrDefault("Type")) as PdfName)?.Value;
            // New objects of kinds not named below keep kind 1; a changed old object of such a
            // kind is content. The catalog may change only in AcroForm, DSS and Perms; a page only
            // in Annots, which are then judged by AnnotationsKind.
            var kind = 1;
            if (number == catalogNumber) kind = Without(before, after, "AcroForm", "DSS", "Perms") ? 1 : 3;
            else if (thenPages.Contains(number)) kind = Without(before, after, "Annots") ? AnnotationsKind(now, after) : 3;
            else if (thenContents.Contains(number)) kind = 3;
            else if (type is "Sig" or "DocTimeStamp" or "XRef" or "ObjStm" || number == formNumber) kind = 1;
            else if (type == "Annot" || dict?.ContainsKey("Subtype") == true && now.Resolve(dict["Subtype"]) is PdfName { Value: "Widget" or "Text" or "Link" or "Highlight" or "FreeText" or "Square" or "Circle" or "Ink" or "Stamp" })
                kind = IsSignatureWidget(now, dict!) ? 1 : 2;
            else if (after is List<object?> list) kind = list.All(i => now.Dict(i) is not { } d || IsSignatureWidget(now, d) || now.Resolve(d.GetValueOrDefault("Type")) is PdfName { Value: "Sig" }) ? 1 : 2;
            else if (before is not null) kind = 3;
            // Kinds 1, 2 and 3 stand for signatures, annotations and content; a single content
            // change makes the whole result "content".
            level = Math.Max(level, kind);
        }
        return level switch { 0 => "", 1 => "signatures", 2 => "annotations", _ => "content" };
    }

    /// <summary>
    /// Kind 1 only when the page's Annots is an array whose dictionaries are all signature widgets;
    /// a missing Annots gives kind 2.
    /// </summary>
    static int AnnotationsKind(PdfFile file, object? page) =>
        file.Resolve((page as PdfDict)?.GetValueOrDefault("Annots")) is List<object?> annots
        && annots.All(a => file.Dict(a) is not { } d || IsSignatureWidget(file, d)) ? 1 : 2;

    /// <summary>
    /// A widget counts as a signature when it or its direct parent field has /FT /Sig.
    /// </summary>
    static bool IsSignatureWidget(PdfFile file, PdfDict annotation) =>
        file.Resolve(annotation.GetValueOrDefault("FT")) is PdfName { Value: "Sig" }
        || file.Dict(annotation.GetValueOrDefault("Parent")) is { } parent && file.Resolve(parent.GetValueOrDefault("FT")) is PdfName { Value: "Sig" };

    /// <summary>
    /// Streams match when both their dictionaries and raw bytes match; a stream never matches a
    /// non-stream.
    /// </summary>
    static bool Same(object? a, object? b) => a switch
    {
        PdfStream x => b is PdfStream y && PdfFile.Write(x.Dict) == PdfFile.Write(y.Dict) && x.Raw.AsSpan().SequenceEqual(y.Raw),
        _ => b is not PdfStream && PdfFile.Write(a) == PdfFile.Write(b),
    };

    /// <summary>Whether two dictionaries are the same once these keys are left out.</summary>
    static bool Without(object? before, object? after, params string[] keys)
    {
        // If either side is not a dictionary the answer is false, which the caller treats as a
        // content change.
        if (before is not PdfDict a || after is not PdfDict b) return false;
        PdfDict Rest(PdfDict d) => new(d.Where(kv => !keys.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));
        return PdfFile.Write(Rest(a)) == PdfFile.Write(Rest(b));
    }

    /// <summary>A PDF date, D:YYYYMMDDHHmmSS with its offset (Z, +HH'mm', or none).</summary>
    static DateTimeOffset? Date(string? text)
    {
        if (text is null) return null;
        var digits = text.StartsWith("D:") ? text[2..] : text;
        // Fewer than fourteen digits, such as a date given only to the month, yields no date.
        if (digits.Length < 14 || !DateTime.TryParseExact(digits[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) return null;
        // The apostrophes are dropped, so "+05'30'" becomes "+0530", an offset of 5 h 30 min;
        // "-08'00'" gives −8 h, and "Z" or nothing gives zero.
        var zone = digits[14..].Replace("'", "");
        var offset = zone.Length >= 3 && zone[0] is '+' or '-'
            ? new TimeSpan(int.Parse(zone[1..3], CultureInfo.InvariantCulture), zone.Length >= 5 ? int.Parse(zone[3..5], CultureInfo.InvariantCulture) : 0, 0) * (zone[0] == '-' ? -1 : 1)
            : TimeSpan.Zero;
        return new DateTimeOffset(local, offset);
    }

    /// <summary>
    /// ISO 8601 with seconds and the numeric offset, in the invariant culture.
    /// </summary>
    static string Text(DateTimeOffset time) => time.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Options carry base64 DER anchors in additionalAnchors and turn revocation checking on only
    /// when online is exactly true.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "beldefen_verify_pdf", CallConvs = [typeof(CallConvCdecl)])]
    static int VerifyPdf(byte* pdf, nuint pdfLength, byte* optionsJson, nint* resultJson, nint* error) => Exports.Run(error, () =>
    {
        var options = JsonNode.Parse(Exports.Text(optionsJson))!;
        var anchors = new X509Certificate2Collection();
        foreach (var anchor in options["additionalAnchors"]?.AsArray() ?? [])
            anchors.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)anchor!)));
        var signatures = Verify(Exports.Bytes(pdf, pdfLength), (bool?)options["online"] == true, anchors);
        *resultJson = Exports.Give(new JsonObject { ["signatures"] = signatures }.ToJsonString());
    });
}
