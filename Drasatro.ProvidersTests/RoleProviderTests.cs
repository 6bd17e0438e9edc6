/*
 * Exercises the role provider held in _providerRole with one NUnit test per behavior, grouped by
 * provider method. Each test builds its own state with CreateRole and AddUsersToRoles and reads it
 * back through IsUserInRole, GetAllRoles, GetRolesForUser, FindUsersInRole, GetUsersInRole or
 * RoleExists. It then undoes that state with RemoveUsersFromRoles before DeleteRole. Counts are
 * compared against a snapshot taken before any change, so roles already stored do not break the
 * arithmetic. The tests reuse the same role names and CreateRole rejects duplicates, so each test
 * has to leave no roles or memberships behind for the next one to start cleanly.
 */
using System.Configuration.Provider;
using System.Linq;
using NUnit.Framework;

namespace Drasatro.ProvidersTests
{
    /// <summary>
    /// Test cases for Cassandra role provider
    /// </summary>
    [TestFixture]
    class RoleProviderTests : BaseProvidersTest
    {
        #region AddUsersToRoles

        /// <summary>
        /// Try to add unexist role to unexist user
        /// </summary>
        [Test]
        public void AddUsersToRoles_RoleNotExist()
        {
            // The role is never created in this test, so the provider is expected to reject the
            // assignment with ProviderException rather than create the role on the fly; the test
            // creates nothing that would need cleanup.
            string[] users = { _userName };
            string[] roles = { _roleWriter };
            Assert.Throws<ProviderException>(() => _providerRole.AddUsersToRoles(users, roles));
        }

        /// <summary>
        /// Add existing roles to two users
        /// </summary>
        [Test]
        public void AddUsersToRoles_ThreeUsersOneRoles()
        {
            // The role must exist before AddUsersToRoles, as AddUsersToRoles_RoleNotExist shows;
            // one call assigns the single role to both users, and each membership is then checked
            // separately.
            _providerRole.CreateRole(_roleWriter);
            string[] users = { _userName, "userdName" };
            string[] roles = { _roleWriter };
            _providerRole.AddUsersToRoles(users, roles);
            var isroleAssignOne = _providerRole.IsUserInRole(_userName, _roleWriter);
            var isroleAssignTwo = _providerRole.IsUserInRole("userdName", _roleWriter);
            // userdName2 is never assigned, so a false here shows IsUserInRole reports only real
            // memberships, not every user once the role has members.
            var isroleAssign = _providerRole.IsUserInRole("userdName2", _roleWriter);
            Assert.IsTrue(isroleAssignOne);
            Assert.IsTrue(isroleAssignTwo);
            Assert.IsFalse(isroleAssign);
            // Memberships are removed before the role is deleted, so the next test starts with the
            // role absent and no user assigned to it.
            _providerRole.RemoveUsersFromRoles(users, roles);
            _providerRole.DeleteRole(_roleWriter, false);
        }
        #endregion

        #region CreateRole
        /// <summary>
        /// Trying to create exist role
        /// </summary>
        [Test]
        public void CreateRole_ExistOnDatabase()
        {
            // The first create must succeed; the second with the same name is expected to throw
            // ProviderException, so duplicates are rejected rather than ignored, and cleanup
            // deletes the one stored role.
            _providerRole.CreateRole(_roleReader);
            Assert.Throws<ProviderException>(() => _providerRole.CreateRole(_roleReader));
            _providerRole.DeleteRole(_roleReader, false);
        }

