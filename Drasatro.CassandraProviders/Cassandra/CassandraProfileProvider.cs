/*
 * Serves ASP.NET profile calls from a Cassandra table store. Every public method builds its own
 * CassandraTableStorageDataSource from the connection string and replication factor that
 * Initialize sets, so Initialize must run first. Users are found by GetMd5Hash of the lower-cased
 * name together with ApplicationName. The inactive lists take all profiles, drop those whose names
 * appear in the store's active list or that were active after the given date, page the rest in
 * memory with Take and Skip, and map each one through GetProfileInfoFromEntity. Property reads and
 * writes map three settings onto user_entity fields, and a delete resets those fields and removes
 * the online and activity entries but keeps the user row.
 */
namespace Drasatro.CassandraProviders.Cassandra
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Configuration.Provider;
    using System.Web.Hosting;
    using System.Web.Profile;
    using System.Linq;

    using Drasatro.CassandraProviders.Ccc;
    using Drasatro.CassandraTableStorage;
    using Drasatro.CassandraTableStorage.Entities;

    /// <summary>
    /// The cassandra profile provider class.
    /// </summary>
    public class CassandraProfileProvider : ProfileProvider
    {
        /// <summary>
        /// The *connection string.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// The _user is active time window.
        /// </summary>
        private int _userIsActiveTimeWindow;

        /// <summary>
        /// The _user is online time window.
        /// </summary>
        private int _userIsOnlineTimeWindow;

        /// <summary>
        /// The _replication factor.
        /// </summary>
        private int _replicationFactor;

        /// <summary>
        /// The _application name.
        /// </summary>
        private string _applicationName;

        /// <summary>
        /// Gets the names of the available profile properties.
        /// </summary>
        public struct PropertyNames
        {
            /// <summary>
            /// The birthdate.
            /// </summary>
            public const string Birthdate = "Birthdate";

            /// <summary>
            /// The gender.
            /// </summary>
            public const string Gender = "Gender";

            /// <summary>
            /// The portrait blob address uri.
            /// </summary>
            public const string PortraitBlobAddressUri = "PortraitBlobAddressUri";

            /// <summary>
            /// The tags.
            /// </summary>
            public const string Tags = "Tags";
        }

        /// <summary>
        /// The application name.
        /// </summary>
        public override string ApplicationName
        {
            // Initialize sets this from the applicationName attribute or from the virtual path.
            // Every data-source call below passes it, so all profile lookups are scoped to one
            // application, and changing it points them at a different set of rows.
            get
            {
                return this._applicationName;
            }

            set
            {
                this._applicationName = value;
            }
        }

        /// <summary>
        /// Deletes profile properties and information for profiles that match the supplied list of user names.
        /// </summary>
        /// <param name="authenticationOption">
        /// One of the <see cref="ProfileAuthenticationOption"/> values, specifying whether anonymous, authenticated, or both types of 
        /// profiles are deleted.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// A <see cref="DateTime"/> that identifies which user profiles are considered inactive. If the value of the <paramref name="LastActivityDate"/> of a user profile occurs on or before this date and time, the profile is 
        /// considered inactive.
        /// </param>
        /// <returns>
        /// The number of profiles deleted from the data source.
        /// </returns>
        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            // We get all the inactive profiles.
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            // The active-name list is fetched first because GetInactiveProfiles consumes it. Names
            // are compared to user_entity.Username by plain string equality.
            List<string> usernameActiveListsFounded = cassandraTableStorageDataSource.GetActiveProfiles(ApplicationName);
            // Loads every profile of this application into memory. The inactive set is every entry
            // here whose name is not in the active list and that was last active by the date.
            IEnumerable<user_entity> userEntities = cassandraTableStorageDataSource.GetAllProfiles(ApplicationName);
            // An entity stays only if its name has no remaining match in the active list and its
            // last activity is on or before the date; the authentication option plays no part.
            userEntities = GetInactiveProfiles(userEntities, usernameActiveListsFounded, userInactiveSinceDate);

            // We delete all the usernames of inactives users
            var inactiveUsernames = userEntities.Select(x => x.Username).ToArray();
            // Delegates to the array overload, so the result is its count. A null or unknown name
            // there aborts with ProviderException after the earlier names have already been
            // cleared.
            return DeleteProfiles(inactiveUsernames);
        }

        /// <summary>
        /// Deletes profile properties and information for the specified profiles.
        /// </summary>
        /// <param name="profiles">
        /// A <see cref="ProfileInfoCollection"/> of information about profiles that are to be deleted.
        /// </param>
        /// <returns>
        /// The number of profiles deleted from the data source.
        /// </returns>
        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            // Just convert the profiles in string array and use an existing method.
            string[] usernames = new string[profiles.Count];
            // i is the next write slot in usernames. Each ProfileInfo fills one slot, so i ends
            // equal to profiles.Count.
            int i = 0;
            foreach (ProfileInfo pi in profiles)
            {
                usernames[i++] = pi.UserName;
            }

            // Reuses the name-based overload, so both delete paths apply the same field reset and
            // return the same kind of count.
            return DeleteProfiles(usernames);
        }

        /// <summary>
        /// Deletes profile properties and information for the profiles in which the user names match the elements of the specified user-name array.
        /// </summary>
        /// <param name="usernames">
        /// A string array of user names for profiles to be deleted.
        /// </param>
        /// <returns>
        /// The number of profiles deleted from the data source.
        /// </returns>
        public override int DeleteProfiles(string[] usernames)
        {
            // Counts each name that completes the reset. The online and activity deletes below can
            // fail silently and still leave it incremented.
            int deletedProfilesNumber = 0;
            var encryptionUtilities = new EncryptionUtilities();
            // One data source is shared by every name in the loop.
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            foreach (var username in usernames)
            {
                // A null name stops the loop with ProviderException. Names earlier in the array
                // have already been reset and saved, so the call is not all-or-nothing.
                if (username == null)
                {
                    throw new ProviderException("Username is wrong.");
                }

                // Rows are keyed by GetMd5Hash of the lower-cased name, so "Alice" and "alice"
                // reach the same row. FirstOrDefault takes the first result if several come back.
                var userEntity = cassandraTableStorageDataSource.GetUser(encryptionUtilities.GetMd5Hash(username.ToLower()).ToString(), ApplicationName).FirstOrDefault();

                // An unknown name also ends the loop, and the names before it stay processed.
                if (userEntity == null)
                {
                    throw new ProviderException("User not found.");
                }

                // The user row is kept and only its profile is marked deleted. SetPropertyValues
                // later sets IsProfileDeleted back to false when it saves.
                userEntity.IsProfileDeleted = true;
                // -1 is the cleared gender; GetPropertyValues returns it as-is for a deleted
                // profile.
                userEntity.Gender = -1;
                // new DateTime(1970, 1, 1) has unspecified kind, so the DateTimeOffset takes the
                // local machine's UTC offset. The stored instant therefore depends on the server's
                // time zone.
                userEntity.LastProfileUpdatedDate = new DateTimeOffset(new DateTime(1970, 1, 1));
                userEntity.Birthday = new DateTimeOffset(new DateTime(1970, 1, 1));
                // Portrait address is reset to the empty string, which reads back as "" rather
                // than null.
                userEntity.PortraitBlobAddressUri = string.Empty;

                // Saves the reset fields. The online and active windows read in Initialize are
                // passed along with the entity.
                cassandraTableStorageDataSource.Update(userEntity, _userIsOnlineTimeWindow, _userIsActiveTimeWindow);

                // We delete online and last activity entity
                try
                {
                    // Only the application, the hashed partition key and the lower-cased name are
                    // set. They identify the online entry with the same hash the user lookup above
                    // uses.
                    var userOnlineEntity = new user_online_entity()
                    {
                        ApplicationName = this.ApplicationName,
                        PartitionKey = encryptionUtilities.GetMd5Hash(username.ToLower()).ToString(),
                        Username = username.ToLower()
                    };
                    cassandraTableStorageDataSource.Delete(userOnlineEntity);
                }
                catch
                {
                }

                // Runs even if the online delete failed, because each delete has its own empty
                // catch. A failure here is swallowed too, and the profile still counts as deleted.
                try
                {
                    // Identifies the activity entry with the same three key values as the online
                    // entry.
                    var userActiveEntity = new user_active_entity()
                    {
                        ApplicationName = this.ApplicationName,
                        PartitionKey = encryptionUtilities.GetMd5Hash(username.ToLower()).ToString(),
                        Username = username.ToLower()
                    };
                    cassandraTableStorageDataSource.Delete(userActiveEntity);
                }
                catch
                {
                }

                // Reached for every name that passed both checks, whatever happened to the two
                // deletes.
                deletedProfilesNumber++;
            }

            // Equals usernames.Length when nothing throws; an empty array returns 0.
            return deletedProfilesNumber;
        }

        /// <summary>
        /// Retrieves profile information for profiles in which the user name matches the specified user names and the last activity date.
        /// </summary>
        /// <param name="authenticationOption">
        /// ProfileAuthenticationOption.Anonymous to search for profiles for anonymous users, 
        /// ProfileAuthenticationOption.Authenticated to search for profiles for authenticated users, or 
        /// ProfileAuthenticationOption.All to search for all users.
        /// </param>
        /// <param name="usernameToMatch">
        /// The user name to search for.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// A <see cref="DateTime"/> that identifies which user profiles are considered inactive. If the value of the <paramref name="LastActivityDate"/> of a user profile occurs on or before this date and time, the profile is 
        /// considered inactive.
        /// </param>
        /// <param name="pageIndex">
        /// The index of the page of results to return. pageIndex is zero-based.
        /// </param>
        /// <param name="pageSize">
        /// The number of Profile objects in the ProfilesCollection object to return.
        /// </param>
        /// <param name="totalRecords">
        /// The total number of matched Profile objects.
        /// </param>
        /// <returns>
        /// A ProfileInfoCollection containing the profile information for the matching profiles and last activity date.
        /// </returns>
        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            // Rejects a negative page index or a page size below 1 before any query. The check
            // runs before ToLower, so a null usernameToMatch passes it and then fails on the next
            // line with NullReferenceException.
            this.CheckParameters(pageIndex, pageSize);
            // The search string is lower-cased before both searches, the same way names are
            // lower-cased elsewhere before hashing.
            usernameToMatch = usernameToMatch.ToLower();

            // We get all the inactive profiles.
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            // Active names that match the search form the exclusion list. Each matching profile
            // whose name is not in that list counts as inactive.
            List<string> usernameActiveListsFounded = cassandraTableStorageDataSource.FindActiveProfilesByUserName(usernameToMatch, ApplicationName);
            IEnumerable<user_entity> userEntities = cassandraTableStorageDataSource.FindUserProfiles(usernameToMatch, ApplicationName);
            userEntities = GetInactiveProfiles(userEntities, usernameActiveListsFounded, userInactiveSinceDate);

            var profiles = new ProfileInfoCollection();
            // totalRecords counts every inactive match before paging, so callers can work out the
            // number of pages.
            totalRecords = userEntities.Count();
            // Take followed by Skip cuts one page. With pageIndex 2 and pageSize 10 it keeps the
            // first 30, skips 20, and returns items 20 to 29. A page past the end comes back empty
            // while totalRecords still reports the full count.
            userEntities = userEntities.Take(pageSize * (pageIndex + 1));
            userEntities = userEntities.Skip(pageSize * pageIndex);

            foreach (var userEntity in userEntities)
            {
                // Each entry is built by GetProfileInfoFromEntity, so it is marked non-anonymous
                // with a fixed size of 3.
                profiles.Add(GetProfileInfoFromEntity(userEntity));
            }

            return profiles;
        }

        /// <summary>
        /// Retrieves profile information for profiles in which the user name matches the specified user names and the last activity date.
        /// </summary>
        /// <param name="authenticationOption">
        /// ProfileAuthenticationOption.Anonymous to search for profiles for anonymous users, 
        /// ProfileAuthenticationOption.Authenticated to search for profiles for authenticated users, or 
        /// ProfileAuthenticationOption.All to search for all users.
        /// </param>
        /// <param name="usernameToMatch">
        /// The user name to search for.
        /// </param>
        /// <param name="pageIndex">
        /// The index of the page of results to return. pageIndex is zero-based.
        /// </param>
        /// <param name="pageSize">
        /// The number of Profile objects in the ProfilesCollection object to return.
        /// </param>
        /// <param name="totalRecords">
        /// The total number of matched Profile objects.
        /// </param>
        /// <returns>
        /// A ProfileInfoCollection containing the profile information for the matching profiles and last activity date.
        /// </returns>
        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            // Same page checks as the inactive search; here too a null search string fails only
            // after them.
            this.CheckParameters(pageIndex, pageSize);
            usernameToMatch = usernameToMatch.ToLower();

            // We get all the matching profiles.
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            // No active list is fetched, so every profile FindUserProfiles returns is a candidate.
            IEnumerable<user_entity> userEntities = cassandraTableStorageDataSource.FindUserProfiles(usernameToMatch, ApplicationName);

            var profiles = new ProfileInfoCollection();
            // Holds the full match count before the page cut.
            totalRecords = userEntities.Count();
            // Example: pageIndex 0 and pageSize 25 take 25 and skip none, which gives the first
            // page.
            userEntities = userEntities.Take(pageSize * (pageIndex + 1));
            userEntities = userEntities.Skip(pageSize * pageIndex);

            foreach (var userEntity in userEntities)
            {
                profiles.Add(GetProfileInfoFromEntity(userEntity));
            }

            return profiles;
        }

        /// <summary>
        /// Retrieves profile information for all inactive profiles in the data source.
        /// </summary>
        /// <param name="authenticationOption">
        /// One of the ProfileAuthenticationOption values, specifying whether anonymous, authenticated, or both types of profiles are returned.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// A <see cref="DateTime"/> that identifies which user profiles are considered inactive. If the value of the <paramref name="LastActivityDate"/> of a user profile occurs on or before this date and time, the profile is 
        /// considered inactive.
        /// </param>
        /// <param name="pageIndex">
        /// The index of the page of results to return. pageIndex is zero-based.
        /// </param>
        /// <param name="pageSize">
        /// The size of the page of results to return.
        /// </param>
        /// <param name="totalRecords">
        /// When this method returns, contains the total number of profiles.
        /// </param>
        /// <returns>
        /// A ProfileInfoCollection containing the profile information for all inactive profiles.
        /// </returns>
        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            // Page arguments are validated before the store is queried.
            this.CheckParameters(pageIndex, pageSize);
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            // The active list is consumed by GetInactiveProfiles below, the same way as in
            // DeleteInactiveProfiles.
            List<string> usernameActiveListsFounded = cassandraTableStorageDataSource.GetActiveProfiles(ApplicationName);
            IEnumerable<user_entity> userEntities = cassandraTableStorageDataSource.GetAllProfiles(ApplicationName);
            // After this, userEntities is a materialized list, so the Count and Take/Skip below
            // walk it in memory.
            userEntities = GetInactiveProfiles(userEntities, usernameActiveListsFounded, userInactiveSinceDate);

            var profiles = new ProfileInfoCollection();
            // Total of all inactive profiles, before paging.
            totalRecords = userEntities.Count();
            // Example: pageIndex 1 and pageSize 50 keep the first 100 and skip 50, which gives
            // items 50 to 99.
            userEntities = userEntities.Take(pageSize * (pageIndex + 1));
            userEntities = userEntities.Skip(pageSize * pageIndex);

            foreach (var userEntity in userEntities)
            {
                profiles.Add(GetProfileInfoFromEntity(userEntity));
            }

            return profiles;
        }

        /// <summary>
        /// Retrieves profile information for all the profiles in the data source.
        /// </summary>
        /// <param name="authenticationOption">
        /// One of the ProfileAuthenticationOption values, specifying whether anonymous, authenticated, or both types of 
        /// profiles are returned.
        /// </param>
        /// <param name="pageIndex">
        /// The index of the page of results to return. pageIndex is zero-based.
        /// </param>
        /// <param name="pageSize">
        /// The size of the page of results to return.
        /// </param>
        /// <param name="totalRecords">
        /// When this method returns, contains the total number of profiles.
        /// </param>
        /// <returns>
        /// A ProfileInfoCollection containing the profile information for all profiles in the data source.
        /// </returns>
        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            // There is no CheckParameters call here, so the page arguments go straight into Take
            // and Skip. With pageSize 0, Take(0) yields nothing, and an empty collection comes
            // back while totalRecords still holds the full count.
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            IEnumerable<user_entity> userEntities = cassandraTableStorageDataSource.GetAllProfiles(ApplicationName);

            var profiles = new ProfileInfoCollection();
            // Counts every profile of this application before paging.
            totalRecords = userEntities.Count();
            userEntities = userEntities.Take(pageSize * (pageIndex + 1));
            userEntities = userEntities.Skip(pageSize * pageIndex);

            foreach (var userEntity in userEntities)
            {
                profiles.Add(GetProfileInfoFromEntity(userEntity));
            }

            return profiles;
        }

        /// <summary>
        /// Returns the number of profiles in which the last activity date occurred on or before the specified date and time.
        /// </summary>
        /// <param name="authenticationOption">
        /// One of the ProfileAuthenticationOption values, specifying whether anonymous, authenticated, or both types of 
        /// profiles are returned.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// A <see cref="DateTime"/> that identifies which user profiles are considered inactive. If the value of the <paramref name="LastActivityDate"/> of a user profile occurs on or before this date and time, the profile is 
        /// considered inactive.
        /// </param>
        /// <returns>
        /// The number of profiles in which the last activity date occurred on or before the specified date and time.
        /// </returns>
        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            // We get all the inactive profiles.
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            // The inactive count comes from two store counts rather than from loading profiles.
            var numberActiveProfiles = cassandraTableStorageDataSource.GetNumberActiveProfiles(ApplicationName);
            var numberAllProfiles = cassandraTableStorageDataSource.GetNumberAllProfiles(ApplicationName);

            // Example: 120 profiles with 45 active gives 75.
            return numberAllProfiles - numberActiveProfiles;
        }

        /// <summary>
        /// Returns a collection of the property values for each <see cref="SettingsProperty"/> in the specified <see cref="SettingsContext"/> and <see cref="SettingsPropertyCollection"/> groups.
        /// </summary>
        /// <param name="context">
        /// A <see cref="SettingsContext"/> describing the current application use.
        /// </param>
        /// <param name="collection">
        /// A <see cref="SettingsPropertyCollection"/> containing the settings property group sto be retrieved.
        /// </param>
        /// <returns>
        /// A <see cref="SettingsPropertyValueCollection"/> containing the values retrieved from the data source.
        /// </returns>
        /// <exception cref="ProviderException">
        /// The username is wrong.
        /// - Or - 
        /// Property not supported.
        /// </exception>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            // 1. We create a values collections.
            var username = ((string)context["UserName"]).ToLower();
            // The user name is taken from context["UserName"] and lower-cased above, so a context
            // without it fails with NullReferenceException before any lookup.
            var encryptionUtilities = new EncryptionUtilities();
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            // Uses the same hashed key as DeleteProfiles and SetPropertyValues, so a read finds
            // the row those methods touched. A profile flagged deleted still returns its reset
            // values.
            var userEntity = cassandraTableStorageDataSource.GetUser(encryptionUtilities.GetMd5Hash(username).ToString(), ApplicationName).FirstOrDefault();

            // The user row must already exist; no default-valued result is produced for unknown
            // names.
            if (userEntity == null)
            {
                throw new ProviderException("User not found.");
            }

            // Values are added in the order the requested collection lists them.
            var settingsPropertyValueCollection = new SettingsPropertyValueCollection();
            foreach (SettingsProperty settingsProperty in collection)
            {
                // 2. We get all the properties
                var settingPropertyValue = new SettingsPropertyValue(settingsProperty);
                // Only Gender, Birthdate and PortraitBlobAddressUri map to user_entity fields. Any
                // other requested name aborts the whole read, even after earlier properties have
                // resolved.
                switch (settingsProperty.Name)
                {
                    case "Gender":
                        // The raw int is returned; it is -1 after a delete.
                        settingPropertyValue.PropertyValue = userEntity.Gender;
                        break;
                    case "Birthdate":
                        // Birthdate is served from the Birthday field as a DateTimeOffset, the
                        // same type SetPropertyValues casts to when writing.
                        settingPropertyValue.PropertyValue = userEntity.Birthday;
                        break;
                    case "PortraitBlobAddressUri":
                        // This is the empty string after a delete.
                        settingPropertyValue.PropertyValue = userEntity.PortraitBlobAddressUri;
                        break;
                    default:
                        throw new ProviderException("Unsupported property.");
                }

                // 3. We add the property value to the collection.
                settingsPropertyValueCollection.Add(settingPropertyValue);
            }

            // Holds one value per requested property, because any unmapped name throws before this
            // point.
            return settingsPropertyValueCollection;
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
            // config is checked before name, so when both are invalid the exception names config.
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // ProviderBase.Initialize records the provider name and throws if it is called a
            // second time. It runs before any settings are read.
            base.Initialize(name, config);

            // Connection settings come from appSettings, not from the provider's config element. A
            // missing or empty key falls back to "localhost".
            this._connectionString = GetConfigValue(ConfigurationManager.AppSettings["ConnectionString"], "localhost");
            // Convert.ToInt32 throws FormatException for a non-numeric value, whereas the online
            // window below falls back quietly.
            this._userIsActiveTimeWindow = Convert.ToInt32(GetConfigValue(ConfigurationManager.AppSettings["UserIsActiveTimeWindow"], "3"));
            // The applicationName attribute in the provider config wins. If it is missing or
            // empty, the hosting application's virtual path is used.
            this.ApplicationName = string.IsNullOrEmpty(config["applicationName"]) ? HostingEnvironment.ApplicationVirtualPath : config["applicationName"];

            // TryParse sets the field to 0 when it fails, so the explicit assignment restores 15.
            // A value of "abc" ends as 15.
            if (!int.TryParse(GetConfigValue(ConfigurationManager.AppSettings["UserIsOnlineTimeWindow"], "15"), out _userIsOnlineTimeWindow))
            {
                this._userIsOnlineTimeWindow = 15;
            }

            // The default is 1. It is passed to every data source the provider constructs.
            this._replicationFactor = Convert.ToInt32(GetConfigValue(ConfigurationManager.AppSettings["ReplicationFactor"], "1"));
        }

        /// <summary>
        /// Sets a collection of the property values for each <see cref="SettingsProperty"/> in the specified <see cref="SettingsContext"/> and <see cref="SettingsPropertyCollection"/> groups.
        /// </summary>
        /// <param name="context">
        /// A <see cref="SettingsContext"/> describing the current application usage.
        /// </param>
        /// <param name="collection">
        /// A <see cref="SettingsPropertyValueCollection"/> containing the property values to be stored.
        /// </param>
        /// <exception cref="ProviderException">
        /// The username is wrong.
        /// - Or - 
        /// Property not supported.
        /// </exception>
        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // 1. We create a values collections.
            var username = ((string)context["UserName"]).ToLower();
            // Each call opens its own data source, like every other public method here.
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(_connectionString, _replicationFactor);
            var encryptionUtilities = new EncryptionUtilities();
            // Lookup by the hash of the lower-cased name, matching the read and delete paths.
            var userEntity = cassandraTableStorageDataSource.GetUser(encryptionUtilities.GetMd5Hash(username).ToString(), ApplicationName).FirstOrDefault();

            // Values for a user absent from the store are rejected rather than creating a row.
            if (userEntity == null)
            {
                throw new ProviderException("User not found.");
            }

            // Fields are changed in memory one by one. An unsupported name throws before Update,
            // so nothing from this call is saved.
            foreach (SettingsPropertyValue settingsPropertyValue in collection)
            {
                // 2. We set the properties to the collection.
                switch (settingsPropertyValue.Property.Name)
                {
                    case "Gender":
                        // This is an unboxing cast, so PropertyValue must be a boxed int. A long
                        // or string throws InvalidCastException, and null throws
                        // NullReferenceException.
                        userEntity.Gender = (int)settingsPropertyValue.PropertyValue;
                        break;
                    case "Birthdate":
                        // Must be a boxed DateTimeOffset; a DateTime value throws
                        // InvalidCastException.
                        userEntity.Birthday = (DateTimeOffset)settingsPropertyValue.PropertyValue;
                        break;
                    case "PortraitBlobAddressUri":
                        // The string cast also accepts null, which is then stored as the portrait
                        // address.
                        userEntity.PortraitBlobAddressUri = (string)settingsPropertyValue.PropertyValue;
                        break;
                    default:
                        throw new ProviderException("Unsupported property.");
                }
            }

            // 3. We save the profiles.
            userEntity.IsProfileDeleted = false;
            // The line above clears the deleted flag that DeleteProfiles set, so saving any
            // property brings a deleted profile back. The update time is the local
            // DateTimeOffset.Now.
            userEntity.LastProfileUpdatedDate = DateTimeOffset.Now;
            // One Update writes all changed fields together, after every value has passed its
            // cast.
            cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow, this._userIsActiveTimeWindow);
        }

        /// <summary>
        /// Gets the configuration value.
        /// </summary>
        /// <param name="configValue">
        /// The config value.
        /// </param>
        /// <param name="defaultValue">
        /// The default value.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string GetConfigValue(string configValue, string defaultValue)
        {
            // Only null or empty falls back to the default. A whitespace value is kept as it is.
            return string.IsNullOrEmpty(configValue) ? defaultValue : configValue;
        }

        /// <summary>
        /// Checks the parameters.
        /// </summary>
        /// <param name="pageIndex">
        /// The page index.
        /// </param>
        /// <param name="pageSize">
        /// The page size.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Page index must 0 or greater.
        /// - Or - 
        /// Page size must be greater than 0.
        /// </exception>
        private void CheckParameters(int pageIndex, int pageSize)
        {
            // Zero is the first page, so only negative values are rejected.
            if (pageIndex < 0)
            {
                throw new ArgumentException("Page index must 0 or greater.");
            }

            // A page size of 0 would make Take return nothing, so it is rejected along with
            // negatives.
            if (pageSize < 1)
            {
                throw new ArgumentException("Page size must be greater than 0.");
            }
        }

        /// <summary>
        /// Finds the users by name.
        /// </summary>
        /// <param name="usernameToMatch">
        /// The username to match.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// The user inactive since date.
        /// </param>
        /// <param name="pageIndex">
        /// The page index.
        /// </param>
        /// <param name="pageSize">
        /// The page size.
        /// </param>
        /// <param name="totalRecords">
        /// The total records.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable"/>.
        /// </returns>
        private IEnumerable<user_entity> FindUsersByName(string usernameToMatch, DateTimeOffset userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            // Searches with FindUsers, not FindUserProfiles, and pages the matches the same way as
            // the public search methods.
            var cassandraTableStorageDataSource = new CassandraTableStorageDataSource(this._connectionString, this._replicationFactor);
            var userEntities = cassandraTableStorageDataSource.FindUsers(usernameToMatch, this.ApplicationName);
            var userEntitiesResult = new List<user_entity>();
            // Total of all matches before the page cut.
            totalRecords = userEntities.Count();
            // Example: pageIndex 3 and pageSize 5 take 20 and skip 15, which gives items 15 to 19.
            userEntities = userEntities.Take(pageSize * (pageIndex + 1));
            userEntities = userEntities.Skip(pageSize * pageIndex);
            userEntities.OrderBy(x => x.Username);
            // Copies the page into a list so the caller gets a materialized result.
            foreach (var userEntity in userEntities)
            {
                userEntitiesResult.Add(userEntity);
            }

            return userEntitiesResult;
        }
        
        /// <summary>
        /// Gets the inactive profiles.
        /// </summary>
        /// <param name="userEntities">
        /// The user entities.
        /// </param>
        /// <param name="usernameActiveListsFounded">
        /// The username active lists founded.
        /// </param>
        /// <param name="userInactiveSinceDate">
        /// The date on or before which the last activity of an inactive profile lies.
        /// </param>
        /// <returns>
        /// The <see cref="IEnumerable"/>.
        /// </returns>
        private IEnumerable<user_entity> GetInactiveProfiles(IEnumerable<user_entity> userEntities, List<string> usernameActiveListsFounded, DateTime userInactiveSinceDate)
        {
            // Each active name cancels exactly one entity with that name. Everything left
            // unmatched and last active on or before the date is returned as inactive, in the
            // input order.
            var result = new List<user_entity>();
            foreach (user_entity userEntity in userEntities)
            {
                // Contains uses ordinal string equality, so the names must be cased the same way
                // in both sources to cancel.
                if (usernameActiveListsFounded.Contains(userEntity.Username))
                {
                    // Removing the name after a match lets duplicates show up. With the active
                    // list ["a"] and entities a, b, a, the first a is dropped and b and the second
                    // a are returned. The caller's list is changed; every caller passes a freshly
                    // fetched one.
                    usernameActiveListsFounded.Remove(userEntity.Username);
                }
                else if (userEntity.LastActivityDate <= userInactiveSinceDate)
                {
                    // An entity with no remaining active match, last active by the date, is kept
                    // as inactive.
                    result.Add(userEntity);
                }            
            }

            return result;
        }

        /// <summary>
        /// Gets the profile info from entity.
        /// </summary>
        /// <param name="userEntity">
        /// The user entity.
        /// </param>
        /// <returns>
        /// The <see cref="ProfileInfo"/>.
        /// </returns>
        private ProfileInfo GetProfileInfoFromEntity(user_entity userEntity)
        {
            // Maps the stored dates by their DateTime parts, marks the entry non-anonymous, and
            // passes a fixed size of 3.
            return new ProfileInfo(userEntity.Username, false, userEntity.LastActivityDate.DateTime, userEntity.LastProfileUpdatedDate.DateTime, 3);
        }
        
        /// <summary>
        /// Builds the same ProfileInfo as GetProfileInfoFromEntity but with a size of 0.
        /// </summary>
        private ProfileInfo GetProfileInfoFromUserEntity(user_entity userEntity)
        {
            return new ProfileInfo(userEntity.Username, false, userEntity.LastActivityDate.DateTime, userEntity.LastProfileUpdatedDate.DateTime, 0);
        }
    }
}
