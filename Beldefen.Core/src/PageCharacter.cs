/*
 * One extracted character, with its displayed box or null if pdfium gives none.
 */
namespace Beldefen.Core;

public sealed record PageCharacter(char Character, PdfRect? Box);
