/*
 * Models a census project and the metadata around it, all read from the session's SQLite store
 * through the project's Store property. A project owns four collections: fields, saved queries,
 * list layouts and records. Each collection keeps a reference back to the project and reaches the
 * database only when used. Field definitions are read from tblFields on the first use of Items and
 * then cached. Choice, query and layout lookups go to the database on every call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Mono.Data.Sqlite;
using MqUtilsNET;
using VNDBUtils;

namespace MqCenCore
{
    /// <summary>A census project: its records are the rows of its table, with a column per field.</summary>
    public class VNProject
    {
        /// <summary>Assets, Resources and AssetsTemp all name the one asset project template.</summary>
        public enum ProjTemplate { Assets = 1, Resources = Assets, AssetsTemp = Assets, Users = 2, CK_PreStruct_ConfigurationItems = 3 }

        public int ID { get; }
        public string Name { get; }
        public ProjTemplate TemplateID { get; }
        public string TableName { get; }
        /// <summary>
        /// Each collection below is built in the constructor and reads through Session.Store, so
        /// the session must have an open store before any of them is used.
        /// </summary>
        public MqCensusSessionCore Session { get; }
        public RecordCollection Records { get; }
        public FieldCollection Fields { get; }
        public QueryCollection Queries { get; }
        public ListLayoutCollection ListLayouts { get; }

        public VNProject(MqCensusSessionCore session, int id, string name, ProjTemplate template, string tableName)
        {
            Session = session;
            ID = id;
            Name = name;
            TemplateID = template;
            TableName = tableName;
            Fields = new FieldCollection(this);
            Records = new RecordCollection(this);
            Queries = new QueryCollection(this);
            ListLayouts = new ListLayoutCollection(this);
        }

        /// <summary>
        /// Read through Session on every access. After CloseSession sets the session's store to
        /// null, project data calls fail instead of using a closed connection.
        /// </summary>
        internal VNDataStore Store => Session.Store;

        public void Open() { }

        public void Close() { }

        /// <summary>
        /// Every data store type gives back the same session store.
        /// </summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType type) => Store;

        public DataSet ExecuteQuery(SQLStatementBuilder query)
        {
            DataSet ds = new DataSet();
            // Runs the built command on the session connection and wraps the one resulting table
            // in a new DataSet, so callers read ds.Tables[0].
            ds.Tables.Add(Store.Table(query.CreateCommand(Store.Connection)));
            return ds;
        }

        /// <summary>
        /// Starts an empty value set for this project, to be filled and then passed to
        /// Records.Create or Records.Update.
        /// </summary>
        public FieldValueCollection FieldValuesToSave() => new FieldValueCollection(this);
    }

    /// <summary>
    /// A field's definition as read from one tblFields row; the setters are internal, so only this
    /// assembly fills it.
    /// </summary>
    public class Field
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>The name of the choice list whose IDs the field holds; empty for a plain field.</summary>
        public string ChoiceList { get; internal set; }
        /// <summary>
        /// Built for every field, even a plain one; it queries only when one of its lookups is
        /// called.
        /// </summary>
        public ChoiceTable ChoiceValues { get; internal set; }
        /// <summary>
        /// Only an empty ChoiceList makes a plain field; any other value, including null, counts as
        /// naming a choice list.
        /// </summary>
        public bool IsChoice => ChoiceList != "";
    }

    public class FieldCollection
    {
        readonly VNProject _project;
        /// <summary>
        /// Null until Items is first read; after that it holds the cached list.
        /// </summary>
        List<Field> _fields;

        public FieldCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Loads the project's fields ordered by ID on first use and caches them. The cache is
        /// never reset, so this collection keeps seeing the fields as they were at that first read.
        /// </summary>
        public List<Field> Items => _fields ?? (_fields = _project.Store.Table(_project.Store.Command("SELECT * FROM tblFields WHERE ProjectID = @p0 ORDER BY ID", _project.ID)).Rows
            .Cast<DataRow>().Select(r => new VNDataRow(r))
            .Select(r => new Field { ID = r.GetL("ID"), Name = r.Get("Name"), ChoiceList = r.Get("ChoiceList"), ChoiceValues = new ChoiceTable(_project.Store, r.Get("ChoiceList")) }).ToList());

        /// <summary>
        /// Linear search over the cached list; null when no field has the ID.
        /// </summary>
        public Field GetField(int id) => Items.FirstOrDefault(f => f.ID == id);
        public Field GetField(DtsFieldDef def) => GetField(def.ID);
        /// <summary>
        /// With ignoreCase, "Name" and "NAME" match the same field; if several fields match, the
        /// one with the lowest ID wins.
        /// </summary>
        public Field GetField(string name, bool ignoreCase) => Items.FirstOrDefault(f => string.Equals(f.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        /// <summary>A field given by its ID or its name.</summary>
        public Field Find(string idOrName) => idOrName.IsNumeric() ? GetField(idOrName.IfNullL()) : GetField(idOrName.Trim(), true);

        /// <summary>The ID of the choice with that name, or -5555 when there is none.</summary>
        public int ConvertToChoiceID(DtsFieldDef def, string name) => GetField(def)?.ChoiceValues.GetID(name) ?? -5555;

        /// <summary>
        /// Empty text when the definition matches no field of the project.
        /// </summary>
        public string ConvertToChoiceName(DtsFieldDef def, int id) => GetField(def)?.ChoiceValues.GetName(id) ?? "";
    }

    /// <summary>The values of a choice list (tblChoices); several fields may share one list.</summary>
    public class ChoiceTable
    {
        readonly VNDataStore _store;
        /// <summary>
        /// The list name, which is the key shared by every field that uses this choice list.
        /// </summary>
        readonly string _list;

        public ChoiceTable(VNDataStore store, string list)
        {
            _store = store;
            _list = list;
        }

        public int GetID(string name)
        {
            // Looks up the trimmed name case-insensitively through SQLite's NOCASE collation,
            // which folds only ASCII letters. A null name is searched as empty, so " Red " finds
            // the row named "red".
            using (SqliteCommand cmd = _store.Command("SELECT ID FROM tblChoices WHERE List = @p0 AND Name = @p1 COLLATE NOCASE", _list, (name ?? "").Trim()))
            {
                object id = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, which gives the not-found value.
                return id == null ? -5555 : id.IfNullL();
            }
        }

        public string GetName(int id)
        {
            using (SqliteCommand cmd = _store.Command("SELECT Name FROM tblChoices WHERE List = @p0 AND ID = @p1", _list, id))
            {
                // IfNull turns a missing row, and so a null result, into empty text.
                return cmd.ExecuteScalar().IfNull();
            }
        }

        public bool ValueExists(string name) => GetID(name) != -5555;

        public int AddChoiceToDB(string name)
        {
            // Nothing here checks whether the name already exists; ValueExists answers that
            // separately. last_insert_rowid on the same command gives the new row's ID.
            using (SqliteCommand cmd = _store.Command("INSERT INTO tblChoices (List, Name) VALUES (@p0, @p1); SELECT last_insert_rowid();", _list, name))
            {
                return cmd.ExecuteScalar().IfNullL();
            }
        }
    }

    /// <summary>Saved queries (tblQueries): the records whose field equals a value, or all when no field is given.</summary>
    public class QueryCollection
    {
        readonly VNProject _project;

        public QueryCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Returns the raw tblQueries row, or null if there is none. The ProjectID condition means
        /// a query ID that belongs to another project is not found.
        /// </summary>
        public DataRow Get(int id) => _project.Store.Table(_project.Store.Command("SELECT * FROM tblQueries WHERE ProjectID = @p0 AND ID = @p1", _project.ID, id)).Rows.Cast<DataRow>().FirstOrDefault();

        /// <summary>
        /// Runs the same select as Get, so it is true only for a query of this project.
        /// </summary>
        public bool Exists(int id) => Get(id) != null;
    }

    public class ListLayout
    {
        /// <summary>
        /// The raw comma-separated text, parsed again on each GetFieldIDs call.
        /// </summary>
        readonly string _fieldIDs;

        public ListLayout(string fieldIDs)
        {
            _fieldIDs = fieldIDs;
        }

        /// <summary>
        /// IfNullL trims each entry and turns blank or non-numeric entries into 0, which the filter
        /// drops along with negatives. For example, "3, x,,0,7" gives [3, 7]. Order and duplicates
        /// are kept.
        /// </summary>
        public int[] GetFieldIDs() => _fieldIDs.Split(',').Select(id => id.IfNullL()).Where(id => id > 0).ToArray();
    }

    /// <summary>Saved list layouts (tblListLayouts): the comma-separated IDs of the fields a list shows.</summary>
    public class ListLayoutCollection
    {
        readonly VNProject _project;

        public ListLayoutCollection(VNProject project)
        {
            _project = project;
        }

        public ListLayout Get(int id)
        {
            using (SqliteCommand cmd = _project.Store.Command("SELECT FieldIDs FROM tblListLayouts WHERE ProjectID = @p0 AND ID = @p1", _project.ID, id))
            {
                object ids = cmd.ExecuteScalar();
                // Null when no layout row exists. A NULL FieldIDs column comes back as DBNull,
                // which IfNull makes empty, so that layout's GetFieldIDs is empty.
                return ids == null ? null : new ListLayout(ids.IfNull());
            }
        }
    }
}
