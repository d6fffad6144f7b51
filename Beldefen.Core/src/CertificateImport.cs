using System.Security.Cryptography.X509Certificates;

namespace Beldefen.Core;

/// <summary>
/// Import a PKCS#12 file into the current user's Windows certificate store.
/// </summary>
/// <remarks>
/// Uses <see cref="X509CertificateLoader.LoadPkcs12Collection(byte[], string?, X509KeyStorageFlags, Pkcs12LoaderLimits?)"/>,
/// the replacement for the obsoleted constructor and <c>Collection.Import</c>.
/// </remarks>
public static class CertificateImport
{
    public sealed record Imported(string Name, string Thumbprint, DateTime NotAfter);

    public sealed class ImportException : Exception
    {
        public ImportException(Failure why) : base($"The certificate could not be imported: {why}") => Why = why;

        public Failure Why { get; }
    }

    public enum Failure { NotAFile, WrongPassword, NoPrivateKey }

    /// <param name="pfx">The PKCS#12 bytes, exactly as read.</param>
    /// <param name="password">Empty is valid.</param>
    public static IReadOnlyList<Imported> Import(byte[] pfx, string password)
    {
        // Anything but a PKCS#12 file is refused before a password is tried.
        try
        {
            // GetCertContentType can throw on malformed input instead of returning a type, so both
            // paths give NotAFile.
            if (X509Certificate2.GetCertContentType(pfx) != X509ContentType.Pfx)
                throw new ImportException(Failure.NotAFile);
        }
        catch (System.Security.Cryptography.CryptographicException) { throw new ImportException(Failure.NotAFile); }

        // A first, ephemeral load checks the password and finds the certificates that carry a
        // private key, without persisting anything.
        X509Certificate2Collection certs;
        // After the content check, any failure to load is reported as a wrong password.
        try { certs = X509CertificateLoader.LoadPkcs12Collection(pfx, password, X509KeyStorageFlags.EphemeralKeySet); }
        catch (System.Security.Cryptography.CryptographicException) { throw new ImportException(Failure.WrongPassword); }

        // Certificates without a private key are only chain members and do not count as imported
        // identities.
        var keyed = certs.Where(c => c.HasPrivateKey).ToList();
        if (keyed.Count == 0) throw new ImportException(Failure.NoPrivateKey);

        // Already in the store with their private key: importing again must change nothing.
        using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        my.Open(OpenFlags.ReadWrite);
        // A matching thumbprint alone is not enough. A copy in the store without its key does not
        // count as already imported.
        var already = keyed.Where(c => my.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, validOnly: false)
                                              .Any(m => m.HasPrivateKey)).Select(c => c.Thumbprint).ToHashSet();

        using var ca = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
        ca.Open(OpenFlags.ReadWrite);
        // Everything this file holds is already here with its key: there is nothing to decide
        if (already.Count == keyed.Count)
            return [.. keyed.Select(Describe)];

        // This load persists a key for every keyed certificate in the file, including those
        // already in the store. The loop after the try removes those extra copies.
        var imported = X509CertificateLoader.LoadPkcs12Collection(pfx, password, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
        // Only certificates whose key is not in the store yet are added to it
        var fresh = imported.Where(c => c.HasPrivateKey && !already.Contains(c.Thumbprint)).ToList();
        // Intermediate certificates go to the CA store and the new keyed ones to My; if that
        // fails, the keyed ones are taken out again together with their persisted keys.
        try
        {
            // Self-issued certificates without a key are skipped. Only intermediates go to the CA
            // store.
            foreach (var r in imported.Where(c => !c.HasPrivateKey && c.Subject != c.Issuer))
                ca.Add(r);
            foreach (var c in fresh) my.Add(c);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            foreach (var c in fresh)
            {
                foreach (var m in my.Certificates.Find(X509FindType.FindByThumbprint, c.Thumbprint, validOnly: false))
                    my.Remove(m);
                DeleteKey(c);
            }
            throw;
        }
        // The store already holds this key, so the copy persisted by the second load goes
        foreach (var c in imported.Where(c => c.HasPrivateKey && already.Contains(c.Thumbprint))) DeleteKey(c);

        // Both the newly added and the already present keyed certificates are returned, in the
        // order of the first load.
        return [.. keyed.Select(Describe)];
    }

    private static Imported Describe(X509Certificate2 c) => new(c.GetNameInfo(X509NameType.SimpleName, false), c.Thumbprint, c.NotAfter);

    private static void DeleteKey(X509Certificate2 certificate)
    {
        // Best effort: a key that cannot be deleted is left where it is
        try
        {
            // ECDSA is tried before RSA. Any other key type gives null and nothing is deleted.
            var key = certificate.GetECDsaPrivateKey() ?? (System.Security.Cryptography.AsymmetricAlgorithm?)certificate.GetRSAPrivateKey();
            switch (key)
            {
                case System.Security.Cryptography.ECDsaCng e: e.Key.Delete(); break;
                case System.Security.Cryptography.RSACng r: r.Key.Delete(); break;
                // A CSP key container is deleted when persistence is switched off before Clear.
                case System.Security.Cryptography.RSACryptoServiceProvider p: p.PersistKeyInCsp = false; p.Clear(); break;
            }
        }
        catch (System.Security.Cryptography.CryptographicException) { }
    }
}
