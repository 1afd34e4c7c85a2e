/*
 * Checks a user's one-time passcode against the service from the command line. It reads the user,
 * code, base URI and timeout, times a single POST to the passcode endpoint, and prints VALID with
 * the user's email or INVALID in red. Without a further argument it prints the usage text.
 */
using System.Diagnostics;

namespace TokenVault.CLI;

[ProcessorBehavior("passcode")]
internal class PasscodeCommandProcessor : CommandProcessor
{
    private readonly CommandLineArgumentReader arguments;

    public PasscodeCommandProcessor(CommandLineArgumentReader arguments)
    {
        this.arguments = arguments;
    }

    public override void Run()
    {
        // Trace output is sent to the console so that any traces written during the request show
        // alongside the results.
        Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));

        var origColor = Console.ForegroundColor;

        if (arguments.TakeNext(false) != null)
        {
            // Trailing slashes are trimmed so that '/api/passcode' joins without a double slash.
            var baseUri = arguments.GetParameter("baseUri", false)?.TrimEnd('/') ?? "https://localhost:8381";
            var upn = arguments.GetParameter("upn", true);
            var code = arguments.GetParameter("code", true);
            // Seconds on the command line, passed as milliseconds: the default 100 becomes 100000.
            var timeout = arguments.GetParameter("timeout", 100, false);

            Console.WriteLine();
            Console.Write("Sending request: POST " + baseUri + "/api/passcode");

            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.WriteLine($" (timeout: {timeout} s)");
            Console.ForegroundColor = origColor;
            Console.WriteLine();

            var stopwatch = Stopwatch.StartNew();

            var response = TokenVaultClient.PasscodeResponse.Get(baseUri, upn, code, timeout * 1000);

            stopwatch.Stop();

            Console.WriteLine($"Request took {stopwatch.Elapsed.TotalSeconds:F2} seconds to process. Response:");
            Console.WriteLine();

            // Only the IsValid flag decides the outcome; an invalid response prints no further
            // detail.
            if (!response.IsValid)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Passcode is INVALID");
                Console.ForegroundColor = origColor;
            }
            else
            {
                var currentColor = Console.ForegroundColor;
                try
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Passcode is VALID");
                }
                finally
                {
                    Console.ForegroundColor = currentColor;
                }
                Console.WriteLine();
                // A missing email prints as '<null>' rather than as an empty value, so it is
                // visible that none came back.
                Console.WriteLine("User email: " + (response.EmailAddress ?? "<null>"));
            }
        }
        else
        {
            Console.WriteLine(@"
    Usage: tokenvault passcode upn:<UPN> code:<PASSCODE> [baseUri:<BASE_URI>] [timeout:<TIMEOUT>]

    Verifies if a one-time passcode is valid for the given user.

    Arguments:
        <UPN>         The user principal name of the user whose one-time passcode should be verified.
        <PASSCODE>    The user's passcode to be verified.
        <BASE_URI>    Optional. The base URI of the Token Vault service. Default: https://localhost:8381
        <TIMEOUT>     Optional. The request timeout. Default: 100 seconds
");
        }
    }
}
