// Part of the OneDrive stand-in: what OneDrive's "?format=pdf" does for a Word document, for real
// but plainly: the paragraphs of a .docx (its word/document.xml) laid out as Helvetica text on A4
// pages. What it can't read throws, and the server answers with an error.
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Beldefen.Engine;

namespace Beldefen.Stubs;

static class WordToPdf
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static byte[] Convert(byte[] docx)
    {
        using var zip = new ZipArchive(new MemoryStream(docx), ZipArchiveMode.Read);
        var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("no word/document.xml: not a Word document");
        using var stream = entry.Open();
        var paragraphs = XDocument.Load(stream).Descendants(W + "p")
            .Select(p => string.Concat(p.Descendants(W + "t").Select(t => t.Value))).ToList();

        // Wrapped at 90 characters, 56 lines a page.
        var lines = paragraphs.SelectMany(Wrap).ToList();
        var pdf = new PdfBuilder();
        var font = pdf.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        var pages = pdf.Reserve();
        var kids = new List<int>();
        foreach (var chunk in lines.Chunk(56).DefaultIfEmpty([]))
        {
            var content = new StringBuilder("BT /F1 11 Tf 14 TL 56 780 Td\n");
            foreach (var line in chunk) content.Append(Literal(line)).Append(" Tj T*\n");
            content.Append("ET\n");
            var text = pdf.Add("<<", Encoding.Latin1.GetBytes(content.ToString()));
            kids.Add(pdf.Add($"<< /Type /Page /Parent {pages} 0 R /MediaBox [0 0 595 842] /Contents {text} 0 R /Resources << /Font << /F1 {font} 0 R >> >> >>"));
        }
        pdf.Set(pages, $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => $"{k} 0 R"))}] /Count {kids.Count} >>");
        return pdf.Build(pdf.Add($"<< /Type /Catalog /Pages {pages} 0 R >>"));
    }

    static IEnumerable<string> Wrap(string paragraph)
    {
        var line = "";
        foreach (var word in paragraph.Split(' '))
        {
            if (line.Length > 0 && line.Length + word.Length + 1 > 90)
            {
                yield return line;
                line = "";
            }
            line = line.Length == 0 ? word : line + " " + word;
        }
        yield return line;
    }

    static string Literal(string text) =>
        "(" + string.Concat(text.Select(c => c is '(' or ')' or '\\' ? "\\" + c : c <= '\xff' ? c.ToString() : "?")) + ")";
}
