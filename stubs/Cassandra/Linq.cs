/*
 * STAND-IN for the LINQ part of the Cassandra C# driver (namespace Cassandra.Data.Linq): the
 * mapping attributes, session.GetTable<T>(), and Table<T> with CreateIfNotExists, Where, Insert,
 * a query's Execute and Delete, and an insert's SetTTL and Execute. An entity maps to a row
 * through the Column attributes of its properties (inherited ones included); the primary key is
 * the PartitionKey columns, then the ClusteringKey columns, each in its index order. A Where
 * predicate is run in memory over the live rows of the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Cassandra.Data.Linq
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public TableAttribute()
        {
        }

        public TableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// Nothing in this stub reads this attribute, and filtering on non-key columns works with or
    /// without it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class AllowFilteringAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class PartitionKeyAttribute : Attribute
    {
        public PartitionKeyAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ClusteringKeyAttribute : Attribute
    {
        public ClusteringKeyAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SecondaryIndexAttribute : Attribute
    {
    }

    public static class SessionExtensions
    {
        public static Table<T> GetTable<T>(this ISession session) where T : new()
        {
            var own = session as Session;
            if (own == null)
            {
                throw new ArgumentException("The session does not belong to this driver.", "session");
            }

            return new Table<T>(own.Keyspace);
        }
    }

    public class CqlQuery<T> where T : new()
    {
        internal CqlQuery(Keyspace keyspace, Func<T, bool> predicate)
        {
            Keyspace = keyspace;
            Predicate = predicate;
        }

        internal Keyspace Keyspace { get; private set; }

        internal Func<T, bool> Predicate { get; private set; }

        internal StoredTable Stored
        {
            get { return Keyspace.GetTable(EntityMap<T>.TableName); }
        }

        public IEnumerable<T> Execute()
        {
            return Stored.LiveRows().Select(EntityMap<T>.FromRow).Where(Predicate).ToList();
        }

        /// <summary>
        /// This stub removes every row the predicate matches, whatever columns it tests, whereas
        /// the driver sends a CQL DELETE whose WHERE must name the primary key.
        /// </summary>
        public CqlDelete Delete()
        {
            return new CqlDelete(() => Stored.Delete(row => Predicate(EntityMap<T>.FromRow(row))));
        }
    }

    public class Table<T> : CqlQuery<T> where T : new()
    {
        internal Table(Keyspace keyspace) : base(keyspace, entity => true)
        {
        }

        /// <summary>
        /// This stub records only the table name and key columns and ignores SecondaryIndex and
        /// column types, while the driver issues CREATE TABLE and CREATE INDEX statements.
        /// </summary>
        public void CreateIfNotExists()
        {
            Keyspace.CreateTableIfNotExists(EntityMap<T>.TableName, EntityMap<T>.KeyColumns);
        }

        /// <summary>
        /// This stub compiles the predicate and runs it in memory, unlike the driver, which
        /// translates the expression to CQL and throws for expressions it cannot translate.
        /// </summary>
        public CqlQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            return new CqlQuery<T>(Keyspace, predicate.Compile());
        }

        public CqlInsert<T> Insert(T entity)
        {
            return new CqlInsert<T>(this, EntityMap<T>.ToRow(entity));
        }
    }

    public class CqlDelete
    {
        private readonly Action _delete;

        internal CqlDelete(Action delete)
        {
            _delete = delete;
        }

        public void Execute()
        {
            _delete();
        }
    }

    public class CqlInsert<T> where T : new()
    {
        private readonly Table<T> _table;
        private readonly IDictionary<string, object> _row;
        private int _ttl;

        internal CqlInsert(Table<T> table, IDictionary<string, object> row)
        {
            _table = table;
            _row = row;
        }

        public CqlInsert<T> SetTTL(int seconds)
        {
            _ttl = seconds;
            return this;
        }

        public void Execute()
        {
            _table.Stored.Upsert(_row, _ttl);
        }
    }

    internal static class EntityMap<T> where T : new()
    {
        internal static readonly string TableName;
        internal static readonly string[] KeyColumns;
        private static readonly Dictionary<string, PropertyInfo> Columns = new Dictionary<string, PropertyInfo>();

        static EntityMap()
        {
            var table = typeof(T).GetCustomAttribute<TableAttribute>(true);
            TableName = table != null && !string.IsNullOrEmpty(table.Name) ? table.Name : typeof(T).Name;

            var partition = new List<KeyValuePair<int, string>>();
            var clustering = new List<KeyValuePair<int, string>>();
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var column = (ColumnAttribute)Attribute.GetCustomAttribute(property, typeof(ColumnAttribute), true);
                var name = column != null ? column.Name : property.Name;
                Columns[name] = property;

                var partitionKey = (PartitionKeyAttribute)Attribute.GetCustomAttribute(property, typeof(PartitionKeyAttribute), true);
                if (partitionKey != null)
                {
                    partition.Add(new KeyValuePair<int, string>(partitionKey.Index, name));
                }

                var clusteringKey = (ClusteringKeyAttribute)Attribute.GetCustomAttribute(property, typeof(ClusteringKeyAttribute), true);
                if (clusteringKey != null)
                {
                    clustering.Add(new KeyValuePair<int, string>(clusteringKey.Index, name));
                }
            }

            KeyColumns = partition.OrderBy(k => k.Key).Concat(clustering.OrderBy(k => k.Key)).Select(k => k.Value).ToArray();
        }

        internal static IDictionary<string, object> ToRow(T entity)
        {
            return Columns.ToDictionary(c => c.Key, c => c.Value.GetValue(entity));
        }

        internal static T FromRow(IDictionary<string, object> row)
        {
            var entity = new T();
            foreach (var column in Columns)
            {
                object value;
                if (row.TryGetValue(column.Key, out value))
                {
                    column.Value.SetValue(entity, value);
                }
            }

            return entity;
        }
    }
}
