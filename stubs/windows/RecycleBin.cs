// Stand-in for Windows' Recycle Bin (shell32.dll SHFileOperation) off Windows: FO_DELETE moves the
// file or folder into the user's trash in the freedesktop layout (~/.local/share/Trash/files and
// info/*.trashinfo); other operations and failures answer with a non-zero code.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Beldefen.Stubs;

static unsafe class RecycleBin
{
    /// <summary>Windows' SHFILEOPSTRUCTW.</summary>
    struct Operation
    {
        public nint Window;
        public uint Function;
        public char* From;
        public char* To;
        public ushort Flags;
        public int Aborted;
        public nint NameMappings;
        public char* Title;
    }

    const uint Delete = 3;

    [UnmanagedCallersOnly(EntryPoint = "SHFileOperation", CallConvs = [typeof(CallConvCdecl)])]
    static int SHFileOperation(Operation* operation) => Run(operation);

    [UnmanagedCallersOnly(EntryPoint = "SHFileOperationW", CallConvs = [typeof(CallConvCdecl)])]
    static int SHFileOperationW(Operation* operation) => Run(operation);

    static int Run(Operation* operation)
    {
        // Flags is never read here: the stub always moves the item to the trash and shows no
        // dialog. Windows' SHFileOperation with FO_DELETE deletes for good unless FOF_ALLOWUNDO is
        // set, and it may ask for confirmation or show progress unless the flags turn that off.
        if (operation->Function != Delete || operation->From == null) return 0x78;
        // pFrom is a list of paths, each ending in a NUL, the list in a second one.
        var from = operation->From;
        try
        {
            while (*from != 0)
            {
                var path = new string(from);
                from += path.Length + 1;
                Trash(path);
            }
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            operation->Aborted = 1;
            return error is FileNotFoundException or DirectoryNotFoundException ? 2 : 5;
        }
    }

    static void Trash(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) throw new FileNotFoundException(path);
        var trash = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Trash");
        var files = Directory.CreateDirectory(Path.Combine(trash, "files")).FullName;
        var info = Directory.CreateDirectory(Path.Combine(trash, "info")).FullName;
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        var stored = name;
        for (int n = 2; File.Exists(Path.Combine(files, stored)) || Directory.Exists(Path.Combine(files, stored)) || File.Exists(Path.Combine(info, stored + ".trashinfo")); n++)
            stored = $"{Path.GetFileNameWithoutExtension(name)}.{n}{Path.GetExtension(name)}";
        File.WriteAllText(Path.Combine(info, stored + ".trashinfo"),
            $"[Trash Info]\nPath={string.Join('/', Path.GetFullPath(path).Split('/').Select(Uri.EscapeDataString))}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        var target = Path.Combine(files, stored);
        try
        {
            if (Directory.Exists(path)) Directory.Move(path, target);
            else File.Move(path, target);
        }
        catch (IOException)
        {
            // Another file system: copied over, then removed here.
            Copy(path, target);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
        }
    }

    static void Copy(string from, string to)
    {
        if (File.Exists(from))
        {
            File.Copy(from, to);
            return;
        }
        Directory.CreateDirectory(to);
        foreach (var entry in Directory.EnumerateFileSystemEntries(from))
            Copy(entry, Path.Combine(to, Path.GetFileName(entry)));
    }
}
