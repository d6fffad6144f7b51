/*
 * Builds stamps with StandardStamp and reads them back through PdfDocument to check page size and
 * text lines, in English and in Czech. It also checks the DEMO marking, the refusal of a blank
 * name, the picture drawn on the left, and how SignatureInk turns a scanned signature into cropped
 * ink on transparent paper.
 */
using Beldefen.Core;

namespace Beldefen.Tests;

public class StampTests
{
    /// <summary>
    /// Joins the characters of page 0 with no separators, so the asserts look for substrings.
    /// </summary>
    static string Text(byte[] pdf)
    {
        using var document = new PdfDocument(pdf);
        return new string(document.Text(0).Select(c => c.Character).ToArray());
    }

    [Fact]
    public void TheStampIsOnePageOfTheAskedSizeWithItsLines()
    {
        // The time is printed as given, 10:30 in its own +01:00 offset, and the page takes the
        // requested 300 × 90 size.
        var stamp = SigningCore.StandardStamp(new StampOptions
        {
            SignerName = "Jane Doe", Reason = "Approved", Location = "Prague", Width = 300, Height = 90,
            Date = new DateTimeOffset(2026, 3, 1, 10, 30, 0, TimeSpan.FromHours(1)),
        });
        using var document = new PdfDocument(stamp);
        Assert.Equal(1, document.PageCount);
        Assert.Equal((300.0, 90.0), document.PageSize(0));
        var text = Text(stamp);
        foreach (var part in new[] { "Jane Doe", "Digitally signed by", "2026-03-01 10:30:00", "Reason: Approved", "Location: Prague" })
            Assert.Contains(part, text);
        // Without Demo the stamp carries no DEMO marking.
        Assert.DoesNotContain("DEMO", text);

        // With no size given the stamp is 220 × 66, the same size Placement uses.
        var defaults = SigningCore.StandardStamp(new StampOptions { SignerName = "Jane Doe", Demo = true });
        using var sized = new PdfDocument(defaults);
        Assert.Equal((220.0, 66.0), sized.PageSize(0));
        Assert.Contains("DEMO", Text(defaults));
    }

    [Fact]
    public void CzechStampsShowCzechLetters()
    {
        // Language "cs" switches the fixed labels to Czech, and the letters with diacritics come
        // back intact from the page text.
        var text = Text(SigningCore.StandardStamp(new StampOptions { SignerName = "Jiří Žďárský", Language = "cs", Reason = "Schváleno" }));
        Assert.Contains("Jiří Žďárský", text);
        Assert.Contains("Digitálně podepsal", text);
        Assert.Contains("Důvod: Schváleno", text);
    }

    /// <summary>
    /// A name that is only whitespace counts as empty and fails with Failed.
    /// </summary>
    [Fact]
    public void AnEmptyNameIsRefused() =>
        Assert.Equal(CoreFailure.Failed, Assert.Throws<CoreException>(() => SigningCore.StandardStamp(new StampOptions { SignerName = " " })).Failure);

    [Fact]
    public void APictureIsDrawnOnTheLeft()
    {
        // A solid blue 40 × 20 picture.
        var blue = new byte[40 * 20 * 4];
        // Pixels takes RGBA bytes, so index 2 is blue and index 3 is alpha, which gives opaque
        // blue.
        for (int i = 0; i < blue.Length; i += 4) (blue[i + 2], blue[i + 3]) = (255, 255);
        var stamp = SigningCore.StandardStamp(new StampOptions { SignerName = "Jane Doe" }, new Pixels(40, 20, blue));
        using var document = new PdfDocument(stamp);
        // At scale 2 the sample row is the middle of the page, and the sample column is one fifth
        // of the width from the left edge.
        var page = document.Render(0, 2);
        // The middle of the left part, in BGRA.
        var at = (page.Height / 2 * page.Width + page.Width / 5) * 4;
        // The rendered bytes are BGRA, so opaque blue reads as 255, 0, 0.
        Assert.Equal((255, 0, 0), (page.Bgra[at], page.Bgra[at + 1], page.Bgra[at + 2]));
        Assert.DoesNotContain("Jane DoeDigitally", Text(stamp).Replace("\r", "").Replace("\n", ""));
    }

    [Fact]
    public void TheInkIsCroppedToTheStrokeOnTransparentPaper()
    {
        // White paper, 200 × 100, with a dark stroke from (50, 40) to (149, 44).
        var picture = new byte[200 * 100 * 4];
        // Fill also sets alpha to 240, and the stroke loop leaves alpha untouched; only the colour
        // bytes make the stroke dark.
        Array.Fill(picture, (byte)240);
        for (int y = 40; y < 45; y++)
            for (int x = 50; x < 150; x++)
            {
                var i = (y * 200 + x) * 4;
                (picture[i], picture[i + 1], picture[i + 2]) = (20, 20, 60);
            }
        var ink = SigningCore.SignatureInk(new Pixels(200, 100, picture));
        // The stroke is 100 × 5, and the ranges leave room for a small margin around it.
        Assert.InRange(ink.Width, 100, 110);
        Assert.InRange(ink.Height, 5, 15);
        // The top-left pixel of the crop is paper, and it becomes fully transparent.
        Assert.Equal(0, ink.Rgba[3]);
        var middle = (ink.Height / 2 * ink.Width + ink.Width / 2) * 4;
        // The middle pixel is stroke: it keeps its red value of 20 and becomes fully opaque.
        Assert.Equal((20, 255), (ink.Rgba[middle], ink.Rgba[middle + 3]));

        Array.Fill(picture, (byte)240);
        // A picture that is all paper has no ink and fails with NoInk.
        Assert.Equal(CoreFailure.NoInk, Assert.Throws<CoreException>(() => SigningCore.SignatureInk(new Pixels(200, 100, picture))).Failure);
    }
}
