/*
 * Issues and checks time-based one-time passcodes, each user's code coming from a per-user secret
 * that is created on the first request and stored encrypted. GetPasscode finds the signed-in user
 * through the HTTP context and computes the current code. VerifyPasscode runs inside the
 * repository's ProcessSecret callback: it clears the failure count on success, raises it on
 * failure, and refuses once the count reaches the limit.
 */
using OtpNet;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Authentication;

public interface IPasscodeProvider
{
    bool VerifyPasscode(int userId, string passcode);

    /// <summary>
    /// A passcode for the signed-in user, or null when nobody known is signed in.
    /// </summary>
    OneTimePasscode GetPasscode();
}

/// <summary>
/// ValidUntilUtc is when the current time step ends.
/// </summary>
public record OneTimePasscode(string Passcode, DateTime ValidUntilUtc);

/// <summary>
/// Time-based one-time passcodes (RFC 6238) from a secret key kept per user, encrypted. Wrong
/// passcodes are counted; after <see cref="MaxFailureCount"/> of them in a row the user is blocked
/// until an administrator unblocks the secret.
/// </summary>
public class PasscodeProvider : IPasscodeProvider
{
    public const int MaxFailureCount = 5;

    private readonly IPasscodeRepository passcodeRepository;
    private readonly IUserRepository userRepository;
    private readonly IEncryptionService encryptionService;
    private readonly IHttpContextAccessor httpContextAccessor;

    public PasscodeProvider(IPasscodeRepository passcodeRepository, IUserRepository userRepository, IEncryptionService encryptionService, IHttpContextAccessor httpContextAccessor)
    {
        this.passcodeRepository = passcodeRepository;
        this.userRepository = userRepository;
        this.encryptionService = encryptionService;
        this.httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Reaching MaxFailureCount blocks the user, so after 4 failures one more try is still allowed.
    /// </summary>
    public static bool IsBlocked(UserSecret secret) => secret.LastFailureCount >= MaxFailureCount;

    public OneTimePasscode GetPasscode()
    {
        var principal = httpContextAccessor.HttpContext?.User;
        var userName = principal?.Identity?.IsAuthenticated == true ? CurrentUser.GetUserPrincipalName(principal) : null;
        var user = userName == null ? null : userRepository.FindByUserPrincipalName(userName);
        if (user == null)
            return null!;

        var secret = passcodeRepository.GetSecret(user.Id);
        if (secret == null)
        {
            // A 20-byte random key, kept as Base32 text and then encrypted, is created on the
            // first passcode request.
            secret = new UserSecret { EncryptedSecretKey = encryptionService.EncryptString(Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20))) };
            passcodeRepository.SetSecret(user.Id, secret);
        }

        var totp = new Totp(Base32Encoding.ToBytes(encryptionService.DecryptString(secret.EncryptedSecretKey)));
        // OtpNet's defaults give 6-digit codes on 30-second steps. At 12 seconds into a step,
        // RemainingSeconds is 18, so the code is valid for 18 more seconds.
        return new OneTimePasscode(totp.ComputeTotp(), DateTime.UtcNow.AddSeconds(totp.RemainingSeconds()));
    }

    public bool VerifyPasscode(int userId, string passcode)
    {
        var valid = false;
        passcodeRepository.ProcessSecret(userId, secret =>
        {
            if (secret == null || IsBlocked(secret))
                return false;

            var totp = new Totp(Base32Encoding.ToBytes(encryptionService.DecryptString(secret.EncryptedSecretKey)));
            // The window also accepts the step before and the step after the current one.
            valid = totp.VerifyTotp(passcode ?? "", out _, VerificationWindow.RfcSpecifiedNetworkDelay);
            if (valid)
            {
                // The callback returns true only when it changed the secret, and a success with no
                // recorded failures changes nothing.
                if (secret.LastFailureCount == null)
                    return false;
                secret.LastFailureCount = null;
                secret.LastFailureTimeUtc = null;
            }
            else
            {
                // After five failures without a success, the count is 5 and IsBlocked turns true.
                // From then on a correct passcode no longer helps, because blocked secrets return
                // before verification.
                secret.LastFailureCount = (byte)((secret.LastFailureCount ?? 0) + 1);
                secret.LastFailureTimeUtc = DateTime.UtcNow;
            }
            return true;
        });
        return valid;
    }
}
