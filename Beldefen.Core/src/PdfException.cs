/*
 * Raised when pdfium cannot open or load a PDF; Why gives the cause.
 */
namespace Beldefen.Core;

public sealed class PdfException : Exception
{
    /// <summary>
    /// Password is used only when loading fails with pdfium's password error.
    /// </summary>
    public enum Kind
    {
        Unreadable,
        Password
    }

    public PdfException(Kind why)
    {
        Why = why;
    }

    public Kind Why { get; }
}
