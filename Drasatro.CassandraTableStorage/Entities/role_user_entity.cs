/*
 * Maps role membership rows, one per user, role and application, to a Cassandra table through LINQ
 * mapping attributes.
 */
using Drasatro.CassandraTableStorage;
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
    [Cassandra.Data.Linq.Table]
    [AllowFiltering]
    public class role_user_entity
    {
        /// <summary>
        /// Role name is the sole partition key; rows within a role sort by application, then user
        /// name.
        /// </summary>
        [PartitionKey(0)]
        [Column("role_name")]
        public string RoleName { get; set; }

        [ClusteringKey(1)]
        [Column("application_name")]
        public string ApplicationName { get; set; }

        [Column("user_name")]
        [ClusteringKey(2)]
        public string UserName { get; set; }
    }
}
