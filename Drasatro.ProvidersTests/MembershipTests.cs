/*
 * Exercises a membership provider backed by Cassandra through the fixture's shared fields:
 * `_providerMembership`, `_providerRole`, the `_conf` settings collection and the default account
 * values, all supplied by `BaseProvidersTest`. Most tests follow the same order. They seed rows
 * with `AddDefaultUser`, call one provider operation, assert on its return value or on a follow-up
 * `GetUser` or `GetPassword`, then hard-delete every account they added. Because the database is
 * shared and may already hold users, counting tests read a total first and assert relative to it.
 * Tests needing another setting build a fresh provider from an altered `_conf`, and the private
 * helper recomputes the Guid key the provider is expected to assign to a username.
 */
using System;
using System.Linq;
using System.Web.Security;
using System.Text;
using Drasatro.CassandraProviders.Cassandra;
using NUnit.Framework;
using System.Configuration.Provider;

namespace Drasatro.ProvidersTests
{
	[TestFixture]
	class MembershipTests : BaseProvidersTest
	{
		/// <summary>
		/// Changes the password of an account that was never added. The provider must report
		/// failure rather than throw, and no account with the default name may appear as a side
		/// effect.
		/// </summary>
		[Test]
		public void  ChangePassword_EmptyDatabase()
		{
			var newPassword = "newPassword";
			var db = _providerMembership.ChangePassword ("userdName15", _password, newPassword);
			var user = _providerMembership.GetUser (_userName, false);
			Assert.IsNull (user);
			Assert.IsFalse (db);
		}

		/// <summary>
		/// Verifies the change by reading the password back with `GetPassword` and the default
		/// answer. This only works while the default configuration allows retrieval and returns the
		/// password as originally given.
		/// </summary>
		[Test]
		public void ChangePassword_IsOnDatabase()
		{
			AddDefaultUser (_userName, _email);
			var newPassword = "newPassword";
			var db = _providerMembership.ChangePassword (_userName, _password, newPassword);
			var passwordDb = _providerMembership.GetPassword (_userName, _passwordAnswer);
			Assert.AreEqual (newPassword, passwordDb);
			Assert.IsTrue (db);
			_providerMembership.DeleteUser (_userName, true);
		}

		/// <summary>
		/// The current password is misspelt, so `ChangePassword` must return false. The test
		/// deletes the account afterwards so later tests start from the same rows.
		/// </summary>
		[Test]
		public void ChangePassword_IsOnDatabase_WrongPassword()
		{
			AddDefaultUser (_userName, _email);
			var newPassword = "newPassword";
			var db = _providerMembership.ChangePassword (_userName, "pasword", newPassword);
			Assert.IsFalse (db);
			_providerMembership.DeleteUser (_userName, true);
		}







		/// <summary>
		/// Neither the change nor the lookup may create an account, so both the false result and
		/// the null user are checked.
		/// </summary>
		[Test]
		public void ChangePasswordQuestionAndAnswer_EmptyDatabase()
		{
			var newPasswordAnswer = "newPasswordAnswer";
			var newPasswordQuestion = "newPasswordQuestion";
			var resultDb = _providerMembership.ChangePasswordQuestionAndAnswer (_userName, _password, newPasswordQuestion, newPasswordAnswer);
			var user = _providerMembership.GetUser (_userName, true);
			Assert.IsFalse (resultDb);
			Assert.IsNull (user);
		}

		/// <summary>
		/// Only the stored question is compared, because a `MembershipUser` exposes the question
		/// but not the answer.
		/// </summary>
		[Test]
		public void ChangePasswordQuestionAndAnswer_HappyPath()
		{
			AddDefaultUser (_userName, _email);
			var newPasswordAnswer = "newPasswordAnswer";
			var newPasswordQuestion = "newPasswordQuestion";
			var resultDb = _providerMembership.ChangePasswordQuestionAndAnswer (_userName, _password, newPasswordQuestion, newPasswordAnswer);
			var user = _providerMembership.GetUser (_userName, true);
			Assert.IsTrue (resultDb);
			Assert.AreEqual (newPasswordQuestion, user.PasswordQuestion);
			_providerMembership.DeleteUser (_userName, true);
		}