        /// <summary>
        /// Classic create role
        /// </summary>
        [Test]
        public void CreateRole_HappyPath()
        {
            // Snapshot of existing roles so the check is relative: with 3 roles already stored,
            // the test expects exactly 5 after the two creates.
            string[] allRolesBeforeCreate = _providerRole.GetAllRoles();
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole(_roleWriter);
            string[] allRolesAfterCreate = _providerRole.GetAllRoles();
            Assert.IsNotNull(allRolesAfterCreate);
            Assert.AreEqual(allRolesBeforeCreate.Count() + 2, allRolesAfterCreate.Count());
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
        }
        #endregion
        #region DeleteRole
        /// <summary>
        /// Classic delete role
        /// </summary>
        [Test]
        public void DeleteRole_HappyPath()
        {
            // Counts are taken before, after the two creates and after the two deletes; with 4
            // roles stored beforehand the expected sequence is 4, 6, 4, which proves both creates
            // and both deletes took effect.
            string[] allRolesBeforeDelete = _providerRole.GetAllRoles();
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole(_roleWriter);
            string[] allRolesAfterCreate = _providerRole.GetAllRoles();
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
            string[] allRolesAfterDelete = _providerRole.GetAllRoles();
            Assert.IsNotNull(allRolesAfterCreate);
            Assert.AreEqual(allRolesBeforeDelete.Count() + 2, allRolesAfterCreate.Count());
            Assert.IsNotNull(allRolesAfterDelete);
            Assert.AreEqual(allRolesBeforeDelete.Count(), allRolesAfterDelete.Count());
        }

        /// <summary>
        /// Trying to delete unexist role
        /// </summary>
        [Test]
        public void DeleteRole_NotExist()
        {
            // DeleteRole on a role this test never created is expected to throw ProviderException
            // even with throwOnPopulatedRole false, so deleting a missing role is an error, not a
            // no-op.
            Assert.Throws<ProviderException>(() => _providerRole.DeleteRole(_roleWriter, false));
        }

        /// <summary>
        /// Deleting role that was not populated by users, so it can be deleted
        /// </summary>
        [Test]
        public void DeleteRole_PopulatedRoleIsTrue_NotThrowException()
        {
            // No users are added, so both IsUserInRole checks return false and the role is empty;
            // DeleteRole with throwOnPopulatedRole true must then succeed and return true, which
            // also removes the role, so no further cleanup follows.
            _providerRole.CreateRole(_roleWriter);
            var isUserIdRoleWriterIn = _providerRole.IsUserInRole(_userName, _roleWriter);
            var isUserName2IdRoleWriterIn = _providerRole.IsUserInRole("userdName", _roleWriter);
            var isRoleDeleted = _providerRole.DeleteRole(_roleWriter, true);
            Assert.IsFalse(isUserIdRoleWriterIn);
            Assert.IsFalse(isUserName2IdRoleWriterIn);
            Assert.IsTrue(isRoleDeleted);
        }

        /// <summary>
        /// Deleting role that not empty,that was populated by users(so it's throw exception)
        /// </summary>
        [Test]
        public void DeleteRole_PopulatedRoleIsTrue_ThrowException()
        {
            // Two users are assigned so the role is populated; the three IsUserInRole checks
            // confirm that before the delete attempt, with userdName2 as a name that was never
            // added.
            _providerRole.CreateRole(_roleWriter);
            string[] users = { _userName, "userdName" };
            string[] roles = { _roleWriter };
            _providerRole.AddUsersToRoles(users, roles);
            var isUserInRoleWriter = _providerRole.IsUserInRole(_userName, _roleWriter);
            var isUserName2InRoleWriter = _providerRole.IsUserInRole("userdName", _roleWriter);
            var isUserName3InRoleWriter = _providerRole.IsUserInRole("userdName2", _roleWriter);
            Assert.IsTrue(isUserInRoleWriter);
            Assert.IsTrue(isUserName2InRoleWriter);
            Assert.IsFalse(isUserName3InRoleWriter);
            // With throwOnPopulatedRole true a populated role must throw ProviderException and
            // stay in place, which is why the next lines still remove the memberships and delete
            // with false.
            Assert.Throws<ProviderException>(() => _providerRole.DeleteRole(_roleWriter, true));
            _providerRole.RemoveUsersFromRoles(users, roles);
            _providerRole.DeleteRole(_roleWriter, false);
        }
        #endregion
        #region FindUsersInRole


        /// <summary>
        /// Empty database check for find users
        /// </summary>
        [Test]
        public void FindUsersInRole_EmptyDatabase()

