using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Beldefen.Core;

namespace Beldefen.Engine;

/// <summary>
/// Helvetica, a standard font every reader has, in one byte a letter: WinAnsi for ASCII, and the
/// Czech (and a few other) letters given codes from 128 on through /Differences.
/// </summary>
static class Helvetica
{
    /// <summary>Advance widths of ASCII 32..126, in thousandths of the size.</summary>
    static readonly short[] Widths =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];

    /// <summary>The letters past ASCII: the glyph's name, and the letter it is as wide as.</summary>
    static readonly (char Letter, string Glyph, char Like)[] Extra =
    [
        ('Á', "Aacute", 'A'), ('á', "aacute", 'a'), ('Č', "Ccaron", 'C'), ('č', "ccaron", 'c'),
        ('Ď', "Dcaron", 'D'), ('ď', "dcaron", 'o'), ('É', "Eacute", 'E'), ('é', "eacute", 'e'),
        ('Ě', "Ecaron", 'E'), ('ě', "ecaron", 'e'), ('Í', "Iacute", 'I'), ('í', "iacute", 'i'),
        ('Ň', "Ncaron", 'N'), ('ň', "ncaron", 'n'), ('Ó', "Oacute", 'O'), ('ó', "oacute", 'o'),
        ('Ř', "Rcaron", 'R'), ('ř', "rcaron", 'r'), ('Š', "Scaron", 'S'), ('š', "scaron", 's'),
        ('Ť', "Tcaron", 'T'), ('ť', "tcaron", 'r'), ('Ú', "Uacute", 'U'), ('ú', "uacute", 'u'),
        ('Ů', "Uring", 'U'), ('ů', "uring", 'u'), ('Ý', "Yacute", 'Y'), ('ý', "yacute", 'y'),
        ('Ž', "Zcaron", 'Z'), ('ž', "zcaron", 'z'), ('Ä', "Adieresis", 'A'), ('ä', "adieresis", 'a'),
        ('Ö', "Odieresis", 'O'), ('ö', "odieresis", 'o'), ('Ü', "Udieresis", 'U'), ('ü', "udieresis", 'u'),
        ('ß', "germandbls", 'o'), ('–', "endash", 'n'), ('·', "periodcentered", '.'),
    ];

    static readonly string Encoding = "<< /Type /Encoding /BaseEncoding /WinAnsiEncoding /Differences [128 "
        + string.Join(" ", Extra.Select(e => "/" + e.Glyph)) + "] >>";

    /// <summary>The letters the reader's own Helvetica has (WinAnsi): text of only these needs no font embedded.</summary>
    static bool Standard(char c) => c <= '~' || "ÁáÉéÍíÓóÚúÝýŠšŽžÄäÖöÜüß–·".Contains(c);

    /// <summary>
    /// The font for these texts: the standard Helvetica, or, where a letter is beyond what readers
    /// are sure to draw from it (ř, ě, ů…), the shipped Helvetica-wide font embedded.
    /// </summary>
    public static int Font(PdfBuilder pdf, IEnumerable<string> texts)
    {
        if (texts.All(t => t.All(Standard)))
            return pdf.Add($"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding {Encoding} >>");
        using var resource = typeof(Helvetica).Assembly.GetManifestResourceStream("BeldefenStampSans.ttf")!;
        var font = new byte[resource.Length];
        resource.ReadExactly(font);
        var file = pdf.Add($"<< /Length1 {font.Length} /Filter /FlateDecode", PdfBuilder.Deflate(font));
        var descriptor = pdf.Add("<< /Type /FontDescriptor /FontName /BeldefenStampSans /Flags 32 /FontBBox [-203 -303 1050 910] " +
            $"/ItalicAngle 0 /Ascent 905 /Descent -212 /CapHeight 716 /StemV 80 /FontFile2 {file} 0 R >>");
        var widths = Enumerable.Range(32, 96 + Extra.Length).Select(code => code == 127 ? "0" : Width(((char)code).ToString(), 1000).ToString(CultureInfo.InvariantCulture));
        return pdf.Add($"<< /Type /Font /Subtype /TrueType /BaseFont /BeldefenStampSans /FirstChar 32 /LastChar {127 + Extra.Length} " +
            $"/Widths [{string.Join(" ", widths)}] /FontDescriptor {descriptor} 0 R /Encoding {Encoding} >>");
    }

    static int Code(char c)
    {
        if (c is >= ' ' and <= '~') return c;
        // A code of this encoding given as it stands (the widths of the embedded font).
        if (c >= 128 && c < 128 + Extra.Length) return c;
        var i = Array.FindIndex(Extra, e => e.Letter == c);
        return i >= 0 ? 128 + i : '?';
    }

    /// <summary>The text as a PDF literal string in this encoding; letters it lacks become '?'.</summary>
    public static string Literal(string text)
    {
        var literal = new StringBuilder("(");
        foreach (var c in text)
        {
            var code = Code(c);
            if (code is '(' or ')' or '\\') literal.Append('\\');
            literal.Append((char)code);
        }
        return literal.Append(')').ToString();
    }

    /// <summary>How wide the text is at this size, in points.</summary>
    public static double Width(string text, double size) => text.Sum(c =>
    {
        var code = Code(c);
        var like = code >= 128 ? Extra[code - 128].Like : (char)code;
        return (double)Widths[like - ' '];
    }) * size / 1000;
}

