/*
 * Wraps a native signing engine: each public method turns its inputs into camelCase JSON or raw
 * buffers, calls a Native export, hands its error out-parameter to Native.Check, and takes the
 * engine's output through Native.Take before deserializing or returning it. The shared Json
 * options shape both the requests and the results. SignWithKey is the only path where the engine
 * calls back into managed code, through SignWith, which signs each message with the caller's RSA
 * or ECDsa key.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Beldefen.Core;

public static class SigningCore
{
    public static string InterfaceVersion => Marshal.PtrToStringUTF8(Native.beldefen_version()) ?? "";

    public static IReadOnlyList<VerifiedSignature> Verify(byte[] pdf, bool online = false, IEnumerable<byte[]>? additionalAnchors = null)
    {
        var config = new JsonObject();
        // The online key is written only when true, so offline requests send an empty object
        // unless anchors are given.
        if (online) config["online"] = true;
        if (additionalAnchors is not null)
            config["additionalAnchors"] = new JsonArray(additionalAnchors.Select(a => (JsonNode)Convert.ToBase64String(a)).ToArray());
        Native.Check(Native.beldefen_verify_pdf(pdf, (nuint)pdf.Length, Native.C(config.ToJsonString()), out var output, out var err), err);
        var result = JsonSerializer.Deserialize<VerifyResult>(Native.Take(output), Json);
        // A null result or a missing signatures list both yield an empty list.
        return result?.Signatures ?? [];
    }

    public static IReadOnlyList<WindowsIdentity> WindowsIdentities()
    {
        Native.Check(Native.beldefen_windows_identities(out var output, out var err), err);
        var result = JsonSerializer.Deserialize<IdentitiesResult>(Native.Take(output), Json);
        return result?.Identities ?? [];
    }

    public static byte[] StandardStamp(StampOptions options, Pixels? image = null)
    {
        var json = Native.C(JsonSerializer.Serialize(options, Json));
        // Without an image, null pixels with width and height 0 are passed.
        Native.Check(Native.beldefen_standard_stamp(json, image?.Rgba, (nuint)(image?.Width ?? 0), (nuint)(image?.Height ?? 0), out var output, out var length, out var err), err);
        return Native.Take(output, length);
    }

    public static Pixels SignatureInk(Pixels picture)
    {
        Native.Check(Native.beldefen_signature_ink(picture.Rgba, (nuint)picture.Width, (nuint)picture.Height, out var output, out var width, out var height, out var err), err);
        // The output is RGBA, so its byte count is width × height × 4; for example, 100 × 50 gives
        // 20000 bytes.
        return new Pixels((int)width, (int)height, Native.Take(output, width * height * 4));
    }

    public static byte[] SignWithWindowsIdentity(byte[] pdf, SignOptions options, byte[]? stamp, string? thumbprint, bool allowUserInteraction)
    {
        Native.Check(Native.beldefen_sign_pdf_windows(pdf, (nuint)pdf.Length, Native.C(JsonSerializer.Serialize(options, Json)),
            stamp, (nuint)(stamp?.Length ?? 0), Native.C(thumbprint), allowUserInteraction ? 1 : 0, out var output, out var length, out var err), err);
        return Native.Take(output, length);
    }

    public static byte[] SignWithKey(byte[] pdf, SignOptions options, byte[]? stamp, IReadOnlyList<X509Certificate2> chain, AsymmetricAlgorithm key)
    {
        // Each certificate's DER is pinned for the call, and the key travels as the callback's
        // context.
        var ders = chain.Select(c => c.RawData).ToList();
        // Pinning stops the arrays from moving while their addresses are with the engine; the
        // handles are freed in the finally block.
        var pins = ders.Select(d => GCHandle.Alloc(d, GCHandleType.Pinned)).ToList();
        var context = GCHandle.Alloc(key);
        Native.SignCallback callback = SignWith;
        try
        {
            // The null-forgiving operator only silences the compiler; a null stamp goes with
            // length 0.
            Native.Check(Native.beldefen_sign_pdf(pdf, (nuint)pdf.Length, Native.C(JsonSerializer.Serialize(options, Json)),
                stamp!, (nuint)(stamp?.Length ?? 0), [.. pins.Select(p => p.AddrOfPinnedObject())], [.. ders.Select(d => (nuint)d.Length)],
                (nuint)ders.Count, callback, GCHandle.ToIntPtr(context), out var output, out var length, out var err), err);
            return Native.Take(output, length);
        }
        finally
        {
            // The engine may call back until it returns, so the delegate lives until then.
            GC.KeepAlive(callback);
            context.Free();
            foreach (var pin in pins) pin.Free();
        }
    }

    /// <summary>
    /// Returns 0 with length set on success, 1 on any exception, 2 when the signature exceeds
    /// capacity, and 3 when the key is neither RSA nor ECDsa; length stays 0 on every failure. RSA
    /// uses SHA-256 with PKCS#1 v1.5 padding, and ECDSA uses SHA-256 with a DER-encoded sequence.
    /// </summary>
    private static int SignWith(nint context, nint message, nuint messageLength, nint output, nuint capacity, out nuint length)
    {
        length = 0;
        try
        {
            var data = new byte[(int)messageLength];
            Marshal.Copy(message, data, 0, data.Length);
            byte[]? signature = GCHandle.FromIntPtr(context).Target switch
            {
                RSA rsa => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                ECDsa ec => ec.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence),
                _ => null
            };
            if (signature is null) return 3;
            // A 2048-bit RSA signature is 256 bytes, so a capacity of 255 returns 2 and writes
            // nothing.
            if ((nuint)signature.Length > capacity) return 2;
            Marshal.Copy(signature, 0, output, signature.Length);
            length = (nuint)signature.Length;
            return 0;
        }
        catch { return 1; }
    }

    /// <summary>
    /// Reads ignore property case, and writes omit nulls, so unset SignOptions members are not sent
    /// at all.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        Converters = { new SecondsDateConverter() }
    };

    /// <summary>
    /// Reads any string that DateTimeOffset.Parse accepts in the invariant culture, and writes
    /// whole seconds with the offset, dropping fractional seconds.
    /// </summary>
    private sealed class SecondsDateConverter : JsonConverter<DateTimeOffset>
    {
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            DateTimeOffset.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture);
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture));
    }

    private sealed record VerifyResult(List<VerifiedSignature>? Signatures);
    private sealed record IdentitiesResult(List<WindowsIdentity>? Identities);
}

/// <summary>
/// Every member is nullable, and with the shared Json options a null member is left out of the
/// request instead of being sent as null.
/// </summary>
public sealed record SignOptions
{
    public string? Reason { get; init; }
    public string? Location { get; init; }
    public string? SignerName { get; init; }
    public string? FieldName { get; init; }
    public int? Page { get; init; }
    public PdfRect? Rect { get; init; }
    public IReadOnlyList<SignPlace>? Places { get; init; }
    public string? TimestampURL { get; init; }
    public bool? LongTermValidation { get; init; }
    public bool? FetchMissingIssuers { get; init; }
}

public sealed record PdfRect(double X, double Y, double Width, double Height);

/// <summary>
/// Each place carries its own optional stamp bytes next to its page and rectangle.
/// </summary>
public sealed record SignPlace(int Page, PdfRect Rect, byte[]? Stamp);