        {
            // No role is created first, so this expects FindUsersInRole on an absent role to
            // return an empty result rather than throw; it depends on earlier tests having deleted
            // _roleWriter.
            string[] usersBeforeCreate = _providerRole.FindUsersInRole(_roleWriter, "us");
            Assert.IsEmpty(usersBeforeCreate);
        }
        /// <summary>
        /// Finding users by "like" operator
        /// </summary>
        [Test]
        public void FindUsersInRole_HappyPath()
        {
            // The baseline is taken before the role exists; the role "test" is created but never
            // assigned, so it must not contribute any matches.
            string[] usersBeforeCreate = _providerRole.FindUsersInRole(_roleWriter, "us");
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole("test");
            string[] users = { _userName, "userdName", "userdName2" };
            string[] userRoles = { _roleReader, _roleWriter };
            _providerRole.AddUsersToRoles(users, userRoles);
            var isUserAsdInRoleReader = _providerRole.IsUserInRole(_userName, _roleReader);
            var isUserAsdInRoleWriter = _providerRole.IsUserInRole(_userName, _roleWriter);
            // Three users are assigned to _roleWriter but the count must grow by only 2, so the
            // search on "us" is expected to match exactly two of them; both literal names start
            // with "us".
            string[] usersAfterCreate = _providerRole.FindUsersInRole(_roleWriter, "us");
            Assert.IsTrue(isUserAsdInRoleReader);
            Assert.IsTrue(isUserAsdInRoleWriter);
            Assert.IsNotNull(usersAfterCreate);
            Assert.AreEqual(usersBeforeCreate.Count() + 2, usersAfterCreate.Count());
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            _providerRole.DeleteRole(_roleWriter,false);
            _providerRole.DeleteRole(_roleReader, false);
            _providerRole.DeleteRole("test", false);

        }
        #endregion
        #region GetAllRoles



        /// <summary>
        /// Getting all roles from database
        /// </summary>
        [Test]
        public void GetAllRoles_HappyPath()
        {
            string[] allRolesBeforeCreate = _providerRole.GetAllRoles();
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            string[] users = { _userName, "userdName" };
            string[] userRoles = { _roleWriter };
            // Memberships are added to show they do not affect the role count: two creates raise
            // GetAllRoles by exactly 2 however many users hold a role.
            _providerRole.AddUsersToRoles(users, userRoles);
            string[] actual = _providerRole.GetAllRoles();
            Assert.IsNotNull(actual);
            Assert.AreEqual(allRolesBeforeCreate.Count()+2, actual.Count());
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
        }
        #endregion
        #region GetRolesForUser


        /// <summary>
        /// Getting roles for user
        /// </summary>
        [Test]
        public void GetRolesForUser_HappyPath()
        {
            // Baseline roles for _userName; after both new roles are assigned the count must rise
            // by exactly 2 and include _roleReader, so the second user's memberships must not
            // appear in this result.
            string[] RolesBeforeCreate = _providerRole.GetRolesForUser(_userName);
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            string[] users = { _userName, "userdName" };
            string[] roles = { _roleWriter, _roleReader};
            _providerRole.AddUsersToRoles(users, roles);
            string[] RolesAfterCreate = _providerRole.GetRolesForUser(_userName);
            Assert.IsNotNull(RolesAfterCreate);
            Assert.AreEqual(RolesBeforeCreate.Count()+2, RolesAfterCreate.Count());
            Assert.IsTrue(RolesAfterCreate.Contains(_roleReader));
            _providerRole.RemoveUsersFromRoles(users, roles);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
        }

