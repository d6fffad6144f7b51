/*
 * A signature form field: its name (possibly empty), zero-based page and displayed rectangle.
 */
namespace Beldefen.Core;

public sealed record SignatureWidget(string Name, int Page, PdfRect Rect);
