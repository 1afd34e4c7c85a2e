/*
 * Looks up localized strings from a resource table embedded in this assembly. Each property reads
 * one key through the shared ResourceManager and passes Culture, so a null Culture falls back to
 * the current UI culture.
 */
using System.Globalization;
using System.Resources;

namespace TokenVault.Resources;

/// <summary>
/// Strongly typed access to GlobalResources.resx (its manifest name follows this class, the .resx
/// being named like this file).
/// </summary>
public class GlobalResources
{
    /// <summary>
    /// The base name must match the embedded resource's manifest name; if it does not, each lookup
    /// throws MissingManifestResourceException instead of returning text.
    /// </summary>
    public static ResourceManager ResourceManager { get; } = new("TokenVault.Resources.GlobalResources", typeof(GlobalResources).Assembly);

    /// <summary>
    /// Null means the current UI culture.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>
    /// The null-forgiving operator only quiets the compiler: a key missing from the table still
    /// yields null at run time.
    /// </summary>
    public static string Close => ResourceManager.GetString("Close", Culture)!;

    public static string Conflict => ResourceManager.GetString("Conflict", Culture)!;

    public static string Error_Domain_Validation_Failed => ResourceManager.GetString("Error_Domain_Validation_Failed", Culture)!;

    public static string Error_MustBeUnique => ResourceManager.GetString("Error_MustBeUnique", Culture)!;

    public static string Error_SettingsHaveBeenChangedBySomeoneElse => ResourceManager.GetString("Error_SettingsHaveBeenChangedBySomeoneElse", Culture)!;

    public static string Password => ResourceManager.GetString("Password", Culture)!;

    public static string Reload => ResourceManager.GetString("Reload", Culture)!;

    public static string RememberMe => ResourceManager.GetString("RememberMe", Culture)!;

    public static string SavingSettings => ResourceManager.GetString("SavingSettings", Culture)!;

    public static string UserName => ResourceManager.GetString("UserName", Culture)!;
}
