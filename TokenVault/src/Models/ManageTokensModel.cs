/*
 * Token overview rows; each entry holds several refresh token IDs together with one plugin,
 * provider, user and status icon.
 */
namespace TokenVault.Models
{
    public class ManageTokensModel
    {
        public record Entry(int[] RefreshTokenIDs, string PluginName, string AuthProviderName, string UserName, string StatusIconClass, string StatusIconName, string StatusIconTooltip);

        public Entry[] RefreshTokens { get; init; }
    }
}
