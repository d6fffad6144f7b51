/*
 * Holds a signature's page and rectangle and derives new placements from it, each returned as a
 * new record. Corner gives a default, CenteredAt and Moved shift the rectangle and pass through
 * Clamped to stay on the page, and Resized moves one corner with its own limits. All three derived
 * placements drop FieldName.
 */
namespace Beldefen.Core;

/// <summary>Where the signature goes: a page and a rectangle, bottom-left origin, as the user drew it.</summary>
public sealed record Placement(int Page, PdfRect Rect, string? FieldName = null)
{
    public const double StampWidth = 220;
    public const double StampHeight = 66;
    public const double MinWidth = 60;
    public const double MinHeight = 18;

    /// <summary>Bottom-right of the page, 36 points in from its edges.</summary>
    public static Placement Corner(int page, double pageWidth, double pageHeight)
    {
        // Keeps 36 points clear on each side and keeps the 220:66 ratio: a 200-point page gives w
        // = 128, h = 38.4.
        double w = Math.Min(StampWidth, pageWidth - 72);
        double h = StampHeight * w / StampWidth;
        return new Placement(page, new PdfRect(pageWidth - 36 - w, 36, w, h));
    }

    /// <summary>
    /// Keeps the current size. FieldName falls to its default null because a new record is built.
    /// </summary>
    public Placement CenteredAt(int page, double x, double y, double pageWidth, double pageHeight) =>
        new Placement(page, Rect with { X = x - Rect.Width / 2, Y = y - Rect.Height / 2 })
            .Clamped(pageWidth, pageHeight);

    public Placement Moved(double dx, double dy, double pageWidth, double pageHeight) =>
        (this with { Rect = Rect with { X = Rect.X + dx, Y = Rect.Y + dy }, FieldName = null })
            .Clamped(pageWidth, pageHeight);

    /// <summary>Drags one corner by a delta; the opposite corner holds still.</summary>
    public Placement Resized(Handle corner, double dx, double dy, double pageWidth, double pageHeight)
    {
        double left = Rect.X, right = Rect.X + Rect.Width;
        double top = Rect.Y, bottom = Rect.Y + Rect.Height;
        if (corner is Handle.TopLeft or Handle.BottomLeft) left = Math.Clamp(left + dx, 0, right - MinWidth);
        else right = Math.Clamp(right + dx, left + MinWidth, pageWidth);
        if (corner is Handle.BottomLeft or Handle.BottomRight) top = Math.Clamp(top + dy, 0, bottom - MinHeight);
        else bottom = Math.Clamp(bottom + dy, top + MinHeight, pageHeight);
        return this with { Rect = new PdfRect(left, top, right - left, bottom - top), FieldName = null };
    }

    private Placement Clamped(double pageWidth, double pageHeight)
    {
        // A rectangle larger than the page shrinks to it first, so the clamp ranges below never go
        // negative: X = -10 becomes 0.
        double w = Math.Min(Rect.Width, pageWidth), h = Math.Min(Rect.Height, pageHeight);
        return this with { Rect = new PdfRect(
            Math.Clamp(Rect.X, 0, pageWidth - w),
            Math.Clamp(Rect.Y, 0, pageHeight - h), w, h) };
    }

    public enum Handle { TopLeft, TopRight, BottomLeft, BottomRight }
}
