using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Beldefen.Core;

/// Windows' own protection for secrets it must keep across restarts. No prompt, no key
/// of ours to manage — readable by this user, only.
static class Dpapi
{
    /// <summary>
    /// Laid out as Windows' DATA_BLOB: a 32-bit byte count, then the pointer, in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public nint Data;
    }

    /// <summary>
    /// CRYPTPROTECT_UI_FORBIDDEN: a call that would need to show a prompt fails instead.
    /// </summary>
    const int UiForbidden = 1;

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, ref Blob entropy,
        nint reserved, nint prompt, int flags, out Blob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// `entropy` is the application's own secret mixed in, so another program running as
    /// the same user cannot merely ask Windows to give our bytes back.
    public static byte[] Protect(byte[] data, byte[] entropy) => Run(data, entropy, true);

    public static byte[] Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, false);

    private static byte[] Run(byte[] data, byte[] entropy, bool protect)
    {
        // Pinned so the addresses handed to Windows cannot move during the call; the outer finally
        // frees both even when it throws.
        var d = GCHandle.Alloc(data, GCHandleType.Pinned);
        var e = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = data.Length, Data = d.AddrOfPinnedObject() };
            var entropyBlob = new Blob { Size = entropy.Length, Data = e.AddrOfPinnedObject() };
            bool ok = protect
                ? CryptProtectData(ref input, "Beldefen", ref entropyBlob, 0, 0, UiForbidden, out var output)
                : CryptUnprotectData(ref input, 0, ref entropyBlob, 0, 0, UiForbidden, out output);
            // Unprotecting with entropy other than what Protect was given fails here.
            if (!ok) throw new CryptographicException(Marshal.GetLastWin32Error());
            // The output buffer belongs to Windows and is released with LocalFree once copied.
            try
            {
                var bytes = new byte[output.Size];
                Marshal.Copy(output.Data, bytes, 0, output.Size);
                return bytes;
            }
            finally { LocalFree(output.Data); }
        }
        finally { d.Free(); e.Free(); }
    }
}
