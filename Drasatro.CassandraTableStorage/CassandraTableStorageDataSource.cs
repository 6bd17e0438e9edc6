/*
 * Stores and queries session-state, membership, role and profile records for one named application
 * through a Cassandra service context built once in the constructor. Each public method builds a
 * query on one of the context's table sets (SessionStates, Users, UsersOnLine, UsersActive, Roles,
 * UsersInRole), runs it with Execute and, for reads, copies the rows into a list. Updates go
 * through Insert as well, relying on Cassandra's insert-as-upsert to overwrite the row with the
 * same key. Creating or updating a user also writes companion rows to the online and active tables
 * with a TTL, while deleting a user clears all three tables. The Find methods first load one
 * column of names or e-mails for the application, filter it in memory by substring, then fetch
 * full rows for the matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasatro.CassandraTableStorage.Entities;

namespace Drasatro.CassandraTableStorage
{
    public class CassandraTableStorageDataSource
    {
        /// <summary>
        /// Assigned only by InitServiceContext during construction and used by every method without
        /// a null check, so no call is valid before the constructor has finished.
        /// </summary>
        private CassandraTableStorageServiceContext _tableStorageServiceContext;
 
        // Create calls into the service context to initialize storage
        public CassandraTableStorageDataSource(string connectionString, int replicationFactor)
        {
            InitServiceContext(connectionString, replicationFactor);
        }

        /// <summary>
        /// Builds a fresh context from the same connection string and replication factor;
        /// InitServiceContext stores the result in the field.
        /// </summary>
        private CassandraTableStorageServiceContext GetServiceContext(string connectionString, int replicationFactor)
        {
            return new CassandraTableStorageServiceContext(connectionString, replicationFactor);
        }

        private void InitServiceContext(string connectionString, int replicationFactor)
        {
            _tableStorageServiceContext = GetServiceContext(connectionString, replicationFactor);
        }

        
        // SessionState methods
        public void Delete(session_state_entity itemToDelete)
        {
            // Only SessionId and ApplicationName are read from the item, so every session row with
            // that pair is removed, whatever its lock id.
            _tableStorageServiceContext.SessionStates.Where(x => x.SessionId == itemToDelete.SessionId && x.ApplicationName == itemToDelete.ApplicationName).Delete().Execute();
        }

        public IEnumerable<session_state_entity> GetSessions(string sessionId, string applicationName)
        {
            return _tableStorageServiceContext.SessionStates.Where(x => x.SessionId == sessionId && x.ApplicationName == applicationName).Execute().ToList();
        }

        public IEnumerable<session_state_entity> GetSessions(string sessionId, string applicationName, int lockId)
        {
            // Adding lockId narrows the match to the row holding that exact lock; if the lock has
            // since changed, the result is an empty list.
            return _tableStorageServiceContext.SessionStates.Where(x => x.SessionId == sessionId && x.ApplicationName == applicationName && x.LockId == lockId).Execute().ToList();
        }

        public IEnumerable<session_state_entity> GetSessions(string sessionId, string applicationName, Boolean isLocked, DateTimeOffset expires)
        {
            // The expiry test is strict: passing the current time returns only sessions whose
            // Expires lies in the future and whose Locked flag equals isLocked.
            return _tableStorageServiceContext.SessionStates.Where(x => x.SessionId == sessionId && x.ApplicationName == applicationName && x.Locked == isLocked && x.Expires > expires).Execute().ToList();
        }

        public void Insert(session_state_entity newItem)
        {
            _tableStorageServiceContext.SessionStates.Insert(newItem).Execute();
        }

        public void Update(session_state_entity itemToUpdate)
        {
            // Writes the item with Insert, the same call used to create it, so the stored row is
            // replaced by the item's values.
            _tableStorageServiceContext.SessionStates.Insert(itemToUpdate).Execute();
        }

        public int GetNumberOfUsersOnline(DateTimeOffset compareTime, string applicationName)
        {
            // compareTime is not passed on; the context receives only the application name.
            return _tableStorageServiceContext.GetNumberOfUsersOnline(applicationName);
        }

        public void Delete(user_entity itemToDelete)
        {
            // Three separate deletes run in order, user row first; if a later one throws, the
            // earlier deletes have already taken effect.
            _tableStorageServiceContext.Users.Where(x => x.PartitionKey == itemToDelete.PartitionKey && x.ApplicationName == itemToDelete.ApplicationName).Delete().Execute();

            // clean up user online
            _tableStorageServiceContext.UsersOnLine.Where(x => x.PartitionKey == itemToDelete.PartitionKey && x.ApplicationName == itemToDelete.ApplicationName).Delete().Execute();

            // clean up user active
            _tableStorageServiceContext.UsersActive.Where(x => x.PartitionKey == itemToDelete.PartitionKey && x.ApplicationName == itemToDelete.ApplicationName).Delete().Execute();
        }

        public IEnumerable<user_entity> FindUsers(string usernameToMatch, string applicationName)
        {
            // Get a list of usernames matching what is entered
            var queryResult = _tableStorageServiceContext.GetUsernamesFromUsers(applicationName);

            // Filtering happens in memory with a case-sensitive substring test: "ann" matches
            // "joanna" but not "Ann", and an empty usernameToMatch matches every name.
            var filteredResult = from q in queryResult
                                 where q.GetValue<string>("username").Contains(usernameToMatch)
                                 select q;

            List<string> usernameListsFounded = new List<string>();
            foreach (var q in filteredResult) { usernameListsFounded.Add(q.GetValue<string>("username")); }

            // With no matching names, the second query is skipped and an empty list is returned.
            if (usernameListsFounded.Count == 0)
                return new List<user_entity>();

            // The array's Contains becomes a filter on Username against the collected names; rows
            // flagged IsDeleted are dropped.
            return _tableStorageServiceContext.Users.Where(
                x => x.ApplicationName == applicationName && usernameListsFounded.ToArray().Contains(x.Username) && x.IsDeleted == false).Execute().ToList();


        }

        public IEnumerable<user_online_entity> GetOnlineUsers(DateTimeOffset compareTime, string applicationName)
        {
            // compareTime is not used; every online row for the application is returned, and those
            // rows only disappear when the TTL set by Insert or Update runs out.
            return _tableStorageServiceContext.UsersOnLine.Where(x => x.ApplicationName == applicationName).Execute().ToList();
        }

        public IEnumerable<user_entity> GetUser(string partitionKey, string applicationName)
        {
            // Unlike GetUsers, there is no IsDeleted test here, so a soft-deleted user is still
            // returned.
            return _tableStorageServiceContext.Users.Where(x => x.PartitionKey == partitionKey && x.ApplicationName == applicationName).Execute().ToList();
        }

        // Membership methods
        public IEnumerable<user_entity> GetUsers(string applicationName)
        {
            return _tableStorageServiceContext.Users.Where(x => x.ApplicationName == applicationName && x.IsDeleted == false).Execute().ToList();
        }

        public IEnumerable<user_entity> GetUsersByEmail(string emailToMatch, string applicationName)
        {
            return _tableStorageServiceContext.Users.Where(x => x.ApplicationName == applicationName && x.Email == emailToMatch && x.IsDeleted == false).Execute().ToList();
        }

        public void Insert(user_entity newItem, int userIsOnlineTimeWindow, int userIsActiveTimeWindow)
        {
            // The user row has no TTL; the online and active copies get separate TTLs in seconds,
            // e.g. userIsOnlineTimeWindow = 1200 lets the online row lapse 20 minutes later unless
            // an Update rewrites it.
            _tableStorageServiceContext.Users.Insert(newItem).Execute();

            _tableStorageServiceContext.UsersOnLine.Insert(
                new user_online_entity { ApplicationName = newItem.ApplicationName, LastActivityDate = newItem.LastActivityDate, PartitionKey = newItem.PartitionKey, Username = newItem.Username }).SetTTL(userIsOnlineTimeWindow).Execute();


            _tableStorageServiceContext.UsersActive.Insert(
                new user_active_entity { ApplicationName = newItem.ApplicationName, LastActivityDate = newItem.LastActivityDate, PartitionKey = newItem.PartitionKey, Username = newItem.Username }).SetTTL(userIsActiveTimeWindow).
                Execute();
        }

        public void Update(user_entity itemToUpdate, int userIsOnlineTimeWindow)
        {
            // Rewrites the user row and re-inserts the online row, restarting its TTL; the active
            // row is left as it was.
            _tableStorageServiceContext.Users.Insert(itemToUpdate).Execute();

            _tableStorageServiceContext.UsersOnLine.Insert(
                new user_online_entity { ApplicationName = itemToUpdate.ApplicationName, LastActivityDate = itemToUpdate.LastActivityDate, PartitionKey = itemToUpdate.PartitionKey, Username = itemToUpdate.Username }).SetTTL(userIsOnlineTimeWindow).
                Execute();
        }

        public void Update(user_entity itemToUpdate, int userIsOnlineTimeWindow, int userIsActiveTimeWindow)
        {
            // Reuses the two-argument Update for the user and online rows, then restarts the
            // active row's TTL as well.
            Update(itemToUpdate, userIsOnlineTimeWindow);

            _tableStorageServiceContext.UsersActive.Insert(
                new user_active_entity { ApplicationName = itemToUpdate.ApplicationName, LastActivityDate = itemToUpdate.LastActivityDate, PartitionKey = itemToUpdate.PartitionKey, Username = itemToUpdate.Username }).SetTTL(userIsActiveTimeWindow).
                Execute();
        }
        
        public IEnumerable<user_entity> FindUsersByEmail(string emailToMatch, string applicationName)
        {
            string storedEmail, emailNameToMatch, emailDomainToMatch;

            List<string> usernameListsFounded = new List<string>();

            var index = emailToMatch.IndexOf("@");

            if (index != -1)
            {
                emailNameToMatch = emailToMatch.Remove(emailToMatch.IndexOf("@"));
                // Removes everything up to and including the '@', leaving the domain part.
                emailDomainToMatch = emailToMatch.Remove(0, emailToMatch.IndexOf("@") + 1);

                var queryResult = _tableStorageServiceContext.GetEmailsFromUsers(applicationName);

                foreach(var q in queryResult)
                {
                    storedEmail = q.GetValue<string>("email");

                    // Stored addresses are also split at their first '@', so the name and domain
                    // are compared the same way as in the input.
                    var storedAtIndex = storedEmail.IndexOf("@");

                    // A stored e-mail without an at sign has no domain to match.
                    if (storedAtIndex == -1)
                    {
                        continue;
                    }

                    var name = storedEmail.Remove(storedAtIndex);
                    var domain = storedEmail.Remove(0, storedAtIndex + 1);

                    if (name.Contains(emailNameToMatch) && domain == emailDomainToMatch)
                    {
                        usernameListsFounded.Add(q.GetValue<string>("username"));
                    }
                }
            }
            else
            {
                // Without '@', the whole input is matched as a case-sensitive substring of the
                // stored address, so "example" matches any address containing it in either part.
                var queryResult = _tableStorageServiceContext.GetEmailsFromUsers(applicationName);

                foreach (var q in queryResult)
                {
                    storedEmail = q.GetValue<string>("email");

                    if (storedEmail.Contains(emailToMatch))
                    {
                        usernameListsFounded.Add(q.GetValue<string>("username"));
                    }


                }
            }

            // Same early exit as in FindUsers: with no matching usernames, no second query is
            // sent.
            if (usernameListsFounded.Count == 0)
                return new List<user_entity>();

            // Rows flagged IsDeleted are excluded even if their e-mail matched.
            return _tableStorageServiceContext.Users.Where(
                x => x.ApplicationName == applicationName && usernameListsFounded.ToArray().Contains(x.Username) && x.IsDeleted == false).Execute().ToList();
        }

        public void Delete(user_online_entity itemToDelete)
        {
            // Removes only the online row; the user and active rows stay.
            _tableStorageServiceContext.UsersOnLine.Where(x => x.PartitionKey == itemToDelete.PartitionKey && x.ApplicationName == itemToDelete.ApplicationName).Delete().Execute();
        }

        public void Insert(role_entity roleEntity)
        {
            _tableStorageServiceContext.Roles.Insert(roleEntity).Execute();
        }

        public void Delete(role_user_entity roleEntity)
        {
            // Removes the single membership identified by user, application and role.
            _tableStorageServiceContext.UsersInRole.Where(x => x.UserName == roleEntity.UserName && x.ApplicationName == roleEntity.ApplicationName && x.RoleName == roleEntity.RoleName).Delete().Execute();
        }

        public void DeleteRole(string roleName, string applicationName)
        {
            // Only the role row is deleted here; UsersInRole rows that name this role are not
            // touched by this method.
            _tableStorageServiceContext.Roles.Where(x => x.RoleName == roleName && x.ApplicationName == applicationName).Delete().Execute();
        }

        public IEnumerable<role_user_entity> FindUsersInRole(string roleName, string applicationName, string userNameToMatch)
        {
            // Get a list of usernames matching what is entered
            List<string> usernameListsFounded = new List<string>();

            // Role membership rows expose the name in a "user_name" column, whereas the user
            // queries read "username".
            foreach (var q in _tableStorageServiceContext.GetUsernamesFromRoles(applicationName, roleName))
            {
                // Same case-sensitive substring rule as FindUsers; an empty userNameToMatch
                // selects every member of the role.
                if (q.GetValue<string>("user_name").Contains(userNameToMatch))
                    usernameListsFounded.Add(q.GetValue<string>("user_name"));
            }

            if (usernameListsFounded.Count() == 0)
                return new List<role_user_entity>();

            // The final query is limited to the given role and application, so it returns only
            // memberships of that role.
            return _tableStorageServiceContext.UsersInRole.Where(
                x => x.RoleName == roleName && x.ApplicationName == applicationName && usernameListsFounded.ToArray().Contains(x.UserName)).Execute().ToList();
        }

        public IEnumerable<role_entity> GetAllRoles(string applicationName)
        {
            return _tableStorageServiceContext.Roles.Where(x => x.ApplicationName == applicationName).Execute().ToList();
        }

        public IEnumerable<role_user_entity> GetRolesForUser(string userName, string applicationName)
        {
            return _tableStorageServiceContext.UsersInRole.Where(x => x.UserName == userName && x.ApplicationName == applicationName).Execute().ToList();
        }

        public IEnumerable<role_user_entity> GetUserInRole(string userName, string applicationName, string roleName)
        {
            return _tableStorageServiceContext.UsersInRole.Where(
                x => x.UserName == userName && x.ApplicationName == applicationName && x.RoleName == roleName).Execute().ToList();
        }

        public IEnumerable<role_user_entity> GetUsersInRole(string roleName, string applicationName)
        {
            return _tableStorageServiceContext.UsersInRole.Where(
                x => x.ApplicationName == applicationName && x.RoleName == roleName).Execute().ToList();
        }

        public void Insert(role_user_entity newItem)
        {
            _tableStorageServiceContext.UsersInRole.Insert(newItem).Execute();
        }

        public bool IsUserInRole(string userName, string applicationName, string roleName)
        {
            // Executes the query and counts the returned rows; any matching row makes the result
            // true.
            return _tableStorageServiceContext.UsersInRole.Where(
                x => x.UserName == userName && x.ApplicationName == applicationName && x.RoleName == roleName).Execute().Count()>0;
        }

        public bool RoleExists(string roleName, string applicationName)
        {
            // Materializes the matching roles into a list only to test whether at least one
            // exists.
            return _tableStorageServiceContext.Roles.Where(
                x => x.RoleName == roleName && x.ApplicationName == applicationName).Execute().ToList().Count() > 0;
        }

        public int GetNumberAllProfiles(string applicationName)
        {
            return _tableStorageServiceContext.GetNumberAllProfiles(applicationName);
        }

        public int GetNumberActiveProfiles(string applicationName)
        {
            return _tableStorageServiceContext.GetNumberOfActiveProfiles(applicationName);
        }

        /// <summary>
        /// Returns only the matching usernames from the active table, with no second lookup; the
        /// list is empty when nothing matches.
        /// </summary>
        public List<string> FindActiveProfilesByUserName(string usernameToMatch, string applicationName)
        {
            List<string> list = new List<string>();

            foreach (var q in _tableStorageServiceContext.GetUsernamesFromActiveUsers(applicationName))
            {
                if (q.GetValue<string>("username").Contains(usernameToMatch))
                    list.Add(q.GetValue<string>("username"));
            }

            return list;
        }

        /// <summary>
        /// Same two-step search as FindUsers, but it reads the profile username source instead of
        /// the user table column.
        /// </summary>
        public IEnumerable<user_entity> FindUserProfiles(string usernameToMatch, string applicationName)
        {
            // Get a list of usernames matching what is entered
            List<string> usernameListsFounded = new List<string>();

            foreach(var q in _tableStorageServiceContext.GetUsernamesFromUsersProfiles(applicationName))
            {
                if(q.GetValue<string>("username").Contains(usernameToMatch))
                    usernameListsFounded.Add(q.GetValue<string>("username"));
            }

            if (usernameListsFounded.Count == 0)
                return new List<user_entity>();

            // Filters on IsProfileDeleted rather than IsDeleted, so a user whose profile was
            // removed is excluded even when the user itself is not.
            return _tableStorageServiceContext.Users.Where(
                x => x.ApplicationName == applicationName && usernameListsFounded.ToArray().Contains(x.Username) &&
                     x.IsProfileDeleted == false).Execute().ToList();
        }

        public List<string> GetActiveProfiles(string applicationName)
        {
            // The projection to Username runs in memory after Execute, on rows that exist only
            // until their active-window TTL runs out.
            return _tableStorageServiceContext.UsersActive.Where(x => x.ApplicationName == applicationName).Execute().Select(x => x.Username).ToList();
        }

        public IEnumerable<user_entity> GetAllProfiles(string applicationName)
        {
            // Tests only IsProfileDeleted, so users flagged IsDeleted can still appear here.
            return _tableStorageServiceContext.Users.Where(x => x.ApplicationName == applicationName && x.IsProfileDeleted == false).Execute().ToList();
        }

        public void Delete(user_active_entity itemToDelete)
        {
            // Removes only the active row for this partition key and application; the user and
            // online rows are left in place.
            _tableStorageServiceContext.UsersActive.Where(x => x.PartitionKey == itemToDelete.PartitionKey && x.ApplicationName == itemToDelete.ApplicationName).Delete().Execute();
        }
    }
}
