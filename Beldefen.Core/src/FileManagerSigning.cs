namespace Beldefen.Core;

/// Managing a selection: signing the marked documents and
/// opening them in the place you put theirs, or moving your placements onto the others.
/// Knowing a placement's meaning, reading its page, reading, writing and moving a
/// document.
public static class FileManagerSigning
{
    /// a margin inside which two renderings of the same page still agree
    public const double PageTolerance = 2;

    /// how far, in points (five millimetres), one placement may be from another and count as the same place
    public const double PlaceTolerance = 14.173228346456694;

    /// Files whose pages share a size and place their spots alike, one entry
    /// per group.
    public static List<List<BatchSigning.Entry>> Groups(IEnumerable<BatchSigning.Entry> entries)
    {
        var groups = new List<List<BatchSigning.Entry>>();
        foreach (var entry in entries.Where(e => e.Data is not null))
        {
            // A new entry is compared only with each group's first member, so which group it joins
            // depends on the order of `entries`.
            var group = groups.FirstOrDefault(g => SamePlace(g[0], entry));
            if (group is not null) group.Add(entry);
            else groups.Add([entry]);
        }
        return groups;
    }

    /// Whether two files are one set of forms in one place: the
    /// same page sizes from the end and the first placements meeting on every face.
    public static bool SamePlace(BatchSigning.Entry a, BatchSigning.Entry b)
    {
        // An entry without placements matches nothing, not even itself, and ends up alone in its
        // own group.
        if (a.Data is null || b.Data is null || a.Placements.Count == 0 || b.Placements.Count == 0) return false;
        var pa = a.Placements[0];
        var pb = b.Placements[0];
        // Pages count from the end: page 3 of 5 and page 1 of 3 (zero-based) are both
        // second-to-last and agree.
        if (a.PageCount - pa.Page != b.PageCount - pb.Page) return false;
        var (pwa, pha) = a.PageSizes[pa.Page];
        var (pwb, phb) = b.PageSizes[pb.Page];
        if (Math.Abs(pwa - pwb) > PageTolerance || Math.Abs(pha - phb) > PageTolerance) return false;
        // 14.1732… points is 5 mm × 72 / 25.4; X, Y, width and height may each differ by that
        // much.
        return Math.Abs(pa.Rect.X - pb.Rect.X) <= PlaceTolerance
            && Math.Abs(pa.Rect.Y - pb.Rect.Y) <= PlaceTolerance
            && Math.Abs(pa.Rect.Width - pb.Rect.Width) <= PlaceTolerance
            && Math.Abs(pa.Rect.Height - pb.Rect.Height) <= PlaceTolerance;
    }

    /// Putting one form's signature onto its partners: keep the
    /// distance from the end, make the names unused, ask only when the places differ.
    public static void Apply(IEnumerable<List<BatchSigning.Entry>> groups)
    {
        foreach (var group in groups)
        {
            var first = group[0];
            // Only a group whose first entry was adjusted is spread; the others keep their own
            // placements.
            if (!first.Adjusted) continue;
            foreach (var entry in group.Skip(1))
            {
                entry.Placements = [.. first.Placements.Select(p => p with
                {
                    Page = Math.Clamp(entry.PageCount - (first.PageCount - p.Page), 0, entry.PageCount - 1),
                    FieldName = null
                })];
                entry.Selected = first.Selected;
                entry.Adjusted = true;
            }
        }
    }

    /// The sibling speaking the language the document's own folder does not.
    public static readonly string[] FolderNames = ["Signed", "Podepsáno"];

    /// <summary>
    /// "Signed" gives "Podepsáno"; any other name, including one not in the list, gives "Signed".
    /// </summary>
    public static string OtherFolderName(string name) => FolderNames.FirstOrDefault(n => n != name) ?? FolderNames[0];

    /// The folder such a sharing saves next to a document: the one of the two names which
    /// exists, when exactly one does, else the document's own language.
    public static string SignedFolder(string original, string name, string otherName)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(original))!;
        string signed = Path.Combine(folder, name);
        string other = Path.Combine(folder, otherName);
        // The other name wins only when it exists and `name` does not; with both or neither
        // present, `name` is used.
        return !Directory.Exists(signed) && Directory.Exists(other) ? other : signed;
    }

    /// Writes a finished signing beside its source, steering around names that are taken.
    public static string SaveSigned(byte[] signed, string original, string name, string otherName)
    {
        string folder = SignedFolder(original, name, otherName);
        Directory.CreateDirectory(folder);
        string stem = Path.GetFileNameWithoutExtension(original);
        for (int n = 1; ; n++)
        {
            // Tries "stem.pdf", then "stem 2.pdf", "stem 3.pdf" and so on, always with a .pdf
            // extension.
            string target = Path.Combine(folder, n == 1 ? stem + ".pdf" : $"{stem} {n}.pdf");
            if (File.Exists(target)) continue;
            try
            {
                // CreateNew refuses a file that appeared since the check; the filter moves on to
                // the next number only then and lets any other IOException through.
                using var stream = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                stream.Write(signed);
                return target;
            }
            catch (IOException) when (File.Exists(target)) { }
        }
    }
}
