namespace Beldefen.Core;

/// <summary>
/// Looks for somewhere to put a new signature: an empty field already declared in the form,
/// failing that a line of signature dots or a heading that names the signature, failing all
/// of those the corner. The same rule — last page first, lowest position — decides which.
/// </summary>
public static class PlacementFinder
{
    public const string SettingKey = "settings.suggestPlaces";

    /// <summary>
    /// Whether the finder should look for places: settings.json in the settings folder, under
    /// <see cref="SettingKey"/>. True when the file or the key is absent or unreadable.
    /// </summary>
    public static bool SuggestsPlaces(string settingsFolder)
    {
        try
        {
            var settings = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(settingsFolder, "settings.json")));
            return settings?[SettingKey]?.GetValue<bool>() ?? true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { return true; }
    }

    public sealed record Result(Placement Suggested, Source Source);

    /// <summary>The strategy that arrived at the suggested place.</summary>
    public enum Source { Field, Line, Label, Corner }

    public static Result Find(byte[] data, PdfDocument document, bool suggest)
    {
        // A document with no pages still asks for page 0.
        int lastPage = Math.Max(0, document.PageCount - 1);
        var (width, height) = document.PageSize(lastPage);
        var corner = Placement.Corner(lastPage, width, height);
        if (!suggest)
            return new Result(corner, Source.Corner);

        // An empty signature field declared in the form comes first.
        if (EmptyFields(data, document) is { Count: > 0 } fields)
            return new Result(Latest(fields), Source.Field);

        // Reading the text costs more than the field search, and is needed only here.
        var pages = Enumerable.Range(0, document.PageCount)
            .Select(page => (Text: document.Text(page), Size: document.PageSize(page))).ToList();
        var lines = SignatureLines(pages);
        if (lines.Count > 0)
            return new Result(Latest(lines), Source.Line);

        var labels = SignatureLabels(pages);
        if (labels.Count > 0)
            return new Result(Latest(labels), Source.Label);

        return new Result(corner, Source.Corner);
    }

    /// <summary>The last page first, the lowest position on it — where the eye rests last.</summary>
    private static Placement Latest(List<Placement> places) => places.Aggregate((a, b) =>
        b.Page != a.Page ? (b.Page > a.Page ? b : a) : (b.Rect.Y < a.Rect.Y ? b : a));

    /// <summary>
    /// Signature fields of the form that are not signed yet, whose name is unique and whose
    /// rectangle is not empty.
    /// </summary>
    private static List<Placement> EmptyFields(byte[] data, PdfDocument document)
    {
        var widgets = document.SignatureWidgets();
        if (widgets.Count == 0)
            return [];
        // If verification fails, no field is suggested and the text search runs instead.
        HashSet<string> signed;
        try { signed = SigningCore.Verify(data, false).Select(s => s.Field).ToHashSet(); }
        catch (CoreException) { return []; }
        // A field with no name, or with a name that more than one widget shares, is skipped.
        return widgets
            .Where(w => w.Name != "" && widgets.Count(o => o.Name == w.Name) == 1)
            .Where(w => !signed.Contains(w.Name))
            .Where(w => w.Rect.Width > 0 && w.Rect.Height > 0)
            .Select(w => new Placement(w.Page, w.Rect, w.Name)).ToList();
    }

    private static List<Placement> SignatureLines(List<(IReadOnlyList<PageCharacter> Text, (double Width, double Height) Size)> pages)
    {
        var places = new List<Placement>();
        // This list is shared by all three marks. Where dashes and underscores sit at the same
        // height, the first mark in "-_." order keeps the place.
        var taken = new List<(int Page, double Y)>();
        // One dash is a hyphen, a dot is punctuation: a line of them is ten or more in a row.
        foreach (char mark in "-_.")
        {
            for (int page = 0; page < pages.Count; page++)
            {
                var (text, (width, height)) = pages[page];
                for (int i = 0; i < text.Count; i++)
                {
                    if (text[i].Character != mark) continue;
                    int j = i;
                    while (j < text.Count && text[j].Character == mark) j++;
                    // Twelve underscores in a row make a line; nine do not.
                    var box = j - i >= 10 ? Union(text, i, j) : null;
                    // This skips the whole run; the loop's increment then passes text[j], which is
                    // not the mark.
                    i = j;
                    if (box is null) continue;
                    double y = box.Y + box.Height + 2;
                    // The stamp stands two points above the line; a line at nearly the same
                    // height on the same page is the same place.
                    if (taken.Any(t => t.Page == page && Math.Abs(t.Y - y) < 4)) continue;
                    taken.Add((page, y));
                    // The stamp follows the line's width between 150 and 260 points and keeps its
                    // 10:3 shape: a 100-point line gets 150 × 45, and a 400-point line gets 260 ×
                    // 78.
                    double w = Math.Min(Math.Max(box.Width, 150), 260);
                    double h = Placement.StampHeight * w / Placement.StampWidth;
                    places.Add(Fit(new Placement(page, new PdfRect(box.X, y, w, h)), width, height));
                }
            }
        }
        return places;
    }

    /// <summary>
    /// A label that names the signature: the stamp goes just below it, from its left end.
    /// </summary>
    private static List<Placement> SignatureLabels(List<(IReadOnlyList<PageCharacter> Text, (double Width, double Height) Size)> pages)
    {
        var places = new List<Placement>();
        foreach (var word in new[] { "Podpis", "Signature" })
        {
            for (int page = 0; page < pages.Count; page++)
            {
                var (text, (width, height)) = pages[page];
                // There is one character per entry, so an index into this string is also an index
                // into text.
                var glyphs = new string(text.Select(c => c.Character).ToArray());
                // Matching ignores case and also finds the word inside longer words; the search
                // resumes after each match.
                for (int i = glyphs.IndexOf(word, StringComparison.OrdinalIgnoreCase); i >= 0;
                     i = glyphs.IndexOf(word, i + word.Length, StringComparison.OrdinalIgnoreCase))
                {
                    var box = Union(text, i, i + word.Length);
                    if (box is null) continue;
                    // The stamp's top edge sits six points below the label's bottom.
                    var rect = new PdfRect(box.X, box.Y - Placement.StampHeight - 6,
                        Placement.StampWidth, Placement.StampHeight);
                    places.Add(Fit(new Placement(page, rect), width, height));
                }
            }
        }
        return places;
    }

    private static PdfRect? Union(IReadOnlyList<PageCharacter> text, int from, int to)
    {
        // Characters without a box are skipped; if none has one, left stays above right and null
        // is returned.
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        for (int i = from; i < to; i++)
        {
            if (text[i].Box is not { } box) continue;
            left = Math.Min(left, box.X);
            bottom = Math.Min(bottom, box.Y);
            right = Math.Max(right, box.X + box.Width);
            top = Math.Max(top, box.Y + box.Height);
        }
        return left > right ? null : new PdfRect(left, bottom, right - left, top - bottom);
    }

    /// <summary>Keeps a suggestion inside the page, eight points from its edges.</summary>
    private static Placement Fit(Placement placement, double width, double height)
    {
        var rect = placement.Rect;
        // The far margin wins: on a 595-point page, a 260-point stamp at X 500 moves to 327.
        return placement with { Rect = rect with
        {
            X = Math.Min(Math.Max(rect.X, 8), width - 8 - rect.Width),
            Y = Math.Min(Math.Max(rect.Y, 8), height - 8 - rect.Height),
        } };
    }
}