		/// <summary>
		/// With a wrong current password the call must fail and leave the stored question
		/// untouched, so `AreNotEqual` holds only if the old question survived.
		/// </summary>
		[Test]
		public void ChangePasswordQuestionAndAnswer_WrongPassword()
		{
			AddDefaultUser (_userName, _email);
			var newPasswordAnswer = "newPasswordAnswer";
			var newPasswordQuestion = "newPasswordQuestion";
			var resultDb = _providerMembership.ChangePasswordQuestionAndAnswer (_userName, "assword", newPasswordQuestion, newPasswordAnswer);
			var user = _providerMembership.GetUser (_userName, true);
			Assert.IsFalse (resultDb);
			Assert.AreNotEqual (newPasswordQuestion, user.PasswordQuestion);
			_providerMembership.DeleteUser (_userName, true);
		}

		/// <summary>
		/// The first `GetAllUsers` call only captures the count of rows already present. For
		/// example, with 7 existing users the second count must be 8. Both calls use page 0 of size
		/// 100, but `totalRecords` counts every user, not just the page.
		/// </summary>
		[Test]
		public void CreateUser_HappyPath()
		{
			int total;
			_providerMembership.GetAllUsers (0, 100, out total);
			var res = _providerMembership.CreateUser (_userName, _password, _email, _passwordQuestion, _passwordAnswer, _isApproved, _providerUserKey, out _status);
			var user = _providerMembership.GetUser(_userName, false);
			int newTotal = 0;
			_providerMembership.GetAllUsers (0, 100, out newTotal);
			Assert.AreEqual (_userName, res.UserName);
			Assert.AreEqual (_userName, user.UserName);
			Assert.AreEqual (total+1,newTotal);
			_providerMembership.DeleteUser (_userName, true);
		}

		/// <summary>
		/// `ProviderBase.Initialize` may run only once per instance, so a new provider is built
		/// before `Initialize` reads the changed `requiresUniqueEmail` flag. Without this the
		/// altered setting would never take effect.
		/// </summary>
		[Test]
		public void CreateUser_ThreeWithTheSameEmail_RequiresUniqueEmailIsFalse_AddedThree()
		{
			_providerMembership = new CassandraMembershipProvider();
			_conf ["requiresUniqueEmail"] = "false";
			_providerMembership.Initialize("CustomMembershipProvider", _conf);

			int total;
			_providerMembership.GetAllUsers (0, 100, out total);
			_providerMembership.CreateUser (_userName, _password, _email, _passwordQuestion, _passwordAnswer, _isApproved, _providerUserKey, out _status);
			_providerMembership.CreateUser ("userdName", _password, _email, _passwordQuestion, _passwordAnswer, _isApproved, _providerUserKey, out _status);
			// Besides a new name, this call passes a different address and a string rather than a
			// Guid as the user key. The count assertion still expects it to be stored.
			_providerMembership.CreateUser ("userdName2", "password", "emai", _passwordQuestion, _passwordAnswer, _isApproved, "da", out _status);

			var user = _providerMembership.GetUser(_userName, false);
			int newTotal = 0;
			var users = _providerMembership.GetAllUsers (0, 100, out newTotal);
			Assert.AreEqual (_userName, user.UserName);
			Assert.AreEqual (total+3,newTotal);
			// The page holds at most 100 rows, so the expected page size is the smaller of the new
			// total and 100. For instance, 98 existing users plus 3 gives 101 in `newTotal` but
			// 100 in `users`.
			Assert.AreEqual(((total+3 > 100)?100:total+3) ,users.Count);
			_providerMembership.DeleteUser (_userName, true);
			_providerMembership.DeleteUser ("userdName", true);
			_providerMembership.DeleteUser ("userdName2", true);
		}

		/// <summary>
		/// With unique addresses required, the second and third calls reuse `_email` and must be
		/// rejected, so the total grows by one.
		/// </summary>
		[Test]
		public void CreateUser_ThreeWithTheSameEmail_RequiresUniqueEmailIsTrue_AddedOne()
		{
			_providerMembership = new CassandraMembershipProvider();
			_conf ["requiresUniqueEmail"] = "true";
			_providerMembership.Initialize("CustomMembershipProvider", _conf);

			int total;
			_providerMembership.GetAllUsers (0, 100, out total);
			_providerMembership.CreateUser (_userName, _password, _email, _passwordQuestion, _passwordAnswer, _isApproved, _providerUserKey, out _status);
			_providerMembership.CreateUser ("userdName", _password, _email, _passwordQuestion, _passwordAnswer, _isApproved, _providerUserKey, out _status);
			_providerMembership.CreateUser ("userdName1", _password, _email, _passwordQuestion, _passwordAnswer, _isApproved, _providerUserKey, out _status);

			var user = _providerMembership.GetUser(_userName, false);
			int newTotal = 0;
			var users = _providerMembership.GetAllUsers (0, 100, out newTotal);
			Assert.AreEqual (_userName, user.UserName);
			Assert.AreEqual (total+1,newTotal);
			Assert.AreEqual(((total+1 > 100)?100:total+1) ,users.Count);
			// Only the first account is deleted because the other two names are expected never to
			// have been written.
			_providerMembership.DeleteUser (_userName, true);
		}

