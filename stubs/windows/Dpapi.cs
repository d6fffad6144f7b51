// Stand-in for Windows' DPAPI (crypt32.dll CryptProtectData / CryptUnprotectData, kernel32.dll
// LocalFree) off Windows: seals bytes with AES-GCM under a key drawn from a per-user secret (made
// once, readable by the user alone) and the caller's entropy, so that other entropy or altered
// bytes do not open.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Beldefen.Stubs;

/// <summary>
/// Windows DPAPI ties blobs to the user's logon credentials and uses its own blob format. This stub
/// keys them to a random per-user secret file instead, so its blobs and Windows' blobs do not open
/// each other.
/// </summary>
static unsafe class Dpapi
{
    /// <summary>Windows' DATA_BLOB.</summary>
    struct Blob
    {
        public int Size;
        public byte* Data;
    }

    const int InvalidData = 13;

    static byte[] Secret()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "beldefen-dpapi");
        var file = Path.Combine(folder, "secret");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            using var created = new FileStream(file + ".part", new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            created.Write(RandomNumberGenerator.GetBytes(32));
            created.Close();
            // Another process may have made it meanwhile; the first one stays.
            try { File.Move(file + ".part", file, overwrite: false); }
            catch (IOException) { File.Delete(file + ".part"); }
        }
        return File.ReadAllBytes(file);
    }

    static byte[] Key(Blob* entropy) =>
        HMACSHA256.HashData(Secret(), entropy == null || entropy->Data == null ? [] : new ReadOnlySpan<byte>(entropy->Data, entropy->Size));

    static int Give(byte[] bytes, Blob* output)
    {
        output->Data = (byte*)NativeMemory.Alloc((nuint)Math.Max(1, bytes.Length));
        output->Size = bytes.Length;
        bytes.CopyTo(new Span<byte>(output->Data, bytes.Length));
        return 1;
    }

    /// <summary>
    /// The description, prompt and flags are ignored. Unlike on Windows, the description is not
    /// stored in the blob, and CryptUnprotectData never returns one.
    /// </summary>
    [UnmanagedCallersOnly(EntryPoint = "CryptProtectData", CallConvs = [typeof(CallConvCdecl)])]
    static int CryptProtectData(Blob* input, char* description, Blob* entropy, nint reserved, nint prompt, int flags, Blob* output)
    {
        try
        {
            var plain = new ReadOnlySpan<byte>(input->Data, input->Size);
            // Sealed: nonce (12) | tag (16) | cipher text.
            var sealedBytes = new byte[28 + plain.Length];
            RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, 12));
            using var aes = new AesGcm(Key(entropy), 16);
            aes.Encrypt(sealedBytes.AsSpan(0, 12), plain, sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16));
            return Give(sealedBytes, output);
        }
        catch (Exception)
        {
            Marshal.SetLastSystemError(InvalidData);
            return 0;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "CryptUnprotectData", CallConvs = [typeof(CallConvCdecl)])]
    static int CryptUnprotectData(Blob* input, nint description, Blob* entropy, nint reserved, nint prompt, int flags, Blob* output)
    {
        try
        {
            var sealedBytes = new ReadOnlySpan<byte>(input->Data, input->Size);
            if (sealedBytes.Length < 28) throw new CryptographicException("too short");
            var plain = new byte[sealedBytes.Length - 28];
            using var aes = new AesGcm(Key(entropy), 16);
            aes.Decrypt(sealedBytes[..12], sealedBytes[28..], sealedBytes.Slice(12, 16), plain);
            return Give(plain, output);
        }
        catch (Exception)
        {
            // Other entropy, another user's secret or altered bytes.
            Marshal.SetLastSystemError(InvalidData);
            return 0;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "LocalFree", CallConvs = [typeof(CallConvCdecl)])]
    static nint LocalFree(nint memory)
    {
        NativeMemory.Free((void*)memory);
        return 0;
    }
}
