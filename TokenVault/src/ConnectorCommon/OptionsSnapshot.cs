using Microsoft.Extensions.Options;

namespace TokenVault.ConnectorCommon;

/// <summary>
/// Fixed options built in code, where a service expects them from the options system.
/// </summary>
public class OptionsSnapshot<T> : IOptionsSnapshot<T> where T : class
{
    public OptionsSnapshot(T value) => Value = value;

    public T Value { get; }

    public T Get(string? name) => Value;
}
