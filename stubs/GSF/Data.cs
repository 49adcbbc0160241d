// Stand-in for the GSF library (not served by any registry): only the members that the adapter,
// the example host and the tests call, written from those callers, over Microsoft.Data.Sqlite.
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace GSF.Data
{
    /// <summary>
    /// An open connection to the configuration database; the connection string is the environment
    /// variable named by the settings category.
    /// </summary>
    public class AdoDataConnection : IDisposable
    {
        private readonly SqliteConnection m_connection;

        /// <summary>
        /// Opens the SQLite database named by the environment variable <paramref name="settingsCategory"/>.
        /// </summary>
        public AdoDataConnection(string settingsCategory)
        {
            m_connection = new SqliteConnection(Environment.GetEnvironmentVariable(settingsCategory) ??
                throw new InvalidOperationException($"No \"{settingsCategory}\" environment variable names the database."));

            m_connection.Open();
        }

        /// <summary>
        /// Executes <paramref name="sql"/>, whose "{0}", "{1}"... are the SQL parameters <paramref name="parameters"/>.
        /// </summary>
        /// <returns>The number of rows changed.</returns>
        public int ExecuteNonQuery(string sql, params object[] parameters)
        {
            using SqliteCommand command = CreateCommand(sql, parameters);

            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose() => m_connection.Dispose();

        internal SqliteCommand CreateCommand(string sql, object[] parameters)
        {
            SqliteCommand command = m_connection.CreateCommand();

            command.CommandText = Regex.Replace(sql, @"\{(\d+)\}", match => "@p" + match.Groups[1].Value);

            for (int i = 0; i < parameters.Length; i++)
                command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);

            return command;
        }
    }
}

namespace GSF.Data.Model
{
    /// <summary>
    /// Marks the primary key property of a table's record class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>
    /// Reads and updates the rows of the table named after <typeparamref name="T"/>, one column per property.
    /// </summary>
    public class TableOperations<T> where T : class, new()
    {
        private readonly AdoDataConnection m_connection;
        private readonly PropertyInfo[] m_properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>
        /// Creates a new <see cref="TableOperations{T}"/> over <paramref name="connection"/>.
        /// </summary>
        public TableOperations(AdoDataConnection connection)
        {
            m_connection = connection;
        }

        /// <summary>
        /// Gets the first row matching <paramref name="filterExpression"/>, whose "{0}", "{1}"... are the SQL
        /// parameters <paramref name="parameters"/>, or null.
        /// </summary>
        public T QueryRecordWhere(string filterExpression, params object[] parameters)
        {
            using SqliteCommand command = m_connection.CreateCommand($"SELECT * FROM {typeof(T).Name} WHERE {filterExpression} LIMIT 1", parameters);
            using SqliteDataReader reader = command.ExecuteReader();

            if (!reader.Read())
                return null;

            T record = new T();

            foreach (PropertyInfo property in m_properties)
            {
                object value = reader[property.Name];
                property.SetValue(record, value is DBNull ? null : Convert.ChangeType(value, property.PropertyType));
            }

            return record;
        }

        /// <summary>
        /// Writes <paramref name="record"/> to its row, found by the primary key.
        /// </summary>
        /// <returns>The number of rows changed.</returns>
        public int UpdateRecord(T record)
        {
            PropertyInfo key = m_properties.Single(property => property.GetCustomAttribute<PrimaryKeyAttribute>() is not null);
            PropertyInfo[] columns = m_properties.Where(property => property != key).ToArray();
            string assignments = string.Join(", ", columns.Select((property, index) => $"{property.Name} = {{{index}}}"));

            return m_connection.ExecuteNonQuery($"UPDATE {typeof(T).Name} SET {assignments} WHERE {key.Name} = {{{columns.Length}}}",
                columns.Append(key).Select(property => property.GetValue(record)).ToArray());
        }
    }
}
