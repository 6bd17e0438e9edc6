/*
 * Exercises a session-state store provider against its backing store, driving the
 * SessionStateStoreProviderBase calls in the order ASP.NET makes them. Init builds a fresh
 * provider and a minimal HttpContext before every test. Most tests create an uninitialized item
 * under one fixed id, then read or lock it with GetItem or GetItemExclusive and check the returned
 * data and lock flag. Each of those tests ends with RemoveItem, passing the lock id it just read.
 * All tests share the same id, so that closing RemoveItem keeps the next test from finding a
 * leftover item, and a test that fails before it leaves the item behind.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Configuration.Provider;
using Drasatro.CassandraProviders.Cassandra;
using NUnit.Framework;


namespace Drasatro.ProvidersTests
{
    [TestFixture]
    class SessionStateProviderTests : BaseProvidersTest
    {
        #region fields
        /// <summary>
        /// One session id reused by every test, so each item written under it has to be removed
        /// before the test ends.
        /// </summary>
        private String sessionId = "partitionKey";
        /// <summary>
        /// Context built in Init from a bare request and response; the tests pass it through to the
        /// provider but never fill it with session data.
        /// </summary>
        private HttpContext _context;
        /// <summary>
        /// Timeout in minutes handed to the create calls; it is 1 so that it differs from the 20
        /// the tests expect to read back before a reset.
        /// </summary>
        private int _timeout;
        #endregion
        #region Init
        /// <summary>
        /// Runs before each test, so every test starts with a newly created and initialized
        /// provider and context.
        /// </summary>
        [SetUp]
        public override void Init()
        {
            // Base setup runs first, ahead of the provider being created and initialized with the
            // inherited _conf.
            base.Init();
            _providerSession = new CassandraSessionStateProvider();
            _providerSession.Initialize("CustomSessionStateProvider", _conf);
            // A request with null file name and query string and a response with no writer give a
            // context that needs no running web server.
            _context = new HttpContext(new HttpRequest(null, "http://tempuri.org", null), new HttpResponse(null));
            _timeout = 1;
        }
        #endregion
        #region Test

        [Test]
        public void CreateNewStoreData()
        {
            // The returned data must carry the timeout passed in, here 1 minute.
            SessionStateStoreData storeData = _providerSession.CreateNewStoreData(_context, _timeout);
            Assert.IsNotNull(storeData);
            Assert.AreEqual(_timeout, storeData.Timeout);
        }

        [Test]
        public void CreateUninitializedItem()
        {
            Assert.DoesNotThrow(() =>
                {
                    _providerSession.CreateUninitializedItem(_context, sessionId, _timeout);
                });
            bool locked;
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actions;
            // The item is read back only to get the lock id that the following removal needs.
            SessionStateStoreData storeData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            _providerSession.RemoveItem(_context, sessionId, lockId, storeData);
        }

        [Test]
        public void EndRequest()
        {
            Assert.DoesNotThrow(() =>
                {
                    _providerSession.EndRequest(_context);
                });
        }

        [Test]
        public void GetItem()
        {
            _providerSession.CreateUninitializedItem(_context, sessionId, _timeout);
            bool locked;
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actions;
            SessionStateStoreData storeData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.IsNotNull(storeData);
            // The stored timeout is expected to be 20, not the 1 passed at creation. Only
            // ResetItemTimeout brings _timeout back.
            Assert.AreEqual(20, storeData.Timeout);
            _providerSession.RemoveItem(_context, sessionId, lockId, storeData);
        }

        [Test]
        public void GetItemExclusive_ReleaseItemExclusive()
        {
            bool locked = false;
            _providerSession.CreateUninitializedItem(_context, sessionId, _timeout);
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actions;
            // GetItemExclusive must report locked as true and return the lock id that
            // ReleaseItemExclusive takes.
            SessionStateStoreData storeData = _providerSession.GetItemExclusive(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.IsTrue(locked);
            _providerSession.ReleaseItemExclusive(_context, sessionId, lockId);
            Assert.IsNotNull(storeData);
            Assert.AreEqual(20, storeData.Timeout);
            // A plain read made after the release must see the item as unlocked.
            storeData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.IsFalse(locked);
            _providerSession.RemoveItem(_context, sessionId, lockId, storeData);
        }

        [Test]
        public void InitializeRequest()
        {
            Assert.DoesNotThrow(() =>
                {
                    _providerSession.InitializeRequest(_context);
                });
        }

        [Test]
        public void RemoveItem()
        {
            _providerSession.CreateUninitializedItem(_context, sessionId, _timeout);
            bool locked;
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actions;
            SessionStateStoreData storeData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            // The lock id from the read just before is passed so the removal matches the stored
            // item.
            _providerSession.RemoveItem(_context, sessionId, lockId, storeData);
            storeData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            // After removal, a read of the same id must return null rather than empty data.
            Assert.IsNull(storeData);
        }

        [Test]
        public void ResetItemTimeout()
        {
            _providerSession.CreateUninitializedItem(_context, sessionId, _timeout);
            bool locked;
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actions;
            SessionStateStoreData storeData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.AreEqual(20, storeData.Timeout);
            // After the reset, the next read is expected to report _timeout (1) instead of 20.
            _providerSession.ResetItemTimeout(_context, sessionId);
            storeData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.AreEqual(_timeout, storeData.Timeout);
            _providerSession.RemoveItem(_context, sessionId, lockId, storeData);
        }

        [Test]
        public void SetAndReleaseItemExclusive_OldItem()
        {
            _providerSession.CreateUninitializedItem(_context, sessionId, _timeout);
            bool locked;
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actions;
            SessionStateStoreData newStoreData = _providerSession.GetItemExclusive(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.IsTrue(locked);
            // With newItem false, the data read under the lock is written back as an existing
            // item, and the lock is released in the same call.
            _providerSession.SetAndReleaseItemExclusive(_context, sessionId, newStoreData, lockId, false);
            Assert.IsNotNull(newStoreData);
            Assert.AreEqual(20, newStoreData.Timeout);
            SessionStateStoreData oldStoreData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.IsFalse(locked);
            // The item collection read back must equal the one just written.
            Assert.AreEqual(newStoreData.Items, oldStoreData.Items);
            _providerSession.RemoveItem(_context, sessionId, lockId, newStoreData);
        }

        [Test]
        public void SetAndReleaseItemExclusive_NewItem()
        {
            _providerSession.CreateUninitializedItem(_context, sessionId, _timeout);
            bool locked;
            TimeSpan lockAge;
            object lockId;
            SessionStateActions actions;
            SessionStateStoreData newStoreData = _providerSession.GetItemExclusive(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.IsTrue(locked);
            // The same sequence as the previous test, but with newItem true, which takes the
            // provider's path for inserting a fresh item.
            _providerSession.SetAndReleaseItemExclusive(_context, sessionId, newStoreData, lockId, true);
            Assert.IsNotNull(newStoreData);
            Assert.AreEqual(20, newStoreData.Timeout);
            SessionStateStoreData oldStoreData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.IsFalse(locked);
            Assert.AreEqual(newStoreData.Items, oldStoreData.Items);
            _providerSession.RemoveItem(_context, sessionId, lockId, newStoreData);
        }

        /// <summary>
        /// A locked item can't be taken again, and the items stored on release come back.
        /// </summary>
        [Test]
        public void SetAndReleaseItemExclusive_ItemsRoundTrip()
        {
            _providerSession.CreateUninitializedItem(_context, sessionId, _timeout);
            bool locked;
            TimeSpan lockAge;
            object lockId, otherId;
            SessionStateActions actions;
            var storeData = _providerSession.GetItemExclusive(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.IsNull(_providerSession.GetItemExclusive(_context, sessionId, out locked, out lockAge, out otherId, out actions));
            storeData.Items["cart"] = "3 books";
            _providerSession.SetAndReleaseItemExclusive(_context, sessionId, storeData, lockId, false);
            storeData = _providerSession.GetItem(_context, sessionId, out locked, out lockAge, out lockId, out actions);
            Assert.AreEqual("3 books", storeData.Items["cart"]);
            _providerSession.RemoveItem(_context, sessionId, lockId, storeData);
        }

        [Test]
        public void SetItemExpireCallback()
        {
            SessionStateItemExpireCallback expireCallback = null;
            // A false return tells ASP.NET that the provider does not raise expiry callbacks, and
            // passing a null callback is enough to check that.
            bool result = _providerSession.SetItemExpireCallback(expireCallback);
            Assert.IsFalse(result);
        }

        #endregion
    }
}
