/*
 * Base type for stored entities that maps a string PartitionKey to the partition_key column as the
 * first partition key component.
 */
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
    public abstract class TableServiceEntity
    {
        protected TableServiceEntity() { }

        protected TableServiceEntity(string partitionKey) { this.PartitionKey = partitionKey; }

        [ColumnAttribute("partition_key")]
        [PartitionKeyAttribute(0)]
        public virtual string PartitionKey { get; set; }
    }
}
