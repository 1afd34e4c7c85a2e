namespace TokenVault.CLI;

/// <summary>
/// Reads the command line: positional arguments in order (the command first), and parameters
/// written as "name:value" anywhere on the line.
/// </summary>
public class CommandLineArgumentReader
{
    private readonly string[] args;
    private int next;

    public CommandLineArgumentReader(string[] args)
    {
        this.args = args;
    }

    /// <summary>
    /// The next argument not taken yet, or null when none is left; callers show their usage then,
    /// so a missing one is not an error here.
    /// </summary>
    public string? TakeNext(bool optional) => next < args.Length ? args[next++] : null;

    /// <summary>
    /// The value of "name:value" (the name compared without case); taken arguments are searched too.
    /// </summary>
    public string? GetParameter(string name, bool required)
    {
        var prefix = name + ":";
        var arg = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        if (arg == null && required) throw new CommandLineException($"The '{name}' argument must be provided.");
        return arg?.Substring(prefix.Length);
    }

    public int GetParameter(string name, int defaultValue, bool required)
    {
        var value = GetParameter(name, required);
        if (value == null) return defaultValue;
        return int.TryParse(value, out var number) ? number : throw new CommandLineException($"The '{name}' argument must be a number.");
    }
}
