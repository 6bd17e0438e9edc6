/*
 * Declares the role_entity row: role_name is the partition key and application_name the clustering
 * key, with filtering allowed on the table.
 */
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
    [Table("role_entity"), AllowFiltering]
    public class role_entity
    {
        [PartitionKey(0)]
        [Column("role_name")]
        public string RoleName
        {
            get;
            set;
        }

        [ClusteringKey(1), Column("application_name")]
        public string ApplicationName
        {
            get;
            set;
        }

    }
}
