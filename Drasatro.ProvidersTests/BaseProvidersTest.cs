/*
 * NUnit base fixture that, before each test, builds one configuration collection, initializes the
 * Cassandra membership and role providers from it, and then removes users and roles that earlier
 * runs may have left behind. Derived tests use the protected fields as shared test data and call
 * AddDefaultUser and DeleteUser to create and remove accounts.
 */
using System.Configuration.Provider;
using System.Web;
using System.Web.Security;
using NUnit.Framework;
using System.Collections.Specialized;
using Drasatro.CassandraProviders.Cassandra;


namespace Drasatro.ProvidersTests
{
    [TestFixture]
    class  BaseProvidersTest
    {
        protected string _applicationName = "MyApp1";
        protected string _email="email14@mail.example";
        protected bool _isApproved=true;
        protected string _password="Adadw32";
        protected string _passwordAnswer="3";
        protected string _passwordQuestion="Why";
        
        /// <summary>
        /// The user key is a plain string handed to CreateUser as the provider user key.
        /// </summary>
        protected object _providerUserKey="_providerUserKey";
        protected string _userName = "john";
        protected string _userNameWrong = "wrongusername";
        protected CassandraMembershipProvider _providerMembership;
        protected CassandraProfileProvider _providerProfile;
        protected CassandraRoleProvider _providerRole;
        protected CassandraSessionStateProvider _providerSession;

        protected NameValueCollection _conf;
        /// <summary>
        /// Overwritten by each AddDefaultUser call through the out parameter, so it holds only the
        /// result of the most recent creation.
        /// </summary>
        protected MembershipCreateStatus _status;

        protected string _roleReader = "reader";
        protected string _roleWriter = "writer";
        

        [SetUp]
        public virtual void Init()
        {
            // Rebuilt on every SetUp, so each test gets its own copy of these settings.
            _conf = new NameValueCollection();
            _conf.Add("applicationName", _applicationName);
            _conf.Add("maxInvalidPasswordAttempts", "5");
            _conf.Add("passwordAttemptWindow", "10");
            _conf.Add("minRequiredNonAlphanumericCharacters", "1");
            _conf.Add("minRequiredPasswordLength", "7");
            _conf.Add("passwordStrengthRegularExpression", "");
            _conf.Add("enablePasswordReset", "true");
            _conf.Add("enablePasswordRetrieval", "true");
            _conf.Add("requiresQuestionAndAnswer", "false");
            _conf.Add("requiresUniqueEmail", "true");
            _conf.Add("passwordFormat", "Clear");
            _conf.Add("name", "CustomMembershipProvider");
            
            // These keys go beyond the standard membership settings and reach both providers
            // through the same collection.
            _conf.Add("ConnectionString", "localhost");
            _conf.Add("AdminName", "Admin");
            _conf.Add("UserIsActiveTimeWindow", "3");
            _conf.Add("ReplicationFactor", "4");
            
            _providerMembership = new CassandraMembershipProvider();
            _providerMembership.Initialize("CustomMembershipProvider", _conf);
            
            // Given the same collection as the membership provider, so both run under the same
            // applicationName.
            _providerRole = new CassandraRoleProvider();
            _providerRole.Initialize("CustomRoleProvider", _conf);

            // Each delete has its own empty catch, so a user or role that does not exist neither
            // fails setup nor stops the remaining deletes.
            try { DeleteUser(_userName); }
            catch { }
            try { DeleteUser("userdName"); }
            catch { }

            try { DeleteUser("userdName1"); }
            catch { }
            try { DeleteUser("userdName2"); }
            catch { }

            // Passing false lets the role be deleted even when users are still assigned to it.
            try { _providerRole.DeleteRole(_roleWriter, false); }
            catch { }

            try { _providerRole.DeleteRole(_roleReader, false); }
            catch { }

            try { _providerRole.DeleteRole("test", false); }
            catch { }
        }

        /// <summary>
        /// Only the name and email vary; the password, question, answer, approval and key are
        /// shared. The outcome goes to _status and is not checked here.
        /// </summary>
        protected void AddDefaultUser(string userName,string email)
        {
            _providerMembership.CreateUser(userName,
                                  _password,
                                  email,
                                  _passwordQuestion,
                                  _passwordAnswer,
                                  _isApproved,
                                  _providerUserKey,
                                  out _status);
        
        }

        protected void DeleteUser(string userName)
        {
            // Passing true also deletes the user's related data.
            _providerMembership.DeleteUser(userName,true); 


        }
    }
}
