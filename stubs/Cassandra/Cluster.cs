/*
 * STAND-IN for the Cassandra C# driver (namespace Cassandra), which no package registry here
 * serves, and for a Cassandra server, which can't be had here. It holds only the members that
 * Drasatro.CassandraTableStorage calls: the cluster builder, a session that runs the SELECT
 * statements of the service context, statements, rows and row sets. The data lives in memory
 * (see Store.cs) for the life of the process; the contact point and the policies are kept but
 * not used, since there is no server to reach.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cassandra
{
    public interface IRetryPolicy
    {
    }

    public interface IReconnectionPolicy
    {
    }

    public class DowngradingConsistencyRetryPolicy : IRetryPolicy
    {
        public static readonly DowngradingConsistencyRetryPolicy Instance = new DowngradingConsistencyRetryPolicy();
    }

    public class ConstantReconnectionPolicy : IReconnectionPolicy
    {
        public ConstantReconnectionPolicy(long constantDelayMs)
        {
            ConstantDelayMs = constantDelayMs;
        }

        public long ConstantDelayMs { get; private set; }
    }

    public class Builder
    {
        private readonly List<string> _contactPoints = new List<string>();
        private string _defaultKeyspace;

        public Builder AddContactPoint(string address)
        {
            _contactPoints.Add(address);
            return this;
        }

        /// <summary>
        /// This stub drops the policy, unlike the driver's builder, which keeps it for the cluster
        /// it builds; WithReconnectionPolicy does the same.
        /// </summary>
        public Builder WithRetryPolicy(IRetryPolicy policy)
        {
            return this;
        }

        public Builder WithReconnectionPolicy(IReconnectionPolicy policy)
        {
            return this;
        }

        public Builder WithDefaultKeyspace(string keyspace)
        {
            _defaultKeyspace = keyspace;
            return this;
        }

        public Cluster Build()
        {
            if (_contactPoints.Count == 0)
            {
                throw new ArgumentException("Cannot build a cluster without contact points");
            }

            return new Cluster(_defaultKeyspace);
        }
    }

    public class Cluster
    {
        private readonly string _defaultKeyspace;

        internal Cluster(string defaultKeyspace)
        {
            _defaultKeyspace = defaultKeyspace;
        }

        public static Builder Builder()
        {
            return new Builder();
        }

        /// <summary>
        /// This stub ignores the replication map and durableWrites and only creates an in-memory
        /// keyspace, whereas the driver sends a CREATE KEYSPACE with these options to the server.
        /// </summary>
        public ISession ConnectAndCreateDefaultKeyspaceIfNotExists(Dictionary<string, string> replication, bool durableWrites)
        {
            if (string.IsNullOrEmpty(_defaultKeyspace))
            {
                throw new InvalidOperationException("No default keyspace was set on the builder.");
            }

            return new Session(Keyspace.GetOrCreate(_defaultKeyspace));
        }
    }

    public interface ISession
    {
        RowSet Execute(Statement statement);
    }

    internal class Session : ISession
    {
        internal Session(Keyspace keyspace)
        {
            Keyspace = keyspace;
        }

        internal Keyspace Keyspace { get; private set; }

        /// <summary>
        /// This stub runs only SimpleStatement. The driver also executes bound and batch
        /// statements.
        /// </summary>
        public RowSet Execute(Statement statement)
        {
            var simple = statement as SimpleStatement;
            if (simple == null)
            {
                throw new NotSupportedException("Only simple statements are supported.");
            }

            return new RowSet(CqlSelect.Run(Keyspace, simple.QueryString, simple.QueryValues));
        }
    }

    public abstract class Statement
    {
        public int PageSize { get; private set; }

        /// <summary>
        /// This stub stores the page size but never reads it, so a RowSet holds every row at once,
        /// unlike the driver, which fetches rows in pages of this size.
        /// </summary>
        public Statement SetPageSize(int pageSize)
        {
            PageSize = pageSize;
            return this;
        }
    }

    public class SimpleStatement : Statement
    {
        public SimpleStatement(string query)
        {
            QueryString = query;
            QueryValues = new object[0];
        }

        public string QueryString { get; private set; }

        public object[] QueryValues { get; private set; }

        public SimpleStatement Bind(params object[] values)
        {
            QueryValues = values ?? new object[0];
            return this;
        }
    }

    public class InvalidQueryException : Exception
    {
        public InvalidQueryException(string message) : base(message)
        {
        }
    }

    public class Row
    {
        private readonly IDictionary<string, object> _values;

        internal Row(IDictionary<string, object> values)
        {
            _values = values;
        }

        public T GetValue<T>(string name)
        {
            object value;
            if (!_values.TryGetValue(name, out value))
            {
                throw new ArgumentException("Column " + name + " not found");
            }

            return value == null ? default(T) : (T)value;
        }
    }

    public class RowSet : IEnumerable<Row>
    {
        private readonly List<Row> _rows;

        internal RowSet(List<Row> rows)
        {
            _rows = rows;
        }

        public IEnumerable<Row> GetRows()
        {
            return _rows;
        }

        public IEnumerator<Row> GetEnumerator()
        {
            return _rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
