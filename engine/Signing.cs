/*
 * Produces signed PDFs by appending one incremental update per requested place and filling a
 * reserved /Contents hole with a detached CMS SignedData. Sign checks the leaf certificate and
 * splits the options into places. SignOnce writes the signature dictionary, field, widget, stamp
 * appearance and optional security store, then hashes the bytes around the hole and hands the
 * digest to Cms, which asks the sign delegate for the signature value. The three native entry
 * points supply that delegate, either from a caller's callback or from a key in the current user's
 * certificate store, and one of them lists the store's signing identities as JSON. Network helpers
 * fetch OCSP answers, CRLs and timestamp tokens over one shared HttpClient.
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
/// Signs a PDF: one incremental update per place, each with a signature field, its widget and the
/// stamp as its appearance, and a CMS (PAdES, ETSI.CAdES.detached) over the byte range.
/// </summary>
static unsafe class Signing
{
    /// <summary>Room kept for the CMS in /Contents, in bytes.</summary>
    const int Room = 24576;

    /// <summary>
    /// Shared by every OCSP, CRL and timestamp request; each call gives up after thirty seconds,
    /// and Fetch turns that cancellation into a network failure.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Entry for one signing run: chain[0] is taken as the signer's certificate and sign must
    /// return the raw signature value over the bytes it is given.
    /// </summary>
    internal static byte[] Sign(byte[] pdf, JsonNode options, byte[]? firstStamp, IReadOnlyList<X509Certificate2> chain, Func<byte[], byte[]> sign)
    {
        // An empty chain is refused before chain[0] is read here and in SignOnce and Cms.
        if (chain.Count == 0) throw new EngineException(CoreFailure.NoPrivateKey, "There is no certificate to sign with.");
        var leaf = chain[0];
        var now = DateTime.Now;
        // Both bounds are inclusive, so a certificate is still accepted at the very instant of
        // NotAfter.
        if (now < leaf.NotBefore || now > leaf.NotAfter)
            throw new EngineException(CoreFailure.CertificateExpired, $"The certificate is valid from {leaf.NotBefore:d} to {leaf.NotAfter:d}.");
        // A certificate with no key usage extension passes; one that has it must allow digital
        // signature or non-repudiation.
        if (leaf.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault() is { } usage
            && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0)
            throw new EngineException(CoreFailure.NotForDocumentSigning, "The certificate is not meant for signing documents.");

        // A non-empty "places" array gives one place per entry, with its own base64 stamp and
        // never a field name; otherwise the top-level page, rect, fieldName and firstStamp make a
        // single place. A missing page means page 0.
        var places = options["places"] is JsonArray many && many.Count > 0
            ? many.Select(p => (Page: (int?)p!["page"] ?? 0, Rect: p["rect"], Stamp: (string?)p["stamp"] is { } s ? Convert.FromBase64String(s) : null, Field: (string?)null)).ToList()
            : [((int?)options["page"] ?? 0, options["rect"], firstStamp, (string?)options["fieldName"])];
        // Each pass signs the output of the one before, so every later update also covers the
        // earlier signatures.
        foreach (var place in places)
            pdf = SignOnce(pdf, options, place.Page, place.Rect, place.Stamp, place.Field, chain, sign);
        return pdf;
    }

    /// <summary>
    /// One incremental update and one signature; the returned bytes are pdf with that update
    /// appended and its byte range and CMS filled in.
    /// </summary>
    static byte[] SignOnce(byte[] pdf, JsonNode options, int pageIndex, JsonNode? rect, byte[]? stamp, string? fieldName, IReadOnlyList<X509Certificate2> chain, Func<byte[], byte[]> sign)
    {
        var file = new PdfFile(pdf);
        // Encrypted documents are refused, as strings and streams in the update would not be
        // encrypted.
        if (file.Trailer.ContainsKey("Encrypt")) throw new EngineException(CoreFailure.EncryptedDocument, "The document is encrypted.");
        var catalog = new PdfDict(file.Catalog);
        // A DocMDP certification whose first reference has P equal to 1 forbids any change, so
        // signing stops here.
        if (file.Dict(file.Dict(catalog.GetValueOrDefault("Perms"))?.GetValueOrDefault("DocMDP")) is { } certification
            && file.Resolve(certification.GetValueOrDefault("Reference")) is List<object?> { Count: > 0 } references
            && file.Dict(file.Dict(references[0])?.GetValueOrDefault("TransformParams"))?.GetValueOrDefault("P") is double p && p == 1)
            throw new EngineException(CoreFailure.NoChangesAllowed, "The document is certified to allow no changes.");
        var pages = file.Pages();
        // pageIndex is zero-based, while the message counts pages from one.
        if (pages.Count == 0 || pageIndex < 0 || pageIndex >= pages.Count)
            throw new EngineException(CoreFailure.NoPages, pages.Count == 0 ? "The document has no pages." : $"The document has no page {pageIndex + 1}.");

        var update = new PdfUpdate(file);
        var leaf = chain[0];
        // ByteRange and Contents start as fixed-width placeholders so their offsets can be found
        // and patched after the update is written without shifting any byte.
        var signature = new PdfDict
        {
            ["Type"] = new PdfName("Sig"),
            ["Filter"] = new PdfName("Adobe.PPKLite"),
            ["SubFilter"] = new PdfName("ETSI.CAdES.detached"),
            ["ByteRange"] = "[0 0000000000 0000000000 0000000000]",
            ["Contents"] = "<" + new string('0', Room * 2) + ">",
            ["M"] = PdfString.Of(DateTimeOffset.Now.ToString("'D:'yyyyMMddHHmmss", CultureInfo.InvariantCulture) + Offset(DateTimeOffset.Now)),
            ["Name"] = PdfString.Of((string?)options["signerName"] is { Length: > 0 } name ? name : leaf.GetNameInfo(X509NameType.SimpleName, false)),
        };
        // Reason and Location are written only when given and non-empty.
        if ((string?)options["reason"] is { Length: > 0 } reason) signature["Reason"] = PdfString.Of(reason);
        if ((string?)options["location"] is { Length: > 0 } location) signature["Location"] = PdfString.Of(location);
        var signatureRef = update.Add(signature);

        // The form: an existing empty field named by fieldName, else a new field and widget.
        var form = new PdfDict(file.Dict(catalog.GetValueOrDefault("AcroForm")) ?? []);
        // A copy of the existing /Fields array, so the new widget can be added without changing
        // the loaded document.
        var fields = new List<object?>((file.Resolve(form.GetValueOrDefault("Fields")) as List<object?>) ?? []);
        var (pageRef, page, box) = pages[pageIndex];
        // The rotation is read before either branch, as both the existing-field stamp and the new
        // widget's rectangle depend on it.
        var turn = Rotation(file, page);
        if (fieldName is not null)
        {
            // Lookup follows qualified names, such as "parent.child", and only matches fields
            // whose own /FT is /Sig.
            var (fieldRef, field) = FindField(file, fields, fieldName) ?? throw new EngineException(CoreFailure.Failed, $"There is no signature field named {fieldName}.");
            if (field.ContainsKey("V")) throw new EngineException(CoreFailure.FieldAlreadySigned, $"The field {fieldName} is already signed.");
            // The field dictionary is copied and rewritten as the same object in the update,
            // keeping its number.
            field = new PdfDict(field) { ["V"] = signatureRef };
            if (stamp is not null) field["AP"] = new PdfDict { ["N"] = Appearance(update, stamp, turn) };
            update.Set(fieldRef, field);
        }
        else
        {
            // Every qualified name already in the form, so the new field never takes one that
            // exists.
            var names = new HashSet<string>();
            CollectNames(file, fields, "", names, 0);
            // Takes the lowest unused number: with Signature1 and Signature2 taken, the field is
            // named Signature3.
            var free = Enumerable.Range(1, int.MaxValue).Select(n => $"Signature{n}").First(n => !names.Contains(n));
            // The field and its widget are one dictionary; without a stamp and rect it keeps a
            // zero-size rectangle and flag 132.
            var widget = new PdfDict
            {
                ["Type"] = new PdfName("Annot"),
                ["Subtype"] = new PdfName("Widget"),
                ["FT"] = new PdfName("Sig"),
                ["T"] = PdfString.Of(free),
                ["V"] = signatureRef,
                ["F"] = 132.0,
                ["Rect"] = new List<object?> { 0.0, 0.0, 0.0, 0.0 },
                ["P"] = pageRef,
            };
            // A visible widget needs both a stamp for its appearance and a rect for its place.
            if (stamp is not null && rect is not null)
            {
                // Points on the page as shown, from its lower-left corner, turned back into the page's
                // own space: /Rotate turns the page clockwise for showing.
                double u = (double)rect["x"]!, v = (double)rect["y"]!, w = (double)rect["width"]!, h = (double)rect["height"]!;
                // box is read with box[0], box[1] as the lower-left and box[2], box[3] as the
                // upper-right corner. At 90 degrees, with box [0 0 595 842] and x 100, y 50, width
                // 200, height 80, the widget becomes x 465, y 100, width 80, height 200.
                var (x, y, width, height) = turn switch
                {
                    90 => (box[2] - v - h, box[1] + u, h, w),
                    180 => (box[2] - u - w, box[3] - v - h, w, h),
                    270 => (box[0] + v, box[3] - u - w, h, w),
                    _ => (box[0] + u, box[1] + v, w, h),
                };
                // A visible widget uses flag 4 in place of the 132 set for an invisible one.
                widget["F"] = 4.0;
                widget["Rect"] = new List<object?> { x, y, x + width, y + height };
                widget["AP"] = new PdfDict { ["N"] = Appearance(update, stamp, turn) };
            }
            var widgetRef = update.Add(widget);
            fields.Add(widgetRef);
            var pageCopy = new PdfDict(page);
            // The widget is added to the page's annotations. When /Annots is an indirect array,
            // that array object is rewritten and the page keeps its reference.
            var annotations = new List<object?>((file.Resolve(page.GetValueOrDefault("Annots")) as List<object?>) ?? []) { widgetRef };
            if (page.GetValueOrDefault("Annots") is PdfRef annotationsRef) update.Set(annotationsRef, annotations);
            else pageCopy["Annots"] = annotations;
            update.Set(pageRef, pageCopy);
        }
        // Fields and SigFlags are set on the form whether or not it existed before.
        form["Fields"] = fields;
        form["SigFlags"] = 3.0;
        // An indirect AcroForm is rewritten in place; an inline one travels inside the rewritten
        // catalog.
        if (catalog.GetValueOrDefault("AcroForm") is PdfRef formRef) update.Set(formRef, form);
        else catalog["AcroForm"] = form;
        // The security store is built only on request, and it may refuse the signing when the
        // signer's certificate is revoked.
        if ((bool?)options["longTermValidation"] == true) catalog["DSS"] = Dss(file, update, catalog, chain);
        // The catalog is always rewritten, since AcroForm or DSS may have changed inside it.
        update.Set((PdfRef)file.Trailer["Root"]!, catalog);

        // The byte range covers everything but /Contents' hex string.
        var bytes = update.Append();
        // Only the appended update is searched, so placeholders cannot be matched inside the
        // original bytes.
        var text = Encoding.Latin1.GetString(bytes, pdf.Length, bytes.Length - pdf.Length);
        var rangeAt = pdf.Length + text.IndexOf("[0 0000000000 0000000000 0000000000]", StringComparison.Ordinal);
        var contentsAt = pdf.Length + text.IndexOf("<" + new string('0', Room * 2) + ">", StringComparison.Ordinal);
        // The hole spans the hex digits plus the two angle brackets: with contentsAt 10000 and
        // Room 24576, after is 10000 + 49152 + 2 = 59154.
        long after = contentsAt + Room * 2 + 2;
        // Each number is padded to ten characters, so the text keeps the placeholder's
        // 36-character length.
        var range = $"[0 {contentsAt,10} {after,10} {bytes.Length - after,10}]";
        Encoding.Latin1.GetBytes(range).CopyTo(bytes, rangeAt);
        // The digest covers everything before the '<' and everything after the '>', which matches
        // the ByteRange just written.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(bytes, 0, contentsAt);
        hash.AppendData(bytes, (int)after, bytes.Length - (int)after);
        // An empty or missing timestampURL leaves the CMS without a timestamp.
        var cms = Cms(hash.GetHashAndReset(), chain, sign, (string?)options["timestampURL"]);
        // The hex form takes twice the CMS length, so more than Room bytes would overflow the
        // hole.
        if (cms.Length > Room) throw new EngineException(CoreFailure.Failed, "The signature is larger than the room kept for it.");
        // The hex goes right after the '<'; a shorter CMS leaves the remaining zeros as padding.
        Encoding.Latin1.GetBytes(Convert.ToHexString(cms)).CopyTo(bytes, contentsAt + 1);
        return bytes;
    }

    /// <summary>
    /// Formats the offset as PDF date text: UTC gives "Z", and two hours ahead gives "+02'00'".
    /// </summary>
    static string Offset(DateTimeOffset time) =>
        time.Offset == TimeSpan.Zero ? "Z" : $"{(time.Offset < TimeSpan.Zero ? '-' : '+')}{Math.Abs(time.Offset.Hours):D2}'{Math.Abs(time.Offset.Minutes):D2}'";

    /// <summary>The form's field names, qualified with their parents' as "a.b".</summary>
    static void CollectNames(PdfFile file, List<object?> fields, string prefix, HashSet<string> names, int depth)
    {
        // Walks the field tree depth first, adding each node's qualified name and descending into
        // its kids.
        foreach (var item in fields)
        {
            // Items that do not resolve to a dictionary are skipped, as are all items nested
            // deeper than 32 levels.
            if (file.Dict(item) is not { } field || depth > 32) continue;
            // A node without /T takes its parent's full name, so its kids continue from that
            // prefix.
            var name = field.GetValueOrDefault("T") is PdfString t ? (prefix == "" ? t.Text : prefix + "." + t.Text) : prefix;
            names.Add(name);
            if (file.Resolve(field.GetValueOrDefault("Kids")) is List<object?> kids) CollectNames(file, kids, name, names, depth + 1);
        }
    }

    /// <summary>The signature field with this qualified name.</summary>
    internal static (PdfRef, PdfDict)? FindField(PdfFile file, List<object?> fields, string wanted, string prefix = "", int depth = 0)
    {
        // Depth first, returning the first match found, either the node itself or one found under
        // its kids.
        foreach (var item in fields)
        {
            // Only indirect items are considered, because the update needs a reference to rewrite
            // the field.
            if (item is not PdfRef reference || file.Dict(reference) is not { } field || depth > 32) continue;
            var name = field.GetValueOrDefault("T") is PdfString t ? (prefix == "" ? t.Text : prefix + "." + t.Text) : prefix;
            if (name == wanted && file.Resolve(field.GetValueOrDefault("FT")) is PdfName { Value: "Sig" }) return (reference, field);
            if (file.Resolve(field.GetValueOrDefault("Kids")) is List<object?> kids && FindField(file, kids, wanted, name, depth + 1) is { } found) return found;
        }
        return null;
    }

    /// <summary>The page's /Rotate, its own or inherited, as 0, 90, 180 or 270.</summary>
    static int Rotation(PdfFile file, PdfDict page)
    {
        // Climbs the /Parent chain for at most 64 levels, so a cycle cannot loop forever.
        for (var (node, depth) = (page, 0); node is not null && depth < 64; node = file.Dict(node.GetValueOrDefault("Parent")), depth++)
            if (file.Resolve(node.GetValueOrDefault("Rotate")) is double turn) return ((int)turn % 360 + 360) % 360;
        return 0;
    }

    /// <summary>
    /// The stamp PDF's page as a form XObject: its content, its resources copied in, turned back
    /// against the page's rotation so that it reads upright as shown.
    /// </summary>
    static PdfRef Appearance(PdfUpdate update, byte[] stamp, int turn)
    {
        // Only the stamp PDF's first page is used.
        var source = new PdfFile(stamp);
        var (_, page, box) = source.Pages()[0];
        var content = new MemoryStream();
        // /Contents may be a single stream or an array of streams; the decoded parts are joined
        // with a newline between them.
        var streams = source.Resolve(page.GetValueOrDefault("Contents")) switch
        {
            PdfStream one => [one],
            List<object?> many => many.Select(s => (PdfStream)source.Resolve(s)!).ToList(),
            _ => new List<PdfStream>(),
        };
        foreach (var stream in streams)
        {
            content.Write(source.Decode(stream));
            content.WriteByte(10);
        }
        // The same map is shared by the whole resource copy, so each source object is imported
        // once.
        var map = new Dictionary<int, PdfRef>();
        var form = new PdfDict
        {
            ["Type"] = new PdfName("XObject"),
            ["Subtype"] = new PdfName("Form"),
            ["BBox"] = box.Select(v => (object?)v).ToList(),
            ["Matrix"] = turn switch
            {
                90 => new List<object?> { 0.0, 1.0, -1.0, 0.0, 0.0, 0.0 },
                180 => new List<object?> { -1.0, 0.0, 0.0, -1.0, 0.0, 0.0 },
                270 => new List<object?> { 0.0, -1.0, 1.0, 0.0, 0.0, 0.0 },
                _ => new List<object?> { 1.0, 0.0, 0.0, 1.0, 0.0, 0.0 },
            },
            ["Resources"] = Import(source, update, source.Resolve(page.GetValueOrDefault("Resources")) ?? new PdfDict(), map),
            ["Filter"] = new PdfName("FlateDecode"),
        };
        // The joined content is deflated again, which is why /Filter is FlateDecode.
        return update.Add(new PdfStream(form, PdfBuilder.Deflate(content.ToArray())));
    }

    /// <summary>
    /// Copies a value from the stamp PDF into the update, rewriting every indirect reference into a
    /// new object; streams keep their raw, still-encoded bytes.
    /// </summary>
    static object? Import(PdfFile source, PdfUpdate update, object? value, Dictionary<int, PdfRef> map) => value switch
    {
        PdfRef reference => map.TryGetValue(reference.Number, out var known) ? known : ImportRef(source, update, reference, map),
        PdfDict dict => new PdfDict(dict.ToDictionary(kv => kv.Key, kv => Import(source, update, kv.Value, map))),
        List<object?> list => list.Select(v => Import(source, update, v, map)).ToList(),
        PdfStream stream => new PdfStream((PdfDict)Import(source, update, stream.Dict, map)!, stream.Raw),
        _ => value,
    };

    /// <summary>
    /// The number is reserved and mapped before its content is imported, so a cycle back to this
    /// object finds the reserved reference and ends.
    /// </summary>
    static PdfRef ImportRef(PdfFile source, PdfUpdate update, PdfRef reference, Dictionary<int, PdfRef> map)
    {
        var copy = update.Add(null);
        map[reference.Number] = copy;
        update.Set(copy, Import(source, update, source.Resolve(reference), map));
        return copy;
    }

    /// <summary>
    /// The document security store: the chain's certificates, and the revocation answers of those
    /// certificates that name where to ask (OCSP, else CRL). An answer that says the signer's
    /// certificate is revoked refuses the signing.
    /// </summary>
    static PdfDict Dss(PdfFile file, PdfUpdate update, PdfDict catalog, IReadOnlyList<X509Certificate2> chain)
    {
        // Existing store arrays are kept and extended, not replaced.
        var dss = new PdfDict(file.Dict(catalog.GetValueOrDefault("DSS")) ?? []);
        List<object?> Existing(string key) => new((file.Resolve(dss.GetValueOrDefault(key)) as List<object?>) ?? []);
        var certs = Existing("Certs");
        var ocsps = Existing("OCSPs");
        var crls = Existing("CRLs");
        PdfRef Stream(byte[] der) => update.Add(new PdfStream(new PdfDict(), der));
        // Every certificate is stored. Each one with an issuer next in the chain and an OCSP
        // address gets an OCSP answer; the others get their HTTP CRLs.
        for (int i = 0; i < chain.Count; i++)
        {
            certs.Add(Stream(chain[i].RawData));
            // The last certificate has no issuer in the chain, so only CRLs can be collected for
            // it.
            var issuer = i + 1 < chain.Count ? chain[i + 1] : null;
            if (issuer is not null && Ocsp(chain[i], issuer) is { } answer)
            {
                // Only the signer's own status is checked; answers for the other certificates are
                // stored without being read.
                if (i == 0 && OcspRevoked(answer, chain[0])) throw Revoked(chain[0]);
                ocsps.Add(Stream(answer));
            }
            else foreach (var url in CrlUrls(chain[i]))
            {
                var crl = Fetch(HttpMethod.Get, url, null, null);
                // The builder loads the list as it is; taking the signer's entry out tells whether it is listed.
                if (i == 0 && CertificateRevocationListBuilder.Load(crl, out _).RemoveEntry(chain[0].SerialNumberBytes.Span)) throw Revoked(chain[0]);
                crls.Add(Stream(crl));
            }
        }
        dss["Certs"] = certs;
        dss["OCSPs"] = ocsps;
        dss["CRLs"] = crls;
        return dss;
    }

    /// <summary>
    /// The failure raised when the signer's certificate is found revoked, naming the certificate's
    /// holder.
    /// </summary>
    static EngineException Revoked(X509Certificate2 certificate) =>
        new(CoreFailure.CertificateRevoked, $"The certificate of {certificate.GetNameInfo(X509NameType.SimpleName, false)} is revoked.");

    /// <summary>Whether an OCSP answer gives the certificate's status as revoked.</summary>
    static bool OcspRevoked(byte[] answer, X509Certificate2 certificate)
    {
        // Reads the OCSP response's outer sequence and skips the response status.
        var response = new AsnReader(answer, AsnEncodingRules.DER).ReadSequence();
        response.ReadEncodedValue();
        // An answer that is not successful carries no responses.
        if (!response.HasData) return false;
        var bytes = response.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        bytes.ReadObjectIdentifier();
        // Unwraps responseBytes: the type OID, then the octet string holding the basic response,
        // then its data.
        var data = new AsnReader(bytes.ReadOctetString(), AsnEncodingRules.DER).ReadSequence().ReadSequence();
        // version [0] when present, responderID, producedAt, then the responses.
        if (data.PeekTag() is { TagClass: TagClass.ContextSpecific, TagValue: 0 }) data.ReadEncodedValue();
        data.ReadEncodedValue();
        data.ReadEncodedValue();
        var responses = data.ReadSequence();
        // Looks for the single response whose certificate id has the signer's serial, skipping the
        // hash algorithm and the two issuer hashes first.
        while (responses.HasData)
        {
            var single = responses.ReadSequence();
            var id = single.ReadSequence();
            id.ReadEncodedValue();
            id.ReadEncodedValue();
            id.ReadEncodedValue();
            // certStatus: good [0], revoked [1], unknown [2].
            if (id.ReadIntegerBytes().Span.SequenceEqual(certificate.SerialNumberBytes.Span))
                return single.PeekTag() is { TagClass: TagClass.ContextSpecific, TagValue: 1 };
        }
        // No response for the serial counts as not revoked.
        return false;
    }

    /// <summary>
    /// A GET or POST that returns the whole body; transport errors and timeouts become Network
    /// failures.
    /// </summary>
    static byte[] Fetch(HttpMethod method, string url, byte[]? body, string? type)
    {
        try
        {
            using var request = new HttpRequestMessage(method, url);
            // A request body is always sent with the given content type, so type must be set
            // whenever body is.
            if (body is not null)
            {
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(type!);
            }
            using var response = Http.Send(request);
            // Timestamp relies on the word "answered" in this message to tell a refusal from an
            // unreachable server.
            if (!response.IsSuccessStatusCode) throw new EngineException(CoreFailure.Network, $"{url} answered {(int)response.StatusCode}.");
            using var stream = response.Content.ReadAsStream();
            var output = new MemoryStream();
            stream.CopyTo(output);
            return output.ToArray();
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new EngineException(CoreFailure.Network, $"{url} could not be reached: {error.Message}");
        }
    }

    /// <summary>The http addresses a certificate's CRL distribution points name.</summary>
    static List<string> CrlUrls(X509Certificate2 certificate)
    {
        var urls = new List<string>();
        // Walks the distribution points recursively and collects every primitive [6] value, the
        // URI form of a general name.
        void Scan(AsnReader reader)
        {
            while (reader.HasData)
            {
                var tag = reader.PeekTag();
                if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 6 && !tag.IsConstructed)
                    urls.Add(Encoding.ASCII.GetString(reader.ReadOctetString(tag)));
                else if (tag.IsConstructed) Scan(new AsnReader(reader.ReadEncodedValue(), AsnEncodingRules.DER).ReadSequence(tag));
                else reader.ReadEncodedValue();
            }
        }
        // No distribution points extension gives an empty list.
        if (certificate.Extensions["2.5.29.31"] is { } points) Scan(new AsnReader(points.RawData, AsnEncodingRules.DER));
        // Only http and https addresses are kept, compared without regard to case.
        return urls.Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>The OCSP responder's answer for a certificate, when it names one.</summary>
    static byte[]? Ocsp(X509Certificate2 certificate, X509Certificate2 issuer)
    {
        // Without an OCSP address in the authority information access, the caller falls back to
        // CRLs.
        if (certificate.Extensions.OfType<X509AuthorityInformationAccessExtension>().FirstOrDefault()?.EnumerateOcspUris().FirstOrDefault() is not { } url)
            return null;
        var request = new AsnWriter(AsnEncodingRules.DER);
        // The five nested sequences are the request, its to-be-signed part, the request list, one
        // request and its certificate id.
        using (request.PushSequence())
        using (request.PushSequence())
        using (request.PushSequence())
        using (request.PushSequence())
        using (request.PushSequence())
        {
            using (request.PushSequence())
            {
                // The certificate id names SHA-1, and the two issuer hashes below are SHA-1 to
                // match it.
                request.WriteObjectIdentifier("1.3.14.3.2.26");
                request.WriteNull();
            }
            request.WriteOctetString(SHA1.HashData(issuer.SubjectName.RawData));
            // The key hash is taken over the issuer's public key bits only, not its whole key
            // info.
            request.WriteOctetString(SHA1.HashData(issuer.PublicKey.EncodedKeyValue.RawData));
            request.WriteInteger(certificate.SerialNumberBytes.Span);
        }
        return Fetch(HttpMethod.Post, url, request.Encode(), "application/ocsp-request");
    }

    /// <summary>
    /// The SHA-256 OID, used both as the signer's digest algorithm and in the SignedData digest
    /// list.
    /// </summary>
    static readonly Oid Sha256 = new("2.16.840.1.101.3.4.2.1");

    /// <summary>
    /// A detached CMS SignedData: SHA-256, the chain, and one SignerInfo whose signed attributes
    /// (content type, message digest, signing certificate v2) the key signs.
    /// </summary>
    static byte[] Cms(byte[] digest, IReadOnlyList<X509Certificate2> chain, Func<byte[], byte[]> sign, string? timestampUrl)
    {
        var leaf = chain[0];
        // These attributes are DER encoded as a SET OF, so they are sorted, and these same bytes
        // are the ones signed.
        var attributes = new AsnWriter(AsnEncodingRules.DER);
        using (attributes.PushSetOf())
        {
            Attribute(attributes, "1.2.840.113549.1.9.3", w => w.WriteObjectIdentifier("1.2.840.113549.1.7.1"));
            Attribute(attributes, "1.2.840.113549.1.9.4", w => w.WriteOctetString(digest));
            Attribute(attributes, "1.2.840.113549.1.9.16.2.47", w =>
            {
                // The signing certificate v2 value uses nested sequences holding only the
                // certificate's SHA-256 hash; leaving out a hash algorithm means SHA-256.
                using (w.PushSequence())
                using (w.PushSequence())
                using (w.PushSequence())
                    w.WriteOctetString(SHA256.HashData(leaf.RawData));
            });
        }
        var signed = attributes.Encode();
        // The delegate signs the encoded attribute set, which must hash to this exact DER.
        var value = sign(signed);
        // The key algorithm picks the signature algorithm written below: an EC key gets ECDSA with
        // SHA-256, any other key RSA with NULL parameters.
        var ec = leaf.GetKeyAlgorithm() == "1.2.840.10045.2.1";

        var info = new AsnWriter(AsnEncodingRules.DER);
        using (info.PushSequence())
        {
            // Version 1 goes with identifying the signer by issuer and serial number.
            info.WriteInteger(1);
            using (info.PushSequence())
            {
                info.WriteEncodedValue(leaf.IssuerName.RawData);
                info.WriteInteger(leaf.SerialNumberBytes.Span);
            }
            Algorithm(info, Sha256.Value!, false);
            // The signed attributes, their SET tag as [0].
            info.WriteEncodedValue([0xA0, .. signed.AsSpan(1)]);
            Algorithm(info, ec ? "1.2.840.10045.4.3.2" : "1.2.840.113549.1.1.1", !ec);
            info.WriteOctetString(value);
            // The token is requested over the signature value and carried as an unsigned attribute
            // in [1].
            if (timestampUrl is { Length: > 0 })
            {
                var token = Timestamp(value, timestampUrl);
                using (info.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 1)))
                    Attribute(info, "1.2.840.113549.1.9.16.2.14", w => w.WriteEncodedValue(token));
            }
        }

        var cms = new AsnWriter(AsnEncodingRules.DER);
        using (cms.PushSequence())
        {
            // Wraps everything in a ContentInfo of type signed data.
            cms.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            using (cms.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
            using (cms.PushSequence())
            {
                cms.WriteInteger(1);
                using (cms.PushSetOf()) Algorithm(cms, Sha256.Value!, false);
                // The content info holds only its type, without the document bytes, which makes
                // the CMS detached.
                using (cms.PushSequence()) cms.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                using (cms.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0)))
                    foreach (var certificate in chain) cms.WriteEncodedValue(certificate.RawData);
                using (cms.PushSetOf()) cms.WriteEncodedValue(info.Encode());
            }
        }
        return cms.Encode();
    }

    /// <summary>
    /// Writes one attribute: its OID and a SET holding the values the callback writes.
    /// </summary>
    static void Attribute(AsnWriter writer, string oid, Action<AsnWriter> value)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            using (writer.PushSetOf()) value(writer);
        }
    }

    /// <summary>
    /// Writes an algorithm identifier; RSA identifiers get explicit NULL parameters while the
    /// digest and ECDSA ones get none.
    /// </summary>
    static void Algorithm(AsnWriter writer, string oid, bool nullParameters)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            if (nullParameters) writer.WriteNull();
        }
    }

    /// <summary>An RFC 3161 token over the signature value, from the authority at the address.</summary>
    static byte[] Timestamp(byte[] signatureValue, string url)
    {
        // A random eight-byte nonce and a request for the authority's certificates in the token.
        var request = Rfc3161TimestampRequest.CreateFromData(signatureValue, HashAlgorithmName.SHA256, nonce: RandomNumberGenerator.GetBytes(8), requestSignerCertificates: true);
        byte[] answer;
        // Only an HTTP error status becomes a refusal; an unreachable server stays a network
        // failure.
        try { answer = Fetch(HttpMethod.Post, url, request.Encode(), "application/timestamp-query"); }
        catch (EngineException refused) when (refused.Message.Contains("answered"))
        {
            throw new EngineException(CoreFailure.TimestampRefused, "The timestamp server refused: " + refused.Message);
        }
        // ProcessResponse checks that the answer matches this request; a mismatch or a failed
        // status throws, and that becomes a refusal.
        try { return request.ProcessResponse(answer, out _).AsSignedCms().Encode(); }
        catch (CryptographicException error)
        {
            throw new EngineException(CoreFailure.TimestampRefused, "The timestamp server refused: " + error.Message);
        }
    }

    /// <summary>The callback's signature over the message, its status turned into a failure.</summary>
    static Func<byte[], byte[]> Callback(delegate* unmanaged[Cdecl]<nint, byte*, nuint, byte*, nuint, nuint*, int> callback, nint context) => message =>
    {
        // The native signer writes into this 16384-byte buffer and reports the used length through
        // the pointer.
        var output = new byte[16384];
        nuint length = 0;
        int status;
        fixed (byte* m = message)
        fixed (byte* o = output)
            status = callback(context, m, (nuint)message.Length, o, (nuint)output.Length, &length);
        // Status 0 returns the first length bytes; 1 and 3 get their own failures, and any other
        // code is reported with its number.
        return status switch
        {
            0 => output.AsSpan(0, (int)length).ToArray(),
            1 => throw new EngineException(CoreFailure.KeyDenied, "The key refused to sign."),
            3 => throw new EngineException(CoreFailure.NoPrivateKey, "The key can't sign with SHA-256."),
            _ => throw new EngineException(CoreFailure.Failed, $"The key could not sign ({status})."),
        };
    };

    /// <summary>
    /// Native entry: the chain arrives as parallel arrays of DER buffers and lengths, leaf first,
    /// and the caller's callback does the signing.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "beldefen_sign_pdf", CallConvs = [typeof(CallConvCdecl)])]
    static int SignPdf(byte* pdf, nuint pdfLength, byte* optionsJson, byte* stampPdf, nuint stampLength, nint* chain, nuint* chainLengths, nuint chainCount,
        delegate* unmanaged[Cdecl]<nint, byte*, nuint, byte*, nuint, nuint*, int> sign, nint context, nint* output, nuint* outputLength, nint* error) =>
        Exports.Run(error, () =>
        {
            // Each certificate is loaded from its buffer in order, so chain[0] must be the
            // signer's.
            var certificates = Enumerable.Range(0, (int)chainCount)
                .Select(i => X509CertificateLoader.LoadCertificate(Exports.Bytes((byte*)chain[i], chainLengths[i]))).ToList();
            // A null pointer or zero length means no stamp.
            var stamp = stampPdf == null || stampLength == 0 ? null : Exports.Bytes(stampPdf, stampLength);
            var signed = Sign(Exports.Bytes(pdf, pdfLength), JsonNode.Parse(Exports.Text(optionsJson))!, stamp, certificates, Callback(sign, context));
            *output = Exports.Give(signed, outputLength);
        });

    /// <summary>
    /// Native entry that signs with a key from the current user's personal store, found by
    /// thumbprint.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "beldefen_sign_pdf_windows", CallConvs = [typeof(CallConvCdecl)])]
    static int SignPdfWindows(byte* pdf, nuint pdfLength, byte* optionsJson, byte* stampPdf, nuint stampLength, byte* thumbprint, int allowUserInteraction,
        nint* output, nuint* outputLength, nint* error) =>
        Exports.Run(error, () =>
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var wanted = Exports.Text(thumbprint);
            // Among the matches, only a certificate with a private key is taken.
            var leaf = store.Certificates.Find(X509FindType.FindByThumbprint, wanted, false).FirstOrDefault(c => c.HasPrivateKey)
                ?? throw new EngineException(CoreFailure.NoPrivateKey, $"No certificate with a private key has the thumbprint {wanted}.");
            // An RSA key is preferred; ECDSA is used only when there is no RSA key.
            AsymmetricAlgorithm key = (AsymmetricAlgorithm?)leaf.GetRSAPrivateKey() ?? leaf.GetECDsaPrivateKey()
                ?? throw new EngineException(CoreFailure.NoPrivateKey, "The certificate's key can't be used.");
            // The chain as far as the stores build it, leaf first.
            using var path = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
            path.Build(leaf);
            var chain = path.ChainElements.Select(e => e.Certificate).ToList();
            // If no chain is built, or it does not start with the chosen certificate, the leaf is
            // used alone.
            if (chain.Count == 0 || chain[0].Thumbprint != leaf.Thumbprint) chain = [leaf];
            Func<byte[], byte[]> sign = message =>
            {
                try
                {
                    // RSA signs with PKCS#1 v1.5 and ECDSA with a DER signature, both over
                    // SHA-256, as the CMS's algorithm identifiers require.
                    return key is RSA rsa ? rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                        : ((ECDsa)key).SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                }
                // The signer cancelled the key's PIN or consent prompt: ERROR_CANCELLED, SCARD_W_CANCELLED_BY_USER.
                catch (CryptographicException cancelled) when (cancelled.HResult is unchecked((int)0x800704C7) or unchecked((int)0x8010006E))
                {
                    // Cancellation is reported separately; any other cryptographic failure below
                    // counts as the key refusing.
                    throw new EngineException(CoreFailure.Cancelled, cancelled.Message);
                }
                catch (CryptographicException denied) { throw new EngineException(CoreFailure.KeyDenied, denied.Message); }
            };
            var stamp = stampPdf == null || stampLength == 0 ? null : Exports.Bytes(stampPdf, stampLength);
            *output = Exports.Give(Sign(Exports.Bytes(pdf, pdfLength), JsonNode.Parse(Exports.Text(optionsJson))!, stamp, chain, sign), outputLength);
        });

    /// <summary>
    /// Native entry listing the personal store's certificates that have a private key, as a JSON
    /// object with an "identities" array.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "beldefen_windows_identities", CallConvs = [typeof(CallConvCdecl)])]
    static int WindowsIdentities(nint* resultJson, nint* error) => Exports.Run(error, () =>
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        var now = DateTime.Now;
        var identities = new JsonArray();
        // Each entry gives validity now, QC statement presence and whether the certificate suits
        // document signing.
        foreach (var certificate in store.Certificates.Where(c => c.HasPrivateKey))
        {
            var statements = QcStatements(certificate);
            var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            var purposes = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault()?.EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value).ToList();
            identities.Add((JsonNode)new JsonObject
            {
                ["thumbprint"] = certificate.Thumbprint,
                ["name"] = certificate.GetNameInfo(X509NameType.SimpleName, false),
                ["issuer"] = certificate.GetNameInfo(X509NameType.SimpleName, true),
                ["notBefore"] = Date(certificate.NotBefore),
                ["notAfter"] = Date(certificate.NotAfter),
                ["valid"] = now >= certificate.NotBefore && now <= certificate.NotAfter,
                ["qualified"] = statements.Contains("0.4.0.1862.1.1"),
                ["keyOnQSCD"] = statements.Contains("0.4.0.1862.1.4"),
                ["forDocumentSigning"] = (usage is null || (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0)
                    && (purposes is null || purposes.Count == 0 || purposes.Any(p => p is not ("1.3.6.1.5.5.7.3.1" or "1.3.6.1.5.5.7.3.2"))),
            });
        }
        *resultJson = Exports.Give(new JsonObject { ["identities"] = identities }.ToJsonString());
    });

    /// <summary>
    /// Local time with its UTC offset, for example 2030-01-31T09:00:00+01:00.
    /// </summary>
    static string Date(DateTime time) => new DateTimeOffset(time).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>The statement ids of the QC statements extension.</summary>
    internal static HashSet<string> QcStatements(X509Certificate2 certificate)
    {
        var ids = new HashSet<string>();
        // Without the QC statements extension the set is empty.
        if (certificate.Extensions["1.3.6.1.5.5.7.1.3"] is not { } extension) return ids;
        try
        {
            // Each statement's leading OID is collected; the rest of each statement is skipped.
            var statements = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (statements.HasData) ids.Add(statements.ReadSequence().ReadObjectIdentifier());
        }
        catch (AsnContentException) { }
        // Malformed data ends the scan and returns the ids read so far.
        return ids;
    }
}