		/// <summary>
		/// Three creations share one name. Only the first may succeed, and later ones must return
		/// null instead of overwriting, which the test shows by checking that the first question is
		/// still stored.
		/// </summary>
		[Test]
		public void CreateUser_WithTheSameUsernameOnOneApplication_AddedOne()
		{
			int total;
			_providerMembership.GetAllUsers (0, 100, out total);
			var user = _providerMembership.CreateUser (_userName, _password, _email, _passwordQuestion, _passwordAnswer, _isApproved, _providerUserKey, out _status);
			var user1 = _providerMembership.CreateUser (_userName, _password, _email, "passwordQuestionAnother", _passwordAnswer, _isApproved, _providerUserKey, out _status);
			var user2 = _providerMembership.CreateUser (_userName, _password, _email, "passwordQuestionAnother", _passwordAnswer, _isApproved, _providerUserKey, out _status);
			var userDb = _providerMembership.GetUser (_userName, false);
			int newTotal = 0;
			_providerMembership.GetAllUsers (0, 100, out newTotal);
			Assert.AreEqual (_passwordQuestion, user.PasswordQuestion);
			Assert.AreEqual (_passwordQuestion, userDb.PasswordQuestion);
			Assert.AreEqual (total+1,newTotal);
			Assert.IsNull(user1);
			Assert.IsNull(user2);
			_providerMembership.DeleteUser (_userName, true);
		}



		/// <summary>
		/// Deleting an absent account must not throw and must leave nothing behind.
		/// </summary>
		[Test]
		public void  DeleteUser_EmptyDatabase()
		{
			_providerMembership.DeleteUser (_userName, true);
			var user = _providerMembership.GetUser (_userName, false);
			Assert.IsNull (user);
		}

		/// <summary>
		/// Deleting an unknown name on an empty store must not throw, and no account with the
		/// default name may appear.
		/// </summary>
		[Test]
		public void  DeleteUser_EmptyOnDatabaseByWrongUsername()
		{
			_providerMembership.DeleteUser (_userNameWrong, true);
			var user = _providerMembership.GetUser (_userName, false);
			Assert.IsNull (user);
		}

		[Test]
		public void DeleteUser_IsOnDatabase()
		{
			AddDefaultUser (_userName, _email);
			_providerMembership.DeleteUser (_userName, true);
			var user = _providerMembership.GetUser (_userName, false);
			Assert.IsNull (user);
		}

		/// <summary>
		/// Passing false as the second argument to `DeleteUser` keeps the row and its role
		/// memberships, so the account is still found and still holds `writer`. A later call with
		/// true removes both.
		/// </summary>
		[Test]
		public void DeleteUser_IsOnDatabase_NotDeletePhysically_IsOnRole()
		{
			AddDefaultUser (_userName, _email);
			string  roleName = "writer";
			_providerRole.CreateRole (roleName);
			_providerRole.AddUsersToRoles (new string[] { _userName }, new string[] { roleName });
			_providerMembership.DeleteUser (_userName, false);

			var user = _providerMembership.GetUser (_userName, true);
			var roles = _providerRole.GetRolesForUser (_userName);

			Assert.NotNull(user);
			Assert.AreEqual(roleName,roles[0]);

			_providerMembership.DeleteUser (_userName, true);
	
			// Roles are read before the role itself is deleted. An empty list therefore shows that
			// the hard delete cleared the membership, not that the role vanished.
			roles = _providerRole.GetRolesForUser (_userName);
			// The false argument lets the role be removed even if it still has members, so cleanup
			// succeeds whatever the hard delete left.
			_providerRole.DeleteRole (roleName, false);

			user = _providerMembership.GetUser (_userName, true);

			Assert.IsNull(user);
			Assert.IsEmpty(roles);
		}

