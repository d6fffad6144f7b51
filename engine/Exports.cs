using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Beldefen.Core;

namespace Beldefen.Engine;

/// <summary>A failure the engine reports as a status, with its message.</summary>
sealed class EngineException(CoreFailure failure, string message) : Exception(message)
{
    public CoreFailure Failure { get; } = failure;
}

/// <summary>
/// The C functions of the engine, and what they share: strings in are UTF-8 with a trailing NUL,
/// everything handed out is freed by beldefen_free, and no exception leaves an export.
/// </summary>
static unsafe partial class Exports
{
    static readonly byte* Version = (byte*)NativeMemory.AllocZeroed(64);

    static Exports()
    {
        var text = "Beldefen engine 1.0"u8;
        text.CopyTo(new Span<byte>(Version, 63));
    }

    [UnmanagedCallersOnly(EntryPoint = "beldefen_version", CallConvs = [typeof(CallConvCdecl)])]
    static nint BeldefenVersion() => (nint)Version;

    [UnmanagedCallersOnly(EntryPoint = "beldefen_free", CallConvs = [typeof(CallConvCdecl)])]
    static void BeldefenFree(nint pointer) => NativeMemory.Free((void*)pointer);

    /// <summary>A NUL-terminated UTF-8 argument; null reads as "".</summary>
    internal static string Text(byte* text) => Marshal.PtrToStringUTF8((nint)text) ?? "";

    /// <summary>Bytes handed in with their length; null reads as empty.</summary>
    internal static byte[] Bytes(byte* bytes, nuint length) =>
        bytes == null ? [] : new ReadOnlySpan<byte>(bytes, checked((int)length)).ToArray();

    /// <summary>A NUL-terminated UTF-8 copy of the text, for the caller to free.</summary>
    internal static nint Give(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var output = (byte*)NativeMemory.Alloc((nuint)bytes.Length + 1);
        bytes.CopyTo(new Span<byte>(output, bytes.Length));
        output[bytes.Length] = 0;
        return (nint)output;
    }

    /// <summary>A copy of the bytes, for the caller to free.</summary>
    internal static nint Give(ReadOnlySpan<byte> bytes, nuint* length)
    {
        var output = NativeMemory.Alloc((nuint)Math.Max(1, bytes.Length));
        bytes.CopyTo(new Span<byte>(output, bytes.Length));
        *length = (nuint)bytes.Length;
        return (nint)output;
    }

    /// <summary>
    /// Runs an export's work: 0 when it returns, else the failure's code with its message in
    /// *error. Nothing is thrown past this.
    /// </summary>
    internal static int Run(nint* error, Action work)
    {
        if (error != null) *error = 0;
        try
        {
            work();
            return 0;
        }
        catch (Exception failure)
        {
            if (error != null) *error = Give(failure.Message);
            return (int)(failure is EngineException known ? known.Failure : CoreFailure.Failed);
        }
    }
}