        /// <summary>
        /// Getting roles of user that was added to no roles
        /// </summary>
        [Test]
        public void GetRolesForUser_NotRoles()
        {
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            string[] users = { _userName, "userdName" };
            // An empty roles array is expected to be accepted without throwing and to assign
            // nothing, so GetRolesForUser returns a non-null empty array; this also requires
            // _userName to hold no role left by an earlier test.
            string[] roles = { };
            _providerRole.AddUsersToRoles(users, roles);
            string[] actual = _providerRole.GetRolesForUser(_userName);
            Assert.IsNotNull(actual);
            Assert.IsEmpty(actual);
            _providerRole.RemoveUsersFromRoles(users, roles);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
        }
        /// <summary>
        /// Getting roles of unexist user
        /// </summary>
        [Test]
        public void GetRolesForUser_NotUsers()
        {
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            // The mirror case with no users and two roles: the call must not throw, and _userName,
            // never passed in, ends up with no roles.
            string[] users = { };
            string[] roles = { _roleWriter, _roleReader };
            _providerRole.AddUsersToRoles(users, roles);
            string[] actual = _providerRole.GetRolesForUser(_userName);
            Assert.IsNotNull(actual);
            Assert.IsEmpty(actual);
            _providerRole.RemoveUsersFromRoles(users, roles);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
        }
        #endregion
        #region GetUsersInRole


        /// <summary>
        /// Return users of the specified role.
        /// </summary>
        [Test]
        public void GetUsersInRole_HappyPath()
        {
            // The role "test" exists but is never assigned; the check uses Contains rather than a
            // count, so other members of _roleWriter do not affect the result.
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole("test");
            string[] users = { _userName };
            string[] userRoles = { _roleReader, _roleWriter };
            _providerRole.AddUsersToRoles(users, userRoles);
            string[] actual = _providerRole.GetUsersInRole(_roleWriter);
            Assert.IsNotNull(actual);
            Assert.True(actual.Contains(_userName));
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
            _providerRole.DeleteRole("test", false);
        }
        #endregion
        #region IsUserInRole
        /// <summary>
        /// Checking users roles which are empty
        /// </summary>
        [Test]
        public void IsUserInRole_EmptyRoles()
        {
            // Three roles exist but the roles array is empty, so every IsUserInRole result must be
            // false; a role existing gives no membership by itself.
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole("test");
            string[] users = { _userName };
            string[] userRoles = {};
            _providerRole.AddUsersToRoles(users, userRoles);
            var isUSerInRoleReader = _providerRole.IsUserInRole(_userName, _roleReader);
            var isUSerInRoleWriter = _providerRole.IsUserInRole(_userName, _roleWriter);
            var isUSerInRoleTest = _providerRole.IsUserInRole(_userName, "test");
            Assert.IsFalse(isUSerInRoleReader);
            Assert.IsFalse(isUSerInRoleWriter);
            Assert.IsFalse(isUSerInRoleTest);
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
            _providerRole.DeleteRole("test", false);
        }

        /// <summary>
        /// Check users which are empty
        /// </summary>
        [Test]
        public void IsUserInRole_EmptyUsers()
        {
            // Same as the previous test with the users array empty instead: the roles exist and
            // are named, but with no users nobody gains membership.
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole("test");
            string[] users = { };
            string[] userRoles = { _roleReader, _roleWriter };
            _providerRole.AddUsersToRoles(users, userRoles);
            var isUSerInRoleReader = _providerRole.IsUserInRole(_userName, _roleReader);
            var isUSerInRoleWriter = _providerRole.IsUserInRole(_userName, _roleWriter);
            var isUSerInRoleTest = _providerRole.IsUserInRole(_userName, "test");
            Assert.IsFalse(isUSerInRoleReader);
            Assert.IsFalse(isUSerInRoleWriter);
            Assert.IsFalse(isUSerInRoleTest);
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
            _providerRole.DeleteRole("test", false);
        }

