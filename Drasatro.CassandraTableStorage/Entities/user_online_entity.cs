/*
 * Maps a user's online record per application to a Cassandra table, shaped like the activity
 * entity; the indexed timestamp lets queries filter users by activity time.
 */
using System;
using Drasatro.CassandraTableStorage;
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
    [Table]
    [AllowFiltering]
    public class user_online_entity : TableServiceEntity
    {
        public user_online_entity(string partitionKey) : base(partitionKey) { }
        /// <summary>
        /// A parameterless instance gets a new GUID string as partition key.
        /// </summary>
        public user_online_entity() : this(Guid.NewGuid().ToString()) { }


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
