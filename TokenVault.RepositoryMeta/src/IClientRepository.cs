/*
 * Declares storage for clients keyed by certificate thumbprint; FindByThumbprint hands back the
 * stored public key, which NotNullWhen marks as non-null whenever it returns true.
 */
using System.Diagnostics.CodeAnalysis;

namespace TokenVault.RepositoryMeta
{
    public interface IClientRepository
    {
        void Add(string clientName, string thumbprint, byte[] publicKey);

        bool ExistsWithSubject(string subject);

        bool ExistsWithThumbprint(string thumbprint);

        bool FindByThumbprint(string thumbprint, [NotNullWhen(true)]out byte[] publicKeyData);

        Client[] GetAll();

        void Remove(params int[] clientIDs);
    }
}
