/*
 * Maps a user's last activity time per application to a Cassandra table; the indexed timestamp
 * lets queries select users by activity time.
 */
using System;
using Drasatro.CassandraTableStorage;
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
    [Table]
    [AllowFiltering]
    public class user_active_entity : TableServiceEntity
    {
        public user_active_entity(string partitionKey) : base(partitionKey) { }
        /// <summary>
        /// Without an explicit key, each new instance gets a fresh GUID string as partition key.
        /// </summary>
        public user_active_entity() : this(Guid.NewGuid().ToString()) { }

        [Column("application_name")]
        [ClusteringKey(1)]
        public string ApplicationName { get; set; }

        [ClusteringKey(2)]
        [Column("username")]
        public string Username { get; set; }

        [SecondaryIndex]
        [Column("last_activity_date")]
        public DateTimeOffset LastActivityDate { get; set; }
    }
}
