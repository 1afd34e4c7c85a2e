/*
 * Reads, upserts and deletes User rows through the UserEntities set of a caller-supplied DB
 * context. Each method runs inside a function-logger scope that records its arguments and a short
 * result summary. Writes call SaveChanges at once, so every change is saved before the method
 * returns. The methods are explicit interface members, so callers must go through IUserRepository.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault.Data
{
    public class UserRepository : IUserRepository
    {
        /// <summary>
        /// The context comes from the caller and is never disposed here, so its lifetime belongs to
        /// whoever created it.
        /// </summary>
        private readonly DB db;

        public UserRepository(DB db)
        {
            this.db = db;
        }

        User IUserRepository.Get(int userID)
        {
            using (var funcLogger = Logger.CreateFunctionLogger($"id: {userID}"))
            {
                var ent = db.UserEntities.FirstOrDefault(x => x.Id == userID);
                // When no row has this id, "<null>" is logged and null is returned.
                funcLogger.ReturnValue = ent?.ToString() ?? "<null>";

                return ent;
            }
        }

        User IUserRepository.FindByUserPrincipalName(string userPrincipalName)
        {
            using (var funcLogger = Logger.CreateFunctionLogger($"userPrincipalName: {userPrincipalName}"))
            {
                var user = db.UserEntities.FirstOrDefault(x => x.UserPrincipalName == userPrincipalName);
                // Only whether a match was found is logged, as "True" or "False", not the user
                // itself.
                funcLogger.ReturnValue = (user != null).ToString();

                return user;
            }
        }

        System.Collections.Generic.IEnumerable<User> IUserRepository.FindBySamAccountName(string samAccountName)
        {
            using (var funcLogger = Logger.CreateFunctionLogger($"samAccountName: {samAccountName}"))
            {
                // SamAccountName is matched by equality, and more than one user (of several
                // domains) can match. Rows with a null SamAccountName are left out. The query is
                // materialized before its names are logged.
                var users = db.UserEntities.Where(x => x.SamAccountName != null && x.SamAccountName == samAccountName).ToArray();
                funcLogger.ReturnValue = string.Join(",", users.Select(u => u.UserPrincipalName));

                return users;
            }
        }

        System.Collections.Generic.IEnumerable<User> IUserRepository.GetAll()
        {
            using (Logger.CreateFunctionLogger())
            {
                // ToArray runs the query inside the logger scope, so the whole table is loaded
                // before the scope closes.
                return db.UserEntities.ToArray();
            }
        }
        User IUserRepository.GetOrAdd(string userPrincipalName, string domainName, string samAccountName, string email)
        {
            using (var funcLogger = Logger.CreateFunctionLogger($"upn: {userPrincipalName}, domain: {domainName}, samAccountName: {samAccountName}, email: {email}"))
            {
                var utcNow = System.DateTime.UtcNow;
                // The lookup uses the UPN alone, and domain, SAM name and email are overwritten on
                // every call. For example, two calls with the same UPN but a new email keep the
                // first DateCreated and replace EmailAddress and DateModified.
                var user = db.UserEntities.FirstOrDefault(x => x.UserPrincipalName == userPrincipalName);
                string action = null;
                if (user == null)
                {
                    user = new User
                    {
                        UserPrincipalName = userPrincipalName,
                        DateCreated = utcNow
                    };

                    db.UserEntities.Add(user);
                    action = "inserted";
                }
                else
                {
                    action = "updated";
                }

                // This is set after the branch, so a newly inserted user gets the same value for
                // DateCreated and DateModified.
                user.DateModified = utcNow;
                user.Domain = domainName;
                user.SamAccountName = samAccountName;
                user.EmailAddress = email;

                db.SaveChanges();

                funcLogger.ReturnValue = action;

                return user;
            }
        }

        void IUserRepository.Delete(int userID)
        {
            using (var funcLogger = Logger.CreateFunctionLogger($"userID: {userID}"))
            {
                var user = db.UserEntities.FirstOrDefault(x => x.Id == userID);
                // A missing id throws nothing and saves nothing; only the logged result differs.
                if (user != null)
                {
                    db.UserEntities.Remove(user);
                    db.SaveChanges();

                    funcLogger.ReturnValue = "Succees";
                }
                else
                {
                    funcLogger.ReturnValue = "Failed, not found";
                }
            }
        }
    }
}
