namespace Drasatro.WebPages.Cassandra
{
    using System;
    using System.Configuration;

    using Drasatro.CassandraTableStorage;

    /// <summary>
    /// Prepares the table store that the providers use: building a data source with the site's
    /// ConnectionString and ReplicationFactor creates the keyspace and the tables.
    /// </summary>
    public class InitApplication
    {
        public InitApplication()
        {
            new CassandraTableStorageDataSource(ConfigurationManager.AppSettings["ConnectionString"], Convert.ToInt32(ConfigurationManager.AppSettings["ReplicationFactor"]));
        }
    }
}
