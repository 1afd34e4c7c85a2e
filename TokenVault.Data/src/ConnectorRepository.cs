/*
 * Manages connector rows in the DB context, stamping UTC creation and modification times when they
 * are saved. Get throws on an unknown ID, while Delete and EnableConnector only record the failure
 * in the log. Refresh-token rows are read to count how many distinct users a connector serves, and
 * display names are checked for case-insensitive clashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data
{
   public class ConnectorRepository : IConnectorRepository
   {
      readonly DB db;

      public ConnectorRepository(DB db)
      {
         this.db = db;
      }

      public Connector Get(int connectorId)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(connectorId)}: {connectorId}");
         // AsNoTracking returns a detached connector, so changes made to it are not saved unless
         // it is passed back to AddOrUpdate.
         var result = db.ConnectorEntities.AsNoTracking().FirstOrDefault(c => c.Id == connectorId);
         if (result is null)
         {
            log.ReturnValue = "Failed, not found";
            throw new ArgumentException($"Connector (id:{connectorId}) is not found.", nameof(connectorId));
         }

         log.ReturnValue = result.ToString();
         return result;
      }

      public IEnumerable<Connector> GetAll()
      {
         using var log = Logger.CreateFunctionLogger();
         return db.ConnectorEntities.ToArray();
      }

      public int GetNumberOfAuthorizedUsers(int connectorID)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(connectorID)}: {connectorID}");
         // Counts users, not tokens: tokens held by users 5, 5 and 7 give 2.
         var result = db.RefreshTokenEntities
             .Where(refreshToken => refreshToken.ConnectorId == connectorID)
             .Select(refreshToken => refreshToken.UserId)
             .Distinct()
             .Count();

         log.ReturnValue = result.ToString();
         return result;
      }

      public void AddOrUpdate(Connector connector)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(connector)}: {connector}");
         connector.DateModified = DateTime.UtcNow;
         // An Id of 0 marks a new connector; both timestamps then get the same UTC value, and
         // after SaveChanges the key assigned by the database is copied back onto the caller's
         // object.
         if (connector.Id == 0)
         {
            connector.DateCreated = connector.DateModified;
            var entry = db.ConnectorEntities.Add(connector);
            db.SaveChanges();
            connector.Id = entry.Entity.Id;
            log.ReturnValue = $"Success, created new - ID: {connector.Id}";
         }
         else
         {
            // Update attaches the caller's object and marks every property modified, so the whole
            // row is overwritten with its values, DateModified included.
            db.ConnectorEntities.Update(connector);
            db.SaveChanges();
            log.ReturnValue = "Success, updated";
         }
      }

      public void Delete(int connectorId)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(connectorId)}: {connectorId}");
         var connector = db.ConnectorEntities.FirstOrDefault(x => x.Id == connectorId);
         if (connector is not null)
         {
            db.ConnectorEntities.Remove(connector);
            db.SaveChanges();
            log.ReturnValue = "Success";
         }
         else
         {
            log.ReturnValue = "Failed, not found";
         }
      }

      public void EnableConnector(int connectorId, bool enabled)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(connectorId)}: {connectorId}, {nameof(enabled)}: {enabled}");
         // This entity is tracked, so setting Enabled and calling SaveChanges writes only that
         // change.
         var connector = db.ConnectorEntities.FirstOrDefault(x => x.Id == connectorId);
         if (connector is not null)
         {
            connector.Enabled = enabled;
            db.SaveChanges();
            log.ReturnValue = "Succeeded";
         }
         else
         {
            log.ReturnValue = "Failed, not found";
         }
      }

      public bool IsDisplayNameUnique(int pluginID, string displayName)
      {
         using var log = Logger.CreateFunctionLogger($"{nameof(pluginID)}: {pluginID}, {nameof(displayName)}: {displayName}");
         // AsEnumerable loads every connector and compares in memory with invariant-culture
         // case-insensitivity, skipping the row whose Id equals pluginID; with "Mail" stored under
         // Id 3, (3, "mail") returns true and (4, "MAIL") returns false.
         return !db.ConnectorEntities.AsNoTracking().AsEnumerable().Any(x => x.Id != pluginID && string.Equals(x.DisplayName, displayName, StringComparison.InvariantCultureIgnoreCase));
      }
   }
}
