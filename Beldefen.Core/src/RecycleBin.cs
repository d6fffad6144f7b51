using System.Runtime.InteropServices;

namespace Beldefen.Core;

/// <summary>Sends a file to the Windows Recycle Bin.</summary>
/// <remarks>
/// The flags keep the operation silent, never prompt, and report a file the bin refuses as a
/// failure rather than surfacing an OS dialog.
/// </remarks>
public static class RecycleBin
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>
    /// Sequential Unicode layout matches the wide-character struct the Unicode entry point expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    /// <summary>Move <paramref name="path"/> to the Recycle Bin; throws if the shell refuses.</summary>
    public static void Send(string path)
    {
        // The shell honours undo only for fully qualified paths, so a relative one could be
        // deleted outright.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // pFrom is double-null-terminated: one for the string, one for the list it ends.
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_WANTNUKEWARNING | FOF_SILENT | FOF_NOERRORUI),
        };
        var code = SHFileOperation(ref op);
        // A zero return alone is not taken as success; an aborted flag, or the path still existing
        // as file or folder, also counts as refusal.
        if (code != 0 || op.fAnyOperationsAborted != 0 || File.Exists(path) || Directory.Exists(path))
            throw new IOException($"The Recycle Bin did not take {Path.GetFileName(path)} (0x{code:X}).");
    }
}
