/*
 * STAND-IN for a Cassandra server: keyspaces of tables kept in memory for the life of the
 * process and shared by every session. A row is a set of column values keyed by its primary key
 * (partition key plus clustering keys); an insert is an upsert on that key, and a row written with
 * a TTL disappears from every read once that many whole seconds have passed. CqlSelect runs the
 * SELECT forms that Drasatro.CassandraTableStorage sends: listed columns or count(*), FROM a table,
 * WHERE "col" = ? or "col" = literal joined by AND, optionally ALLOW FILTERING.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cassandra
{
    internal class Keyspace
    {
        private static readonly Dictionary<string, Keyspace> Keyspaces = new Dictionary<string, Keyspace>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, StoredTable> _tables = new Dictionary<string, StoredTable>(StringComparer.OrdinalIgnoreCase);

        internal static Keyspace GetOrCreate(string name)
        {
            lock (Keyspaces)
            {
                Keyspace keyspace;
                if (!Keyspaces.TryGetValue(name, out keyspace))
                {
                    keyspace = new Keyspace();
                    Keyspaces.Add(name, keyspace);
                }

                return keyspace;
            }
        }

        internal void CreateTableIfNotExists(string name, string[] keyColumns)
        {
            lock (_tables)
            {
                if (!_tables.ContainsKey(name))
                {
                    _tables.Add(name, new StoredTable(keyColumns));
                }
            }
        }

        internal StoredTable GetTable(string name)
        {
            lock (_tables)
            {
                StoredTable table;
                if (!_tables.TryGetValue(name, out table))
                {
                    throw new InvalidQueryException("unconfigured table " + name);
                }

                return table;
            }
        }
    }

    internal class StoredTable
    {
        private readonly string[] _keyColumns;
        private readonly Dictionary<string, StoredRow> _rows = new Dictionary<string, StoredRow>();

        internal StoredTable(string[] keyColumns)
        {
            _keyColumns = keyColumns;
        }

        internal void Upsert(IDictionary<string, object> values, int ttlSeconds)
        {
            // In this stub an upsert replaces the whole stored row, whereas Cassandra merges the
            // written columns into any existing row with the same key.
            var key = string.Join("\u0000", _keyColumns.Select(c => Convert.ToString(values[c], CultureInfo.InvariantCulture)));
            var row = new StoredRow
            {
                Values = new Dictionary<string, object>(values),
                ExpiresAt = ttlSeconds > 0 ? Now() + ttlSeconds : (long?)null
            };
            lock (_rows)
            {
                _rows[key] = row;
            }
        }

        /// <summary>
        /// Rows come back in dictionary order here, not in Cassandra's order by partition token and
        /// then clustering columns.
        /// </summary>
        internal List<IDictionary<string, object>> LiveRows()
        {
            lock (_rows)
            {
                RemoveWhere(r => false);
                // A stored row's values are never changed in place (an upsert replaces them), so
                // they are handed out without a copy.
                return _rows.Values.Select(r => (IDictionary<string, object>)r.Values).ToList();
            }
        }

        internal void Delete(Func<IDictionary<string, object>, bool> match)
        {
            lock (_rows)
            {
                RemoveWhere(match);
            }
        }

        private void RemoveWhere(Func<IDictionary<string, object>, bool> match)
        {
            var now = Now();
            foreach (var pair in _rows.Where(p => p.Value.ExpiresAt <= now || match(p.Value.Values)).ToList())
            {
                _rows.Remove(pair.Key);
            }
        }

        // Cassandra counts a TTL in whole seconds from the second the row is written.
        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private class StoredRow
        {
            public Dictionary<string, object> Values;
            public long? ExpiresAt;
        }
    }

    internal static class CqlSelect
    {
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+(?<columns>.+?)\s+FROM\s+(?<table>\w+)(\s+WHERE\s+(?<where>.+?))?(\s+ALLOW\s+FILTERING)?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Condition = new Regex(@"^\s*""?(?<column>\w+)""?\s*=\s*(?<value>.+?)\s*$", RegexOptions.Singleline);
        private static readonly Regex And = new Regex(@"\s+AND\s+", RegexOptions.IgnoreCase);

        /// <summary>
        /// This stub matches ALLOW FILTERING but never requires it, while Cassandra rejects
        /// filtering on non-key, non-indexed columns without it.
        /// </summary>
        internal static List<Row> Run(Keyspace keyspace, string cql, object[] values)
        {
            var match = Select.Match(cql);
            if (!match.Success)
            {
                throw new InvalidQueryException("Unsupported statement: " + cql);
            }

            var conditions = new List<KeyValuePair<string, object>>();
            var bound = 0;
            if (match.Groups["where"].Success)
            {
                foreach (var part in And.Split(match.Groups["where"].Value))
                {
                    var condition = Condition.Match(part);
                    if (!condition.Success)
                    {
                        throw new InvalidQueryException("Unsupported condition: " + part);
                    }

                    var text = condition.Groups["value"].Value;
                    if (text == "?" && bound >= values.Length)
                    {
                        throw new InvalidQueryException("Not enough values bound for " + cql);
                    }

                    conditions.Add(new KeyValuePair<string, object>(condition.Groups["column"].Value, text == "?" ? values[bound++] : Literal(text)));
                }
            }

            var rows = keyspace.GetTable(match.Groups["table"].Value).LiveRows()
                .Where(row => conditions.All(c => Matches(row, c.Key, c.Value))).ToList();

            var columns = match.Groups["columns"].Value.Trim();
            if (Regex.IsMatch(columns, @"^count\s*\(\s*\*\s*\)$", RegexOptions.IgnoreCase))
            {
                return new List<Row> { new Row(new Dictionary<string, object> { { "count", (long)rows.Count } }) };
            }

            var names = columns.Split(',').Select(c => c.Trim().Trim('"')).ToArray();
            return rows.Select(row => new Row(names.ToDictionary(n => n, n => Column(row, n)))).ToList();
        }

        private static object Column(IDictionary<string, object> row, string name)
        {
            object value;
            if (!row.TryGetValue(name, out value))
            {
                throw new InvalidQueryException("Undefined column name " + name);
            }

            return value;
        }

        /// <summary>
        /// This stub converts the expected value to the stored value's type, so a long literal can
        /// match an int column. Cassandra instead checks the value against the column type and does
        /// not convert it.
        /// </summary>
        private static bool Matches(IDictionary<string, object> row, string column, object expected)
        {
            var actual = Column(row, column);
            if (actual != null && expected != null && actual.GetType() != expected.GetType())
            {
                expected = Convert.ChangeType(expected, actual.GetType(), CultureInfo.InvariantCulture);
            }

            return Equals(actual, expected);
        }

        /// <summary>
        /// This stub parses only booleans, integers and single-quoted strings; other CQL literals
        /// such as floats, UUIDs and timestamps raise InvalidQueryException here, though Cassandra
        /// accepts them.
        /// </summary>
        private static object Literal(string text)
        {
            bool flag;
            if (bool.TryParse(text, out flag))
            {
                return flag;
            }

            long number;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }

            if (text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
            {
                return text.Substring(1, text.Length - 2).Replace("''", "'");
            }

            throw new InvalidQueryException("Unsupported literal: " + text);
        }
    }
}
