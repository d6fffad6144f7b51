/*
 * Page pixel size plus BGRA pixels, four bytes each, rows Width × 4 bytes long.
 */
namespace Beldefen.Core;

public sealed record RenderedPage(int Width, int Height, byte[] Bgra);
