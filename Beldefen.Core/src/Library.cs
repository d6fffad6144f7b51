namespace Beldefen.Core;

public sealed class LibraryException(LibraryException.Reason why, string name) : Exception
{
    public enum Reason { BadName, FolderExists }

    public Reason Why { get; } = why;
    public string Name { get; } = name;
}

/// The cabinet on this machine, kept in the shape the cloud ones are kept in:
/// one root folder, with the two folders "To Sign" and
/// "Signed", with whatever folders the people made kept as made, and filed documents
/// travelling with their folder.
public sealed class Library
{
    public const string ToSignFolder = "To Sign";
    public const string SignedFolder = "Signed";

    public Library(string root)
    {
        // Kept absolute so item paths, and ItemAt's comparison, are full paths.
        Root = Path.GetFullPath(root);
        Items = [];
        Folders = [];
    }

    public enum Kind { ToSign, Signed }

    public sealed record Item(string Path, Kind Kind, DateTime Modified, string Folder)
    {
        /// the name of the document, which is the name of the file
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    }

    public string Root { get; }
    public IReadOnlyList<Item> Items { get; private set; }

    /// every folder anywhere in the cabinet, whether it has a document in it or not, so
    /// that a folder somebody made away is one somebody can still choose
    public IReadOnlyList<string> Folders { get; private set; }

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Beldefen");

    private string Tree(Kind kind) => Path.Combine(Root, kind == Kind.ToSign ? ToSignFolder : SignedFolder);

    /// where a folder of the cabinet lives, creating it
    public string Directory(Kind kind, string folder)
    {
        // Library paths use '/', turned into '\\' on disk; "" is the tree itself. Every call
        // creates the folder, even from Reload.
        var path = folder == "" ? Tree(kind) : Path.Combine(Tree(kind), folder.Replace('/', '\\'));
        System.IO.Directory.CreateDirectory(path);
        return path;
    }

