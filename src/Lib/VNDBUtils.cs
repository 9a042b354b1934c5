/*
 * SQLite helpers for census data. SQLStatementBuilder collects column-equals-value conditions in
 * order and renders a SELECT in which the i-th condition reads @pi, and CreateCommand binds each
 * value under that same name; VNDataStore.Command applies the same @p0, @p1 scheme to hand-written
 * SQL. VNDataStore.Table runs a command into a DataTable, DBTable asks sqlite_master whether a
 * table exists, and VNDataRow reads columns of a loaded row.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mono.Data.Sqlite;
using MqUtilsNET;

namespace VNDBUtils
{
    /// <summary>A field of a census project: its ID and its name, which is also its column.</summary>
    public class DtsFieldDef
    {
        public enum FieldID { ID = 1 }

        public enum JSONPropertyMapping { User_Input }

        public int ID { get; }
        public string Name { get; }

        public DtsFieldDef(int id, string name)
        {
            ID = id;
            Name = name;
        }
    }

    /// <summary>Builds a SELECT whose values travel as parameters @p0, @p1, ...</summary>
    public class SQLStatementBuilder
    {
        /// <summary>
        /// Insertion order matters: a condition's index is both its parameter name and its binding
        /// position.
        /// </summary>
        readonly List<KeyValuePair<string, object>> _conditions = new List<KeyValuePair<string, object>>();

        public string Table { get; set; }
        public string Columns { get; set; } = "*";
        public string OrderBy { get; set; } = "";
        public int TopN { get; set; }

        /// <summary>
        /// Conditions already added are kept.
        /// </summary>
        public void SelectAll(string table)
        {
            Table = table;
            Columns = "*";
        }

        public void AddEqualCondition(string column, object value) => _conditions.Add(new KeyValuePair<string, object>(column, value));

        /// <summary>
        /// The field's Name serves as the column.
        /// </summary>
        public void AddEqualCondition(DtsFieldDef field, object value) => AddEqualCondition(field.Name, value);

        public override string ToString()
        {
            // Example: conditions (Name, "a") then (Site, 3) on table T give SELECT * FROM [T]
            // WHERE [Name] = @p0 AND [Site] = @p1.
            string[] where = _conditions.Select((c, i) => $"[{c.Key}] = @p{i}").ToArray();
            // Columns and OrderBy go in as written, while the table and condition columns are
            // bracketed; a TopN of 0 or less adds no LIMIT, and TopN 5 adds " LIMIT 5".
            return $"SELECT {Columns} FROM [{Table}]"
                + (where.Length > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                + (OrderBy != "" ? " ORDER BY " + OrderBy : "")
                + (TopN > 0 ? " LIMIT " + TopN : "");
        }

        public SqliteCommand CreateCommand(SqliteConnection connection)
        {
            SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = ToString();
            for (int i = 0; i < _conditions.Count; i++) cmd.Parameters.AddWithValue("@p" + i, _conditions[i].Value);
            return cmd;
        }
    }

    /// <summary>A census data store; main and history data are kept in the same database.</summary>
    public class VNDataStore
    {
        public enum DataStoreType { History }

        public SqliteConnection Connection { get; }

        public VNDataStore(SqliteConnection connection)
        {
            Connection = connection;
        }

        public SqliteCommand Command(string sql, params object[] values)
        {
            SqliteCommand cmd = Connection.CreateCommand();
            cmd.CommandText = sql;
            // The SQL text must name its parameters @p0, @p1, ... in the order of the values.
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd;
        }

        public DataTable Table(SqliteCommand cmd)
        {
            DataTable table = new DataTable();
            // The command is disposed once read, so a command passed here cannot be run again.
            using (cmd)
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                table.Load(reader);
            }
            return table;
        }
    }

    public class DBTable
    {
        readonly VNDataStore _store;
        readonly string _name;

        public DBTable(VNDataStore store, string name)
        {
            _store = store;
            _name = name;
        }

        public bool Exists()
        {
            using (SqliteCommand cmd = _store.Command("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @p0", _name))
            {
                // True when sqlite_master lists a table of exactly this name.
                return cmd.ExecuteScalar().IfNullL() > 0;
            }
        }
    }

    public class VNDataRow
    {
        readonly DataRow _row;

        public VNDataRow(DataRow row)
        {
            _row = row;
        }

        public string Get(string column) => _row[column].IfNull();
        public int GetL(string column) => _row[column].IfNullL();
    }
}
