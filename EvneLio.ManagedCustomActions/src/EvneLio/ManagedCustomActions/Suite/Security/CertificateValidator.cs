using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using EvneLio.Utilities;

namespace EvneLio.ManagedCustomActions.Suite.Security
{
  /// <summary>
  /// Checks the server's SSL certificate chosen in setup: it must be in the machine's personal store,
  /// valid now, and usable for a TLS server where its extensions restrict its use.
  /// </summary>
  public class CertificateValidator
  {
    /// <summary>
    /// OID of the TLS server authentication purpose in the enhanced key usage extension.
    /// </summary>
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

    private readonly ILogger logger;

    public CertificateValidator(ILogger logger)
    {
      this.logger = logger;
    }

    public bool ValidateCertificate(string thumbprint, string managerIp, string managerUser)
    {
      using (var tracer = new StackTracer(logger, $"thumbprint: {thumbprint}, manager: {managerIp}, user: {managerUser}"))
      {
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
          logger.LogMessage("No certificate selected.");
          return tracer.ReturnValue(false);
        }

        var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        try
        {
          store.Open(OpenFlags.ReadOnly);
          // Spaces are removed so a thumbprint written in space-separated groups still matches.
          // validOnly false also finds certificates whose chain does not verify.
          var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", string.Empty), false);
          if (found.Count == 0)
          {
            logger.LogMessage($"Certificate {thumbprint} not found in LocalMachine\\My.");
            return tracer.ReturnValue(false);
          }

          // With several matches only the first one is checked.
          return tracer.ReturnValue(IsUsable(found[0]));
        }
        finally
        {
          store.Close();
        }
      }
    }

    private bool IsUsable(X509Certificate2 certificate)
    {
      // Local time is used because X509Certificate2 reports NotBefore and NotAfter in local time.
      var now = DateTime.Now;
      logger.LogMessage($"Certificate {certificate.Subject}: valid from {certificate.NotBefore} ({(certificate.NotBefore - now).ToFriendlyIntervalString()}) " +
        $"to {certificate.NotAfter} ({(certificate.NotAfter - now).ToFriendlyIntervalString()}), private key: {certificate.HasPrivateKey}");
      if (now < certificate.NotBefore || now > certificate.NotAfter)
        return false;

      var keyUsage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
      if (keyUsage != null)
      {
        logger.LogMessage("Key usage: " + keyUsage.KeyUsages.ToFlaggedValueString());
        // Either key encipherment or digital signature is enough. A certificate without this
        // extension is not restricted here.
        if ((keyUsage.KeyUsages & (X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature)) == 0)
          return false;
      }

      var enhancedKeyUsage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
      if (enhancedKeyUsage != null && !enhancedKeyUsage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(oid => oid.Value == ServerAuthenticationOid))
      {
        logger.LogMessage("The certificate is not for server authentication.");
        return false;
      }

      return true;
    }
  }
}
