/*
 * Maps rows of the Cassandra table role_user_entity for the driver's LINQ layer; rows are
 * partitioned by role name and ordered within each role by application name, then user name.
 */
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
    [Table("role_user_entity"), AllowFiltering]
	public class RoleUserEntity
	{
        [PartitionKey(0), Column("role_name")]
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

        [ClusteringKey(2), Column("user_name")]
        public string UserName
        {
            get;
            set;
        }
	}
}
