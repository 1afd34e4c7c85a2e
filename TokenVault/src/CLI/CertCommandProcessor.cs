/*
 * Handles the "cert" command line. "show" prints the configured HTTPS certificate thumbprint and,
 * when the certificate is in the store, its subject and expiry. "set" looks up a certificate by
 * thumbprint and writes its thumbprint to the app settings. Any other or missing subcommand prints
 * usage, as does "set" without a thumbprint.
 */
namespace TokenVault.CLI;

/// <summary>
/// Shows or changes the certificate of the service's HTTPS port (AppSettings:HttpsCertificateThumbprint
/// in appsettings.json); the service uses a new one from its next start.
/// </summary>
[ProcessorBehavior("cert")]
internal class CertCommandProcessor : CommandProcessor
{
    private readonly CommandLineArgumentReader arguments;
    private readonly IConfiguration configuration;

    public CertCommandProcessor(CommandLineArgumentReader arguments, IConfiguration configuration)
    {
        this.arguments = arguments;
        this.configuration = configuration;
    }

    public override void Run()
    {
        switch (arguments.TakeNext(false))
        {
            case "show":
                ShowCertificate();
                break;

            case "set":
                var thumbprint = arguments.TakeNext(false);
                if (thumbprint != null) SetCertificate(thumbprint);
                else Console.WriteLine(@"
    Usage: tokenvault cert set <THUMBPRINT>

    Makes the service use the given certificate for HTTPS from its next start. The certificate
    must be in the personal certificate store, with its private key.

    Arguments:
        <THUMBPRINT>    The thumbprint of the certificate.
");
                break;

            default:
                Console.WriteLine(@"
    Usage: tokenvault cert [command]

    Manage the HTTPS certificate of the Token Vault service.

    Commands:
        show    Show the certificate that the service uses for HTTPS.
        set     Use the certificate with the given thumbprint from the next start of the service.
");
                break;
        }
    }

    private void ShowCertificate()
    {
        var thumbprint = configuration["AppSettings:HttpsCertificateThumbprint"];
        // An empty or whitespace value counts as not configured.
        if (string.IsNullOrWhiteSpace(thumbprint))
        {
            Console.WriteLine("No HTTPS certificate is configured; the service listens on its HTTP port only.");
            return;
        }

        // The -10 alignment pads each label to 10 characters, so "Subject" gets three trailing
        // spaces and its colon lines up with the one after "Thumbprint".
        Console.WriteLine($"    {"Thumbprint",-10} : {thumbprint}");
        var certificate = CertificateProvider.GetCertificateFromStore(thumbprint, false, false);
        // A null result means the thumbprint is not in the store, which is reported rather than
        // thrown.
        if (certificate == null)
        {
            Console.WriteLine("The certificate cannot be found in the certificate store.");
            return;
        }

        Console.WriteLine($"    {"Subject",-10} : {certificate.Subject}");
        // Shown in UTC in the universal sortable form, which ends in "Z".
        Console.WriteLine($"    {"Expires",-10} : {certificate.NotAfter.ToUniversalTime():u}");
    }

    private static void SetCertificate(string thumbprint)
    {
        // The result is taken as non-null here, unlike in ShowCertificate.
        var certificate = CertificateProvider.GetCertificateFromStore(thumbprint, true, true)!;
        // The store's thumbprint is saved rather than the typed text, so the saved value is in the
        // certificate's own form.
        Program.SaveAppSetting("HttpsCertificateThumbprint", certificate.Thumbprint);
        Console.WriteLine($"HTTPS certificate has been changed to \"{certificate.Thumbprint}\" ({certificate.Subject}). The service uses it from its next start.");
    }
}
