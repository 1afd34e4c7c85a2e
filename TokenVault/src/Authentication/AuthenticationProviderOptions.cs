namespace TokenVault.Authentication;

/// <summary>
/// The "AuthenticationProvider" section: the schemes a signed-in user may come from (for example
/// "Cookies"). An empty list means the default scheme only.
/// </summary>
public class AuthenticationProviderOptions
{
    public IEnumerable<string> AuthenticationSchemes { get; set; } = [];
}

/// <summary>
/// Options of the directory provider; nothing is configurable yet.
/// </summary>
public class DirectoryServiceOptions
{
}
