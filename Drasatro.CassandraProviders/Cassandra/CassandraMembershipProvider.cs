/*
 * Serves ASP.NET membership calls from a Cassandra table store. Every public method builds its
 * own CassandraTableStorageDataSource from the connection string and replication factor that
 * Initialize sets, so Initialize must run first. A user's row is keyed by GetMd5Hash of the
 * lower-cased name together with ApplicationName, and that Guid is the user's ProviderUserKey.
 * Names are stored lower-cased. Passwords and answers are kept as given (passwordFormat Clear).
 * Wrong passwords and wrong answers are counted within PasswordAttemptWindow minutes, and at
 * MaxInvalidPasswordAttempts the user is locked out until UnlockUser.
 */
namespace Drasatro.CassandraProviders.Cassandra
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Configuration.Provider;
    using System.Linq;
    using System.Web.Hosting;
    using System.Web.Security;

    using Drasatro.CassandraProviders.Ccc;
    using Drasatro.CassandraTableStorage;
    using Drasatro.CassandraTableStorage.Entities;

    /// <summary>
    /// The cassandra membership provider class.
    /// </summary>
    public class CassandraMembershipProvider : MembershipProvider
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

        private bool _enablePasswordReset;
        private bool _enablePasswordRetrieval;
        private int _maxInvalidPasswordAttempts;
        private int _minRequiredNonAlphanumericCharacters;
        private int _minRequiredPasswordLength;
        private int _passwordAttemptWindow;
        private MembershipPasswordFormat _passwordFormat;
        private string _passwordStrengthRegularExpression;
        private bool _requiresQuestionAndAnswer;
        private bool _requiresUniqueEmail;

        /// <summary>
        /// The application name.
        /// </summary>
        public override string ApplicationName
        {
            get { return this._applicationName; }
            set { this._applicationName = value; }
        }

        public override bool EnablePasswordReset
        {
            get { return this._enablePasswordReset; }
        }

        public override bool EnablePasswordRetrieval
        {
            get { return this._enablePasswordRetrieval; }
        }

        public override int MaxInvalidPasswordAttempts
        {
            get { return this._maxInvalidPasswordAttempts; }
        }

        public override int MinRequiredNonAlphanumericCharacters
        {
            get { return this._minRequiredNonAlphanumericCharacters; }
        }

        public override int MinRequiredPasswordLength
        {
            get { return this._minRequiredPasswordLength; }
        }

        public override int PasswordAttemptWindow
        {
            get { return this._passwordAttemptWindow; }
        }

        public override MembershipPasswordFormat PasswordFormat
        {
            get { return this._passwordFormat; }
        }

        public override string PasswordStrengthRegularExpression
        {
            get { return this._passwordStrengthRegularExpression; }
        }

        public override bool RequiresQuestionAndAnswer
        {
            get { return this._requiresQuestionAndAnswer; }
        }

        public override bool RequiresUniqueEmail
        {
            get { return this._requiresUniqueEmail; }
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

            // Connection settings come from appSettings, with the same defaults as the profile
            // provider.
            this._connectionString = GetConfigValue(ConfigurationManager.AppSettings["ConnectionString"], "localhost");
            this._userIsActiveTimeWindow = Convert.ToInt32(GetConfigValue(ConfigurationManager.AppSettings["UserIsActiveTimeWindow"], "3"));
            this.ApplicationName = string.IsNullOrEmpty(config["applicationName"]) ? HostingEnvironment.ApplicationVirtualPath : config["applicationName"];

            if (!int.TryParse(GetConfigValue(ConfigurationManager.AppSettings["UserIsOnlineTimeWindow"], "15"), out _userIsOnlineTimeWindow))
            {
                this._userIsOnlineTimeWindow = 15;
            }

            this._replicationFactor = Convert.ToInt32(GetConfigValue(ConfigurationManager.AppSettings["ReplicationFactor"], "1"));

            // The membership settings come from the provider's own config element.
            this._maxInvalidPasswordAttempts = Convert.ToInt32(GetConfigValue(config["maxInvalidPasswordAttempts"], "5"));
            this._passwordAttemptWindow = Convert.ToInt32(GetConfigValue(config["passwordAttemptWindow"], "10"));
            this._minRequiredNonAlphanumericCharacters = Convert.ToInt32(GetConfigValue(config["minRequiredNonAlphanumericCharacters"], "1"));
            this._minRequiredPasswordLength = Convert.ToInt32(GetConfigValue(config["minRequiredPasswordLength"], "7"));
            this._passwordStrengthRegularExpression = GetConfigValue(config["passwordStrengthRegularExpression"], string.Empty);
            this._enablePasswordReset = Convert.ToBoolean(GetConfigValue(config["enablePasswordReset"], "true"));
            this._enablePasswordRetrieval = Convert.ToBoolean(GetConfigValue(config["enablePasswordRetrieval"], "true"));
            this._requiresQuestionAndAnswer = Convert.ToBoolean(GetConfigValue(config["requiresQuestionAndAnswer"], "false"));
            this._requiresUniqueEmail = Convert.ToBoolean(GetConfigValue(config["requiresUniqueEmail"], "true"));
            this._passwordFormat = (MembershipPasswordFormat)Enum.Parse(typeof(MembershipPasswordFormat), GetConfigValue(config["passwordFormat"], "Clear"), true);

            // Passwords are kept as given; no hashing or encryption is built.
            if (this._passwordFormat != MembershipPasswordFormat.Clear)
            {
                throw new ProviderException("Password format not supported.");
            }
        }

        /// <summary>
        /// Changes the password of a user whose current password is right.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = this.GetUserEntity(cassandraTableStorageDataSource, username);
            if (userEntity == null || !this.CheckPassword(cassandraTableStorageDataSource, userEntity, oldPassword))
            {
                return false;
            }

            var args = new ValidatePasswordEventArgs(username, newPassword, false);
            this.OnValidatingPassword(args);
            if (args.Cancel)
            {
                throw args.FailureInformation ?? new MembershipPasswordException("Change password canceled due to new password validation failure.");
            }

            userEntity.Password = newPassword;
            userEntity.LastPasswordChangedDate = DateTimeOffset.Now;
            cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow);
            return true;
        }

        /// <summary>
        /// Changes the password question and answer of a user whose password is right.
        /// </summary>
        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = this.GetUserEntity(cassandraTableStorageDataSource, username);
            if (userEntity == null || !this.CheckPassword(cassandraTableStorageDataSource, userEntity, password))
            {
                return false;
            }

            userEntity.PasswordQuestion = newPasswordQuestion;
            userEntity.PasswordAnswer = newPasswordAnswer;
            cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow);
            return true;
        }

        /// <summary>
        /// Adds a new user, with its online and active entries.
        /// </summary>
        /// <returns>
        /// The new user, or null with the reason in status.
        /// </returns>
        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            var args = new ValidatePasswordEventArgs(username, password, true);
            this.OnValidatingPassword(args);
            if (args.Cancel)
            {
                status = MembershipCreateStatus.InvalidPassword;
                return null;
            }

            var cassandraTableStorageDataSource = this.NewDataSource();
            if (this.RequiresUniqueEmail && cassandraTableStorageDataSource.GetUsersByEmail(email, this.ApplicationName).Any())
            {
                status = MembershipCreateStatus.DuplicateEmail;
                return null;
            }

            if (this.GetUserEntity(cassandraTableStorageDataSource, username) != null)
            {
                status = MembershipCreateStatus.DuplicateUserName;
                return null;
            }

            // The given providerUserKey plays no part: the key is always the hash of the name.
            var now = DateTimeOffset.Now;
            var userEntity = new user_entity(this.GetPartitionKey(username))
            {
                ApplicationName = this.ApplicationName,
                Username = username.ToLower(),
                Password = password,
                Email = email,
                PasswordQuestion = passwordQuestion,
                PasswordAnswer = passwordAnswer,
                IsApproved = isApproved,
                Comment = string.Empty,
                CreationDate = now,
                LastLoginDate = now,
                LastActivityDate = now,
                LastPasswordChangedDate = now,
                LastLockedOutDate = now,
                FailedPasswordAttemptWindowStart = now,
                FailedPasswordAnswerAttemptWindowStart = now,
                LastProfileUpdatedDate = now,
                PortraitBlobAddressUri = string.Empty
            };
            cassandraTableStorageDataSource.Insert(userEntity, this._userIsOnlineTimeWindow, this._userIsActiveTimeWindow);

            status = MembershipCreateStatus.Success;
            return this.GetMembershipUser(userEntity);
        }

        /// <summary>
        /// Deletes a user: with deleteAllRelatedData the row, its online and active entries and its
        /// role memberships go; without it the row is only flagged deleted.
        /// </summary>
        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = this.GetUserEntity(cassandraTableStorageDataSource, username);
            if (userEntity == null)
            {
                return false;
            }

            if (!deleteAllRelatedData)
            {
                userEntity.IsDeleted = true;
                cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow);
                return true;
            }

            cassandraTableStorageDataSource.Delete(userEntity);
            foreach (var roleUserEntity in cassandraTableStorageDataSource.GetRolesForUser(userEntity.Username, this.ApplicationName))
            {
                cassandraTableStorageDataSource.Delete(roleUserEntity);
            }

            return true;
        }

        /// <summary>
        /// Finds the users whose e-mail address matches, one page of them.
        /// </summary>
        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return this.GetPage(this.NewDataSource().FindUsersByEmail(emailToMatch, this.ApplicationName), pageIndex, pageSize, out totalRecords);
        }

        /// <summary>
        /// Finds the users whose name contains the text, one page of them.
        /// </summary>
        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return this.GetPage(this.NewDataSource().FindUsers(usernameToMatch.ToLower(), this.ApplicationName), pageIndex, pageSize, out totalRecords);
        }

        /// <summary>
        /// Gets one page of the users that are not deleted.
        /// </summary>
        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            return this.GetPage(this.NewDataSource().GetUsers(this.ApplicationName), pageIndex, pageSize, out totalRecords);
        }

        /// <summary>
        /// Gets the number of users whose online entry has not yet expired.
        /// </summary>
        public override int GetNumberOfUsersOnline()
        {
            return this.NewDataSource().GetNumberOfUsersOnline(DateTimeOffset.Now, this.ApplicationName);
        }

        /// <summary>
        /// Gets the password of a user.
        /// </summary>
        /// <exception cref="ProviderException">
        /// Password retrieval is not enabled.
        /// </exception>
        /// <exception cref="MembershipPasswordException">
        /// The user is not found.
        /// - Or - 
        /// The answer is wrong while one is required.
        /// </exception>
        public override string GetPassword(string username, string answer)
        {
            if (!this.EnablePasswordRetrieval)
            {
                throw new ProviderException("Password retrieval is not enabled.");
            }

            var cassandraTableStorageDataSource = this.NewDataSource();
            return this.GetUserEntityCheckingAnswer(cassandraTableStorageDataSource, username, answer).Password;
        }

        /// <summary>
        /// Gets a user by its key, the Guid of its name.
        /// </summary>
        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = cassandraTableStorageDataSource.GetUser(Convert.ToString(providerUserKey), this.ApplicationName).FirstOrDefault();
            return this.GetMembershipUser(cassandraTableStorageDataSource, userEntity, userIsOnline);
        }

        /// <summary>
        /// Gets a user by its name.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = this.GetUserEntity(cassandraTableStorageDataSource, username);
            return this.GetMembershipUser(cassandraTableStorageDataSource, userEntity, userIsOnline);
        }

        /// <summary>
        /// Gets the name of the user with exactly this e-mail address, or the empty string.
        /// </summary>
        public override string GetUserNameByEmail(string email)
        {
            var userEntity = this.NewDataSource().GetUsersByEmail(email, this.ApplicationName).FirstOrDefault();
            return userEntity == null ? string.Empty : userEntity.Username;
        }

        /// <summary>
        /// Gives a user a new generated password.
        /// </summary>
        /// <exception cref="MembershipPasswordException">
        /// The user is not found.
        /// - Or - 
        /// The answer is wrong while one is required.
        /// </exception>
        public override string ResetPassword(string username, string answer)
        {
            if (!this.EnablePasswordReset)
            {
                throw new NotSupportedException("Password reset is not enabled.");
            }

            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = this.GetUserEntityCheckingAnswer(cassandraTableStorageDataSource, username, answer);

            userEntity.Password = Membership.GeneratePassword(Math.Max(this.MinRequiredPasswordLength, 8), this.MinRequiredNonAlphanumericCharacters);
            userEntity.LastPasswordChangedDate = DateTimeOffset.Now;
            cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow);
            return userEntity.Password;
        }

        /// <summary>
        /// Clears the lock-out of a user.
        /// </summary>
        public override bool UnlockUser(string userName)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = this.GetUserEntity(cassandraTableStorageDataSource, userName);
            if (userEntity == null)
            {
                return false;
            }

            userEntity.IsLockedOut = false;
            userEntity.FailedPasswordAttemptCount = 0;
            userEntity.FailedPasswordAnswerAttemptCount = 0;
            cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow);
            return true;
        }

        /// <summary>
        /// Stores the e-mail address, comment and approval of a user.
        /// </summary>
        /// <exception cref="MembershipPasswordException">
        /// The user is not found.
        /// </exception>
        public override void UpdateUser(MembershipUser user)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = this.GetUserEntity(cassandraTableStorageDataSource, user.UserName);
            if (userEntity == null)
            {
                throw new MembershipPasswordException("User not found.");
            }

            userEntity.Email = user.Email;
            userEntity.Comment = user.Comment;
            userEntity.IsApproved = user.IsApproved;
            cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow);
        }

        /// <summary>
        /// Checks the name and password of an approved user who is not locked out.
        /// </summary>
        public override bool ValidateUser(string username, string password)
        {
            var cassandraTableStorageDataSource = this.NewDataSource();
            var userEntity = this.GetUserEntity(cassandraTableStorageDataSource, username);
            if (userEntity == null || !userEntity.IsApproved || !this.CheckPassword(cassandraTableStorageDataSource, userEntity, password))
            {
                return false;
            }

            userEntity.LastLoginDate = DateTimeOffset.Now;
            userEntity.LastActivityDate = userEntity.LastLoginDate;
            cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow, this._userIsActiveTimeWindow);
            return true;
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

        /// <summary>
        /// Gets the partition key of a user name: the hash of the lower-cased name.
        /// </summary>
        private string GetPartitionKey(string username)
        {
            return new EncryptionUtilities().GetMd5Hash(username.ToLower()).ToString();
        }

        /// <summary>
        /// Gets the row of a user by name, or null.
        /// </summary>
        private user_entity GetUserEntity(CassandraTableStorageDataSource cassandraTableStorageDataSource, string username)
        {
            return cassandraTableStorageDataSource.GetUser(this.GetPartitionKey(username), this.ApplicationName).FirstOrDefault();
        }

        /// <summary>
        /// Gets the row of a user for GetPassword and ResetPassword, checking the answer when one is
        /// required.
        /// </summary>
        private user_entity GetUserEntityCheckingAnswer(CassandraTableStorageDataSource cassandraTableStorageDataSource, string username, string answer)
        {
            var userEntity = this.GetUserEntity(cassandraTableStorageDataSource, username);
            if (userEntity == null)
            {
                throw new MembershipPasswordException("User not found.");
            }

            if (this.RequiresQuestionAndAnswer && userEntity.PasswordAnswer != answer)
            {
                this.CountFailure(cassandraTableStorageDataSource, userEntity, true);
                throw new MembershipPasswordException("Wrong password answer.");
            }

            return userEntity;
        }

        /// <summary>
        /// Checks a password; a wrong one is counted against the user.
        /// </summary>
        private bool CheckPassword(CassandraTableStorageDataSource cassandraTableStorageDataSource, user_entity userEntity, string password)
        {
            if (userEntity.IsLockedOut)
            {
                return false;
            }

            if (userEntity.Password == password)
            {
                userEntity.FailedPasswordAttemptCount = 0;
                return true;
            }

            this.CountFailure(cassandraTableStorageDataSource, userEntity, false);
            return false;
        }

        /// <summary>
        /// Counts a wrong password or answer within PasswordAttemptWindow minutes, and locks the user
        /// out at MaxInvalidPasswordAttempts.
        /// </summary>
        private void CountFailure(CassandraTableStorageDataSource cassandraTableStorageDataSource, user_entity userEntity, bool isAnswer)
        {
            var now = DateTimeOffset.Now;
            var windowStart = isAnswer ? userEntity.FailedPasswordAnswerAttemptWindowStart : userEntity.FailedPasswordAttemptWindowStart;
            var count = isAnswer ? userEntity.FailedPasswordAnswerAttemptCount : userEntity.FailedPasswordAttemptCount;
            if (count == 0 || now > windowStart.AddMinutes(this.PasswordAttemptWindow))
            {
                count = 1;
                windowStart = now;
            }
            else
            {
                count++;
            }

            if (isAnswer)
            {
                userEntity.FailedPasswordAnswerAttemptCount = count;
                userEntity.FailedPasswordAnswerAttemptWindowStart = windowStart;
            }
            else
            {
                userEntity.FailedPasswordAttemptCount = count;
                userEntity.FailedPasswordAttemptWindowStart = windowStart;
            }

            if (count >= this.MaxInvalidPasswordAttempts)
            {
                userEntity.IsLockedOut = true;
                userEntity.LastLockedOutDate = now;
            }

            cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow);
        }

        /// <summary>
        /// Gets a user for GetUser, refreshing its activity when it is online.
        /// </summary>
        private MembershipUser GetMembershipUser(CassandraTableStorageDataSource cassandraTableStorageDataSource, user_entity userEntity, bool userIsOnline)
        {
            if (userEntity == null)
            {
                return null;
            }

            if (userIsOnline)
            {
                userEntity.LastActivityDate = DateTimeOffset.Now;
                cassandraTableStorageDataSource.Update(userEntity, this._userIsOnlineTimeWindow, this._userIsActiveTimeWindow);
            }

            return this.GetMembershipUser(userEntity);
        }

        /// <summary>
        /// Maps a user row to a MembershipUser whose ProviderUserKey is the Guid of the name.
        /// </summary>
        private MembershipUser GetMembershipUser(user_entity userEntity)
        {
            return new MembershipUser(this.Name, userEntity.Username, Guid.Parse(userEntity.PartitionKey), userEntity.Email, userEntity.PasswordQuestion, userEntity.Comment, userEntity.IsApproved, userEntity.IsLockedOut, userEntity.CreationDate.UtcDateTime, userEntity.LastLoginDate.UtcDateTime, userEntity.LastActivityDate.UtcDateTime, userEntity.LastPasswordChangedDate.UtcDateTime, userEntity.LastLockedOutDate.UtcDateTime);
        }

        /// <summary>
        /// Cuts one page of users, with totalRecords counted before the cut.
        /// </summary>
        private MembershipUserCollection GetPage(IEnumerable<user_entity> userEntities, int pageIndex, int pageSize, out int totalRecords)
        {
            var users = new MembershipUserCollection();
            totalRecords = userEntities.Count();
            foreach (var userEntity in userEntities.Take(pageSize * (pageIndex + 1)).Skip(pageSize * pageIndex))
            {
                users.Add(this.GetMembershipUser(userEntity));
            }

            return users;
        }
    }
}