		/// <summary>
		/// A soft delete must leave the account readable. The closing hard delete then removes it
		/// for good.
		/// </summary>
		[Test]
		public void DeleteUser_IsOnDatabaseNotDeletePhysically()
		{
			AddDefaultUser (_userName, _email);
			_providerMembership.DeleteUser (_userName, false);
			var user = _providerMembership.GetUser (_userName, true);
			Assert.NotNull (user);
			_providerMembership.DeleteUser (_userName, true);
		}



		/// <summary>
		/// Deleting a name that is not stored must not touch the real account, which is still
		/// returned afterwards.
		/// </summary>
		[Test]
		public void  DeleteUser_NotEmptyDatabaseAndWrongUserName()
		{
			AddDefaultUser (_userName,_email);
			_providerMembership.DeleteUser (_userNameWrong, true);
			var user = _providerMembership.GetUser (_userNameWrong, false);
			var user2 = _providerMembership.GetUser (_userName, false);
			Assert.IsNull (user);
			Assert.IsNotNull (user2);
			_providerMembership.DeleteUser (_userName, true);
		}



		/// <summary>
		/// Searching by address on a store with no matching rows must yield an empty collection,
		/// not null.
		/// </summary>
		[Test]
        public void FindUsersByEmail_EmptyDatabase()
        {
            int totalRow;
            var users = _providerMembership.FindUsersByEmail(_email, 0, 10, out totalRow);
            Assert.IsEmpty(users);
        }

        /// <summary>
        /// The first search counts rows that already match the fragment `email`, so the later total
        /// is checked relative to it. The page size is 2, so with no earlier matches `totalRow` is
        /// 4 while only 2 users come back. The assertion also expects `_email` itself to match the
        /// fragment.
        /// </summary>
        [Test]
        public void FindUsersByEmail_FewOnDatabaseFewMatch()
        {
            int total;
            _providerMembership.FindUsersByEmail("email", 0, 10, out total);
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            int totalRow;
            var users = _providerMembership.FindUsersByEmail("email", 0, 2, out totalRow);
            Assert.IsNotEmpty(users);
            Assert.AreEqual(4+total,totalRow);
            Assert.AreEqual(2, users.Count);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
         }

