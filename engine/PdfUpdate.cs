/*
 * Collects replaced and new objects by number. Append then copies the file's bytes, writes those
 * objects after them, and adds one cross-reference section of the kind the file's last section
 * uses, whose /Prev points back at it. New numbers count up from the file's Size. Add and Set may
 * come in any order before Append.
 */
using System.Text;

namespace Beldefen.Engine;

/// <summary>
/// One incremental update: objects changed or added, appended after the file's bytes, which stay
/// as they are, with a cross-reference section of the kind the file already uses.
/// </summary>
sealed class PdfUpdate(PdfFile file)
{
    /// <summary>
    /// Sorted, so objects and their cross-reference rows come out in ascending number.
    /// </summary>
    readonly SortedDictionary<int, object?> objects = [];
    /// <summary>
    /// The next free number; it becomes the new /Size.
    /// </summary>
    int next = file.Size;

    public PdfRef Add(object? value)
    {
        var reference = new PdfRef(next++, 0);
        objects[reference.Number] = value;
        return reference;
    }

    public void Set(PdfRef reference, object? value) => objects[reference.Number] = value;

    static byte[] Body(object? value)
    {
        if (value is not PdfStream stream) return Encoding.Latin1.GetBytes(PdfFile.Write(value));
        // A copy of the dictionary gets /Length from the stored bytes. The bytes are written as
        // they are, so any Filter must already match them.
        var dict = new PdfDict(stream.Dict) { ["Length"] = (double)stream.Raw.Length };
        return [.. Encoding.Latin1.GetBytes(PdfFile.Write(dict) + "\nstream\n"), .. stream.Raw, .. "\nendstream"u8];
    }

    public byte[] Append()
    {
        var output = new MemoryStream();
        output.Write(file.Data);
        // The first appended "n 0 obj" must start on a line of its own.
        if (file.Data[^1] is not (10 or 13)) output.WriteByte(10);
        var offsets = new SortedDictionary<int, long>();
        foreach (var (number, value) in objects)
        {
            // Offsets count from the start of the whole output, original bytes included.
            offsets[number] = output.Position;
            output.Write(Encoding.Latin1.GetBytes($"{number} 0 obj\n"));
            output.Write(Body(value));
            output.Write("\nendobj\n"u8);
        }
        var trailer = new PdfDict { ["Size"] = (double)next, ["Root"] = file.Trailer["Root"] };
        foreach (var key in new[] { "Info", "ID" })
            if (file.Trailer.TryGetValue(key, out var kept)) trailer[key] = kept;
        trailer["Prev"] = (double)file.StartXref;
        var xref = output.Position;
        if (file.XrefStream)
        {
            // The section is itself an object, numbered last.
            offsets[next] = xref;
            // Size grows by one for the section's own number.
            trailer["Size"] = (double)(next + 1);
            trailer["Type"] = new PdfName("XRef");
            // Each row is a type byte, a four-byte big-endian offset and a two-byte zero. Index
            // lists each number with count 1, as in [5 1 9 1 12 1].
            trailer["W"] = new List<object?> { 1.0, 4.0, 2.0 };
            trailer["Index"] = offsets.Keys.SelectMany(n => new object?[] { (double)n, 1.0 }).ToList();
            var rows = offsets.Values.SelectMany(o => new byte[] { 1, (byte)(o >> 24), (byte)(o >> 16), (byte)(o >> 8), (byte)o, 0, 0 }).ToArray();
            output.Write(Encoding.Latin1.GetBytes($"{next} 0 obj\n"));
            output.Write(Body(new PdfStream(trailer, rows)));
            output.Write("\nendobj\n"u8);
        }
        else
        {
            var table = new StringBuilder("xref\n");
            // One subsection per object: an offset of 1234 for object 7 writes "7 1" and then
            // "0000001234 00000 n ".
            foreach (var number in offsets.Keys) table.Append($"{number} 1\n{offsets[number]:D10} 00000 n \n");
            table.Append($"trailer\n{PdfFile.Write(trailer)}\n");
            output.Write(Encoding.Latin1.GetBytes(table.ToString()));
        }
        // startxref points at the new section, whether it is a table or a stream object.
        output.Write(Encoding.Latin1.GetBytes($"startxref\n{xref}\n%%EOF\n"));
        return output.ToArray();
    }
}
