using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Beldefen.Core;

/// <summary>Decodes the user's files with the operating system's decoders.</summary>
/// <remarks>
/// A photograph is brought to an edge of at most <see cref="MaxPixels"/>, never enlarged, and
/// downsampled with the Fant filter.
/// </remarks>
public static class Pictures
{
    /// <summary>The longest edge of a photograph placed in a document.</summary>
    public const int MaxPixels = 1200;

    /// <summary>
    /// Turns bytes the operating system can decode into a signature image, encoded as PNG.
    /// </summary>
    /// <exception cref="UnreadableException">The bytes are not an image the operating system can read.</exception>
    public static byte[] PrepareSignature(byte[] image) =>
        Encode(SigningCore.SignatureInk(Decode(image)));

    /// <summary>
    /// Brings a photograph to a placeable size — its longest edge at most
    /// <see cref="MaxPixels"/>, never enlarged — and re-encodes it as PNG.
    /// </summary>
    /// <exception cref="UnreadableException">The bytes are not an image the operating system can read.</exception>
    public static byte[] PreparePicture(byte[] image) =>
        Encode(Decode(image));

    /// <summary>
    /// Decodes bytes the operating system can read into RGBA pixel data, brought to an edge of
    /// at most <paramref name="maxPixels"/>. The scaled size is computed before decoding, so the
    /// operating system decodes directly to the small bitmap.
    /// </summary>
    /// <exception cref="UnreadableException">The bytes are not an image the operating system can read.</exception>
    public static Pixels Decode(byte[] image, int maxPixels = MaxPixels)
    {
        // The decode runs to completion on the calling thread. Any failure from the operating
        // system becomes an UnreadableException that carries its message; one already thrown
        // passes through unwrapped.
        try { return DecodeAsync(image, maxPixels).GetAwaiter().GetResult(); }
        catch (Exception e) when (e is not UnreadableException)
        {
            throw new UnreadableException(e.Message);
        }
    }

    /// <exception cref="UnreadableException">The bytes are not an image the operating system can read.</exception>
    private static async Task<Pixels> DecodeAsync(byte[] image, int maxPixels)
    {
        var stream = new InMemoryRandomAccessStream();
        try
        {
            await stream.WriteAsync(image.AsBuffer());
            // Writing leaves the position at the end, and the decoder must start reading from the
            // first byte.
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Capped at 1 so a small image is never enlarged. For 4000 × 3000 and 1200 the scale
            // is 0.3, giving 1200 × 900; 800 × 600 stays as it is.
            var scale = Math.Min(1.0, (double)maxPixels / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
            // A very thin image cannot round to zero: 10000 × 2 scaled by 0.12 gives a height of
            // 0.24, which is kept at 1 pixel.
            uint width = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
            uint height = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
            var transform = new BitmapTransform
            {
                ScaledWidth = width,
                ScaledHeight = height,
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            var data = (await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb))
                .DetachPixelData();
            // The scaled width and height describe the untransposed pixel grid; the decoder
            // reports transposed dimensions when EXIF orientation rotates the image.
            // OrientedPixelWidth == PixelWidth means no transposition occurred.
            bool transposed = decoder.OrientedPixelWidth != decoder.PixelWidth;
            int w = transposed ? (int)height : (int)width;
            int h = transposed ? (int)width : (int)height;
            // Anything but four bytes per pixel is refused.
            if (data.Length != w * h * 4)
            {
                throw new UnreadableException(
                    $"{data.Length} bytes for {w} × {h}");
            }
            return new Pixels(w, h, data);
        }
        finally { stream.Dispose(); }
    }

    /// <summary>Encodes pixel data as PNG.</summary>
    /// <remarks>
    /// A PNG carries a physical resolution, written as 96 pixels per inch.
    /// </remarks>
    public static byte[] Encode(Pixels pixels) => EncodeAsync(pixels).GetAwaiter().GetResult();

    private static async Task<byte[]> EncodeAsync(Pixels pixels)
    {
        var stream = new InMemoryRandomAccessStream();
        try
        {
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // Straight alpha is the same mode Decode asks for; 96 by 96 is the resolution written
            // into the file.
            encoder.SetPixelData(
                BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight,
                (uint)pixels.Width, (uint)pixels.Height, 96, 96, pixels.Rgba);
            // The whole image must be flushed before the stream's size is the size of the PNG.
            await encoder.FlushAsync();
            var bytes = new byte[stream.Size];
            // The encoder leaves the position at the end, so reading starts again from the first
            // byte.
            stream.Seek(0);
            await stream.ReadAsync(bytes.AsBuffer(), (uint)bytes.Length, InputStreamOptions.None);
            return bytes;
        }
        finally { stream.Dispose(); }
    }

    /// <summary>The operating system could not read the bytes, and said why.</summary>
    public sealed class UnreadableException(string message) : Exception(message);
}
