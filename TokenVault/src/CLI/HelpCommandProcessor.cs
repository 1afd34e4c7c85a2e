/*
 * Prints the top-level usage text with the product file version inserted into its first line; the
 * doubled quotes inside the verbatim string print as single quotes around the service name.
 */
namespace TokenVault.CLI;

[ProcessorBehavior("--help", "-h")]
internal class HelpCommandProcessor : CommandProcessor
{
    public HelpCommandProcessor()
    {
    }

    public override void Run()
    {
        Console.WriteLine(@"Token Vault CLI (" + Program.ProductFileVersion + @")

    Usage: tokenvault [command] [command-options]

    Execute Token Vault CLI commands.

    Commands:
        cert        Manage TokenVault HTTPS certificate.
        config      Query or alter configuration settings.
        get-token   Get access token with the specified parameters (for testing).
        passcode    Verifies if a one-time passcode is valid for the given user.
        provider    Manage authorizaton providers.
        service     Manage the status of the ""Contoso Token Vault Service"" Windows service.
");
    }
}
