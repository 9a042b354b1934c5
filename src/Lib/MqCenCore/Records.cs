/*
 * Reads and writes a project's records in the project's own table, which has one column per field
 * named after the field and ID as the row key. RecordCollection builds its SQL from the project's
 * field definitions. Create inserts an empty row and then calls Update, while Update and Delete
 * take comma-separated ID lists. GetJSON combines a saved query, a list layout and a sort field
 * into a JSON list. DtsRecord keeps a snapshot of one row's values by field ID and can turn choice
 * IDs back into names. FieldValueCollection carries the values to save, one per field, and can be
 * parsed from "ID=value" text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mono.Data.Sqlite;
using MqUtilsNET;
using Newtonsoft.Json;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>
    /// Holds only the alias enum that DataListInfo and GetJSON use.
    /// </summary>
    public class MqQueryEngine
    {
        /// <summary>How the columns of a JSON list are named.</summary>
        public enum FieldAliasTemplateEnum { FieldName = 0, FieldID = 1 }
    }

    /// <summary>What a list shows: a saved query's records, the fields of a list layout, sorted by a field.</summary>
    public class DataListInfo
    {
        public VNProject Project { get; }
        public int QueryID { get; }
        public int LayoutID { get; }
        public int SortID { get; }
        /// <summary>
        /// Defaults to FieldName, the enum's zero value.
        /// </summary>
        public MqQueryEngine.FieldAliasTemplateEnum FieldColumnsTemplate { get; set; }
        /// <summary>
        /// Copied into the query builder by GetJSON; 0 unless set.
        /// </summary>
        public int TopN { get; set; }

        public DataListInfo(VNProject project, int queryID, int layoutID, int sortID)
        {
            Project = project;
            QueryID = queryID;
            LayoutID = layoutID;
            SortID = sortID;
        }
    }

    public class RecordCollection
    {
        readonly VNProject _project;

        public RecordCollection(VNProject project)
        {
            _project = project;
        }

        VNDataStore Store => _project.Store;

        public DtsRecord GetRecord(int id)
        {
            // The table name is written into the SQL text inside brackets, while the ID is passed
            // as @p0. Returns null when no row has the ID.
            DataRow row = Store.Table(Store.Command($"SELECT * FROM [{_project.TableName}] WHERE ID = @p0", id)).Rows.Cast<DataRow>().FirstOrDefault();
            return row == null ? null : new DtsRecord(_project, row);
        }

        /// <summary>The first record (lowest ID) in which any of the fields holds the key.</summary>
        public DtsRecord FindFirstWithAnyKey(string key, params int[] fieldIDs)
        {
            // Field IDs with no matching field are dropped. Each remaining field becomes a test
            // against the same key, so fields named UserName and Email give "[UserName] = @p0 OR
            // [Email] = @p0".
            string[] columns = fieldIDs.Select(id => _project.Fields.GetField(id)).Where(f => f != null).Select(f => $"[{f.Name}] = @p0").ToArray();
            // With no known field there is nothing to search, so no query runs.
            if (columns.Length == 0) return null;
            // A null key is searched as empty. ORDER BY ID LIMIT 1 picks the lowest matching ID,
            // which GetRecord then loads with a second query.
            object id = Store.Command($"SELECT ID FROM [{_project.TableName}] WHERE {string.Join(" OR ", columns)} ORDER BY ID LIMIT 1", key ?? "").ExecuteScalar();
            return id == null ? null : GetRecord(id.IfNullL());
        }

        /// <summary>
        /// Sets the table and column list on the builder that was passed in, so the caller's
        /// builder is changed. Column names are bracketed: ("ID", "Name") gives "[ID], [Name]".
        /// </summary>
        public DataTable Get(SQLStatementBuilder query, params string[] columns)
        {
            query.Table = _project.TableName;
            query.Columns = string.Join(", ", columns.Select(c => $"[{c}]"));
            return Store.Table(query.CreateCommand(Store.Connection));
        }

        /// <summary>
        /// Selects only the ID column and parses each value with IfNullL.
        /// </summary>
        public int[] GetIDs(SQLStatementBuilder query) => Get(query, "ID").Rows.Cast<DataRow>().Select(r => r[0].IfNullL()).ToArray();

        /// <summary>Adds a record with these values; its new ID.</summary>
        public int Create(FieldValueCollection values)
        {
            // DEFAULT VALUES creates the row with every column at its default; last_insert_rowid
            // in the same command gives its ID.
            using (SqliteCommand cmd = Store.Command($"INSERT INTO [{_project.TableName}] DEFAULT VALUES; SELECT last_insert_rowid();"))
            {
                int id = cmd.ExecuteScalar().IfNullL();
                // Values are written by a separate UPDATE. If no value names a known field, Update
                // writes nothing and the row stays at its defaults.
                Update(id.ToString(), values);
                return id;
            }
        }

        /// <summary>Saves the values into each record of a comma-separated ID list; the number of records changed.</summary>
        public int Update(string recordIDs, FieldValueCollection values)
        {
            // The value for the ID field constant is never written, and values for fields the
            // project lacks are dropped.
            List<FieldValue> items = values.Where(v => v.FieldID != (int)DtsFieldDef.FieldID.ID && _project.Fields.GetField(v.FieldID) != null).ToList();
            if (items.Count == 0) return 0;
            // Placeholders are numbered by position, so two values give "[A] = @p0, [B] = @p1",
            // with the record ID taking @p2.
            string set = string.Join(", ", items.Select((v, i) => $"[{_project.Fields.GetField(v.FieldID).Name}] = @p{i}"));
            int count = 0;
            // ParseIDs skips blank, non-numeric, zero, negative and repeated IDs, so "4,4,x,7"
            // updates records 4 and 7.
            foreach (int id in ParseIDs(recordIDs))
            {
                // The argument order matches the placeholders: each value as converted by
                // StoredValue, then the record ID last.
                using (SqliteCommand cmd = Store.Command($"UPDATE [{_project.TableName}] SET {set} WHERE ID = @p{items.Count}", items.Select(v => (object)StoredValue(v)).Append(id).ToArray()))
                {
                    // Adds the rows this UPDATE reports, which is 0 for an ID that has no row.
                    count += cmd.ExecuteNonQuery();
                }
            }
            return count;
        }

        /// <summary>
        /// Uses the same ID parsing as Update, runs one DELETE per ID and returns the total number
        /// of rows removed.
        /// </summary>
        public int Delete(string recordIDs)
        {
            int count = 0;
            foreach (int id in ParseIDs(recordIDs))
            {
                count += Store.Command($"DELETE FROM [{_project.TableName}] WHERE ID = @p0", id).ExecuteNonQuery();
            }
            return count;
        }

        /// <summary>The records of the list as a JSON array of objects, one property per field; choices by name.</summary>
        public string GetJSON(DataListInfo info)
        {
            // A missing saved query gives null; no condition is then added, so every record is
            // listed.
            DataRow saved = _project.Queries.Get(info.QueryID);
            SQLStatementBuilder query = new SQLStatementBuilder { TopN = info.TopN };
            // Only a saved query with a non-empty FieldName filters the list, by equality on that
            // column.
            if (saved != null && saved["FieldName"].IfNull() != "") query.AddEqualCondition(saved["FieldName"].IfNull(), saved["Value"].IfNull());
            // A missing layout, where Get returns null, falls back to every project field. Layout
            // IDs with no field are dropped, and the layout's order is kept.
            List<Field> fields = (_project.ListLayouts.Get(info.LayoutID)?.GetFieldIDs().Select(id => _project.Fields.GetField(id)).Where(f => f != null) ?? _project.Fields.Items).ToList();
            // An unknown SortID sorts by the field returned for the ID field constant; the chosen
            // field's name is bracketed for ORDER BY.
            query.OrderBy = $"[{(_project.Fields.GetField(info.SortID) ?? _project.Fields.GetField((int)DtsFieldDef.FieldID.ID)).Name}]";
            // Only IDs are selected here; each record is then loaded whole by GetRecord, one query
            // per row.
            DataTable table = Get(query, "ID");
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            foreach (DataRow row in table.Rows)
            {
                DtsRecord rec = GetRecord(row[0].IfNullL());
                // Choice fields are given by name, so each non-empty choice value costs one more
                // query.
                rec.GetChoiceFieldValueAsID = false;
                // Keys are field names, or field IDs as text such as "12", depending on
                // FieldColumnsTemplate.
                list.Add(fields.ToDictionary(f => info.FieldColumnsTemplate == MqQueryEngine.FieldAliasTemplateEnum.FieldID ? f.ID.ToString() : f.Name, f => rec.GetFieldValue(f)));
            }
            // An empty result serializes as "[]".
            return JsonConvert.SerializeObject(list);
        }

        /// <summary>What a column holds: a choice field's choice ID when the value names a choice.</summary>
        string StoredValue(FieldValue value)
        {
            // Update passes only values whose field it has already found, so the field is known to
            // exist here.
            Field field = _project.Fields.GetField(value.FieldID);
            // A name such as "Red" is stored as its choice ID, for example "3". A numeric value is
            // taken to be an ID already and stored as given, as is a name that is not in the list.
            if (field.IsChoice && !value.Value.IsNumeric() && field.ChoiceValues.ValueExists(value.Value)) return field.ChoiceValues.GetID(value.Value).ToString();
            return value.Value;
        }

        /// <summary>
        /// A null list reads as empty. IfNullL trims each entry, so " 5" counts as 5, and Distinct
        /// keeps the first-seen order.
        /// </summary>
        static IEnumerable<int> ParseIDs(string recordIDs) => (recordIDs ?? "").Split(',').Select(id => id.IfNullL()).Where(id => id > 0).Distinct();
    }

    /// <summary>One census record, with its values keyed by field ID.</summary>
    public class DtsRecord
    {
        /// <summary>
        /// Holds only the fields whose names are columns of the row; any other field is absent and
        /// reads as empty.
        /// </summary>
        readonly Dictionary<int, string> _values = new Dictionary<int, string>();

        public VNProject Project { get; }
        public int ID { get; }
        /// <summary>When false, choice fields give their choice names rather than their IDs.</summary>
        public bool GetChoiceFieldValueAsID { get; set; } = true;

        public DtsRecord(VNProject project, DataRow row)
        {
            Project = project;
            foreach (Field f in project.Fields.Items)
            {
                // Values are copied as text keyed by field ID, with database NULL becoming empty.
                if (row.Table.Columns.Contains(f.Name)) _values[f.ID] = row[f.Name].IfNull();
            }
            // ID is read from the row directly rather than through a field, so the row must have
            // an ID column.
            ID = row["ID"].IfNullL();
        }

        public string GetFieldValue(Field field)
        {
            // A null field, or a field absent from the row, gives empty text.
            if (field == null || !_values.TryGetValue(field.ID, out string value)) return "";
            // A choice value is turned into its name only when GetChoiceFieldValueAsID is false
            // and the value is not empty. A stored "3" then gives the name of choice 3 in the
            // field's list, or empty text if the list lacks it.
            return field.IsChoice && !GetChoiceFieldValueAsID && value != "" ? field.ChoiceValues.GetName(value.IfNullL()) : value;
        }

        /// <summary>
        /// Resolves the definition to a field by its ID, then applies the same choice rule as
        /// GetFieldValue.
        /// </summary>
        public string GetFieldValueS(DtsFieldDef def) => GetFieldValue(Project.Fields.GetField(def));

        /// <summary>
        /// Reads the raw stored text by the definition's ID with no choice lookup; an absent or
        /// non-numeric value gives 0.
        /// </summary>
        public int GetFieldValueL(DtsFieldDef def) => _values.TryGetValue(def.ID, out string value) ? value.IfNullL() : 0;

        /// <summary>
        /// Field IDs the project lacks are skipped. Choice values follow GetChoiceFieldValueAsID as
        /// it is at the time of the call.
        /// </summary>
        public FieldValueCollection GetFieldValues(int[] fieldIDs)
        {
            FieldValueCollection values = new FieldValueCollection(Project);
            foreach (int id in fieldIDs)
            {
                Field field = Project.Fields.GetField(id);
                if (field != null) values.Add(id, GetFieldValue(field));
            }
            return values;
        }

        public FieldValueCollection FieldValuesToSave() => new FieldValueCollection(Project);

        /// <summary>
        /// True only when the record's row still existed and at least one known field was given.
        /// </summary>
        public bool Update(FieldValueCollection values) => Project.Records.Update(ID.ToString(), values) > 0;
    }

    public class FieldValue
    {
        public int FieldID { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// 0 for empty or non-numeric text.
        /// </summary>
        public int ValueL => Value.IfNullL();
    }

    /// <summary>Field values of one project; their string form is "ID=value;ID=value".</summary>
    public class FieldValueCollection : IEnumerable<FieldValue>
    {
        readonly VNProject _project;
        /// <summary>
        /// Holds at most one item per field ID, ordered by when each field was last set.
        /// </summary>
        readonly List<FieldValue> _items = new List<FieldValue>();

        public FieldValueCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>Sets a field's value; a later value replaces an earlier one.</summary>
        public void Add(int fieldID, string value)
        {
            // Removing first keeps field IDs unique; a replaced value moves to the end of the
            // list.
            Remove(fieldID);
            // A null value is stored as empty.
            _items.Add(new FieldValue { FieldID = fieldID, Value = value ?? "" });
        }

        /// <summary>
        /// A DateTime is written with the "yyyy-MM-dd HH:mm:ss" pattern; any other value goes
        /// through IfNull, so null gives empty.
        /// </summary>
        public void Add(DtsFieldDef def, object value) => Add(def.ID, value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : value.IfNull());

        /// <summary>Values keyed by field ID or field name; unknown fields are left out.</summary>
        public void Add(IDictionary<string, string> values)
        {
            // A null dictionary adds nothing.
            foreach (KeyValuePair<string, string> pair in values ?? new Dictionary<string, string>())
            {
                // Find treats a numeric key as a field ID and any other key as a trimmed,
                // case-insensitive name.
                Field field = _project.Fields.Find(pair.Key);
                if (field != null) Add(field.ID, pair.Value);
            }
        }

        /// <summary>Loads "ID=value" items separated by the delimiter; empty items are skipped.</summary>
        public void Load(string text, char delimiter) => Add((text ?? "").Split(delimiter).Where(item => item.Contains("="))
            .Select(item => new KeyValuePair<string, string>(item.Substring(0, item.IndexOf('=')), item.Substring(item.IndexOf('=') + 1)))
            .GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value));

        public bool Exists(int fieldID, out int index)
        {
            // The index is the position in insertion order, or -1 when the field is absent.
            index = _items.FindIndex(v => v.FieldID == fieldID);
            return index >= 0;
        }

        /// <summary>
        /// Removes every item for the field and does nothing when there is none.
        /// </summary>
        public void Remove(int fieldID) => _items.RemoveAll(v => v.FieldID == fieldID);

        /// <summary>
        /// Returns the stored item itself, so changing its Value changes the collection.
        /// </summary>
        public FieldValue Get(DtsFieldDef def) => _items.FirstOrDefault(v => v.FieldID == def.ID);

        public string GetValueS(DtsFieldDef def) => Get(def)?.Value ?? "";

        /// <summary>
        /// Fields 2 and 7 set to "A" and "B" give "2=A;7=B".
        /// </summary>
        public string ToStringIDs() => string.Join(";", _items.Select(v => v.FieldID + "=" + v.Value));

        /// <summary>
        /// Keys are field names, or the ID as text for a field the project lacks.
        /// </summary>
        public object ToJSON(DtsFieldDef.JSONPropertyMapping mapping) => _items.ToDictionary(v => _project.Fields.GetField(v.FieldID)?.Name ?? v.FieldID.ToString(), v => v.Value);

        public IEnumerator<FieldValue> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
