/*
 * Checks where a stamp rectangle goes on a page: the default corner, clamping when it is moved or
 * resized, and what PlacementFinder suggests from a page's text. The suggestion is a line of
 * underscores, a position below a label, or the corner when suggestions are off. The last test
 * covers the settings switch that turns suggestions off.
 */
using Beldefen.Core;

namespace Beldefen.Tests;

public class PlacementTests
{
    [Fact]
    public void CornerMovedAndResizedStayOnThePage()
    {
        // On a 595 × 842 page the 220 × 66 stamp sits 36 points in from the right and the bottom:
        // 595 − 36 − 220 = 339.
        var corner = Placement.Corner(0, 595, 842);
        Assert.Equal(new PdfRect(339, 36, 220, 66), corner.Rect);
        // On a 200-wide page the width becomes 200 − 2 × 36 = 128, and the height keeps the 220:66
        // ratio: 128 × 66 / 220 = 38.4.
        var narrow = Placement.Corner(0, 200, 300);
        Assert.Equal(128, narrow.Rect.Width, 6);
        Assert.Equal(38.4, narrow.Rect.Height, 6);

        // A move far off the page is clamped, not rejected: x stops at 595 − 220 = 375 and y stops
        // at 0.
        var moved = corner.Moved(1000, -1000, 595, 842);
        Assert.Equal(new PdfRect(375, 0, 220, 66), moved.Rect);
        var grown = corner.Resized(Placement.Handle.TopRight, 500, 2000, 595, 842);
        Assert.Equal(595, grown.Rect.X + grown.Rect.Width);
        Assert.Equal(842, grown.Rect.Y + grown.Rect.Height);
        // Dragging the bottom-left handle past the opposite corner stops at the minimum size.
        var shrunk = corner.Resized(Placement.Handle.BottomLeft, 1000, 1000, 595, 842);
        Assert.Equal(Placement.MinWidth, shrunk.Rect.Width, 6);
        Assert.Equal(Placement.MinHeight, shrunk.Rect.Height, 6);
    }

    [Fact]
    public void TheFinderTakesALineOfUnderscoresBeforeTheSignatureLabel()
    {
        // The label is on page 0, but the underscores on page 1 win, and the stamp's bottom lands
        // just above the line's y of 200.
        var pdf = TestPdf.Make(
            [(72, 500, "Signature:")],
            [(72, 400, "Name"), (72, 200, new string('_', 20))]);
        using var document = new PdfDocument(pdf);
        var found = PlacementFinder.Find(pdf, document, suggest: true);
        Assert.Equal(PlacementFinder.Source.Line, found.Source);
        Assert.Equal(1, found.Suggested.Page);
        Assert.InRange(found.Suggested.Rect.Y, 200, 215);

        Assert.Equal(PlacementFinder.Source.Corner, PlacementFinder.Find(pdf, document, suggest: false).Source);
    }

    [Fact]
    public void TheFinderPutsTheStampBelowTheSignatureLabel()
    {
        // The label has no colon here and still counts; the stamp starts at the label's x and ends
        // below its baseline.
        var pdf = TestPdf.Page((100, 500, "Signature"));
        using var document = new PdfDocument(pdf);
        var found = PlacementFinder.Find(pdf, document, suggest: true);
        Assert.Equal(PlacementFinder.Source.Label, found.Source);
        Assert.InRange(found.Suggested.Rect.X, 99, 101);
        Assert.True(found.Suggested.Rect.Y + found.Suggested.Rect.Height < 500);
    }

    [Fact]
    public void PlacesAreSuggestedUnlessTheSettingsSayFalse()
    {
        // A new folder has no settings.json, so suggestions default to on.
        var folder = Temp.Folder();
        Assert.True(PlacementFinder.SuggestsPlaces(folder));
        File.WriteAllText(Path.Combine(folder, "settings.json"), $"{{\"{PlacementFinder.SettingKey}\": false}}");
        Assert.False(PlacementFinder.SuggestsPlaces(folder));
    }
}
