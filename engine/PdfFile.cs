/*
 * Reads an existing PDF in place. The constructor follows the last startxref back through each
 * /Prev (and a hybrid /XRefStm) and records, for each object number, the first cross-reference
 * entry it meets, which is the newest. PdfLexer turns bytes into plain values: double for every
 * number, bool, null, string for a bare keyword, List for an array, and PdfDict, PdfName, PdfRef,
 * PdfString or PdfStream. Resolve follows references through that table on demand and caches what
 * it finds. Write turns the same values back into PDF syntax for PdfUpdate.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Beldefen.Core;

namespace Beldefen.Engine;

/// <summary>A name object, /Name.</summary>
sealed record PdfName(string Value);

/// <summary>An indirect reference, n g R.</summary>
sealed record PdfRef(int Number, int Generation);

/// <summary>A string object, as its bytes.</summary>
sealed record PdfString(byte[] Bytes)
{
    /// <summary>PDF text: UTF-16BE after a byte-order mark, else PDFDocEncoding (Latin-1 here).</summary>
    public string Text => Bytes is [0xFE, 0xFF, ..] ? Encoding.BigEndianUnicode.GetString(Bytes, 2, Bytes.Length - 2) : Encoding.Latin1.GetString(Bytes);

    /// <summary>
    /// Pure-ASCII text stays as plain bytes; any other text gets the FE FF mark and UTF-16BE, which
    /// Text reads back, so "é" becomes FE FF 00 E9.
    /// </summary>
    public static PdfString Of(string text) =>
        new(text.All(c => c < 128) ? Encoding.ASCII.GetBytes(text) : [0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)]);
}

/// <summary>A dictionary, keys without their slash, in the order read.</summary>
sealed class PdfDict : Dictionary<string, object?>
{
    public PdfDict() { }
    public PdfDict(IDictionary<string, object?> from) : base(from) { }
}

/// <summary>A stream: its dictionary and its bytes as stored.</summary>
sealed record PdfStream(PdfDict Dict, byte[] Raw);

/// <summary>
/// A PDF read as it is: every cross-reference section (tables and streams, with object streams)
/// through the /Prev chain, so the newest revision of each object wins.
/// </summary>
sealed class PdfFile
{
    public byte[] Data { get; }
    public PdfDict Trailer { get; }
    /// <summary>Where the last cross-reference section starts.</summary>
    public long StartXref { get; }
    /// <summary>Whether the last section is a cross-reference stream, so an update writes one too.</summary>
    public bool XrefStream { get; }
    public int Size { get; }

    /// <summary>
    /// Type 1 means the object starts at Offset in Data. Type 2 means it sits in the object stream
    /// numbered Offset, at position Index. Type 0 is free. Sections are read newest first and a
    /// number keeps its first entry, so older revisions never overwrite newer ones.
    /// </summary>
    readonly Dictionary<int, (int Type, long Offset, int Index)> entries = [];
    /// <summary>
    /// Keyed by object number alone; the generation in a reference is not compared.
    /// </summary>
    readonly Dictionary<int, object?> cache = [];

    public PdfFile(byte[] data)
    {
        Data = data;
        var head = Encoding.Latin1.GetString(data, 0, Math.Min(data.Length, 1024));
        if (!head.Contains("%PDF-")) throw new EngineException(CoreFailure.NotAPdf, "The file is not a PDF.");
        try
        {
            // Only the last 2048 bytes are searched, and the last "startxref" in them wins.
            var tail = Encoding.Latin1.GetString(data, Math.Max(0, data.Length - 2048), Math.Min(data.Length, 2048));
            var at = tail.LastIndexOf("startxref", StringComparison.Ordinal);
            // The offset is the text after the keyword, trimmed, up to its first line break.
            StartXref = long.Parse(tail[(at + 9)..].Trim().Split('\n', '\r')[0].Trim(), CultureInfo.InvariantCulture);
            PdfDict? newest = null;
            var seen = new HashSet<long>();
            // A section is read at most once, so a /Prev chain that points back to a section
            // already seen ends the walk.
            for (long? offset = StartXref; offset is { } o && seen.Add(o);)
            {
                var (trailer, stream) = ReadSection(o);
                // The first section read is the newest; its trailer and its kind describe the
                // file.
                if (newest is null) { newest = trailer; XrefStream = stream; }
                // A hybrid file's stream section is read after its table, so the table's entries
                // win for numbers both list; the stream's trailer is dropped.
                if (trailer.GetValueOrDefault("XRefStm") is double hybrid) ReadSection((long)hybrid);
                offset = trailer.GetValueOrDefault("Prev") is double prev ? (long)prev : null;
            }
            Trailer = newest!;
            // Size comes from the newest trailer; PdfUpdate numbers new objects from it.
            Size = (int)(double)Trailer["Size"]!;
        }
        catch (Exception error) when (error is not EngineException)
        {
            // Any fault while parsing the structure, such as a bad cast, a missing key or an index
            // out of range, is reported as NotAPdf with its message.
            throw new EngineException(CoreFailure.NotAPdf, "The PDF's structure could not be read: " + error.Message);
        }
    }

    (PdfDict Trailer, bool Stream) ReadSection(long offset)
    {
        var lexer = new PdfLexer(Data, (int)offset);
        // A classic table: subsections of "first count", each followed by count lines of "offset
        // generation n|f", until "trailer".
        if (lexer.Keyword("xref"))
        {
            while (true)
            {
                lexer.SkipSpace();
                if (lexer.Keyword("trailer")) return ((PdfDict)lexer.Object()!, false);
                int first = (int)(double)lexer.Object()!, count = (int)(double)lexer.Object()!;
                for (int i = 0; i < count; i++)
                {
                    var line = lexer.Line();
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // A line with fewer than three fields is not counted, so the loop reads
                    // another in its place.
                    if (parts.Length < 3) { i--; continue; }
                    if (!entries.ContainsKey(first + i))
                        entries[first + i] = (parts[2] == "n" ? 1 : 0, long.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
                }
            }
        }
        // Any section that is not a table is a cross-reference stream object at that offset.
        var (_, value) = ReadIndirect((int)offset);
        var stream = (PdfStream)value!;
        var widths = ((List<object?>)stream.Dict["W"]!).Select(w => (int)(double)w!).ToArray();
        // Index holds (first, count) pairs; without it, the rows run from object 0 to Size.
        var index = stream.Dict.GetValueOrDefault("Index") is List<object?> ranges ? ranges.Select(r => (int)(double)r!).ToArray() : [0, (int)(double)stream.Dict["Size"]!];
        var bytes = Decode(stream);
        int at = 0, row = widths.Sum();
        for (int r = 0; r < index.Length; r += 2)
            for (int n = index[r]; n < index[r] + index[r + 1] && at + row <= bytes.Length; n++, at += row)
            {
                long Field(int which)
                {
                    long value = 0;
                    int start = at + widths.Take(which).Sum();
                    // Fields are big-endian. With W [1 2 1], the row 01 00 2A 00 gives type 1,
                    // offset 42 and index 0.
                    for (int k = 0; k < widths[which]; k++) value = value << 8 | bytes[start + k];
                    return value;
                }
                // A type field of width zero means type 1.
                var type = widths[0] == 0 ? 1 : (int)Field(0);
                if (!entries.ContainsKey(n)) entries[n] = (type, Field(1), (int)Field(2));
            }
        return (stream.Dict, true);
    }

    /// <summary>The object "n g obj … endobj" at an offset.</summary>
    (PdfRef, object?) ReadIndirect(int offset)
    {
        // The lexer gets this file so that a stream whose /Length is a reference can resolve it.
        var lexer = new PdfLexer(Data, offset, this);
        int number = (int)(double)lexer.Object()!, generation = (int)(double)lexer.Object()!;
        if (!lexer.Keyword("obj")) throw new FormatException($"no object at {offset}");
        return (new PdfRef(number, generation), lexer.Object(allowStream: true));
    }

    /// <summary>The object a reference points to (a direct object comes back as it is).</summary>
    public object? Resolve(object? value)
    {
        if (value is not PdfRef reference) return value;
        if (cache.TryGetValue(reference.Number, out var known)) return known;
        // A null placeholder is cached before reading, so a cycle that comes back to this number
        // (such as a /Length pointing at its own stream) gets null instead of recursing.
        cache[reference.Number] = null;
        object? found = null;
        if (entries.TryGetValue(reference.Number, out var entry))
        {
            if (entry.Type == 1) found = ReadIndirect((int)entry.Offset).Item2;
            else if (entry.Type == 2)
            {
                // The container is resolved and cached like any object, but it is decoded again on
                // each lookup.
                var container = (PdfStream)Resolve(new PdfRef((int)entry.Offset, 0))!;
                var bytes = Decode(container);
                var lexer = new PdfLexer(bytes, 0, this);
                // The object stream begins with N pairs of (object number, offset from First). For
                // First 20 and a pair offset of 15, the object is parsed from byte 35 of the
                // decoded bytes.
                var pairs = Enumerable.Range(0, (int)(double)container.Dict["N"]!).Select(_ => ((double)lexer.Object()!, (double)lexer.Object()!)).ToList();
                found = new PdfLexer(bytes, (int)(double)container.Dict["First"]! + (int)pairs[entry.Index].Item2, this).Object();
            }
        }
        // A number with no entry resolves to null and is cached that way.
        return cache[reference.Number] = found;
    }

    public PdfDict? Dict(object? value) => Resolve(value) as PdfDict ?? (Resolve(value) as PdfStream)?.Dict;

    public PdfDict Catalog => Dict(Trailer["Root"]) ?? throw new EngineException(CoreFailure.NotAPdf, "The PDF has no catalog.");

    /// <summary>The pages in order, each with the attributes it inherits.</summary>
    public List<(PdfRef Ref, PdfDict Page, double[] Box)> Pages()
    {
        var pages = new List<(PdfRef, PdfDict, double[])>();
        // The box is inherited from the nearest node with a CropBox, else a MediaBox. A node that
        // is not a reference is skipped, and depth 64 ends very deep or looping trees.
        void Walk(object? node, object? box, int depth)
        {
            if (node is not PdfRef reference || Dict(reference) is not { } dict || depth > 64) return;
            box = dict.GetValueOrDefault("CropBox") ?? dict.GetValueOrDefault("MediaBox") ?? box;
            if (Resolve(dict.GetValueOrDefault("Kids")) is List<object?> kids)
                foreach (var kid in kids) Walk(kid, box, depth + 1);
            else
                pages.Add((reference, dict, ((List<object?>?)Resolve(box) ?? [0.0, 0.0, 612.0, 792.0]).Select(v => (double)Resolve(v)!).ToArray()));
        }
        Walk(Catalog.GetValueOrDefault("Pages"), null, 0);
        return pages;
    }

    /// <summary>The stream's bytes with its filters undone (Flate, with PNG predictors).</summary>
    public byte[] Decode(PdfStream stream)
    {
        // Filter may be one name or an array applied in order; FlateDecode is the only one undone,
        // and any other throws.
        var filters = Resolve(stream.Dict.GetValueOrDefault("Filter")) switch
        {
            PdfName one => [one.Value],
            List<object?> many => many.Select(f => ((PdfName)Resolve(f)!).Value).ToList(),
            _ => new List<string>(),
        };
        var bytes = stream.Raw;
        foreach (var filter in filters)
        {
            if (filter != "FlateDecode") throw new EngineException(CoreFailure.Failed, $"The {filter} filter is not supported.");
            var output = new MemoryStream();
            using (var zlib = new ZLibStream(new MemoryStream(bytes), CompressionMode.Decompress)) zlib.CopyTo(output);
            bytes = output.ToArray();
        }
        // Predictor 10 or more means PNG row filters. Each row is a filter-type byte followed by
        // Columns bytes, each undone against the byte to its left and the decoded row above.
        if (Dict(stream.Dict.GetValueOrDefault("DecodeParms")) is { } parms && parms.GetValueOrDefault("Predictor") is double predictor && predictor >= 10)
        {
            var columns = parms.GetValueOrDefault("Columns") is double c ? (int)c : 1;
            var rows = new List<byte>();
            var previous = new byte[columns];
            // The first row is predicted against zeros, and a short last row is still decoded.
            for (int at = 0; at + columns < bytes.Length + 1 && at < bytes.Length; at += columns + 1)
            {
                var kind = bytes[at];
                var row = bytes.AsSpan(at + 1, Math.Min(columns, bytes.Length - at - 1)).ToArray();
                for (int i = 0; i < row.Length; i++)
                {
                    int left = i > 0 ? row[i - 1] : 0, up = previous[i], corner = i > 0 ? previous[i - 1] : 0;
                    // Additions wrap at 256. For type 2 (Up), a stored 5 under a decoded 10
                    // becomes 15.
                    row[i] = (byte)(row[i] + kind switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, corner),
                        _ => 0,
                    });
                }
                rows.AddRange(row);
                previous = row;
            }
            bytes = [.. rows];
        }
        return bytes;
    }

    /// <summary>
    /// Picks whichever of left, up and corner lies closest to left+up−corner, with ties going to
    /// left, then up. For a=3, b=7, c=5: p=5, pa=2, pb=2, pc=0, so 5.
    /// </summary>
    static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>An object as PDF writes it.</summary>
    public static string Write(object? value) => value switch
    {
        null => "null",
        bool b => b ? "true" : "false",
        double d => PdfBuilder.Number(d),
        int i => i.ToString(CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        PdfName n => "/" + string.Concat(n.Value.Select(c => c is > ' ' and < '\x7f' and not ('#' or '/' or '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '%') ? c.ToString() : $"#{(int)c:X2}")),
        PdfRef r => $"{r.Number} {r.Generation} R",
        PdfString s => "<" + Convert.ToHexString(s.Bytes) + ">",
        List<object?> list => "[" + string.Join(" ", list.Select(Write)) + "]",
        PdfDict dict => "<<" + string.Concat(dict.Select(kv => $" {Write(new PdfName(kv.Key))} {Write(kv.Value)}")) + " >>",
        string raw => raw,
        _ => throw new InvalidOperationException($"cannot write {value.GetType().Name}"),
    };
}

/// <summary>Reads PDF objects from bytes.</summary>
sealed class PdfLexer(byte[] data, int position, PdfFile? file = null)
{
    /// <summary>
    /// The read position; every reading method advances it past what it consumed.
    /// </summary>
    int at = position;

    static bool Space(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;
    static bool Delimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

    public void SkipSpace()
    {
        while (at < data.Length)
        {
            if (Space(data[at])) at++;
            else if (data[at] == '%') while (at < data.Length && data[at] is not (10 or 13)) at++;
            else break;
        }
    }

    public bool Keyword(string word)
    {
        SkipSpace();
        if (at + word.Length > data.Length || Encoding.Latin1.GetString(data, at, word.Length) != word) return false;
        at += word.Length;
        return true;
    }

    /// <summary>
    /// Leaves the line break in place; the next SkipSpace consumes it.
    /// </summary>
    public string Line()
    {
        SkipSpace();
        int start = at;
        while (at < data.Length && data[at] is not (10 or 13)) at++;
        return Encoding.Latin1.GetString(data, start, at - start);
    }

    /// <summary>
    /// A run of regular bytes; it is empty when the position is at white space or a delimiter.
    /// </summary>
    string Token()
    {
        int start = at;
        while (at < data.Length && !Space(data[at]) && !Delimiter(data[at])) at++;
        return Encoding.Latin1.GetString(data, start, at - start);
    }

    public object? Object(bool allowStream = false)
    {
        SkipSpace();
        if (at >= data.Length) throw new FormatException("unexpected end");
        var c = data[at];
        if (c == '/')
        {
            at++;
            var raw = Token();
            var name = new StringBuilder();
            // A #xx escape becomes one character, so /A#20B reads as "A B".
            for (int i = 0; i < raw.Length; i++)
                if (raw[i] == '#' && i + 2 < raw.Length && int.TryParse(raw.AsSpan(i + 1, 2), NumberStyles.HexNumber, null, out var hex)) { name.Append((char)hex); i += 2; }
                else name.Append(raw[i]);
            return new PdfName(name.ToString());
        }
        if (c == '[')
        {
            at++;
            var list = new List<object?>();
            while (true)
            {
                SkipSpace();
                if (data[at] == ']') { at++; return list; }
                list.Add(Object());
            }
        }
        if (c == '<' && at + 1 < data.Length && data[at + 1] == '<')
        {
            at += 2;
            var dict = new PdfDict();
            while (true)
            {
                SkipSpace();
                // A '>' inside a dictionary is taken as the closing ">>", and both bytes are
                // consumed.
                if (data[at] == '>') { at += 2; break; }
                var key = ((PdfName)Object()!).Value;
                dict[key] = Object();
            }
            // After "stream", CRLF or LF is skipped. Length may be a reference resolved through
            // the file, and exactly that many bytes are kept as stored.
            if (allowStream && Keyword("stream"))
            {
                if (data[at] == 13) at++;
                if (data[at] == 10) at++;
                var length = (int)(double)(file?.Resolve(dict["Length"]) ?? dict["Length"])!;
                var raw = data.AsSpan(at, length).ToArray();
                at += length;
                return new PdfStream(dict, raw);
            }
            return dict;
        }
        if (c == '<')
        {
            at++;
            var hex = new StringBuilder();
            while (data[at] != '>') { if (!Space(data[at])) hex.Append((char)data[at]); at++; }
            at++;
            // An odd number of hex digits gets a trailing 0, so <ABC> reads as AB C0.
            if (hex.Length % 2 == 1) hex.Append('0');
            return new PdfString(Convert.FromHexString(hex.ToString()));
        }
        if (c == '(') return new PdfString(Literal());
        var token = Token();
        // An empty token means a stray delimiter such as ')'. The position steps past it before
        // throwing.
        if (token == "") { at++; throw new FormatException($"unexpected '{(char)c}'"); }
        if (token is "true" or "false") return token == "true";
        if (token == "null") return null;
        if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            // "n g R" is a reference.
            int save = at;
            // Looks ahead for an integer and then an R followed by white space, a delimiter or the
            // end. Without both, the position is restored, so "1 2 3" reads as three numbers.
            SkipSpace();
            var next = Token();
            SkipSpace();
            if (int.TryParse(next, out var generation) && at < data.Length && data[at] == 'R' && (at + 1 >= data.Length || Space(data[at + 1]) || Delimiter(data[at + 1])))
            {
                at++;
                return new PdfRef((int)number, generation);
            }
            at = save;
            return number;
        }
        // Any other bare word, such as a keyword, comes back as a string.
        return token;
    }

    /// <summary>
    /// Nested parentheses are counted and kept in the bytes; only the one that balances the opening
    /// parenthesis ends the string.
    /// </summary>
    byte[] Literal()
    {
        at++;
        var bytes = new List<byte>();
        int depth = 1;
        while (at < data.Length)
        {
            var c = data[at++];
            if (c == '\\')
            {
                var e = data[at++];
                switch (e)
                {
                    case (byte)'n': bytes.Add(10); break;
                    case (byte)'r': bytes.Add(13); break;
                    case (byte)'t': bytes.Add(9); break;
                    case (byte)'b': bytes.Add(8); break;
                    case (byte)'f': bytes.Add(12); break;
                    // A backslash before a line break continues the line and adds nothing; CR LF
                    // counts as one break.
                    case 13: if (at < data.Length && data[at] == 10) at++; break;
                    case 10: break;
                    // Up to three octal digits make one byte, so \101 gives 65; values over 255
                    // keep their low byte.
                    case >= (byte)'0' and <= (byte)'7':
                        int octal = e - '0';
                        for (int k = 0; k < 2 && data[at] is >= (byte)'0' and <= (byte)'7'; k++) octal = octal * 8 + data[at++] - '0';
                        bytes.Add((byte)octal);
                        break;
                    // Any other escaped byte stands for itself, as in \( \) and \\.
                    default: bytes.Add(e); break;
                }
                continue;
            }
            if (c == '(') depth++;
            if (c == ')' && --depth == 0) break;
            bytes.Add(c);
        }
        return [.. bytes];
    }
}
