/*
 * Declares the entry points of the native BeldefenCore library and the helpers that carry data
 * across to it. Text goes in as null-terminated UTF-8 byte arrays built by C. Results and error
 * text come back as pointers owned by the core, which Take copies into managed memory and then
 * releases through beldefen_free. A caller passes out parameters for the result and the error,
 * reads the result with Take, and calls Check with the returned status and the error pointer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Beldefen.Core;

internal static class Native
{
    /// <summary>
    /// Given without a file extension, so the runtime's native library probing picks the platform's
    /// form of the name.
    /// </summary>
    private const string Dll = "BeldefenCore";

    [DllImport(Dll, EntryPoint = "beldefen_version")]
    public static extern nint beldefen_version();

    [DllImport(Dll, EntryPoint = "beldefen_cloud_sync")]
    public static extern int beldefen_cloud_sync(byte[] optionsJson, TokenCallback token, nint context, out nint resultJson, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_word_to_pdf")]
    public static extern int beldefen_word_to_pdf(byte[] word, nuint wordLength, byte[] optionsJson, TokenCallback token, nint context, out nint pdf, out nuint pdfLength, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_cloud_journal_move")]
    public static extern int beldefen_cloud_journal_move(byte[] root, byte[] from, byte[] to, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_free")]
    public static extern void beldefen_free(nint pointer);

    [DllImport(Dll, EntryPoint = "beldefen_profiles")]
    public static extern int beldefen_profiles(byte[] optionsJson, out nint resultJson, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_profiles_save")]
    public static extern int beldefen_profiles_save(byte[] optionsJson, out nint resultJson, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_profile_image")]
    public static extern int beldefen_profile_image(byte[] optionsJson, byte[] png, nuint pngLength, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_profiles_history")]
    public static extern int beldefen_profiles_history(byte[] optionsJson, out nint resultJson, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_profiles_restore")]
    public static extern int beldefen_profiles_restore(byte[] optionsJson, out nint resultJson, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_settings_sync")]
    public static extern int beldefen_settings_sync(byte[] optionsJson, TokenCallback token, nint context, out nint resultJson, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_sign_pdf")]
    public static extern int beldefen_sign_pdf(byte[] pdf, nuint pdfLength, byte[] optionsJson, byte[] stampPdf, nuint stampLength, nint[] chain, nuint[] chainLengths, nuint chainCount, SignCallback sign, nint context, out nint output, out nuint outputLength, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_standard_stamp")]
    public static extern int beldefen_standard_stamp(byte[] optionsJson, byte[] rgba, nuint width, nuint height, out nint output, out nuint outputLength, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_signature_ink")]
    public static extern int beldefen_signature_ink(byte[] rgba, nuint width, nuint height, out nint output, out nuint outputWidth, out nuint outputHeight, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_verify_pdf")]
    public static extern int beldefen_verify_pdf(byte[] pdf, nuint pdfLength, byte[] optionsJson, out nint resultJson, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_windows_identities")]
    public static extern int beldefen_windows_identities(out nint resultJson, out nint error);

    [DllImport(Dll, EntryPoint = "beldefen_sign_pdf_windows")]
    public static extern int beldefen_sign_pdf_windows(byte[] pdf, nuint pdfLength, byte[] optionsJson, byte[] stampPdf, nuint stampLength, byte[] thumbprint, int allowUserInteraction, out nint output, out nuint outputLength, out nint error);

    /// <summary>
    /// Appends a terminating zero before encoding so the core reads a C string; "ab" becomes the
    /// three bytes 0x61 0x62 0x00.
    /// </summary>
    public static byte[] C(string text) => Encoding.UTF8.GetBytes(text + "\0");

    /// <summary>The UTF-8 text the core handed over, freed afterwards.</summary>
    public static string Take(nint pointer)
    {
        // A null pointer means the core handed nothing over, so the result is empty and nothing is
        // freed.
        if (pointer == IntPtr.Zero) return "";
        try
        {
            return Marshal.PtrToStringUTF8(pointer) ?? "";
        }
        finally
        {
            // Runs in finally so the pointer is released even if conversion throws; each pointer
            // must reach Take only once, since it is no longer valid afterwards.
            beldefen_free(pointer);
        }
    }

    /// <summary>The bytes the core handed over, freed afterwards.</summary>
    public static byte[] Take(nint pointer, nuint length)
    {
        if (pointer == IntPtr.Zero) return Array.Empty<byte>();
        try
        {
            // The checked cast throws OverflowException for lengths above int.MaxValue, and the
            // finally block still releases the pointer.
            var bytes = new byte[checked((int)length)];
            Marshal.Copy(pointer, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            beldefen_free(pointer);
        }
    }

    public static void Check(int status, nint error)
    {
        // Taken before the status test, so the error text is freed on success too, not only on
        // failure.
        var message = Take(error);
        if (status != 0)
        {
            // Status 0 means success. A nonzero status that is not a CoreFailure member becomes
            // Failed. With status 5 and no error text, the message reads "The core failed (5)".
            var failure = Enum.IsDefined((CoreFailure)status) ? (CoreFailure)status : CoreFailure.Failed;
            throw new CoreException(message == "" ? $"The core failed ({status})" : message, failure);
        }
    }

    /// <summary>
    /// The core calls back through this pointer with Cdecl, so the delegate handed over must stay
    /// referenced until the native call returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SignCallback(nint context, nint message, nuint messageLength, nint output, nuint capacity, out nuint length);

    /// <summary>
    /// Same lifetime rule as the signing callback: the delegate must stay referenced until the
    /// native call that receives it returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int TokenCallback(nint context, int refresh, nint output, nuint capacity, out nuint length);
}
