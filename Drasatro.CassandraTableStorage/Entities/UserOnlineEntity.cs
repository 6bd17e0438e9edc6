/*
 * Maps rows of the Cassandra table user_online_entity; the partition key goes to the base
 * TableServiceEntity, rows cluster by application, then user name, and the last activity time is
 * indexed.
 */
using System;
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
    [Table("user_online_entity"), AllowFiltering]
    public class UserOnlineEntity : TableServiceEntity
    {
        public UserOnlineEntity(string partitionKey)
            : base(partitionKey
            )
        {

        }

        public UserOnlineEntity()
            : this(Guid.NewGuid().ToString())
        {

        }

        [Column("application_name"), ClusteringKey(1)]
        public string ApplicationName
        {
            get;
            set;
        }

        [Column("username"), ClusteringKey(2)]
        public string Username
        {
            get;
            set;
        }

        /// <summary>
        /// Marked as a secondary index, so queries can filter on this date without giving the
        /// partition key.
        /// </summary>
        [Column("last_activity_date"), SecondaryIndex]
        public DateTimeOffset LastActivityDate
        {
            get;
            set;
        }

    }
}
