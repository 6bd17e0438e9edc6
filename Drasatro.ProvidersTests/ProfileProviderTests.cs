/*
 * Tests exercise CassandraProfileProvider against a live store: each test adds users through
 * inherited helpers, calls a profile method, asserts on returned counts or collections, then
 * removes its users. Counts are often taken first and compared relatively, so data already in the
 * store does not break the checks. Three-second sleeps make earlier users' activity older than a
 * later DateTime.Now cutoff, which is how "inactive" profiles are produced. Init runs before every
 * test and builds a fresh provider, so no provider state carries between tests.
 */
using Drasatro.CassandraProviders.Cassandra;
using NUnit.Framework;
using System;
using System.Configuration;
using System.Configuration.Provider;
using System.Web.Profile;

namespace Drasatro.ProvidersTests
{
    [TestFixture]
    internal class ProfileProviderTests : BaseProvidersTest
    {
        [Test]
        public void DeleteInactiveProfiles_NothingAddedToDatabase()
        {
            // Arrange
            int inactive = _providerProfile.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);

            // Passing the same cutoff as the count above should delete exactly the profiles just
            // counted.
            int deletedNumber = _providerProfile.DeleteInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);

            Assert.AreEqual(inactive, deletedNumber);

            int inactiveAfter = _providerProfile.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);

            // With the same cutoff, nothing older than now should remain once the delete has run.
            Assert.AreEqual(0, inactiveAfter);
        }

        [Test]
        public void DeleteInactiveProfiles_AreActive_NotDelete()
        {
            // Arrange
            int inactive = _providerProfile.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);
            // Only the out total is kept; it is the baseline for the +1 check below.
            _providerProfile.GetAllProfiles(ProfileAuthenticationOption.All, 0, 100, out int allCountAtBeginning);

            AddDefaultUser(_userName, _email);

            // A cutoff ten minutes back keeps the user just added out of the delete, since its
            // activity is newer than the cutoff.
            int deletedNumber = _providerProfile.DeleteInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now.AddMinutes(-10)); 

            int inactiveAfter = _providerProfile.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);

            _providerProfile.GetAllProfiles(ProfileAuthenticationOption.All, 0, 100, out int allCount);

            Assert.AreEqual(inactive, deletedNumber);
            Assert.AreEqual(inactive, inactiveAfter);
            // The new user survived the delete, so the total grows by exactly one.
            Assert.AreEqual(allCountAtBeginning + 1, allCount);

            DeleteUser(_userName);
        }

        [Test]
        public void DeleteInactiveProfiles_OneInactiveOneActive()
        {
            // Arrange
            _providerProfile.GetAllProfiles(ProfileAuthenticationOption.All, 0, 100, out int allCountAtBeginning);

            AddDefaultUser(_userName, _email);
            // The pause puts the first user's activity three seconds before the second user's, so
            // a later cutoff can split them.
            System.Threading.Thread.Sleep(3000);
            AddDefaultUser("userdName", "email");
            // Active 3 s ago is not inactive since yesterday.
            Assert.AreEqual(0, _providerProfile.DeleteInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now.AddDays(-1)));

            // The test expects only the user added before the pause to be older than this cutoff,
            // giving one deletion.
            int deletedNumber = _providerProfile.DeleteInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);
            // After this second pause the remaining user's activity is also older than the next
            // cutoff, so it counts as inactive.
            System.Threading.Thread.Sleep(3000);
            int inactiveAfter = _providerProfile.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);

            _providerProfile.GetAllProfiles(ProfileAuthenticationOption.All, 0, 100, out int allCount);

            Assert.AreEqual(1, deletedNumber);
            Assert.AreEqual(1, inactiveAfter);
            // The expected total is capped at the page size of 100: with 99 profiles at the start,
            // 99 + 1 = 100 is expected, and with 150 the expected value is 100 rather than 151.
            Assert.AreEqual(allCountAtBeginning + 1 > 100 ? 100 : allCountAtBeginning + 1, allCount);

            DeleteUser(_userName);
            DeleteUser("userdName");
        }

        [Test]
        public void DeleteProfiles()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");

            string[] profiles = new string[] { _userName, "userdName" };
            // Both names exist, so both profiles are expected to be removed.
            int deletedCount = _providerProfile.DeleteProfiles(profiles);
            // Searching for the first name afterwards should find nothing, which confirms the
            // delete reached the store.
            var currentProfiles = _providerProfile.FindProfilesByUserName(ProfileAuthenticationOption.All, _userName, 0, 10, out int count);

            Assert.AreEqual(2, deletedCount);
            Assert.AreEqual(0, count);
            Assert.AreEqual(0, currentProfiles.Count);

            // The users still exist even after their profiles are gone, so they are removed
            // separately.
            DeleteUser(_userName);
            DeleteUser("userdName");
        }

        [Test]
        public void DeleteProfiles_EmptyDatabase()
        {
            // Arrange
            var profiles = new string[] { _userName, "userdName" };

            // Act & Assert
            Assert.Throws(typeof(ProviderException), () => _providerProfile.DeleteProfiles(profiles));
        }

        [Test]
        public void DeleteProfiles_EmptyList()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");

            // The array has two slots that are both null, not zero entries; the provider is
            // expected to reject it with ProviderException.
            var profiles = new string[2];

            // Act & Assert
            Assert.Throws(typeof(ProviderException), () => _providerProfile.DeleteProfiles(profiles));

            DeleteUser(_userName);
            DeleteUser("userdName");
        }

        [Test]
        public void DeleteProfiles_NullList()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");

            // A null array is expected to surface as NullReferenceException rather than
            // ProviderException.
            string[] profiles = null;

            // Act & Assert
            Assert.Throws(typeof(NullReferenceException), () => _providerProfile.DeleteProfiles(profiles));

            // These cleanup calls run only if the assertion above passes, because a failed
            // assertion throws first.
            DeleteUser(_userName);
            DeleteUser("userdName");
        }

        [Test]
        public void DeleteProfilesByUsernames()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");

            ProfileInfoCollection profiles = new ProfileInfoCollection();
            // The test checks only the returned count; the dates and size given to each
            // ProfileInfo are not asserted.
            profiles.Add(new ProfileInfo(_userName, false, DateTime.Now, DateTime.Now.AddMinutes(-10), 3));
            profiles.Add(new ProfileInfo("userdName", false, DateTime.Now, DateTime.Now.AddMinutes(-10), 3));

            // This calls the ProfileInfoCollection overload, not the string-array overload tested
            // above.
            int deletedNumber = _providerProfile.DeleteProfiles(profiles);

            Assert.AreEqual(2, deletedNumber);

            DeleteUser(_userName);
            DeleteUser("userdName");
        }

        [Test]
        public void DeleteProfilesByUsernames_EmptyDatabase()
        {
            // Arrange
            ProfileInfoCollection profiles = new ProfileInfoCollection();
            // Neither user was added, so the delete is expected to throw rather than return zero.
            profiles.Add(new ProfileInfo(_userName, false, DateTime.Now, DateTime.Now.AddMinutes(-10), 3));
            profiles.Add(new ProfileInfo("userdName", false, DateTime.Now, DateTime.Now.AddMinutes(-10), 3));

            // Act & Assert
            Assert.Throws(typeof(ProviderException), () => _providerProfile.DeleteProfiles(profiles));
        }

        [Test]
        public void DeleteProfilesByUsernames_NullParameter()
        {
            // Arrange
            ProfileInfoCollection profiles = null;

            // Act & Assert
            Assert.Throws(typeof(NullReferenceException), () => _providerProfile.DeleteProfiles(profiles));
        }

        [Test]
        public void FindInactiveProfilesByUserName()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");
            AddDefaultUser("userdName2", "am2@a.pl");

            // Pausing makes all three users inactive relative to the DateTime.Now passed below.
            System.Threading.Thread.Sleep(3000);

            // The name filter limits results to matches for _userName; one result is expected, so
            // the two other names must not match it.
            var profiles = _providerProfile.FindInactiveProfilesByUserName(ProfileAuthenticationOption.All, _userName,
                DateTime.Now, 0, 100, out int count);

            Assert.AreEqual(1, profiles.Count);
            Assert.AreEqual(1, count);
            Assert.IsNotNull(profiles);

            DeleteUser(_userName);
            DeleteUser("userdName");
            DeleteUser("userdName2");
        }

        [Test]
        public void FindInactiveProfilesByUserName_AllActive()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");
            AddDefaultUser("userdName2", "am2@a.pl");

            string filter = "n";

            // With no pause, every user is newer than the cutoff, so even a broad filter should
            // return nothing.
            var profiles = _providerProfile.FindInactiveProfilesByUserName(ProfileAuthenticationOption.All, filter,
                DateTime.Now, 0, 100, out int count);

            Assert.AreEqual(0, profiles.Count);
            Assert.AreEqual(0, count);
            // An empty result is still expected as a non-null collection.
            Assert.IsNotNull(profiles);

            DeleteUser(_userName);
            DeleteUser("userdName");
            DeleteUser("userdName2");
        }

        [Test]
        public void FindInactiveProfilesByUserName_EmptyDatabase()
        {
            // With no users added, the search should report zero and still return a collection.
            var profiles = _providerProfile.FindInactiveProfilesByUserName(ProfileAuthenticationOption.All, "use", DateTime.Now, 0, 100, out int count);

            Assert.AreEqual(0, count);
            Assert.IsNotNull(profiles);
        }

        [Test]
        public void FindInactiveProfilesByUserName_FindByPartOfUserName()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");
            AddDefaultUser("userdName2", "am2@a.pl");

            System.Threading.Thread.Sleep(3000);

            // The expected count of 2 matches "userdName" and "userdName2" by the prefix "use",
            // which means _userName is not expected to match that filter.
            var profiles = _providerProfile.FindInactiveProfilesByUserName(ProfileAuthenticationOption.All, "use", DateTime.Now, 0, 100, out int count);

            Assert.AreEqual(2, count);
            Assert.AreEqual(2, profiles.Count);
            Assert.IsNotNull(profiles);

            DeleteUser(_userName);
            DeleteUser("userdName");
            DeleteUser("userdName2");
        }

        [Test]
        public void FindProfilesByUserName()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");
            AddDefaultUser("userdName2", "am2@a.pl");

            // No pause is needed because this search ignores activity dates; only the name filter
            // decides the result.
            var profiles = _providerProfile.FindProfilesByUserName(ProfileAuthenticationOption.All, "use", 0, 100, out int count);

            Assert.AreEqual(2, profiles.Count);
            Assert.AreEqual(2, count);
            Assert.IsNotNull(profiles);

            DeleteUser(_userName);
            DeleteUser("userdName");
            DeleteUser("userdName2");
        }

        [Test]
        public void FindProfilesByUserName_EmptyDatabase()
        {
            // Arrange

            var profiles = _providerProfile.FindProfilesByUserName(ProfileAuthenticationOption.All, "use", 0, 100, out int count);

            Assert.AreEqual(0, profiles.Count);
            Assert.IsNotNull(profiles);
        }

        [Test]
        public void GetAllInactiveProfiles()
        {
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");

            System.Threading.Thread.Sleep(3000);

            // This user is added after the pause, so its activity falls just before the cutoff but
            // after the first two users.
            AddDefaultUser("userdName2", "am2@a.pl");

            var profiles = _providerProfile.GetAllInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now, 0, 100, out int count);

            // Only the two users added before the pause are expected; the count of 2 also assumes
            // no other inactive profiles already exist in the store.
            Assert.AreEqual(2, profiles.Count);
            Assert.AreEqual(2, count);
            Assert.IsNotNull(profiles);

            DeleteUser(_userName);
            DeleteUser("userdName");
            DeleteUser("userdName2");
        }

        [Test]
        public void GetAllProfiles()
        {
            // Arrange
            _providerProfile.GetAllProfiles(ProfileAuthenticationOption.All, 0, 100, out int countAtBeginning);

            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");
            AddDefaultUser("userdName2", "am2@a.pl");

            var profiles = _providerProfile.GetAllProfiles(ProfileAuthenticationOption.All, 0, 100, out int count);

            // The returned page holds at most 100 items, so the expected collection size is
            // capped, for example 98 + 3 gives 100 rather than 101.
            Assert.AreEqual(countAtBeginning + 3 > 100 ? 100 : countAtBeginning + 3, profiles.Count);
            // The out total counts every matching profile regardless of page size, so it is not
            // capped here.
            Assert.AreEqual(countAtBeginning + 3, count);
            Assert.IsNotNull(profiles);

            DeleteUser(_userName);
            DeleteUser("userdName");
            DeleteUser("userdName2");
        }

        [Test]
        public void GetNumberOfInactiveProfiles_AllActive()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");
            AddDefaultUser("userdName2", "am2@a.pl");

            // All three users were just added, so none is older than the cutoff.
            int profiles = _providerProfile.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);

            Assert.AreEqual(0, profiles);

            DeleteUser(_userName);
            DeleteUser("userdName");
            DeleteUser("userdName2");
        }

        [Test]
        public void GetNumberOfInactiveProfiles_OneInactive()
        {
            // Arrange
            AddDefaultUser(_userName, _email);
            AddDefaultUser("userdName", "am@a.pl");

            // The pause ages the first two users; the third, added afterwards, stays active.
            System.Threading.Thread.Sleep(3000);

            AddDefaultUser("userdName2", "am2@a.pl");

            int profiles = _providerProfile.GetNumberOfInactiveProfiles(ProfileAuthenticationOption.All, DateTime.Now);

            Assert.AreEqual(2, profiles);

            DeleteUser(_userName);
            DeleteUser("userdName");
            DeleteUser("userdName2");
        }

        [SetUp]
        public override void Init()
        {
            // Base setup runs first, before the provider is created and initialized with _conf.
            base.Init();
            _providerProfile = new CassandraProfileProvider();
            // A new instance per test, created under the name "CustomProfileProvider", keeps state
            // from one test out of the next.
            _providerProfile.Initialize("CustomProfileProvider", _conf);
        }

        [Test]
        public void SetPropertyValues_GetPropertyValues()
        {
            // Arrange
            AddDefaultUser(_userName, _email);

            SettingsContext context = new SettingsContext();
            // The provider finds the owning profile through the "UserName" entry in the context.
            context.Add("UserName", _userName);

            // This collection describes which properties to read back; it is separate from the
            // value collection written below.
            SettingsPropertyCollection c = new SettingsPropertyCollection();
            c.Add(new SettingsProperty("Gender") { DefaultValue = 1, PropertyType = typeof(int) });

            SettingsPropertyValueCollection cpv = new SettingsPropertyValueCollection();
            // No PropertyValue is set explicitly, so the stored value comes from the property's
            // DefaultValue, 1 here.
            cpv.Add(new SettingsPropertyValue(new SettingsProperty("Gender") { DefaultValue = 1, PropertyType = typeof(int) }));

            _providerProfile.SetPropertyValues(context, cpv);

            SettingsPropertyValueCollection profilePlayerPropertyValues = _providerProfile.GetPropertyValues(context, c);

            // Reading back should return the value 1 that was just written for "Gender".
            Assert.AreEqual(1, profilePlayerPropertyValues["Gender"].PropertyValue);

            cpv = new SettingsPropertyValueCollection();
            // Writing again with DefaultValue 0 should overwrite the earlier 1 rather than add a
            // second entry.
            cpv.Add(new SettingsPropertyValue(new SettingsProperty("Gender") { DefaultValue = 0, PropertyType = typeof(int) }));

            _providerProfile.SetPropertyValues(context, cpv);
            profilePlayerPropertyValues = _providerProfile.GetPropertyValues(context, c);

            // The read after the second write must show 0, which confirms the update replaced the
            // stored value.
            Assert.AreEqual(0, profilePlayerPropertyValues["Gender"].PropertyValue);

            DeleteUser(_userName);
        }
    }
}
