/*
 * Writes minimal PDFs as text, so tests control every object number and byte offset. Build numbers
 * its objects in a fixed order: catalog 1, pages 2, font 3, then a content and page pair for each
 * page, then the optional field, followed by a classic xref table. Compressed packs objects into
 * an object stream indexed by a cross-reference stream, and Update appends an incremental update
 * to an existing file. Offsets are counted in chars and stay valid as byte offsets because
 * everything goes through Latin-1. Other tests rely on this layout: in a one-page file, object 4
 * is the content and object 5 is the page.
 */
using System.IO.Compression;
using System.Text;

namespace Beldefen.Tests;

/// <summary>Small hand-written PDFs for the tests: pages of A4 with lines of Helvetica text.</summary>
static class TestPdf
{
    /// <summary>One page per entry, each text drawn at (x, y) points.</summary>
    public static byte[] Make(params (double X, double Y, string Text)[][] pages) => Build(pages, null, "");

    /// <summary>
    /// A single page: Make with one entry.
    /// </summary>
    public static byte[] Page(params (double X, double Y, string Text)[] lines) => Make(lines);

    /// <summary>One page with an empty signature field of that name at (300, 100), 220 × 66.</summary>
    public static byte[] WithField(string name) => Build([[(72, 700, "Contract")]],
        $"<< /Type /Annot /Subtype /Widget /FT /Sig /T ({name}) /F 4 /Rect [300 100 520 166] /P 5 0 R >>", "");

    /// <summary>A page whose trailer says it is encrypted.</summary>
    public static byte[] Encrypted() => Build([[(72, 700, "Secret")]], null, " /Encrypt << /Filter /Standard /V 1 /R 2 >>");