        /// <summary>
        /// Three of the seeded addresses differ from `_email`, so an exact address search is
        /// expected to return only the default account.
        /// </summary>
        [Test]
        public void FindUsersByEmail_FewOnDatabaseOneMatch()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            int totalRow;
            var users = _providerMembership.FindUsersByEmail(_email, 0, 10, out totalRow);
            Assert.AreEqual(1,users.Count);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        /// <summary>
        /// A single seeded account must be found by its own address.
        /// </summary>
        [Test]
        public void FindUsersByEmail_OneOnDatabase()
        {
            AddDefaultUser(_userName, _email);
            int totalRow;
            var users = _providerMembership.FindUsersByEmail(_email, 0, 10, out totalRow);
            Assert.AreEqual(1, users.Count);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// The fragment `pl` matches no stored name, so the result must be empty.
        /// </summary>
        [Test]
        public void FindUsersByName_EmptyDatabase()
        {
            int total;
            var users = _providerMembership.FindUsersByName("pl", 0, 10, out total);
            Assert.IsEmpty(users);
        }

        /// <summary>
        /// Name search matches a fragment anywhere inside the name: `serdNam` lies within
        /// `userdName`, `userdName1` and `userdName2`. Both the page and the total must be exactly
        /// 3, so no other stored name may contain the fragment.
        /// </summary>
        [Test]
        public void FindUsersByName_FewOnDatabaseFewMatch()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            int total;
            var users = _providerMembership.FindUsersByName("serdNam", 0, 10, out total);
            Assert.AreEqual(3, users.Count);
            Assert.AreEqual(3, total);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

          /// <summary>
          /// Page index 1 with page size 2 skips the first two of the three matches, leaving one
          /// row on the page. The total still reports all 3 matches.
          /// </summary>
          [Test]
        public void FindUsersByName_FewOnDatabaseFewMatch_Paging()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            int total;
            var users = _providerMembership.FindUsersByName("serdNam", 1, 2, out total);
            Assert.AreEqual(1, users.Count);
            Assert.AreEqual(3, total);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        /// <summary>
        /// Every seeded address ends in `pl`, yet the search must come back empty, which shows that
        /// name search does not look at addresses.
        /// </summary>
        [Test]
        public void FindUsersByName_FewOnDatabaseNoneMatch()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            int total;
            var users = _providerMembership.FindUsersByName("pl", 0, 10, out total);
            Assert.IsEmpty(users);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        /// <summary>
        /// Searching for the full default name must return exactly one user, so the other seeded
        /// names must not contain it.
        /// </summary>
        [Test]
        public void FindUsersByName_HappyPath()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            int total;
            var users = _providerMembership.FindUsersByName(_userName, 0, 10, out total);
            Assert.AreEqual(1, users.Count);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        /// <summary>
        /// The page size cannot exceed 100, so the page must equal the total whenever the total is
        /// 100 or less.
        /// </summary>
        [Test]
        public void GetAllUsers_NothingAddedToDatabase()
        {
            int totalRecords;
            var users = _providerMembership.GetAllUsers(0, 100, out totalRecords);
            Assert.AreEqual(users.Count, (totalRecords >100)? 100 : totalRecords);
        }

        /// <summary>
        /// The count before seeding makes the expectation relative: with 10 existing rows, 14 users
        /// are expected on the page, capped at 100.
        /// </summary>
        [Test]
        public void GetAllUsers_HappyPath()
        {
            int total;
            _providerMembership.GetAllUsers(0, 100, out total);

            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            int totalRecords;
            var users = _providerMembership.GetAllUsers(0, 100, out totalRecords);
            Assert.AreEqual((total + 4 > 100) ? 100 : total + 4, users.Count);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        /// <summary>
        /// `AreSame` checks reference identity, so the provider must hand back the very string
        /// instance the fixture holds, not just equal text.
        /// </summary>
        [Test]
        public void GetApplicationName_HappyPath()
        {
            Assert.AreSame(_applicationName, _providerMembership.ApplicationName);
        }

        /// <summary>
        /// Nothing is added between the two reads, and users may fall out of the online window in
        /// between. The test therefore only requires the count not to grow.
        /// </summary>
        [Test]
        public void GetNumberOfUsersOnline_NothingAddedDatabase()
        {
            int beforeNumber = _providerMembership.GetNumberOfUsersOnline();
            int number = _providerMembership.GetNumberOfUsersOnline();
            Assert.IsTrue(number <= beforeNumber);
        }

        /// <summary>
        /// The four new accounts must each raise the online count by one, while the four resets on
        /// one of them must not add more. A user is counted once however often it is touched.
        /// </summary>
        [Test]
        public void GetNumberOfUsersOnline_FewUsers()
        {
            int beforeNumber = _providerMembership.GetNumberOfUsersOnline();
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "aa@ad.pl");
            AddDefaultUser("userdName2", "aa2@ad.pl");
            AddDefaultUser("userdName3", "aa3@ad.pl");
            _providerMembership.ResetPassword(_userName, _passwordAnswer);
            _providerMembership.ResetPassword(_userName,_passwordAnswer);
            _providerMembership.ResetPassword(_userName, _passwordAnswer);
            _providerMembership.ResetPassword(_userName, _passwordAnswer);
            int number = _providerMembership.GetNumberOfUsersOnline();
            Assert.AreEqual(beforeNumber + 4, number);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName2", true);
            _providerMembership.DeleteUser("userdName3", true);
        }

        /// <summary>
        /// Four resets on one account still raise the online count by exactly one.
        /// </summary>
        [Test]
        public void GetNumberOfUsersOnline_HappyPath()
        {
            int beforeNumber = _providerMembership.GetNumberOfUsersOnline();
            AddDefaultUser(_userName, _email);
            _providerMembership.ResetPassword(_userName, _passwordAnswer);
            _providerMembership.ResetPassword(_userName, _passwordAnswer);
            _providerMembership.ResetPassword(_userName, _passwordAnswer);
            _providerMembership.ResetPassword(_userName, _passwordAnswer);
            int number = _providerMembership.GetNumberOfUsersOnline();
            Assert.AreEqual(beforeNumber+1, number);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// Retrieving the password of an absent account must throw `MembershipPasswordException`
        /// rather than return null.
        /// </summary>
        [Test]
        public void GetPassword_NotOnDatabase()
        {
            Assert.Throws<MembershipPasswordException>(() => _providerMembership.GetPassword(_userName, _passwordAnswer));
        }

        [Test]
        public void GetPassword_HappyPath()
        {
            AddDefaultUser(_userName, _email);
            var password = _providerMembership.GetPassword(_userName, _passwordAnswer);
            Assert.AreEqual(_password, password);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// With retrieval disabled in a freshly initialised provider, `GetPassword` must throw
        /// `ProviderException` even though the account exists.
        /// </summary>
        [Test]
        public void GetPassword_NotEnablePasswordRetrieval()
        {
            _providerMembership = new CassandraMembershipProvider();
            _conf ["enablePasswordRetrieval"] = "false";
            _providerMembership.Initialize("CustomMembershipProvider", _conf);
            
            AddDefaultUser(_userName, _email);
            Assert.Throws<ProviderException>(() => _providerMembership.GetPassword(_userName, _passwordAnswer));
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// With question-and-answer turned off in a fresh provider, `GetPassword` returns the
        /// original password for a wrong answer.
        /// </summary>
        [Test]
        public void GetPassword_WrongPasswordAnswer_NotRequiresQuestionAndAnswer()
        {
            _providerMembership = new CassandraMembershipProvider();
            _conf ["requiresQuestionAndAnswer"] = "false";
            _providerMembership.Initialize("CustomMembershipProvider", _conf);

            AddDefaultUser(_userName, _email);
            var password = _providerMembership.GetPassword(_userName, "passwordAnswerWrong");
            Assert.AreEqual(_password, password);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// When the answer is required, a wrong answer must make `GetPassword` throw
        /// `MembershipPasswordException`.
        /// </summary>
        [Test]
        public void GetPassword_WrongPasswordAnswer_RequiresQuestionAndAnswer()
        {
            _providerMembership = new CassandraMembershipProvider();
            _conf ["requiresQuestionAndAnswer"] = "true";
            _providerMembership.Initialize("CustomMembershipProvider", _conf);

            AddDefaultUser(_userName, _email);
            Assert.Throws<MembershipPasswordException>(()=>_providerMembership.GetPassword(_userName, "passwordAnswerWrong"));
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// Looking up by key on an empty store must return null rather than throw.
        /// </summary>
        [Test]
        public void GetUserByProviderUserKey_EmptyDatabase()
        {
            var user = _providerMembership.GetUser(_providerUserKey, true);
            Assert.IsNull(user);
        }

        /// <summary>
        /// The key is computed from the name in the same way the provider is expected to derive it.
        /// Finding the user by this key only works if the provider keys accounts by that hash.
        /// </summary>
        [Test]
        public void GetUserByProviderUserKey_HappyPath()
        {
            var key = GetPartitionKeyFromUsername(_userName);
            AddDefaultUser(_userName, _email);
            var user = _providerMembership.GetUser(key, true);
            Assert.AreEqual(_userName, user.UserName);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// The key comes from a different name, so its hash differs and the lookup must miss even
        /// though an account exists.
        /// </summary>
        [Test]
        public void GetUserByProviderUserKey_WrongProviderKey()
        {
            var key = GetPartitionKeyFromUsername("userdName");
            AddDefaultUser(_userName, _email);
            var user = _providerMembership.GetUser(key, true);
            Assert.IsNull(user);
            _providerMembership.DeleteUser(_userName, true);
        }

        [Test]
        public void GetUserByUsername_NotOnDatabase()
        {
            var user = _providerMembership.GetUser(_userName, true);
            Assert.IsNull(user);
        }

        [Test]
        public void GetUserByUsername_HappyPath()
        {
            AddDefaultUser(_userName, _email);
            var user = _providerMembership.GetUser(_userName, true);
            Assert.AreEqual(_userName, user.UserName);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// A lookup under a name that was never added must return null while the default account is
        /// still present.
        /// </summary>
        [Test]
        public void GetUserByUsername_WrongUserName()
        {
            AddDefaultUser(_userName, _email);
            var user = _providerMembership.GetUser("userdName", true);
            Assert.IsNull(user);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// An unmatched address yields an empty string, not null, as `IsEmpty` requires.
        /// </summary>
        [Test]
        public void GetUserNameByEmail_EmptyDatabase()
        {
            var username = _providerMembership.GetUserNameByEmail(_email);
            Assert.IsEmpty(username);
        }

        [Test]
        public void GetUserNameByEmail_FewInDatabaseOneMatch()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            var username = _providerMembership.GetUserNameByEmail("email@a.pl");
            // The expected result is the lower-case form of the name passed at creation, so names
            // are expected to be returned lower-cased.
            Assert.AreEqual("userdname", username);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        [Test]
        public void GetUserNameByEmail_FewInDatabaseNoneMatch()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            // `pl` occurs in every address but equals none of them, so this lookup must match the
            // whole address and return `string.Empty`.
            var username = _providerMembership.GetUserNameByEmail("pl");
            Assert.AreEqual(string.Empty, username);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        [Test]
        public void GetUserNameByEmail_HappyPath()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "email@a.pl");
            AddDefaultUser("userdName1", "email1@a.pl");
            AddDefaultUser("userdName2", "email2@a.pl");
            // An exact address match must return the name the account was created with.
            var username = _providerMembership.GetUserNameByEmail(_email);
            Assert.AreEqual(_userName, username);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName1", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        /// <summary>
        /// Resetting the password of an absent account must throw `MembershipPasswordException`.
        /// </summary>
        [Test]
        public void ResetPassword_EmptyDatabase()
        {
            Assert.Throws<MembershipPasswordException>(()=>_providerMembership.ResetPassword(_userName, _passwordAnswer));
        }

        /// <summary>
        /// The generated password must differ from the old one, be non-empty and be what
        /// `GetPassword` now returns. This shows the reset was stored, not just returned.
        /// </summary>
        [Test]
        public void ResetPassword_HappyPath()
        {
            AddDefaultUser(_userName, _email);
            var password = _providerMembership.ResetPassword(_userName, _passwordAnswer);
            var newPassword = _providerMembership.GetPassword(_userName, _passwordAnswer);
            Assert.AreEqual(password, newPassword);
            Assert.AreNotEqual(_password, password);
            Assert.AreNotEqual(_password, newPassword);
            Assert.IsNotEmpty(password);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// This uses the default provider, which must not require the answer, because a wrong
        /// answer still yields a new non-empty password.
        /// </summary>
        [Test]
        public void ResetPassword_WrongAnswer_NotRequiresQuestionAndAnswer()
        {
            AddDefaultUser(_userName, _email);
            var password = _providerMembership.ResetPassword(_userName, "passwordWrongAnswer");
            Assert.IsNotEmpty(password);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// A fresh provider that requires the answer must reject the wrong one with
        /// `MembershipPasswordException` instead of resetting.
        /// </summary>
        [Test]
        public void ResetPassword_WrongAnswer_RequiresQuestionAndAnswer()
        {
            _providerMembership = new CassandraMembershipProvider();
            _conf ["requiresQuestionAndAnswer"] = "true";
            _providerMembership.Initialize("CustomMembershipProvider", _conf);

            AddDefaultUser(_userName, _email);
            Assert.Throws<MembershipPasswordException>(()=>_providerMembership.ResetPassword(_userName, "passwordWrongAnswer"));
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// A reset for an unknown name must throw even when other accounts exist.
        /// </summary>
        [Test]
        public void ResetPassword_WrongUsername()
        {
            AddDefaultUser(_userName, _email);
            Assert.Throws<MembershipPasswordException>(()=>_providerMembership.ResetPassword(_userNameWrong, _passwordAnswer));
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// Unlocking an absent account must return false and must not create a row.
        /// </summary>
        [Test]
        public void UnlockUser_EmptyDatabase()
        {
            var b = _providerMembership.UnlockUser(_userName);
            var user = _providerMembership.GetUser(_userName, true);
            Assert.IsFalse(b);
            Assert.IsNull(user);
        }

        /// <summary>
        /// Unlocking the seeded account must succeed and leave it not locked out.
        /// </summary>
        [Test]
        public void UnlockUser_HappyPath()
        {
            AddDefaultUser(_userName, _email);
            var b = _providerMembership.UnlockUser(_userName);
            var user = _providerMembership.GetUser(_userName, true);
            Assert.IsTrue(b);
            Assert.IsFalse(user.IsLockedOut);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// The lockout state of the real account is compared before and after unlocking another
        /// name, so the call must not touch rows it did not match.
        /// </summary>
        [Test]
        public void UnlockUser_WrongUserName()
        {
            AddDefaultUser(_userName, _email);
            var userBefore = _providerMembership.GetUser(_userName, true);
            var b = _providerMembership.UnlockUser("userdName");
            var userAfter = _providerMembership.GetUser(_userName, true);
            Assert.IsFalse(b);
            Assert.IsNotNull(userBefore);
            Assert.IsNotNull(userAfter);
            Assert.AreEqual(userAfter.IsLockedOut, userBefore.IsLockedOut);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// Updating an account that does not exist must throw `MembershipPasswordException`. The
        /// user object is built with the same derived key the provider would use.
        /// </summary>
        [Test]
        public void UpdateUser_EmptyDatabase()
        {
            var user = new MembershipUser("CustomMembershipProvider", _userName, GetPartitionKeyFromUsername(_userName), _email, _passwordQuestion, string.Empty, _isApproved, false, DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now);
            Assert.Throws<MembershipPasswordException> (()=>_providerMembership.UpdateUser(user));
        }

        /// <summary>
        /// Only the comment differs from the seeded values. Reading the account back and comparing
        /// the comment shows the update was written.
        /// </summary>
        [Test]
        public void UpdateUser_HappyPath()
        {
            AddDefaultUser(_userName, _email);
            var comment = "comment";
            var user = new MembershipUser("CustomMembershipProvider", _userName, GetPartitionKeyFromUsername(_userName), _email, _passwordQuestion, comment, _isApproved, false, DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now, DateTime.Now);
            _providerMembership.UpdateUser(user);
            var newUser = _providerMembership.GetUser(_userName, true);
            Assert.AreEqual(comment, newUser.Comment);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// The seeded credentials must validate.
        /// </summary>
        [Test]
        public void ValidateUser_HappyPath()
        {
            AddDefaultUser(_userName, _email);
            var result = _providerMembership.ValidateUser(_userName, _password);
            Assert.IsTrue(result);
            _providerMembership.DeleteUser(_userName, true);
        }

        [Test]
        public void ValidateUser_EmptyDatabase()
        {
            var result = _providerMembership.ValidateUser(_userName, _password);
            Assert.IsFalse(result);
        }

        /// <summary>
        /// A wrong password must fail validation without throwing.
        /// </summary>
        [Test]
        public void ValidateUser_WrongPassword()
        {
            AddDefaultUser(_userName, _email);
            var result = _providerMembership.ValidateUser(_userName, "pass");
            Assert.IsFalse(result);
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// Five wrong passwords (maxInvalidPasswordAttempts) lock the user out, so even the right
        /// one fails until `UnlockUser`.
        /// </summary>
        [Test]
        public void ValidateUser_LockedOutAfterMaxInvalidAttempts()
        {
            AddDefaultUser(_userName, _email);
            for (int i = 0; i < 5; i++)
                _providerMembership.ValidateUser(_userName, "pass");
            Assert.IsFalse(_providerMembership.ValidateUser(_userName, _password));
            Assert.IsTrue(_providerMembership.GetUser(_userName, false).IsLockedOut);
            _providerMembership.UnlockUser(_userName);
            Assert.IsTrue(_providerMembership.ValidateUser(_userName, _password));
            _providerMembership.DeleteUser(_userName, true);
        }

        /// <summary>
        /// `use` is a prefix of every seeded name, yet validation must fail, so it matches names
        /// exactly, unlike `FindUsersByName`.
        /// </summary>
        [Test]
        public void ValidateUser_WrongUsername()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", _email);
            AddDefaultUser("userdName2", _email);
            var result = _providerMembership.ValidateUser("use", _password);
            Assert.IsFalse(result);
            _providerMembership.DeleteUser(_userName, true);
            _providerMembership.DeleteUser("userdName", true);
            _providerMembership.DeleteUser("userdName2", true);
        }

        /// <summary>
        /// Builds the Guid key the provider is expected to give a username. `UnicodeEncoding` turns
        /// the name into UTF-16 little-endian bytes, and MD5 reduces them to 16 bytes, exactly the
        /// length the Guid byte-array constructor requires. The hash depends on exact characters,
        /// so names differing only in case give different keys.
        /// </summary>
        private Guid GetPartitionKeyFromUsername(string username)
        {
            var enc = new UnicodeEncoding();
            var bytes = enc.GetBytes(username);
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            return new Guid(md5.ComputeHash(bytes));
        }
	}
}
