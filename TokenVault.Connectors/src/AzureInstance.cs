namespace TokenVault.Connectors;

/// <summary>
/// The Microsoft clouds (national clouds) and their sign-in hosts.
/// </summary>
public sealed class AzureInstance
{
    public enum ID
    {
        Global, USGovernment, China
    }

    public static readonly Dictionary<ID, AzureInstance> All = new Dictionary<ID, AzureInstance>
    {
        { ID.Global, new AzureInstance("https://login.microsoftonline.com") },
        { ID.USGovernment, new AzureInstance("https://login.microsoftonline.us") },
        { ID.China, new AzureInstance("https://login.chinacloudapi.cn") },
    };

    public string BaseURL { get; }

    private AzureInstance(string baseURL)
    {
        BaseURL = baseURL;
    }

    /// <summary>
    /// Unknown or null keys fall back to the global cloud.
    /// </summary>
    public static string GetBaseURL(string? key)
    {
        AzureInstance? result = null;
        if (Enum.TryParse<ID>(key, ignoreCase: true, out var id))
        {
            All.TryGetValue(id, out result);
        }

        return (result ?? All[ID.Global]).BaseURL;
    }
}
