/*
 * Persists client records (name, thumbprint, public-key bytes) in the injected DB context and
 * answers lookups against them. Lookups by subject or thumbprint pass the argument to
 * EF.Functions.Like, so % and _ inside it act as wildcards and case handling follows the database
 * collation.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data
{
   public class ClientRepository : IClientRepository
   {
      readonly DB db;

      public ClientRepository(DB db)
      {
         this.db = db;
      }

      /// <summary>
      /// Adds one client row and saves at once; no duplicate check happens here, since
      /// ExistsWithSubject and ExistsWithThumbprint answer that separately.
      /// </summary>
      void IClientRepository.Add(string subject, string thumbprint, byte[] publicKey)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(subject)}: {subject}, {nameof(thumbprint)}: {thumbprint}");
         db.Clients.Add(new Client { ClientName = subject, PublicKey = publicKey, Thumbprint = thumbprint });
         db.SaveChanges();
         log.ReturnValue = "Success";
      }

      bool IClientRepository.ExistsWithSubject(string subject)
      {
         return db.Clients.Any(c => EF.Functions.Like(c.ClientName, subject));
      }

      bool IClientRepository.ExistsWithThumbprint(string thumbprint)
      {
         return db.Clients.Any(c => EF.Functions.Like(c.Thumbprint, thumbprint));
      }

      bool IClientRepository.FindByThumbprint(string thumbprint, [NotNullWhen(true)] out byte[] publicKeyData)
      {
         // The out value is the first matching client's PublicKey, and the result is true only
         // when that key is non-null, so a matching client with no key also yields false.
         return (publicKeyData = db.Clients.FirstOrDefault(c => EF.Functions.Like(c.Thumbprint, thumbprint))?.PublicKey) != null;
      }

      Client[] IClientRepository.GetAll()
      {
         return db.Clients.ToArray();
      }

      /// <summary>
      /// Each ID is looked up on its own; a missing one only logs a warning and does not stop the
      /// rest, and all deletions are written by the single SaveChanges after the loop.
      /// </summary>
      void IClientRepository.Remove(params int[] clientIDs)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(clientIDs)}: {string.Join(", ", clientIDs)}");
         foreach (var clientID in clientIDs)
         {
            var client = db.Clients.FirstOrDefault(client => client.Id == clientID);
            if (client is not null)
            {
               log.Verbose($"Deleting client ({client})");
               db.Clients.Remove(client);
            }
            else
            {
               log.Warning($"Deleting client failed ({nameof(clientID)}: {clientID}). Client is missing.");
            }
         }

         db.SaveChanges();
         log.ReturnValue = "Succees";
      }
   }
}
