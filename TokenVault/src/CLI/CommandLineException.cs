namespace TokenVault.CLI;

/// <summary>
/// A mistake in the command line; Program prints the message and exits with a non-zero code.
/// </summary>
public class CommandLineException : Exception
{
    public CommandLineException(string message) : base(message)
    {
    }
}
