/*
 * Maps each subclass T to the SQLite table of the same name, whose columns are T's writable
 * properties. Rows are read by reflection and written with INSERT OR REPLACE. Every call opens a
 * new connection and first runs the embedded schema script. A where string's {n} placeholders
 * become @pn parameters, bound to args by position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using ValviVik.ATR.BOL.Properties;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// A row of the table named as T in the SQLite file of the DatabaseFile setting; the columns
    /// are T's settable properties. In a where string, {0}, {1}… stand for the values passed.
    /// </summary>
    public abstract class Table<T> where T : Table<T>, new()
    {
        private static readonly PropertyInfo[] Columns = typeof(T).GetProperties().Where(p => p.CanWrite).ToArray();

        private readonly string _key;

        protected Table(string key)
        {
            _key = key;
        }

        public static T Get(object key)
        {
            // A throwaway T is created only to read the key column name that the subclass
            // constructor passes in.
            return GetFirst(new T()._key + " = {0}", "", key);
        }

        public static T GetFirst(string where, string orderBy, params object[] args)
        {
            return GetList(where, orderBy, args).FirstOrDefault();
        }

        public static List<T> GetList(string where, string orderBy, params object[] args)
        {
            var sql = "SELECT * FROM " + typeof(T).Name;
            if (!string.IsNullOrEmpty(where))
                sql += " WHERE " + Regex.Replace(where, @"\{(\d+)\}", "@p$1");
            if (!string.IsNullOrEmpty(orderBy))
                sql += " ORDER BY " + orderBy;
            var list = new List<T>();
            using (var connection = Open())
            using (var reader = Command(connection, sql, args).ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new T();
                    foreach (var column in Columns)
                    {
                        var value = reader[column.Name];
                        // A NULL column leaves the property at its default. Nullable<> is
                        // unwrapped because ChangeType cannot target it directly.
                        if (value != DBNull.Value)
                            column.SetValue(row, Convert.ChangeType(value, Nullable.GetUnderlyingType(column.PropertyType) ?? column.PropertyType, CultureInfo.InvariantCulture));
                    }
                    list.Add(row);
                }
            }
            return list;
        }

        public static T Create()
        {
            return new T();
        }

        /// <summary>
        /// Inserts or replaces the row; a zero integer key gets the next one from SQLite.
        /// </summary>
        public T Save()
        {
            var key = typeof(T).GetProperty(_key);
            // Only an integer key equal to 0 is bound as NULL so that SQLite assigns it. A string
            // key such as a crib bin never matches, so it is written as given.
            var values = Columns.Select(c => c == key && 0.Equals(c.GetValue(this)) ? null : c.GetValue(this)).ToArray();
            var sql = string.Format("INSERT OR REPLACE INTO {0} ({1}) VALUES ({2})", typeof(T).Name,
                string.Join(", ", Columns.Select(c => c.Name)), string.Join(", ", Columns.Select((c, i) => "@p" + i)));
            using (var connection = Open())
            {
                Command(connection, sql, values).ExecuteNonQuery();
                // The object's key is still 0, because only the bound value was replaced.
                // last_insert_rowid belongs to a connection, so it must run on this same one.
                if (0.Equals(key.GetValue(this)))
                    key.SetValue(this, Convert.ToInt32(Command(connection, "SELECT last_insert_rowid()").ExecuteScalar()));
            }
            // Returns a fresh copy read back from the database, not this instance.
            return Get(key.GetValue(this));
        }

        private static SqliteConnection Open()
        {
            var connection = new SqliteConnection("Data Source=" + Settings.Default.DatabaseFile);
            connection.Open();
            // The script runs on every Open, so it must be able to run again against an existing
            // file.
            using (var schema = new StreamReader(typeof(T).Assembly.GetManifestResourceStream("CCHandling.Data.Schema.sql")))
                Command(connection, schema.ReadToEnd()).ExecuteNonQuery();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, params object[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            return command;
        }
    }
}