    public void Reload()
    {
        var found = new List<Item>();
        // Ignoring case in the current culture, so a folder present in both trees, or differing
        // only in case, is listed once.
        var folders = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var kind in new[] { Kind.ToSign, Kind.Signed })
        {
            var tree = Directory(kind, "");
            foreach (var path in Walk(tree))
            {
                // For a file this still ends in the file's own name, removed below.
                var folder = Path.GetRelativePath(tree, path).Replace('\\', '/');
                if (System.IO.Directory.Exists(path)) folders.Add(folder);
                else if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // "Tax/Q1/a.pdf" becomes "Tax/Q1"; "a.pdf" at the top becomes "".
                    var at = folder.Contains('/') ? folder[..folder.LastIndexOf('/')] : "";
                    found.Add(new Item(path, kind, File.GetLastWriteTime(path), at));
                }
            }
        }
        // Newest first, by last write time.
        Items = found.OrderByDescending(i => i.Modified).ToList();
        Folders = folders.ToList();
    }

    /// everything in a tree which is not hidden, a folder followed by its contents
    private static IEnumerable<string> Walk(string directory)
    {
        IEnumerable<string> entries;
        // Listed in full inside the try, since an iterator cannot yield from a try with a catch;
        // an unreadable folder then yields nothing instead of failing the whole reload.
        try { entries = System.IO.Directory.EnumerateFileSystemEntries(directory).ToList(); }
        catch (IOException) { yield break; }
        catch (UnauthorizedAccessException) { yield break; }
        foreach (var entry in entries)
        {
            // A hidden or dot-named folder is skipped together with everything inside it.
            if (Path.GetFileName(entry).StartsWith('.')
                || (File.GetAttributes(entry) & FileAttributes.Hidden) != 0) continue;
            yield return entry;
            if (System.IO.Directory.Exists(entry))
                foreach (var rest in Walk(entry)) yield return rest;
        }
    }

    /// Which of the stored documents a path is, when Files leaves you one of its own.
    public Item? ItemAt(string path)
    {
        var wanted = Path.GetFullPath(path);
        // Ignoring case; only items found by the last Reload can match.
        return Items.FirstOrDefault(i => string.Equals(i.Path, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// the folders directly in a folder, "" being the To Sign folder itself
    public IEnumerable<string> Subfolders(string parent) => Folders.Where(f => Parent(f) == parent);

    /// the parent of a library path, "" for one at the top
    public static string Parent(string path) => path.Contains('/') ? path[..path.LastIndexOf('/')] : "";

    /// the last part of a library path, its own name
    public static string Leaf(string path) => path.Contains('/') ? path[(path.LastIndexOf('/') + 1)..] : path;

    /// Files added for signing, steering around names which are taken. A file which is
    /// the same as one of them answers with that one instead, so that signing it again
    /// cannot leave two copies of everything around.
    public string AddToSign(byte[] pdf, string name, string folder = "")
    {
        var waiting = Directory(Kind.ToSign, folder);
        // An identical document returns its existing path with nothing written and no reload.
        if (SameDocument(pdf, name, waiting) is { } same) return same;
        var target = Unique(waiting, name);
        File.WriteAllBytes(target, pdf);
        Reload();
        return target;
    }

    /// Files a signed result: in the folder you said, else in the folder of the document
    /// it was signed from; one which was waiting leaves the waiting tree.
    public string SaveSigned(byte[] signed, string originalName, string suffix, string? original = null,
        string? folder = null)
    {
        var source = original is null ? null : ItemAt(original);
        // The folder given, else the source's folder, else the top. The source is found only if
        // `original` was listed by the last Reload.
        var target = Unique(Directory(Kind.Signed, folder ?? source?.Folder ?? ""), originalName + suffix);
        File.WriteAllBytes(target, signed);
        // Deleted only after the copy is written, and only from To Sign; a signed source stays.
        if (source?.Kind == Kind.ToSign) File.Delete(source.Path);
        Reload();
        return target;
    }

    /// Making an empty folder in a folder of the cabinet's own choosing,
    /// both places, since a folder is where the matching documents of the two trees are.
    /// Its name is the only one of its own level.
    public string CreateFolder(string name, string parent = "")
    {
        // Only the new leaf is checked; `parent` is taken as given.
        var path = parent == "" ? CheckedName(name) : parent + "/" + CheckedName(name);
        // Checked against the folders of the last Reload, ignoring case, across both trees.
        if (Folders.Any(f => string.Equals(f, path, StringComparison.CurrentCultureIgnoreCase)))
            throw new LibraryException(LibraryException.Reason.FolderExists, Leaf(path));
        Directory(Kind.ToSign, path);
        Directory(Kind.Signed, path);
        Reload();
        return path;
    }

    /// A name a folder of documents can take: one, not a path, not hidden, not one
    /// Windows will not take.
    public static string CheckedName(string name)
    {
        var trimmed = name.Trim();
        // Checked after trimming, though the exception reports the name as given. A leading dot
        // would make the folder invisible to Walk.
        if (trimmed == "" || trimmed.StartsWith('.') || trimmed.EndsWith('.') || trimmed.Length > 200
            || trimmed.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            throw new LibraryException(LibraryException.Reason.BadName, name);
        return trimmed;
    }

    /// Whether a document is already in a folder as it is, same bytes and the same name.
    private static string? SameDocument(byte[] pdf, string name, string folder) =>
        System.IO.Directory.EnumerateFiles(folder, "*.pdf").FirstOrDefault(file =>
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // Matches "name" and the "name N" form Unique produces: for "Lease", "Lease 3" counts,
            // "Lease copy" does not.
            bool named = stem == name || (stem.StartsWith(name + " ") && int.TryParse(stem[(name.Length + 1)..], out _));
            // Sizes compared first, so a file is read only when its length already matches.
            return named && new FileInfo(file).Length == pdf.Length
                && File.ReadAllBytes(file).AsSpan().SequenceEqual(pdf);
        });

    /// the path to write a document at, with a counter if that one is taken
    public static string Unique(string folder, string name)
    {
        var target = Path.Combine(folder, name + ".pdf");
        // Counting starts at 2: "name.pdf", then "name 2.pdf", "name 3.pdf".
        for (int n = 2; File.Exists(target); n++) target = Path.Combine(folder, $"{name} {n}.pdf");
        return target;
    }
}
