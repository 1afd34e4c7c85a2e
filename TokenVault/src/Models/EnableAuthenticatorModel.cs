/*
 * Data for enrolling an authenticator app: the secret key, its authenticator URI and extra setting
 * fields.
 */
using TokenVault.Connectors;

namespace TokenVault.Models
{
    public class EnableAuthenticatorModel
    {
        public string SecretKey { get; init; }

        public string AuthenticatorUri { get; init; }

        public SettingFieldGroup[] FieldGroups { get; init; }
    }
}
