/*
 * Sets up a Cassandra connection and runs the queries used against six entity tables for users,
 * roles, session state, online users, active users and role membership. Construction runs three
 * steps in order: build the shared static cluster if it doesn't exist yet, open a session that
 * creates the default keyspace when missing, then create each table when missing. Tables are
 * exposed as LINQ Table<T> objects fetched from the session on every access. Count methods run raw
 * CQL and return a single number. Select methods are iterators that run nothing until enumerated
 * and then stream rows in pages of 50.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cassandra.Data.Linq;
using Cassandra;

using Drasatro.CassandraTableStorage.Entities;

namespace Drasatro.CassandraTableStorage
{
    public class CassandraTableStorageServiceContext
    {
        /// <summary>
        /// Guards the one-time creation of the static cluster shared by every instance.
        /// </summary>
        private static readonly object _clusterLock = new object();
        /// <summary>
        /// Page size for the select iterators; the driver fetches the next page once enumeration
        /// passes each 50 rows.
        /// </summary>
        private const int _PAGE_SIZE_ON_GET_USER_NAMES = 50;

        /// <summary>
        /// Static, so all instances share one cluster; only the address given to the first
        /// constructor is used, and later addresses are ignored.
        /// </summary>
        private static Cluster _cluster;
        private ISession _session;
        private int _replicationFactor;

        #region Constructor

        /// <summary>
        /// The replication factor is stored first because MakeSession reads it, and tables can only
        /// be created once the session exists.
        /// </summary>
        public CassandraTableStorageServiceContext(string baseAddress, int replicationFactor)
        {
            _replicationFactor = replicationFactor;
            ConnectToCluster(baseAddress);
            MakeSession();
            MakeTables();
        }

        #endregion Constructor

        #region Properties

        public ISession Session { get { return _session; } }

        public Cluster Cluster { get { return _cluster; } }

        #region Get entities as tables

        /// <summary>
        /// Each read calls GetTable again, binding a fresh Table object to the session; the column
        /// mapping comes from the entity type.
        /// </summary>
        public Table<user_entity> Users
        {
            get { return _session.GetTable<user_entity>(); }
        }

        public Table<session_state_entity> SessionStates
        {
            get { return _session.GetTable<session_state_entity>(); }
        }

        public Table<user_online_entity> UsersOnLine
        {
            get
            {
                return _session.GetTable<user_online_entity>();
            }
        }

        public Table<user_active_entity> UsersActive
        {
            get { return _session.GetTable<user_active_entity>(); }
        }

        public Table<role_entity> Roles
        {
            get
            {
                return _session.GetTable<role_entity>();
            }
        }

        public Table<role_user_entity> UsersInRole
        {
            get
            {
                return _session.GetTable<role_user_entity>();
            }
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// The table name is the CLR type name, here user_active_entity. Cassandra returns count as
        /// a bigint, so it is read as Int64 and cast to int.
        /// </summary>
        public int GetNumberOfActiveProfiles(string applicationName)
        {
            return (int)_session.Execute(new SimpleStatement("SELECT count(*) FROM " + typeof(user_active_entity).Name + " WHERE \"application_name\" = ? ALLOW FILTERING;").Bind(applicationName)).GetRows().First().GetValue<Int64>("count");
        }

        public int GetNumberAllProfiles(string applicationName)
        {
            // Concatenating the bool false inserts the text "False", so the statement ends with
            // ... AND "is_profile_deleted" = False ALLOW FILTERING.
            return (int)_session.Execute(new SimpleStatement("SELECT count(*) FROM " + typeof(user_entity).Name + " WHERE \"application_name\" = ? AND \"is_profile_deleted\" = " + false + " ALLOW FILTERING;").Bind(applicationName)).GetRows().First().GetValue<Int64>("count"); 
        }

        /// <summary>
        /// Nothing runs until enumeration begins, and the query runs again on each new enumeration.
        /// </summary>
        public IEnumerable<Row> GetUsernamesFromActiveUsers(string applicationName)
        {
            Statement querySelectUsernameFromUserActive;
            querySelectUsernameFromUserActive = new SimpleStatement("SELECT username FROM " + typeof(user_active_entity).Name + " WHERE " + " \"application_name\" = ? ALLOW FILTERING;").Bind(applicationName);
            querySelectUsernameFromUserActive.SetPageSize(_PAGE_SIZE_ON_GET_USER_NAMES);

            foreach (Row row in _session.Execute(querySelectUsernameFromUserActive))
            {
                yield return row;  
            }
        }

        public IEnumerable<Row> GetUsernamesFromRoles(string applicationName, string roleName)
        {
            Statement querySelectRoles;
            // There is no ALLOW FILTERING here, so Cassandra accepts this query only if role_name
            // and application_name can be restricted without filtering. This query selects
            // user_name, not username.
            querySelectRoles = new SimpleStatement("SELECT user_name FROM " + typeof(role_user_entity).Name + " WHERE \"role_name\" = ? AND " + "\"application_name\" = ?;").Bind(roleName, applicationName);
            querySelectRoles.SetPageSize(_PAGE_SIZE_ON_GET_USER_NAMES);

            foreach (Row row in _session.Execute(querySelectRoles))
            {
                yield return row;
            }
        }

        public IEnumerable<Row> GetUsernamesFromUsers(string applicationName)
        {
            Statement querySelectUsernameFromUsers;
            querySelectUsernameFromUsers = new SimpleStatement("SELECT username FROM " + typeof(user_entity).Name + " WHERE " + "\"application_name\" = ? ALLOW FILTERING;").Bind(applicationName);
            querySelectUsernameFromUsers.SetPageSize(_PAGE_SIZE_ON_GET_USER_NAMES);

            foreach (Row row in _session.Execute(querySelectUsernameFromUsers))
            {
                yield return row;
            }
        }

        public IEnumerable<Row> GetUsernamesFromUsersProfiles(string applicationName)
        {
            Statement querySelectUsernameFromUsersWhereIsNotDeletedProfile;
            // Same filter as GetNumberAllProfiles, but it yields the names instead of counting
            // them.
            querySelectUsernameFromUsersWhereIsNotDeletedProfile = new SimpleStatement("SELECT username FROM " + typeof(user_entity).Name + " WHERE " + "\"application_name\" = ? AND \"is_profile_deleted\" = " + false + " ALLOW FILTERING;").Bind(applicationName);
            querySelectUsernameFromUsersWhereIsNotDeletedProfile.SetPageSize(_PAGE_SIZE_ON_GET_USER_NAMES);

            foreach (Row row in _session.Execute(querySelectUsernameFromUsersWhereIsNotDeletedProfile))
            {
                yield return row;
            }
        }

        public IEnumerable<Row> GetEmailsFromUsers(string applicationName)
        {
            Statement querySelectUsernameAndEmailFromUsers;
            // Each row carries both username and email.
            querySelectUsernameAndEmailFromUsers = new SimpleStatement("SELECT username,email FROM " + typeof(user_entity).Name + " WHERE " + "\"application_name\" = ? ALLOW FILTERING;").Bind(applicationName);
            querySelectUsernameAndEmailFromUsers.SetPageSize(_PAGE_SIZE_ON_GET_USER_NAMES);

            foreach (Row row in _session.Execute(querySelectUsernameAndEmailFromUsers))
            {
                yield return row;
            }
        }

        public int GetNumberOfUsersOnline(string applicationName)
        {
            return (int)_session.Execute(new SimpleStatement("SELECT count(*) FROM " + typeof(user_online_entity).Name + " WHERE \"application_name\" = ? ALLOW FILTERING;").Bind(applicationName)).GetRows().First().GetValue<Int64>("count");
        }

        #endregion Methods

        #region Private

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the cluster exists, and the
        /// inner test keeps two racing threads from both building it. Reconnection retries at a
        /// constant 100 ms delay.
        /// </summary>
        private void ConnectToCluster(string nodeAddress)
        {
            if (_cluster == null)
            {
                lock (_clusterLock)
                {
                    if (_cluster == null)
                    {
                        _cluster = Cluster.Builder()
                        .AddContactPoint(nodeAddress)
                        .WithRetryPolicy(DowngradingConsistencyRetryPolicy.Instance)
                        .WithReconnectionPolicy(new ConstantReconnectionPolicy(100))
                        .WithDefaultKeyspace("cassandraprovider")
                        .Build();
                    }
                }
            }

        }

        /// <summary>
        /// The keyspace is created with SimpleStrategy when it is missing, for example
        /// replication_factor "3" for a factor of 3. An existing keyspace keeps its settings. The
        /// true argument requests durable writes.
        /// </summary>
        private void MakeSession()
        {
            _session = null;
            Dictionary<string, string> replicationOptions;

            replicationOptions = new Dictionary<string, string>() { 
                { "class", "SimpleStrategy" }, 
                { "replication_factor", _replicationFactor.ToString() } 
            };

            _session = Cluster.ConnectAndCreateDefaultKeyspaceIfNotExists(replicationOptions, true);
        }

        /// <summary>
        /// Each table is created only when missing, so constructing several instances leaves
        /// existing tables and their data untouched.
        /// </summary>
        private void MakeTables()
        {
            _session.GetTable<user_entity>().CreateIfNotExists();
            _session.GetTable<role_entity>().CreateIfNotExists();
            _session.GetTable<session_state_entity>().CreateIfNotExists();
            _session.GetTable<user_online_entity>().CreateIfNotExists();
            _session.GetTable<user_active_entity>().CreateIfNotExists();
            _session.GetTable<role_user_entity>().CreateIfNotExists();
        }

        #endregion
    }
}
