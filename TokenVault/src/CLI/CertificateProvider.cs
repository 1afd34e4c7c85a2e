using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TokenVault.CLI;

public static class CertificateProvider
{
    /// <summary>
    /// Finds the certificate in the personal store of the machine, then of the current user. Without
    /// throwIfNotFound, a missing certificate (or one without the required private key) is null.
    /// </summary>
    public static X509Certificate2? GetCertificateFromStore(string thumbprint, bool requirePrivateKey, bool throwIfNotFound)
    {
        foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
        {
            using var store = new X509Store(StoreName.My, location);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            }
            catch (CryptographicException)
            {
                // Not every location exists on every platform (Linux has no machine personal store).
                continue;
            }

            var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault();
            if (certificate == null) continue;
            if (!requirePrivateKey || certificate.HasPrivateKey) return certificate;
            if (throwIfNotFound) throw new CommandLineException($"The certificate with thumbprint {thumbprint} has no private key.");
            return null;
        }

        if (throwIfNotFound) throw new CommandLineException($"The certificate with thumbprint {thumbprint} cannot be found in the certificate store.");
        return null;
    }
}
