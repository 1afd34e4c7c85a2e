/*
 * Sends one token request to the service from the command line and prints the outcome. The
 * command's parameters and an optional client certificate are read from the arguments, and the
 * request is timed. Either the error code and message or the provider, email, claims, expiry and
 * access token are then written, using console colors that are put back afterwards. With no
 * further argument it prints the usage text instead.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;


namespace TokenVault.CLI;

[ProcessorBehavior("get-token")]
internal class GetTokenCommandProcessor : CommandProcessor
{
    private readonly CommandLineArgumentReader arguments;

    public GetTokenCommandProcessor(CommandLineArgumentReader arguments)
    {
        this.arguments = arguments;
    }

    public override void Run()
    {
        Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));

        var origColor = Console.ForegroundColor;

        // Any further argument selects the request path; with none, only the usage text prints, so
        // 'get-token' alone acts as help.
        if (arguments.TakeNext(false) != null)
        {
            var baseUri = arguments.GetParameter("baseUri", false)?.TrimEnd('/') ?? "https://localhost:8381";
            var authProviderID = arguments.GetParameter("authProviderID", true);
            var upn = arguments.GetParameter("upn", true);
            var scopeSetName = arguments.GetParameter("scopeSetName", false);
            var language = arguments.GetParameter("lang", false) ?? "en";
            // The timeout is taken in seconds and multiplied by 1000 for the call, so timeout:30
            // passes 30000 and the default 100 passes 100000.
            var timeout = arguments.GetParameter("timeout", 100, false);

            // Read before anything is printed, so a certificate argument error stops the command
            // ahead of the request.
            var clientCert = GetClientCertificate();

            Console.WriteLine();
            // The echoed URL only shows the parameters. Because language falls back to 'en' it is
            // never null here, so '&language=' is always appended, while scopeSetName appears only
            // when given.
            Console.Write($"Sending request: GET {baseUri}/api/token?user={upn}" + (scopeSetName != null ? "&scopeSetName=" + scopeSetName : null) + (language != null ? "&language=" + language : null));

            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine($" (timeout: {timeout} s)");
            Console.ForegroundColor = origColor;
            Console.WriteLine();

            var stopwatch = Stopwatch.StartNew();

            var response = TokenVaultClient.TokenVaultResponse.Get(baseUri, authProviderID, upn, scopeSetName, clientCert, language, timeout * 1000);

            stopwatch.Stop();

            Console.WriteLine($"Request took {stopwatch.Elapsed.TotalSeconds:F2} seconds to process. Response:");
            Console.WriteLine();

            // Any code other than Ok is printed in red with the service's message, and no token
            // fields are shown.
            if (response.ErrorCode != TokenVaultClient.TokenVaultErrorCode.Ok)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"Error! {response.ErrorCode}: {response.ErrorMessage}");
                Console.ForegroundColor = origColor;
            }
            else
            {
                WriteData("Authorization Provider", response.AuthProviderDisplayName);
                WriteData("User email", response.UserEmail);

                // A null claims array counts as 0 claims and prints only the heading.
                WriteData($"User claims ({response.UserClaims?.Length ?? 0} claims)", "");
                if (response.UserClaims != null)
                {
                    foreach (var claim in response.UserClaims)
                    {
                        WriteData(claim.Name, claim.Value);
                    }
                }

                WriteData("Valid until", response.ValidUntilUtc.ToUniversalTime().ToString());

                // The finally block puts the previous color back even if writing fails, so the
                // console is not left dim gray.
                var currentColor = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    Console.WriteLine();
                    Console.WriteLine("Access token:");
                    Console.WriteLine(response.TokenType + " " + response.AccessToken);
                }
                finally
                {
                    Console.ForegroundColor = currentColor;
                }
            }
        }
        else
        {
            Console.WriteLine(@"
    Usage: tokenvault get-token authProviderID:<AUTH_PROVIDER_ID> upn:<UPN> [baseUri:<BASE_URI>] [scopeSetName:<SCOPE_SET_NAME>] [certThumbprint:<CERT_THUMBPRINT> | certFile:<CERT_FILE_PATH> certFilePwd:<CERT_FILE_PWD>] [lang:<LANGUAGE>] [timeout:<TIMEOUT>]

    Obtain an access token for the specied user.

    Arguments:
        <AUTH_PROVIDER_ID>  The authorization provider's ID.
        <UPN>               The user principal name of the user whose token should be obtained.
        <BASE_URI>          Optional. The base URI of the Token Vault service. Default: https://localhost:8381
        <SCOPE_SET_NAME>    Optional. Name of the scope set name for which the token should be obtained.
        <CERT_THUMBPRINT>   Optional. The thumbprint of the client certificate that is used for communicating with the server.
                            Note: The user who's running this command must have access to the certificate's private key.
        <CERT_FILE_PATH>    Optional. The client certificate file (.pfx) that is used for communicating with the server.
        <CERT_FILE_PWD>     Required when the 'certFile' argument is defined. The password for the client certificate file.
        <LANGUAGE>          Optional. The preferred language of the error messages. Default: en
        <TIMEOUT>           Optional. The request timeout. Default: 100 seconds
");
        }
    }

    /// <summary>
    /// Returns null when neither certFile nor certThumbprint is passed. Passing both, a certFile
    /// without a non-blank certFilePwd, or a file that does not exist throws CommandLineException.
    /// Any load failure is rewrapped with its message, so callers only see that exception type from
    /// the file branch.
    /// </summary>
    private X509Certificate2 GetClientCertificate()
    {
        X509Certificate2 clientCert = null;

        var clientCertFile = arguments.GetParameter("certFile", false);
        var clientCertThumbprint = arguments.GetParameter("certThumbprint", false);

        if (clientCertFile != null || clientCertThumbprint != null)
        {
            if (clientCertFile != null && clientCertThumbprint != null)
            {
                throw new CommandLineException("The 'certFile' and 'certThumbprint' arguments cannot be used together. Pass only one of them.");
            }

            if (clientCertFile != null)
            {
                var clientCertFilePwd = arguments.GetParameter("certFilePwd", false);

                if (string.IsNullOrWhiteSpace(clientCertFilePwd))
                {
                    throw new CommandLineException("The 'certFilePwd' argument must be provided when the 'certFile' argument is passed.");
                }

                if (!File.Exists(clientCertFile))
                {
                    throw new CommandLineException("Certificate file " + clientCertFile + " does not exist.");
                }

                try
                {
                    clientCert = new X509Certificate2(clientCertFile, clientCertFilePwd);
                }
                catch (Exception ex)
                {
                    throw new CommandLineException("Certificate file cannot be loaded. Details: " + ex.Message);
                }
            }
            else
            {
                // Thumbprint lookup uses the same store helper and flags as the server certificate
                // in the default command.
                clientCert = CertificateProvider.GetCertificateFromStore(clientCertThumbprint, true, true);
            }
        }

        return clientCert;
    }
    /// <summary>
    /// Prints one label/value row with a three-space indent; the label is right-aligned in 25
    /// columns, so 'User email' (10 characters) gets 15 leading spaces.
    /// </summary>
    private static void WriteData(string name, string value)
    {
        var currentColor = Console.ForegroundColor;
        try
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write($"   {name,25} : ");
            // Values of 100 characters or more are dimmed to keep long entries from dominating the
            // output; a null value prints as an empty one.
            Console.ForegroundColor = (value?.Length ?? 0) < 100 ? ConsoleColor.Gray : ConsoleColor.DarkGray;
            Console.WriteLine(value);
        }
        finally
        {
            Console.ForegroundColor = currentColor;
        }
    }
}
