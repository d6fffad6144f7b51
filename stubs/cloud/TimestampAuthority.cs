// Stand-in for an RFC 3161 timestamp authority (a server that can't be had here): answers
// timestamp requests for real, with a TSTInfo holding the request's imprint and nonce, signed
// with its own timestamping certificate made when it starts.
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Beldefen.Stubs;

/// <summary>
/// Unlike a real timestamp authority, it signs with a self-signed certificate that is made anew at
/// each start and chained to no trusted root. It also ignores any policy the request asks for.
/// </summary>
public sealed class TimestampAuthority : IDisposable
{
    readonly HttpListener listener = new();
    readonly X509Certificate2 certificate;

    /// <summary>The address to put in a profile's timestamp option.</summary>
    public string Url { get; }

    public TimestampAuthority(int port)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Beldefen Test Timestamp Authority", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = CloudServer.Serve(listener, Serve);
    }

    public void Dispose() => listener.Close();

    void Serve(HttpListenerContext context)
    {
        using var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        // A request that does not decode gets a bare HTTP 400, where RFC 3161 calls for a
        // TimeStampResp with rejection status.
        if (!Rfc3161TimestampRequest.TryDecode(body.ToArray(), out var asked, out _))
            context.Response.StatusCode = 400;
        else
        {
            context.Response.ContentType = "application/timestamp-reply";
            context.Response.OutputStream.Write(Answer(asked));
        }
        context.Response.Close();
    }

    /// <summary>A granted TimeStampResp: status 0 and the signed token.</summary>
    byte[] Answer(Rfc3161TimestampRequest asked)
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var info = new Rfc3161TimestampTokenInfo(new Oid("1.3.6.1.4.1.99999.1"), asked.HashAlgorithmId, asked.GetMessageHash(),
            serial, DateTimeOffset.UtcNow, nonce: asked.GetNonce());
        var signed = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = asked.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
        };
        // signing-certificate-v2: the SHA-256 of the certificate, which readers check the signer by.
        var essWriter = new AsnWriter(AsnEncodingRules.DER);
        using (essWriter.PushSequence())
        using (essWriter.PushSequence())
        using (essWriter.PushSequence())
            essWriter.WriteOctetString(SHA256.HashData(certificate.RawData));
        signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", essWriter.Encode()));
        signed.ComputeSignature(signer);

        var response = new AsnWriter(AsnEncodingRules.DER);
        using (response.PushSequence())
        {
            using (response.PushSequence()) response.WriteInteger(BigInteger.Zero);
            response.WriteEncodedValue(signed.Encode());
        }
        return response.Encode();
    }
}
