/*
 * Signs small test PDFs with the demo identity, with freshly made certificates, or with one
 * imported into the current user's store. The signed output is checked by parsing every /ByteRange
 * and verifying each CMS over the bytes it covers, then reading the widgets back through
 * PdfDocument. FreePort, Stamp, SignDemo and Signatures are internal, so VerifyTests signs through
 * the same helpers. Other tests serve a timestamp authority and a CRL on loopback ports, place a
 * stamp on a rotated page, and check the CoreFailure reported for each refused input.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Beldefen.Core;
using Beldefen.Stubs;

namespace Beldefen.Tests;

public class SigningTests
{
    /// <summary>
    /// Loaded once for the class. Chain[0] is the signer whose thumbprint the tests compare, and
    /// Chain[1] is the CA that VerifyTests uses as an anchor.
    /// </summary>
    static readonly (IReadOnlyList<X509Certificate2> Chain, AsymmetricAlgorithm Key) Demo = DemoIdentity.Load();
    /// <summary>
    /// 220 × 66 with its lower-left corner at (300, 100), the same area WithField gives its empty
    /// field.
    /// </summary>
    static readonly PdfRect At = new(300, 100, 220, 66);

    /// <summary>
    /// Port 0 lets the OS pick a free port; the probe is stopped before returning so the caller can
    /// bind that port itself.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Demo = true puts the DEMO marking on the stamp, as StampTests checks.
    /// </summary>
    internal static byte[] Stamp(string name = "Demo Signer") => SigningCore.StandardStamp(new StampOptions { SignerName = name, Demo = true });

    /// <summary>
    /// The default options sign once on page 0 at At with Reason "Approved", which VerifyTests
    /// reads back.
    /// </summary>
    internal static byte[] SignDemo(byte[] pdf, SignOptions? options = null, byte[]? stamp = null) =>
        SigningCore.SignWithKey(pdf, options ?? new SignOptions { Page = 0, Rect = At, Reason = "Approved" }, stamp ?? Stamp(), Demo.Chain, Demo.Key);

    /// <summary>Each signature's CMS, checked over its byte range.</summary>
    internal static List<SignedCms> Signatures(byte[] pdf)
    {
        // Latin-1 maps each byte to exactly one char, so regex positions and Substring offsets are
        // byte offsets into the PDF.
        var text = Encoding.Latin1.GetString(pdf);
        var found = new List<SignedCms>();
        var end = pdf.Length;
        // A /ByteRange [0 a b c] covers bytes 0 to a−1 and b to b+c−1, and the gap between a and b
        // is the <hex> Contents. For example, [0 1000 17000 500] covers 0–999 and 17000–17499.
        foreach (Match m in Regex.Matches(text, @"/ByteRange \[0 +(\d+) +(\d+) +(\d+)\]"))
        {
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[2].Value), c = int.Parse(m.Groups[3].Value);
            // Each covers its own revision; the last one covers the whole file.
            Assert.True(b + c <= pdf.Length);
            // The CMS is followed by zero padding up to the room kept: read as far as its DER says.
            var contents = Convert.FromHexString(text.Substring(a + 1, b - a - 2));
            // length is the size of the first complete TLV, header bytes included, so slicing to
            // it drops the trailing zeros.
            System.Formats.Asn1.AsnDecoder.ReadEncodedValue(contents, System.Formats.Asn1.AsnEncodingRules.BER, out _, out _, out var length);
            // The detached content is the two covered spans joined together, with the Contents gap
            // left out.
            var cms = new SignedCms(new ContentInfo([.. pdf.AsSpan(0, a), .. pdf.AsSpan(b, c)]), detached: true);
            cms.Decode(contents[..length]);
            // verifySignatureOnly checks the signature value without building a chain, so
            // self-signed and demo certificates pass here.
            cms.CheckSignature(verifySignatureOnly: true);
            found.Add(cms);
            // end follows the last range found, so the assert after the loop requires the final
            // signature to reach the end of the file.
            end = b + c;
        }
        // With no /ByteRange at all, end stays at pdf.Length, the assert holds, and an empty list
        // comes back.
        Assert.Equal(pdf.Length, end);
        return found;
    }

    [Fact]
    public void TheDemoIdentitySignsAtTheRectWithItsStamp()
    {
        var original = TestPdf.Page((72, 700, "Contract"));
        var signed = SignDemo(original);
        // Signing only appends: the original file is an unchanged prefix of the signed one.
        Assert.Equal(original, signed.AsSpan(0, original.Length).ToArray());
        var cms = Assert.Single(Signatures(signed));
        Assert.Equal(Demo.Chain[0].Thumbprint, cms.SignerInfos[0].Certificate!.Thumbprint);
        Assert.Equal(2, cms.Certificates.Count);
        using var document = new PdfDocument(signed);
        var widget = Assert.Single(document.SignatureWidgets());
        // The first added field is named Signature1 and sits on page index 0.
        Assert.Equal((0, "Signature1"), (widget.Page, widget.Name));
        Assert.Equal(At.X, widget.Rect.X, 1);
        Assert.Equal(At.Y, widget.Rect.Y, 1);
        Assert.Equal(At.Width, widget.Rect.Width, 1);
        // The stamp is drawn: the widget's area is not blank.
        var page = document.Render(0, 1);
        // Render(0, 1) gives one pixel per point (the rotated page below renders as 842 × 595).
        // Rows run top-down, so row Height − 133 is 133 points up, inside At's 100–166 band. The
        // samples run from x 310 to 487 in steps of 3, and each reads the blue byte of a BGRA
        // pixel.
        var inked = Enumerable.Range(0, 60).Any(dx => page.Bgra[((page.Height - 133) * page.Width + 310 + dx * 3) * 4] < 200);
        Assert.True(inked);
    }

    [Fact]
    public void TwoPlacesGiveTwoSignaturesAndCompressedFilesAreRead()
    {
        var stamp = Stamp();
        // Each place becomes its own signature, named in order Signature1 and Signature2.
        var options = new SignOptions { Places = [new SignPlace(0, At, stamp), new SignPlace(0, At with { Y = 300 }, stamp)] };
        // The compressed input keeps its page objects in an object stream, so this also shows that
        // signing reads cross-reference streams.
        var signed = SignDemo(TestPdf.Compressed(), options, stamp);
        Assert.Equal(2, Signatures(signed).Count);
        using var document = new PdfDocument(signed);
        Assert.Equal(["Signature1", "Signature2"], document.SignatureWidgets().Select(w => w.Name));
        Assert.Contains("Compressed", new string(document.Text(0).Select(c => c.Character).ToArray()));
    }

    [Fact]
    public void AnEmptyFieldIsSignedInPlaceAndASignedOneRefuses()
    {
        // FieldName selects the existing empty field, so the single widget afterwards is still
        // Approval and no Signature1 is added.
        var signed = SignDemo(TestPdf.WithField("Approval"), new SignOptions { Page = 0, Rect = At, FieldName = "Approval" });
        Assert.Single(Signatures(signed));
        using (var document = new PdfDocument(signed))
            Assert.Equal("Approval", Assert.Single(document.SignatureWidgets()).Name);
        // A field that already holds a signature is refused with FieldAlreadySigned.
        var again = Assert.Throws<CoreException>(() => SignDemo(signed, new SignOptions { Page = 0, Rect = At, FieldName = "Approval" }));
        Assert.Equal(CoreFailure.FieldAlreadySigned, again.Failure);
    }

    [Fact]
    public void ATimestampFromTheAuthorityLandsInTheSignature()
    {
        using var authority = new TimestampAuthority(FreePort());
        var signed = SignDemo(TestPdf.Page((72, 700, "Contract")), new SignOptions { Page = 0, Rect = At, TimestampURL = authority.Url });
        var attribute = Assert.Single(Signatures(signed)[0].SignerInfos[0].UnsignedAttributes.Cast<CryptographicAttributeObject>());
        // This OID is the CMS timestamp-token attribute, and Single shows it is the only unsigned
        // attribute added.
        Assert.Equal("1.2.840.113549.1.9.16.2.14", attribute.Oid.Value);
        Assert.True(Rfc3161TimestampToken.TryDecode(attribute.Values[0].RawData, out var token, out _));
        Assert.InRange(token!.TokenInfo.Timestamp, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddMinutes(5));

        // Once the authority is disposed, its URL no longer answers, and signing fails with
        // Network instead of producing a signature without a timestamp.
        authority.Dispose();
        var gone = Assert.Throws<CoreException>(() => SignDemo(TestPdf.Page((72, 700, "x")), new SignOptions { Page = 0, Rect = At, TimestampURL = authority.Url }));
        Assert.Equal(CoreFailure.Network, gone.Failure);
    }

    [Fact]
    public void OnARotatedPageTheStampSitsWhereItWasPlaced()
    {
        // A blank page turned a quarter clockwise: shown 842 wide and 595 high.
        var rotated = TestPdf.Update(TestPdf.Page(), (5, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Rotate 90 >>"));
        // This rect is in the shown 842 × 595 space: x runs from 500 to 720, which would not fit
        // in the unrotated 595-wide MediaBox, so the signer has to map it through the rotation.
        var at = new PdfRect(500, 60, 220, 66);
        using var document = new PdfDocument(SignDemo(rotated, new SignOptions { Page = 0, Rect = at }));
        var widget = Assert.Single(document.SignatureWidgets());
        Assert.Equal(0, widget.Page);
        Assert.Equal(at.X, widget.Rect.X, 1.0);
        Assert.Equal(at.Y, widget.Rect.Y, 1.0);
        Assert.Equal(at.Width, widget.Rect.Width, 1.0);
        Assert.Equal(at.Height, widget.Rect.Height, 1.0);
        var page = document.Render(0, 1);
        Assert.Equal((842, 595), (page.Width, page.Height));
        bool inside = false, outside = false;
        for (int y = 0; y < page.Height; y++)
            for (int x = 0; x < page.Width; x++)
            {
                // A pixel counts as ink when any of its B, G or R bytes is below 200.
                if (Enumerable.Range(0, 3).All(c => page.Bgra[(y * page.Width + x) * 4 + c] >= 200)) continue;
                // Rows count from the top, so the row index is flipped to a bottom-up y to compare
                // it with the rect.
                var shownY = page.Height - y;
                // One point of slack on each side allows for edge antialiasing.
                if (x >= at.X - 1 && x <= at.X + at.Width + 1 && shownY >= at.Y - 1 && shownY <= at.Y + at.Height + 1) inside = true;
                else outside = true;
            }
        Assert.True(inside);
        // The page is otherwise blank, so any ink outside the rect means the stamp was drawn in
        // the wrong place.
        Assert.False(outside);
    }

    [Fact]
    public async Task ARevokedCertificateRefusesWithLongTermValidation()
    {
        // A CA key with cert-sign and CRL-sign usage issues the leaf and signs the CRLs that the
        // test serves.
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Test Revoking CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var port = FreePort();
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Revoked Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // The leaf's CRL distribution point is a loopback URL on the free port, so the revocation
        // check during signing fetches from this test's listener.
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([$"http://127.0.0.1:{port}/ca.crl"]));
        // The leaf's serial number is 1, 2, 3, 4, and AddEntry lists the leaf by that serial.
        using var leaf = request.Create(ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddMonths(6), [1, 2, 3, 4]);

        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        // One request each: the list the CA publishes, with or without the leaf on it.
        async Task Publish(bool listed)
        {
            var crl = new CertificateRevocationListBuilder();
            if (listed) crl.AddEntry(leaf);
            var context = await server.GetContextAsync();
            // The CRL number is 1, and its next update is seven days ahead.
            await context.Response.OutputStream.WriteAsync(crl.Build(ca, 1, DateTimeOffset.Now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            context.Response.Close();
        }
        var options = new SignOptions { Page = 0, Rect = At, LongTermValidation = true };
        var published = Publish(true);
        // The first round lists the leaf, so long-term validation refuses with CertificateRevoked;
        // the second round publishes an empty list and signing succeeds.
        var refused = Assert.Throws<CoreException>(() => SigningCore.SignWithKey(TestPdf.Page((72, 700, "Contract")), options, Stamp(), [leaf, ca], key));
        Assert.Equal(CoreFailure.CertificateRevoked, refused.Failure);
        await published;
        published = Publish(false);
        Assert.Single(Signatures(SigningCore.SignWithKey(TestPdf.Page((72, 700, "Contract")), options, Stamp(), [leaf, ca], key)));
        await published;
    }

    /// <summary>
    /// Returns a single self-signed certificate with the given validity and key usage, together
    /// with its key, which the caller keeps.
    /// </summary>
    static (IReadOnlyList<X509Certificate2>, RSA) Own(DateTimeOffset from, DateTimeOffset to, X509KeyUsageFlags usage)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
        return ([request.CreateSelfSigned(from, to)], key);
    }

    [Fact]
    public void WhatCantBeSignedIsRefusedWithItsFailure()
    {
        var pdf = TestPdf.Page((72, 700, "Contract"));
        // Runs one signing call and returns the CoreFailure carried by the CoreException it
        // throws.
        CoreFailure Refusal(Func<byte[]> sign) => Assert.Throws<CoreException>(() => sign()).Failure;
        // A certificate valid from three years ago until one year ago fails with
        // CertificateExpired.
        var (expired, expiredKey) = Own(DateTimeOffset.Now.AddYears(-3), DateTimeOffset.Now.AddYears(-1), X509KeyUsageFlags.DigitalSignature);
        Assert.Equal(CoreFailure.CertificateExpired, Refusal(() => SigningCore.SignWithKey(pdf, new SignOptions(), null, expired, expiredKey)));
        // A key usage of KeyEncipherment alone fails with NotForDocumentSigning.
        var (tls, tlsKey) = Own(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), X509KeyUsageFlags.KeyEncipherment);
        Assert.Equal(CoreFailure.NotForDocumentSigning, Refusal(() => SigningCore.SignWithKey(pdf, new SignOptions(), null, tls, tlsKey)));
        Assert.Equal(CoreFailure.EncryptedDocument, Refusal(() => SignDemo(TestPdf.Encrypted())));
        Assert.Equal(CoreFailure.NotAPdf, Refusal(() => SignDemo("hello, this is not a PDF"u8.ToArray())));
        // Page 3 of a one-page PDF fails with NoPages.
        Assert.Equal(CoreFailure.NoPages, Refusal(() => SignDemo(pdf, new SignOptions { Page = 3, Rect = At })));
    }

    [Fact]
    public void AnImportedCertificateIsListedAndSignsFromTheStore()
    {
        var key = RSA.Create(2048);
        // The GUID makes the subject unique, so the store lookup finds only this certificate.
        var request = new CertificateRequest($"CN=Store Signer {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // NonRepudiation alone is enough for ForDocumentSigning to be true, as the assertion below
        // expects.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation, true));
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Import reads a PKCS#12 with its password and returns the certificates it imported.
        var imported = Assert.Single(CertificateImport.Import(made.Export(X509ContentType.Pkcs12, "secret"), "secret"));
        try
        {
            var identity = Assert.Single(SigningCore.WindowsIdentities(), i => i.Thumbprint == imported.Thumbprint);
            Assert.Equal((true, true, false), (identity.Valid, identity.ForDocumentSigning, identity.Qualified));
            Assert.StartsWith("Store Signer", identity.Name);

            var signed = SigningCore.SignWithWindowsIdentity(TestPdf.Page((72, 700, "Contract")), new SignOptions { Page = 0, Rect = At }, Stamp(), imported.Thumbprint, false);
            Assert.Equal(imported.Thumbprint, Assert.Single(Signatures(signed)).SignerInfos[0].Certificate!.Thumbprint);
            // The thumbprint "00" matches no certificate, and signing fails with NoPrivateKey.
            Assert.Equal(CoreFailure.NoPrivateKey, Assert.Throws<CoreException>(() =>
                SigningCore.SignWithWindowsIdentity(TestPdf.Page((72, 700, "x")), new SignOptions(), null, "00", false)).Failure);
        }
        finally
        {
            // The finally block removes the certificate from CurrentUser My even when an assert
            // failed, so repeated runs do not pile up certificates there.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, imported.Thumbprint, false)) store.Remove(c);
        }
    }
}
