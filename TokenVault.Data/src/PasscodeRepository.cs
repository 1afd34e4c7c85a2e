/*
 * Stores per-user secret records and their failure counters, keyed by user ID, in the DB context.
 * Two flags choose between authenticator-app secrets and the rest for bulk counting and deletion,
 * and the write methods gather their changes and save them with one SaveChanges call.
 * ProcessSecret instead runs a caller's callback inside a transaction that holds an exclusive
 * table lock, so the read, the edit and the save cannot interleave with another such call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data
{
   public class PasscodeRepository : IPasscodeRepository
   {
      readonly DB db;

      public PasscodeRepository(DB db)
      {
         this.db = db;
      }

      void IPasscodeRepository.DeleteSecrets(params int[] userIDs)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(userIDs)}: {string.Join(", ", userIDs)}");
         foreach (var userID in userIDs)
         {
            // FirstOrDefault removes at most one secret per user ID; a missing user only logs a
            // warning and the remaining IDs still proceed.
            var secret = db.PasscodeEntities.FirstOrDefault(x => x.UserID == userID);
            if (secret is not null)
            {
               log.Verbose($"Deleting secret ({secret})");
               db.PasscodeEntities.Remove(secret);
            }
            else
            {
               log.Warning($"Deleting secret failed ({nameof(userID)}: {userID}). Secret is missing.");
            }
         }

         db.SaveChanges();
         log.ReturnValue = "Succees";
      }

      void IPasscodeRepository.DeleteSecrets(bool includingAuthenticatorAppSecrets, bool includingTokenVaultSecrets)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(includingAuthenticatorAppSecrets)}: {includingAuthenticatorAppSecrets}, {nameof(includingTokenVaultSecrets)}: {includingTokenVaultSecrets}");
         // App secrets are matched by UseAuthenticatorApp being true and the others by false, so
         // setting both flags deletes every secret and setting neither skips the database
         // entirely.
         if (includingAuthenticatorAppSecrets || includingTokenVaultSecrets)
         {
            foreach (var secret in db.PasscodeEntities
               .Where(x => (includingAuthenticatorAppSecrets && x.UseAuthenticatorApp || includingTokenVaultSecrets && !x.UseAuthenticatorApp)))
            {
               log.Verbose($"Deleting secret (userID: {secret.UserID}, useAuthenticatorApp: {secret.UseAuthenticatorApp})");
               db.PasscodeEntities.Remove(secret);
            }

            db.SaveChanges();
            log.ReturnValue = "Succees";
         }
         else
         {
            log.ReturnValue = "Skipped, all secrets are excluded";
         }
      }

      IEnumerable<UserSecretWithUserName> IPasscodeRepository.EnumerateSecrets()
      {
         // Inner join on user ID: a secret with no matching user row is left out, and the query
         // runs only when the result is enumerated.
         return db.PasscodeEntities.Join(db.UserEntities, secret => secret.UserID, user => user.Id, (secret, user) => new UserSecretWithUserName(user.UserPrincipalName, secret));
      }

      UserSecret IPasscodeRepository.GetSecret(int userID)
      {
         // Returns null when the user has no secret.
         return db.PasscodeEntities.FirstOrDefault(x => x.UserID == userID);
      }

      int IPasscodeRepository.GetSecretCount(bool includingAuthenticatorAppSecrets, bool includingTokenVaultSecrets)
      {
         // Same filter as the flagged DeleteSecrets; with both flags false it returns 0 without
         // running a query.
         return (includingAuthenticatorAppSecrets || includingTokenVaultSecrets)
            ? db.PasscodeEntities.Count(x => (includingAuthenticatorAppSecrets && x.UseAuthenticatorApp || includingTokenVaultSecrets && !x.UseAuthenticatorApp))
            : 0;
      }

      void IPasscodeRepository.ProcessSecret(int userID, Func<UserSecret, bool> processCallback)
      {
         using var transaction = db.Database.BeginTransaction();
         // SELECT TOP 0 returns no rows, but the TABLOCKX hint still takes an exclusive table lock
         // that lasts until the transaction ends.
         db.Database.ExecuteSqlRaw(@"SELECT TOP 0 NULL FROM [dbo].[Users2] WITH (TABLOCKX)");  // Lock the users table
         var secret = db.PasscodeEntities.FirstOrDefault(x => x.UserID == userID);
         // The callback may receive null, and its result decides whether its edits to the tracked
         // secret are saved; if it throws, the transaction is disposed uncommitted and rolled
         // back.
         if (processCallback(secret))
         {
            db.SaveChanges();
         }

         transaction.Commit();
      }

      void IPasscodeRepository.SetSecret(int userID, UserSecret secret)
      {
         if (secret is null)
         {
            throw new ArgumentNullException(nameof(secret));
         }

         using var log = Logger.CreateFunctionLogger($"{nameof(userID)}: {userID}, useAuthenticatorApp: {secret.UseAuthenticatorApp}");
         var stored = db.PasscodeEntities.FirstOrDefault(x => x.UserID == userID);
         // Creates the row when absent; only the four fields below are copied, so the stored
         // UserID always stays the given userID whatever the passed secret carries.
         if (stored is null)
         {
            stored = new UserSecret { UserID = userID };
            db.PasscodeEntities.Add(stored);
         }

         stored.LastFailureCount = secret.LastFailureCount;
         stored.LastFailureTimeUtc = secret.LastFailureTimeUtc;
         stored.EncryptedSecretKey = secret.EncryptedSecretKey;
         stored.UseAuthenticatorApp = secret.UseAuthenticatorApp;
         db.SaveChanges();
         log.ReturnValue = "Succees";
      }

      void IPasscodeRepository.UnblockSecrets(params int[] userIDs)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(userIDs)}: {string.Join(", ", userIDs.Select(x => x.ToString()))}");
         foreach (var userID in userIDs)
         {
            var stored = db.PasscodeEntities.FirstOrDefault(x => x.UserID == userID);
            if (stored is not null)
            {
               // Setting both failure fields to null resets the user's failure state; users
               // without a secret are logged and skipped.
               stored.LastFailureCount = null;
               stored.LastFailureTimeUtc = null;
            }
            else
            {
               log.Warning("Cannot find secret for user " + userID);
            }
         }

         db.SaveChanges();
         log.ReturnValue = "Succees";
      }
   }
}