    static byte[] Build((double X, double Y, string Text)[][] pages, string? field, string trailer)
    {
        // The object number is the list index plus one. Slot 2 stays empty until every page number
        // is known, and is then filled with the Kids array.
        var objects = new List<string>
        {
            field is null ? "<< /Type /Catalog /Pages 2 0 R >>" : "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [6 0 R] >> >>",
            "",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var kids = new List<int>();
        foreach (var page in pages)
        {
            // Each line is its own text object in F1 at 12 points, moved from the origin to (x,
            // y).
            var content = string.Concat(page.Select(t => $"BT /F1 12 Tf {t.X} {t.Y} Td ({t.Text}) Tj ET\n"));
            // /Length counts chars, which equal bytes under Latin-1.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}endstream");
            var annots = field is null ? "" : " /Annots [6 0 R]";
            // The content was just added, so objects.Count is its number: on the first page the
            // content is object 4 and the page is object 5.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {objects.Count} 0 R /Resources << /Font << /F1 3 0 R >> >>{annots} >>");
            kids.Add(objects.Count);
        }
        // Added after every page, so in a one-page file the field is object 6, matching the "6 0
        // R" references and the field's /P 5 0 R.
        if (field is not null) objects.Add(field);
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => $"{k} 0 R"))}] /Count {kids.Count} >>";

        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // The offset is taken before the "n 0 obj" header, which is where an xref entry must
            // point.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free head with generation 65535, followed by one 20-byte entry per
        // object, so /Size is the object count plus one.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // The trailer argument is spliced into the trailer dictionary, which is how Encrypted adds
        // its /Encrypt entry.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R{trailer} >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>One page whose catalog, pages, page and font sit in an object stream, found through a cross-reference stream.</summary>
    public static byte[] Compressed()
    {
        // Objects 1–4 go into object stream 6, the content stays a plain object 5, and object 7 is
        // the cross-reference stream.
        var content = "BT /F1 12 Tf 72 700 Td (Compressed) Tj ET\n";
        string[] packed =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [4 0 R] /Count 1 >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 5 0 R /Resources << /Font << /F1 3 0 R >> >> >>",
        ];
        var header = new StringBuilder();
        var body = new StringBuilder();
        for (int i = 0; i < packed.Length; i++)
        {
            // The header holds pairs of object number and offset, counted from the start of the
            // body. The catalog line is 33 chars plus a newline, so the second pair is "2 34".
            header.Append($"{i + 1} {body.Length} ");
            body.Append(packed[i]).Append('\n');
        }
        var stream = Deflate(header + body.ToString());
        var pdf = new MemoryStream();
        void Write(string text) => pdf.Write(Encoding.Latin1.GetBytes(text));
        Write("%PDF-1.7\n");
        var contentAt = pdf.Position;
        Write($"5 0 obj\n<< /Length {content.Length} >>\nstream\n{content}endstream\nendobj\n");
        var packAt = pdf.Position;
        // /First is the header length, so a reader finds the first packed object at that position
        // in the decoded stream.
        Write($"6 0 obj\n<< /Type /ObjStm /N {packed.Length} /First {header.Length} /Filter /FlateDecode /Length {stream.Length} >>\nstream\n");
        pdf.Write(stream);
        Write("\nendstream\nendobj\n");
        var xrefAt = pdf.Position;
        // With /W [1 3 1] each row is 5 bytes. Object 0 is an all-zero free row, and type 2 rows
        // give the stream number 6 in three bytes and the index inside it.
        var rows = new List<byte> { 0, 0, 0, 0, 0 };
        for (int i = 0; i < packed.Length; i++) rows.AddRange([2, 0, 0, 6, (byte)i]);
        rows.AddRange(Row(1, contentAt));
        rows.AddRange(Row(1, packAt));
        rows.AddRange(Row(1, xrefAt));
        // Latin-1 carries each byte value from 0 to 255 through the string unchanged.
        var xref = Deflate(Encoding.Latin1.GetString([.. rows]));
        Write($"7 0 obj\n<< /Type /XRef /Size 8 /W [1 3 1] /Root 1 0 R /Filter /FlateDecode /Length {xref.Length} >>\nstream\n");
        pdf.Write(xref);
        // startxref points at the cross-reference stream object itself.
        Write($"\nendstream\nendobj\nstartxref\n{xrefAt}\n%%EOF\n");
        return pdf.ToArray();
    }

    /// <summary>The PDF with an incremental update that writes these objects.</summary>
    public static byte[] Update(byte[] pdf, params (int Number, string Body)[] objects)
    {
        var text = Encoding.Latin1.GetString(pdf);
        // The new section chains to the last startxref through /Prev, and the largest /Size seen
        // so far is kept.
        var prev = System.Text.RegularExpressions.Regex.Matches(text, @"startxref\s+(\d+)")[^1].Groups[1].Value;
        var size = System.Text.RegularExpressions.Regex.Matches(text, @"/Size (\d+)").Max(m => int.Parse(m.Groups[1].Value));
        var update = new StringBuilder();
        var offsets = new List<(int, int)>();
        foreach (var (number, body) in objects)
        {
            // Offsets count into the combined file: the original length plus everything appended
            // before this object.
            offsets.Add((number, pdf.Length + update.Length));
            update.Append($"{number} 0 obj\n{body}\nendobj\n");
        }
        var xref = pdf.Length + update.Length;
        update.Append("xref\n");
        // Each object gets its own one-entry subsection, so numbers that are not consecutive, such
        // as 5 and 20, still work.
        foreach (var (number, offset) in offsets) update.Append($"{number} 1\n{offset:D10} 00000 n \n");
        // /Size must exceed every object number, so writing object 20 makes /Size at least 21.
        update.Append($"trailer\n<< /Size {Math.Max(size, objects.Max(o => o.Number) + 1)} /Root 1 0 R /Prev {prev} >>\nstartxref\n{xref}\n%%EOF\n");
        return [.. pdf, .. Encoding.Latin1.GetBytes(update.ToString())];
    }

    /// <summary>
    /// Writes the type byte, the offset big-endian in three bytes, and a generation of 0, matching
    /// /W [1 3 1].
    /// </summary>
    static byte[] Row(byte type, long offset) => [type, (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset, 0];

    static byte[] Deflate(string text)
    {
        var output = new MemoryStream();
        // ZLibStream writes the zlib header and checksum that /FlateDecode expects, and disposing
        // it flushes the last block before ToArray runs.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(Encoding.Latin1.GetBytes(text));
        return output.ToArray();
    }
}
