using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Beldefen.Engine;

/// <summary>Writes a new PDF: numbered objects, a classic cross-reference table and a trailer.</summary>
sealed class PdfBuilder
{
    readonly List<byte[]?> objects = [];

    /// <summary>A number for an object written later with <see cref="Set"/>.</summary>
    public int Reserve()
    {
        objects.Add(null);
        return objects.Count;
    }

    public int Add(string body) => Set(Reserve(), body);

    public int Add(string dictionary, byte[] stream) => Set(Reserve(), dictionary, stream);

    public int Set(int number, string body)
    {
        objects[number - 1] = Encoding.Latin1.GetBytes(body);
        return number;
    }

    /// <summary>A stream object; the dictionary's closing ">>" is added after its /Length.</summary>
    public int Set(int number, string dictionary, byte[] stream)
    {
        var head = Encoding.Latin1.GetBytes($"{dictionary} /Length {stream.Length} >>\nstream\n");
        objects[number - 1] = [.. head, .. stream, .. "\nendstream"u8];
        return number;
    }

    public byte[] Build(int root)
    {
        var pdf = new MemoryStream();
        pdf.Write("%PDF-1.7\n%\xE2\xE3\xCF\xD3\n"u8);
        var offsets = new List<long>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Position);
            pdf.Write(Encoding.Latin1.GetBytes($"{i + 1} 0 obj\n"));
            pdf.Write(objects[i] ?? "null"u8.ToArray());
            pdf.Write("\nendobj\n"u8);
        }
        var xref = pdf.Position;
        var table = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) table.Append($"{offset:D10} 00000 n \n");
        table.Append($"trailer\n<< /Size {objects.Count + 1} /Root {root} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        pdf.Write(Encoding.Latin1.GetBytes(table.ToString()));
        return pdf.ToArray();
    }

    /// <summary>zlib (FlateDecode) of the bytes.</summary>
    public static byte[] Deflate(byte[] data)
    {
        var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(data);
        return output.ToArray();
    }

    /// <summary>A number as PDF writes it: invariant, at most three decimals.</summary>
    public static string Number(double value) => Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
}