        /// <summary>
        /// Check users roles 
        /// </summary>
        [Test]
        public void IsUserInRole_HappyPath()
        {
            // Membership is per role: the two assigned roles report true, while "test", which
            // exists but was not assigned, reports false.
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole("test");
            string[] users = { _userName };
            string[] userRoles = { _roleReader, _roleWriter};
            _providerRole.AddUsersToRoles(users, userRoles);
            var isUSerInRoleReader = _providerRole.IsUserInRole(_userName, _roleReader);
            var isUSerInRoleWriter = _providerRole.IsUserInRole(_userName, _roleWriter);
            var isUSerInRoleTest = _providerRole.IsUserInRole(_userName, "test");
            Assert.IsTrue(isUSerInRoleReader);
            Assert.IsTrue(isUSerInRoleWriter);
            Assert.IsFalse(isUSerInRoleTest);
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
            _providerRole.DeleteRole("test", false);
        }
        #endregion
        #region RemoveUsersFromRoles
        /// <summary>
        /// Remove empty roles from users
        /// </summary>
        [Test]
        public void RemoveUsersFromRoles_EmptyRoles()
        {
            // Add and remove both receive an empty roles array, so both must be accepted as
            // no-ops, and the user holds neither role afterwards.
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole("test");
            string[] users = { _userName };
            string[] userRoles = { };
            _providerRole.AddUsersToRoles(users, userRoles);
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            var isUSerInRoleReader = _providerRole.IsUserInRole(_userName, _roleReader);
            var isUSerInRoleWriter = _providerRole.IsUserInRole(_userName, _roleWriter);
            Assert.IsFalse(isUSerInRoleReader);
            Assert.IsFalse(isUSerInRoleWriter);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
            _providerRole.DeleteRole("test", false);
        }

        /// <summary>
        /// Remove users which are empty
        /// </summary>
        [Test]
        public void RemoveUsersFromRoles_EmptyUsers()
        {
            // An empty users array goes to both add and remove; neither call may throw, and
            // _userName, never passed in, holds neither role.
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole("test");
            string[] users = { };
            string[] userRoles = { _roleReader, _roleWriter };
            _providerRole.AddUsersToRoles(users, userRoles);
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            var isUSerInRoleReader = _providerRole.IsUserInRole(_userName, _roleReader);
            var isUSerInRoleWriter = _providerRole.IsUserInRole(_userName, _roleWriter);
            Assert.IsFalse(isUSerInRoleReader);
            Assert.IsFalse(isUSerInRoleWriter);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
            _providerRole.DeleteRole("test", false);
        }

        /// <summary>
        /// Remove all roles from user
        /// </summary>
        [Test]
        public void RemoveUsersFromRoles_HappyPath()
        {
            // Full round trip: the user is assigned both roles, then removed from both in one
            // call, after which IsUserInRole must report false for each; removal runs before
            // DeleteRole so the roles are empty when deleted.
            _providerRole.CreateRole(_roleWriter);
            _providerRole.CreateRole(_roleReader);
            _providerRole.CreateRole("test");
            string[] users = { _userName };
            string[] userRoles = { _roleReader, _roleWriter };
            _providerRole.AddUsersToRoles(users, userRoles);
            _providerRole.RemoveUsersFromRoles(users, userRoles);
            var isUSerInRoleReader = _providerRole.IsUserInRole(_userName, _roleReader);
            var isUSerInRoleWriter = _providerRole.IsUserInRole(_userName, _roleWriter);
            Assert.IsFalse(isUSerInRoleReader);
            Assert.IsFalse(isUSerInRoleWriter);
            _providerRole.DeleteRole(_roleWriter, false);
            _providerRole.DeleteRole(_roleReader, false);
            _providerRole.DeleteRole("test", false);
        }
        #endregion
        #region RoleExists
        /// <summary>
        /// Checking role exist
        /// </summary>
        [Test]
        public void RoleExists_Exist()
        {
            // RoleExists must see a role as soon as CreateRole returns, and cleanup deletes it so
            // RoleExists_NotExist still holds.
            _providerRole.CreateRole(_roleWriter);
            var isRoleExist = _providerRole.RoleExists(_roleWriter);
            Assert.IsTrue(isRoleExist);
            _providerRole.DeleteRole(_roleWriter, false);
        }

        /// <summary>
        /// Checking role not exist
        /// </summary>
        [Test]
        public void RoleExists_NotExist()
        {
            // No role is created here, so this expects false and depends on every other test
            // having deleted _roleWriter in its cleanup.
            var isNotRoleExist = _providerRole.RoleExists(_roleWriter);
            Assert.IsFalse(isNotRoleExist);
        }
        #endregion
    }
}
