/*
 * Looks up users and groups across the stored Active Directory domains and checks sign-in
 * credentials against them. Every operation opens a PrincipalContext per domain through
 * CreateContext, which uses the domain's service account, its password decrypted, when one is
 * stored. A domain name given by a caller is matched against either a domain's Name or its Server.
 * Results are copied into plain Administrator, AdministratorGroup and User objects before the
 * contexts are disposed.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using Microsoft.Extensions.Options;
using TokenVault.Core;
using TokenVault.Core.Interfaces;
using TokenVault.RepositoryMeta;

namespace TokenVault.Authentication;

/// <summary>
/// Users and groups of the registered Active Directory domains, through the Windows-only
/// directory APIs (elsewhere each call throws PlatformNotSupportedException).
/// </summary>
[SupportedOSPlatform("windows")]
public class DirectoryServiceProvider : IDirectoryServiceProvider
{
    /// <summary>
    /// Called anew on each lookup, so domains added to the repository are seen without rebuilding
    /// the provider.
    /// </summary>
    private readonly Func<IEnumerable<ActiveDirectoryDomain>> getDomains;
    private readonly IEncryptionService encryptionService;

    public DirectoryServiceProvider(IActiveDirectoryDomainRepository domainRepository, IEncryptionService encryptionService, IOptions<DirectoryServiceOptions> options)
    {
        this.getDomains = domainRepository.GetAllDomains;
        this.encryptionService = encryptionService;
    }

    /// <summary>
    /// A provider for one domain that is not stored yet, so its settings can be tested.
    /// </summary>
    public DirectoryServiceProvider(ActiveDirectoryDomain domain, IEncryptionService encryptionService, IOptions<DirectoryServiceOptions> options)
    {
        // Only this domain is searched or validated against, whatever the repository holds.
        this.getDomains = () => [domain];
        this.encryptionService = encryptionService;
    }

    public IEnumerable<AdministratorGroup> FindGroups(string filter, int maxCount, IEnumerable<AdministratorGroup> excluded)
    {
        var excludedIDs = excluded.Select(g => g.GroupID).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The trailing asterisk makes a prefix match: "adm" finds groups whose name starts with
        // "adm". Excluded groups are compared by SID, ignoring case. They are removed only after
        // each domain has yielded up to maxCount, so the result can hold fewer than maxCount.
        return Search(context => new GroupPrincipal(context) { Name = filter + "*" }, maxCount,
                (principal, domain) => new AdministratorGroup { Name = principal.Name, Domain = domain.Name, GroupID = principal.Sid.Value })
            .Where(g => !excludedIDs.Contains(g.GroupID)).Take(maxCount).ToArray();
    }

    public IEnumerable<Administrator> FindUsers(string filter, int maxCount, IEnumerable<Administrator> excluded)
    {
        var excludedNames = excluded.Select(u => u.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Users are matched and excluded by user principal name, and entries without one are
        // dropped.
        return Search(context => new UserPrincipal(context) { UserPrincipalName = filter + "*" }, maxCount,
                (principal, _) => new Administrator { Name = ((UserPrincipal)principal).UserPrincipalName })
            .Where(u => u.Name != null && !excludedNames.Contains(u.Name)).Take(maxCount).ToArray();
    }

    public bool UserIsMemberOfAnyGroup(User user, IEnumerable<AdministratorGroup> groups)
    {
        // The user's stored domain may be either the registered name or the server name.
        var domain = FindDomain(user.Domain);
        if (domain == null || user.SamAccountName == null)
            return false;

        using var context = CreateContext(domain, null, null);
        using var principal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, user.SamAccountName);
        if (principal == null)
            return false;

        var groupIDs = groups.Select(g => g.GroupID).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // GetAuthorizationGroups gives the user's security groups, nested membership included.
        // Groups without a SID are skipped.
        return principal.GetAuthorizationGroups().Any(g => g.Sid != null && groupIDs.Contains(g.Sid.Value));
    }

    public User? ValidateUser(string? userName, string? password, out string? errorMessage)
    {
        // A null user name is parsed as empty, which yields no domain part.
        var (userID, domainName) = ParseUserName(userName ?? "");
        var domain = FindDomain(domainName);
        if (domain == null)
        {
            errorMessage = $"Domain \"{domainName}\" is not registered.";
            return null;
        }

        // Without a service account the user's own credentials open the directory.
        using var context = string.IsNullOrEmpty(domain.UserName) ? CreateContext(domain, userID, password) : CreateContext(domain, null, null);
        // With a service account, the context is already bound, so this call is the only check of
        // the user's own password.
        if (!context.ValidateCredentials(userID, password))
        {
            errorMessage = "The user name or password is incorrect.";
            return null;
        }

        // The user ID from ParseUserName is looked up as the sAMAccountName, so for "user@domain"
        // input the part before "@" must be that account name.
        using var principal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userID);
        if (principal == null)
        {
            errorMessage = $"User \"{userID}\" cannot be found in domain \"{domain.Name}\".";
            return null;
        }

        errorMessage = null;
        // A principal without a UPN gets one built from its account name and the registered domain
        // name, for example "user1@corp".
        return new User
        {
            UserPrincipalName = principal.UserPrincipalName ?? $"{principal.SamAccountName}@{domain.Name}",
            Domain = domain.Name,
            SamAccountName = principal.SamAccountName,
            EmailAddress = principal.EmailAddress,
        };
    }

    /// <summary>
    /// "DOMAIN\user" and "user@domain" both give (user, domain); a bare name has no domain.
    /// </summary>
    public (string UserID, string Domain) ParseUserName(string downLevelLogonName)
    {
        var backslash = downLevelLogonName.IndexOf('\\');
        if (backslash >= 0)
            return (downLevelLogonName[(backslash + 1)..], downLevelLogonName[..backslash]);

        var at = downLevelLogonName.LastIndexOf('@');
        if (at >= 0)
            return (downLevelLogonName[..at], downLevelLogonName[(at + 1)..]);

        // The domain is null here, despite the tuple's declared type.
        return (downLevelLogonName, null!);
    }

    private ActiveDirectoryDomain? FindDomain(string? name) =>
        getDomains().FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(d.Server, name, StringComparison.OrdinalIgnoreCase));

    private PrincipalContext CreateContext(ActiveDirectoryDomain domain, string? userName, string? password)
    {
        // A null user name asks for the service account when the domain stores one. With neither,
        // PrincipalContext gets null credentials and uses those of the running process.
        if (userName == null && !string.IsNullOrEmpty(domain.UserName))
        {
            userName = domain.UserName;
            password = encryptionService.DecryptString(domain.Password);
        }
        // Server, when set, is the host contacted; BaseDN narrows the container searched.
        return new PrincipalContext(ContextType.Domain, domain.Server ?? domain.Name, domain.BaseDN, userName, password);
    }

    private IEnumerable<T> Search<T>(Func<PrincipalContext, Principal> createFilter, int maxCount, Func<Principal, ActiveDirectoryDomain, T> convert)
    {
        // The list is filled while each context is open, so every converted value is read before
        // its context and searcher are disposed.
        var results = new List<T>();
        foreach (var domain in getDomains())
        {
            using var context = CreateContext(domain, null, null);
            using var searcher = new PrincipalSearcher(createFilter(context));
            // Each domain contributes up to maxCount, so with two domains and maxCount 10, up to
            // 20 results come back before callers trim them.
            foreach (var principal in searcher.FindAll().Take(maxCount))
                results.Add(convert(principal, domain));
        }
        return results;
    }
}