/// <summary>The visible stamp of a signature, and the ink of a photographed signature.</summary>
static unsafe class Stamp
{
    /// <summary>
    /// A one-page PDF of width × height points: the name (or the picture) on the left, who signed,
    /// when, why and where on the right, "DEMO" across it for the demo identity.
    /// </summary>
    internal static byte[] Standard(JsonNode options, byte[]? rgba, int pictureWidth, int pictureHeight)
    {
        var name = (string?)options["signerName"] ?? "";
        if (name.Trim() == "") throw new EngineException(CoreFailure.Failed, "The stamp needs the signer's name.");
        double width = (double?)options["width"] ?? 220, height = (double?)options["height"] ?? 66;
        var czech = (string?)options["language"] == "cs";
        var date = (string?)options["date"] is { } given ? DateTimeOffset.Parse(given, CultureInfo.InvariantCulture) : DateTimeOffset.Now;
        if ((string?)options["timeZone"] is { Length: > 0 } zone && TimeZoneInfo.TryFindSystemTimeZoneById(zone, out var found))
            date = TimeZoneInfo.ConvertTime(date, found);

        var pdf = new PdfBuilder();
        var content = new StringBuilder();
        var pad = Math.Min(width, height) * 0.08;
        var split = width * 0.42;
        var xobjects = "";

        // The left part: the picture kept to its aspect ratio, else the name as large as it fits.
        if (rgba is not null && pictureWidth > 0 && pictureHeight > 0)
        {
            var picture = Picture(pdf, rgba, pictureWidth, pictureHeight);
            double boxW = split - 2 * pad, boxH = height - 2 * pad;
            var scale = Math.Min(boxW / pictureWidth, boxH / pictureHeight);
            double w = pictureWidth * scale, h = pictureHeight * scale;
            content.Append($"q {N(w)} 0 0 {N(h)} {N(pad + (boxW - w) / 2)} {N(pad + (boxH - h) / 2)} cm /Im1 Do Q\n");
            xobjects = $" /XObject << /Im1 {picture} 0 R >>";
        }
        else
        {
            var size = Math.Min(height * 0.4, (split - 2 * pad) / Math.Max(1, Helvetica.Width(name, 1)));
            content.Append($"BT 0.1 0.2 0.5 rg /F1 {N(size)} Tf {N(pad)} {N((height - size * 0.7) / 2)} Td {Helvetica.Literal(name)} Tj ET\n");
        }

        // The right part: smaller lines, shrunk until the widest fits.
        var lines = new List<string>
        {
            (czech ? "Digitálně podepsal(a) " : "Digitally signed by ") + name,
            (czech ? "Datum: " : "Date: ") + date.ToString(czech ? "d. M. yyyy HH:mm:ss zzz" : "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
        };
        if ((string?)options["reason"] is { Length: > 0 } reason) lines.Add((czech ? "Důvod: " : "Reason: ") + reason);
        if ((string?)options["location"] is { Length: > 0 } location) lines.Add((czech ? "Místo: " : "Location: ") + location);
        var room = width - split - pad;
        var line = Math.Min(Math.Min(9, (height - 2 * pad) / (lines.Count * 1.25)), lines.Min(l => room / Math.Max(1, Helvetica.Width(l, 1))));
        var top = (height + lines.Count * line * 1.25) / 2 - line;
        content.Append($"BT 0 g /F1 {N(line)} Tf {N(line * 1.25)} TL {N(split)} {N(top)} Td\n");
        foreach (var text in lines) content.Append($"{Helvetica.Literal(text)} Tj T*\n");
        content.Append("ET\n");

        // Large and light across the whole stamp.
        if ((bool?)options["demo"] == true)
        {
            var size = Math.Min(height * 0.8, width * 0.8 / Helvetica.Width("DEMO", 1));
            content.Append($"q /Light gs BT 0.8 0.1 0.1 rg /F1 {N(size)} Tf {N((width - Helvetica.Width("DEMO", size)) / 2)} {N((height - size * 0.7) / 2)} Td (DEMO) Tj ET Q\n");
        }

        var font = Helvetica.Font(pdf, [name, .. lines]);
        var stream = pdf.Add("<<", Encoding.Latin1.GetBytes(content.ToString()));
        var pages = pdf.Reserve();
        var page = pdf.Add($"<< /Type /Page /Parent {pages} 0 R /MediaBox [0 0 {N(width)} {N(height)}] /Contents {stream} 0 R " +
            $"/Resources << /Font << /F1 {font} 0 R >>{xobjects} /ExtGState << /Light << /ca 0.3 >> >> >> >>");
        pdf.Set(pages, $"<< /Type /Pages /Kids [{page} 0 R] /Count 1 >>");
        return pdf.Build(pdf.Add($"<< /Type /Catalog /Pages {pages} 0 R >>"));
    }

    static string N(double value) => PdfBuilder.Number(value);

    /// <summary>An RGB image with its alpha as a soft mask.</summary>
    static int Picture(PdfBuilder pdf, byte[] rgba, int width, int height)
    {
        var rgb = new byte[width * height * 3];
        var alpha = new byte[width * height];
        for (int i = 0; i < width * height; i++)
        {
            rgb[i * 3] = rgba[i * 4];
            rgb[i * 3 + 1] = rgba[i * 4 + 1];
            rgb[i * 3 + 2] = rgba[i * 4 + 2];
            alpha[i] = rgba[i * 4 + 3];
        }
        var image = $"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /BitsPerComponent 8 /Filter /FlateDecode";
        var mask = pdf.Add($"{image} /ColorSpace /DeviceGray", PdfBuilder.Deflate(alpha));
        return pdf.Add($"{image} /ColorSpace /DeviceRGB /SMask {mask} 0 R", PdfBuilder.Deflate(rgb));
    }

    /// <summary>
    /// The strokes of a photographed signature on transparent paper, cropped to them with a small
    /// margin: whatever is clearly darker than the paper is ink, its edges softened through alpha.
    /// </summary>
    internal static (byte[] Rgba, int Width, int Height) Ink(byte[] rgba, int width, int height)
    {
        var count = width * height;
        if (count == 0 || rgba.Length < count * 4) throw new EngineException(CoreFailure.NoInk, "The picture is empty.");
        // Lightness over white, so transparent pixels count as paper.
        var light = new double[count];
        for (int i = 0; i < count; i++)
        {
            double a = rgba[i * 4 + 3] / 255.0;
            double l = 0.299 * rgba[i * 4] + 0.587 * rgba[i * 4 + 1] + 0.114 * rgba[i * 4 + 2];
            light[i] = l * a + 255 * (1 - a);
        }
        // The paper is what most of the picture is: the lightness at the 75th percentile.
        var sorted = (double[])light.Clone();
        Array.Sort(sorted);
        var paper = sorted[(int)(count * 0.75)];
        const double Faint = 40, Solid = 90;

        var alpha = new byte[count];
        int left = width, right = -1, bottom = -1, top = height, strong = 0;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var i = y * width + x;
                var darker = paper - light[i];
                if (darker <= Faint) continue;
                alpha[i] = (byte)Math.Round(255 * Math.Min(1, (darker - Faint) / (Solid - Faint)));
                if (darker >= Solid) strong++;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        if (strong == 0) throw new EngineException(CoreFailure.NoInk, "No signature was found in the picture.");

        var margin = Math.Max(2, Math.Max(right - left, bottom - top) / 50);
        left = Math.Max(0, left - margin); right = Math.Min(width - 1, right + margin);
        top = Math.Max(0, top - margin); bottom = Math.Min(height - 1, bottom + margin);
        int w = right - left + 1, h = bottom - top + 1;
        var output = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int from = (top + y) * width + left + x, to = (y * w + x) * 4;
                output[to] = rgba[from * 4];
                output[to + 1] = rgba[from * 4 + 1];
                output[to + 2] = rgba[from * 4 + 2];
                output[to + 3] = alpha[from];
            }
        return (output, w, h);
    }

    [UnmanagedCallersOnly(EntryPoint = "beldefen_standard_stamp", CallConvs = [typeof(CallConvCdecl)])]
    static int StandardStamp(byte* optionsJson, byte* rgba, nuint width, nuint height, nint* output, nuint* outputLength, nint* error) =>
        Exports.Run(error, () =>
        {
            var picture = rgba == null ? null : Exports.Bytes(rgba, width * height * 4);
            *output = Exports.Give(Standard(JsonNode.Parse(Exports.Text(optionsJson))!, picture, (int)width, (int)height), outputLength);
        });

    [UnmanagedCallersOnly(EntryPoint = "beldefen_signature_ink", CallConvs = [typeof(CallConvCdecl)])]
    static int SignatureInk(byte* rgba, nuint width, nuint height, nint* output, nuint* outputWidth, nuint* outputHeight, nint* error) =>
        Exports.Run(error, () =>
        {
            var (ink, w, h) = Ink(Exports.Bytes(rgba, width * height * 4), (int)width, (int)height);
            *output = Exports.Give(ink, outputWidth);
            *outputWidth = (nuint)w;
            *outputHeight = (nuint)h;
        });
}
