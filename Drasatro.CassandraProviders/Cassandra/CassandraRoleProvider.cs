/*
 * Serves ASP.NET role calls from a Cassandra table store. Every public method builds its own
 * CassandraTableStorageDataSource from the connection string and replication factor that
 * Initialize sets, so Initialize must run first. Roles are role_entity rows and memberships are
 * role_user_entity rows, both scoped to ApplicationName. User names are lower-cased, as the
 * membership provider stores them, so that deleting a user finds its memberships. A membership
 * needs its role to exist, but not its user.
 */
namespace Drasatro.CassandraProviders.Cassandra
{
    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Configuration.Provider;
    using System.Linq;
    using System.Web.Hosting;
    using System.Web.Security;

    using Drasatro.CassandraTableStorage;
    using Drasatro.CassandraTableStorage.Entities;

    /// <summary>
    /// The cassandra role provider class.
    /// </summary>
    public class CassandraRoleProvider : RoleProvider
    {
        /// <summary>
        /// The *connection string.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// The _replication factor.
        /// </summary>
        private int _replicationFactor;

        /// <summary>
        /// The _application name.
        /// </summary>
        private string _applicationName;

        /// <summary>
        /// The application name.
        /// </summary>
        public override string ApplicationName
        {
            get { return this._applicationName; }
            set { this._applicationName = value; }
        }

        /// <summary>
        /// Initializes the values.
        /// </summary>
        /// <param name="name">
        /// The name of the provider instance.
        /// </param>
        /// <param name="config">
        /// A name-value pair collection of configuration data that is used to initialize the provider.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Exception thrown when name is null or empty.
        /// - Or - 
        /// config is null.
        /// </exception>
        public override void Initialize(string name, NameValueCollection config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            base.Initialize(name, config);

            this._connectionString = GetConfigValue(ConfigurationManager.AppSettings["ConnectionString"], "localhost");
            this.ApplicationName = string.IsNullOrEmpty(config["applicationName"]) ? HostingEnvironment.ApplicationVirtualPath : config["applicationName"];
            this._replicationFactor = Convert.ToInt32(GetConfigValue(ConfigurationManager.AppSettings["ReplicationFactor"], "1"));
        }

        /// <summary>
        /// Adds the users to the roles.
        /// </summary>
        /// <exception cref="ProviderException">
        /// A role does not exist.
        /// </exception>
        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            foreach (var roleName in roleNames)
            {
                if (!cassandraTableStorageDataSource.RoleExists(roleName, this.ApplicationName))
                {
                    throw new ProviderException("Role name not found.");
                }
            }

            foreach (var roleName in roleNames)
            {
                foreach (var username in usernames)
                {
                    cassandraTableStorageDataSource.Insert(new role_user_entity { RoleName = roleName, ApplicationName = this.ApplicationName, UserName = username.ToLower() });
                }
            }
        }

        /// <summary>
        /// Adds a new role.
        /// </summary>
        /// <exception cref="ProviderException">
        /// The role already exists.
        /// </exception>
        public override void CreateRole(string roleName)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            if (cassandraTableStorageDataSource.RoleExists(roleName, this.ApplicationName))
            {
                throw new ProviderException("Role name already exists.");
            }

            cassandraTableStorageDataSource.Insert(new role_entity { RoleName = roleName, ApplicationName = this.ApplicationName });
        }

        /// <summary>
        /// Removes a role and its memberships.
        /// </summary>
        /// <exception cref="ProviderException">
        /// The role does not exist.
        /// - Or - 
        /// throwOnPopulatedRole is set and the role has users.
        /// </exception>
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            if (!cassandraTableStorageDataSource.RoleExists(roleName, this.ApplicationName))
            {
                throw new ProviderException("Role does not exist.");
            }

            var roleUserEntities = cassandraTableStorageDataSource.GetUsersInRole(roleName, this.ApplicationName).ToList();
            if (throwOnPopulatedRole && roleUserEntities.Count > 0)
            {
                throw new ProviderException("Cannot delete a populated role.");
            }

            foreach (var roleUserEntity in roleUserEntities)
            {
                cassandraTableStorageDataSource.Delete(roleUserEntity);
            }

            cassandraTableStorageDataSource.DeleteRole(roleName, this.ApplicationName);
            return true;
        }

        /// <summary>
        /// Finds the users in a role whose name contains the text.
        /// </summary>
        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            return this.NewDataSource().FindUsersInRole(roleName, this.ApplicationName, usernameToMatch.ToLower()).Select(x => x.UserName).ToArray();
        }

        /// <summary>
        /// Gets all the roles.
        /// </summary>
        public override string[] GetAllRoles()
        {
            return this.NewDataSource().GetAllRoles(this.ApplicationName).Select(x => x.RoleName).ToArray();
        }

        /// <summary>
        /// Gets the roles of a user.
        /// </summary>
        public override string[] GetRolesForUser(string username)
        {
            return this.NewDataSource().GetRolesForUser(username.ToLower(), this.ApplicationName).Select(x => x.RoleName).ToArray();
        }

        /// <summary>
        /// Gets the users in a role.
        /// </summary>
        public override string[] GetUsersInRole(string roleName)
        {
            return this.NewDataSource().GetUsersInRole(roleName, this.ApplicationName).Select(x => x.UserName).ToArray();
        }

        /// <summary>
        /// Tells whether a user is in a role.
        /// </summary>
        public override bool IsUserInRole(string username, string roleName)
        {
            return this.NewDataSource().IsUserInRole(username.ToLower(), this.ApplicationName, roleName);
        }

        /// <summary>
        /// Removes the users from the roles.
        /// </summary>
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            foreach (var roleName in roleNames)
            {
                foreach (var username in usernames)
                {
                    cassandraTableStorageDataSource.Delete(new role_user_entity { RoleName = roleName, ApplicationName = this.ApplicationName, UserName = username.ToLower() });
                }
            }
        }

        /// <summary>
        /// Tells whether a role exists.
        /// </summary>
        public override bool RoleExists(string roleName)
        {
            return this.NewDataSource().RoleExists(roleName, this.ApplicationName);
        }

        /// <summary>
        /// Gets the configuration value.
        /// </summary>
        private static string GetConfigValue(string configValue, string defaultValue)
        {
            return string.IsNullOrEmpty(configValue) ? defaultValue : configValue;
        }

        /// <summary>
        /// Builds the data source of one call.
        /// </summary>
        private CassandraTableStorageDataSource NewDataSource()
        {
            return new CassandraTableStorageDataSource(this._connectionString, this._replicationFactor);
        }
    }
}
