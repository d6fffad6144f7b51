/*
 * Verifies PDFs signed through the SigningTests helpers, using SigningCore.Verify and
 * SignatureSummary. A signature checked against the demo anchor is valid, and without that anchor
 * it is unknown. A byte changed inside the range makes it invalid, and later revisions are told
 * apart as signatures, annotations or content changes. Timestamps are reported, and unsigned input
 * gives no signatures. The last test shows the finder stops offering a field once it is signed.
 */
using Beldefen.Core;
using Beldefen.Stubs;

namespace Beldefen.Tests;

public class VerifyTests
{
    /// <summary>
    /// The demo CA is passed as an additional anchor; without it the summary turns Unknown with
    /// NotTrusted.
    /// </summary>
    static readonly byte[] DemoCa = DemoIdentity.Load().Chain[1].RawData;
    static readonly byte[] Original = TestPdf.Page((72, 700, "Contract"));

    /// <summary>
    /// Asserts that there is exactly one signature, and passes null anchors when anchored is false.
    /// </summary>
    static VerifiedSignature Only(byte[] pdf, bool anchored = true) =>
        Assert.Single(SigningCore.Verify(pdf, additionalAnchors: anchored ? [DemoCa] : null));

    [Fact]
    public void AFreshSignatureIsValidWithTheDemoAnchorAndUnknownWithout()
    {
        var signed = SigningTests.SignDemo(Original);
        var valid = Only(signed);
        // An empty Modification means nothing was appended after this signature's revision.
        Assert.Equal(("valid", true, true, true, "", "Signature1"), (valid.Status, valid.Integrity, valid.SignatureValid, valid.Trusted, valid.Modification, valid.Field));
        Assert.Equal(("Approved", "ETSI.CAdES.detached"), (valid.Reason, valid.SubFilter));
        Assert.Equal(2, valid.Chain.Count);
        Assert.StartsWith("Beldefen Demo", valid.Certificate!.CommonName);
        Assert.Null(valid.Revocation);
        Assert.Equal(SignatureSummary.Verdict.Valid, SignatureSummary.Of(valid).Status);

        var unknown = SignatureSummary.Of(Only(signed, anchored: false));
        Assert.Equal((SignatureSummary.Verdict.Unknown, SignatureSummary.Why.NotTrusted), (unknown.Status, unknown.Reason));
    }

    [Fact]
    public void AByteChangedInsideTheSignedRangeMakesItInvalid()
    {
        var signed = SigningTests.SignDemo(Original);
        // The first "Contract" is in the page content inside the signed range. Replacing one byte
        // keeps the length, so the ByteRange still fits but the digest no longer matches.
        var at = System.Text.Encoding.Latin1.GetString(signed).IndexOf("Contract", StringComparison.Ordinal);
        signed[at] = (byte)'K';
        var summary = SignatureSummary.Of(Only(signed));
        Assert.Equal((SignatureSummary.Verdict.Invalid, SignatureSummary.Why.DocumentChanged), (summary.Status, summary.Reason));
    }

    [Fact]
    public void LaterUpdatesAreToldApart()
    {
        var signed = SigningTests.SignDemo(Original);
        var twice = SigningTests.SignDemo(signed, new SignOptions { Page = 0, Rect = new PdfRect(50, 50, 220, 66) });
        var both = SigningCore.Verify(twice, additionalAnchors: [DemoCa]);
        // Only a signature follows the first revision, so it reports "signatures", while the last
        // one has nothing after it.
        Assert.Equal(["signatures", ""], both.Select(s => s.Modification));
        Assert.All(both, s => Assert.Equal("valid", s.Status));
        Assert.Contains(SignatureSummary.Note.MoreSignatures, SignatureSummary.Of(both[0]).Notes);

        // Object 5 is the page; 20 a new note on it.
        var annotated = TestPdf.Update(signed,
            (5, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 3 0 R >> >> /Annots [20 0 R] >>"),
            (20, "<< /Type /Annot /Subtype /Text /Rect [10 10 30 30] /Contents (Looks good) >>"));
        // Rewriting the page to add /Annots together with a new note object counts as
        // "annotations", and the signature stays valid.
        var noted = Only(annotated);
        Assert.Equal(("annotations", "valid"), (noted.Modification, noted.Status));

        // Object 4 is the page's content.
        var rewritten = TestPdf.Update(signed, (4, "<< /Length 44 >>\nstream\nBT /F1 12 Tf 72 700 Td (Changed) Tj ET\nendstream"));
        // Replacing the page's content stream after signing makes the signature Invalid with
        // ContentChangedAfter.
        var changed = SignatureSummary.Of(Only(rewritten));
        Assert.Equal((SignatureSummary.Verdict.Invalid, SignatureSummary.Why.ContentChangedAfter), (changed.Status, changed.Reason));
    }

    [Fact]
    public void ATimestampedSignatureReportsItsTimestamp()
    {
        using var authority = new TimestampAuthority(SigningTests.FreePort());
        var signed = SigningTests.SignDemo(Original, new SignOptions { Page = 0, Rect = new PdfRect(300, 100, 220, 66), TimestampURL = authority.Url });
        var stamped = Only(signed);
        Assert.True(stamped.Timestamp!.Valid);
        // The authority name is taken from the timestamp token, and TimeFromTimestamp shows that
        // the signing time comes from that token.
        Assert.Equal("Beldefen Test Timestamp Authority", stamped.Timestamp.Authority);
        Assert.True(stamped.TimeFromTimestamp);
        Assert.True(SignatureSummary.Of(stamped).TimeIsTimestamped);
    }

    [Fact]
    public void AnUnsignedPdfHasNoSignaturesAndANonPdfIsRefused()
    {
        Assert.Empty(SigningCore.Verify(Original));
        // Input that is not a PDF throws NotAPdf instead of returning an empty list.
        Assert.Equal(CoreFailure.NotAPdf, Assert.Throws<CoreException>(() => SigningCore.Verify("plain text"u8.ToArray())).Failure);
    }

    [Fact]
    public void TheFinderNoLongerSuggestsAFieldOnceItIsSigned()
    {
        // The empty field is offered first; once it holds a signature, Find falls back to another
        // source.
        var form = TestPdf.WithField("Approval");
        using (var document = new PdfDocument(form))
            Assert.Equal(PlacementFinder.Source.Field, PlacementFinder.Find(form, document, true).Source);
        var signed = SigningTests.SignDemo(form, new SignOptions { Page = 0, Rect = new PdfRect(300, 100, 220, 66), FieldName = "Approval" });
        using var signedDocument = new PdfDocument(signed);
        Assert.NotEqual(PlacementFinder.Source.Field, PlacementFinder.Find(signed, signedDocument, true).Source);
    }
}
