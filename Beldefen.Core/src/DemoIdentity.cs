/*
 * Reads a PKCS#12 bundle embedded in the assembly and returns the one certificate holding a
 * private key first, followed by the bundle's other certificates, together with that certificate's
 * RSA or ECDSA key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Beldefen.Core;

// The embedded demo signing identity, loaded from a PKCS#12 resource.
public static class DemoIdentity
{
    const string Password = "beldefen-demo";

    public static (IReadOnlyList<X509Certificate2> Chain, AsymmetricAlgorithm Key) Load()
    {
        using var src = typeof(DemoIdentity).Assembly
            .GetManifestResourceStream("DemoIdentity.p12")
            ?? throw new InvalidOperationException("DemoIdentity.p12 is not in the assembly");
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        // EphemeralKeySet keeps the private key in memory instead of persisting it to a key store.
        var col = X509CertificateLoader.LoadPkcs12Collection(
            ms.ToArray(), Password, X509KeyStorageFlags.EphemeralKeySet);
        // Single throws unless exactly one certificate in the bundle carries a private key.
        var leaf = col.Single(c => c.HasPrivateKey);
        // RSA is tried first; the EC key is read only when no RSA key is present.
        AsymmetricAlgorithm key =
            (AsymmetricAlgorithm?)leaf.GetRSAPrivateKey()
            ?? leaf.GetECDsaPrivateKey()
            ?? throw new InvalidOperationException("the demo key is neither RSA nor EC");
        var chain = new List<X509Certificate2> { leaf };
        chain.AddRange(col.Where(c => !c.HasPrivateKey));
        return (chain.AsReadOnly(), key);
    }
}
