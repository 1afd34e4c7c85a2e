namespace TokenVault.Models;

/// <summary>
/// Where an administrator (user or group) comes from.
/// </summary>
public enum AdministratorOrigin
{
    ActiveDirectory,
    AzureActiveDirectory,
}
