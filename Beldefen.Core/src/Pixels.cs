namespace Beldefen.Core;

/// <summary>
/// RGBA bitmap (4 bytes per pixel: red, green, blue, alpha);
/// <see cref="Width"/> and <see cref="Height"/> are in pixels.
/// </summary>
public sealed record Pixels(int Width, int Height, byte[] Rgba);
