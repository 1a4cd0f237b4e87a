/*
 * A project is the DataTable named Project plus its template number inside the shared VNDatabase;
 * the constructor makes sure it has the ID column. FieldCollection adds and finds its columns,
 * RecordCollection reads rows, numbers new ones and hands values to DtsRecord.Update, and
 * ToStoredValue converts each incoming value to what its column stores. Changes lock
 * Database.Data, the same object VNDatabase.Save locks while it writes the file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace VNDBUtils
{
    /// <summary>
    /// A project: one table of the census data, one column a field.
    /// </summary>
    public class VNProject
    {
        public enum ProjTemplate
        {
            ConfigurationItems = 1,
            Users = 2,
            Assets = 3
        }

        public const string ID_FIELD_NAME = "ID";
        public const string NULL_VALUE = "<mqnull>";

        internal readonly VNDatabase Database;
        internal readonly DataTable Table;

        public ProjTemplate TemplateID { get; }
        public FieldCollection Fields { get; }
        public RecordCollection Records { get; }
        public QueryCollection Queries { get; } = new QueryCollection();

        public VNProject(VNDatabase database, ProjTemplate template)
        {
            Database = database;
            TemplateID = template;
            // For example Assets reads or creates the table Project3; a new table starts with no
            // columns.
            Table = database.GetTable("Project" + (int)template);
            Fields = new FieldCollection(this);
            Records = new RecordCollection(this);
            // Add leaves an existing ID column alone, so a project read from the file is not
            // changed.
            Fields.Add(FieldDefinition.RecordID);
        }

        public Field GetIDField()
        {
            return Fields.GetField(ID_FIELD_NAME, false);
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection();
        }

        /// <summary>
        /// Converts a value given for a field to what its column stores; "&lt;mqnull&gt;", null and
        /// an empty non-text value store NULL. A choice field takes the choice's ID or its name.
        /// </summary>
        internal object ToStoredValue(Field field, object value, bool addNewChoices)
        {
            string text = value as string;

            // The null checks come first, so the marker string stores NULL even in a text field.
            if (value == null || value is DBNull || text == NULL_VALUE)
            {
                return DBNull.Value;
            }

            if (field.Column.DataType == typeof(string))
            {
                return value.ToString();
            }

            // Only non-text fields reach this, so an empty string stores NULL for numbers, dates
            // and choices but stays empty in text fields.
            if (text != null && text.Length == 0)
            {
                return DBNull.Value;
            }

            // Only a non-numeric string is looked up as a choice name; a numeric one such as "42"
            // falls through and is stored as that ID without checking that the choice exists.
            if (field.DataType == DataType.CHOICE && text != null && !int.TryParse(text, out int unused))
            {
                int choiceID = field.ChoiceValues.GetID(text);

                if (choiceID == 0 && addNewChoices)
                {
                    choiceID = field.ChoiceValues.AddChoiceToDB(text);
                }

                // A name that matches no choice, with addNewChoices off, stores NULL.
                return choiceID == 0 ? (object)DBNull.Value : choiceID;
            }

            // Other values go through Convert.ChangeType with the invariant culture, e.g. "3.5"
            // for a DECIMAL field stores 3.5; a value that does not convert throws.
            return Convert.ChangeType(value, field.Column.DataType, CultureInfo.InvariantCulture);
        }
    }

    public class FieldCollection
    {
        private readonly VNProject _project;

        internal FieldCollection(VNProject project)
        {
            _project = project;
        }

        public Field GetField(FieldDefinition definition)
        {
            // Looks up by name only; the definition's ID is not compared.
            return GetField(definition.Name, false);
        }

        public Field GetField(int id)
        {
            // Compares the ID stored in each column's properties; a column without one counts as
            // 0.
            DataColumn column = _project.Table.Columns.Cast<DataColumn>()
                .FirstOrDefault(c => Convert.ToInt32(c.ExtendedProperties[Field.ID_PROPERTY]) == id);

            return column == null ? null : new Field(_project, column);
        }

        /// <summary>
        /// Finds a field by its name or, when searchCaptions is set, by its caption too.
        /// </summary>
        public Field GetField(string name, bool searchCaptions)
        {
            DataColumn column = _project.Table.Columns[name];

            if (column == null && searchCaptions)
            {
                // Caption matching ignores case and takes the first match; no match of either kind
                // gives null.
                column = _project.Table.Columns.Cast<DataColumn>()
                    .FirstOrDefault(c => string.Equals(c.Caption, name, StringComparison.OrdinalIgnoreCase));
            }

            return column == null ? null : new Field(_project, column);
        }

        public string ConvertToChoiceName(FieldDefinition definition, int choiceID)
        {
            // Needs a choice field, since ChoiceValues is null for any other type.
            return GetField(definition).ChoiceValues.GetName(choiceID);
        }

        /// <summary>
        /// Adds the field's column when the project does not have it yet.
        /// </summary>
        public bool Add(FieldDefinition definition)
        {
            lock (_project.Database.Data)
            {
                // An existing column is kept as it is, even if the definition's caption or type
                // differ.
                if (_project.Table.Columns.Contains(definition.Name))
                {
                    return false;
                }

                DataColumn column = _project.Table.Columns.Add(definition.Name, Field.StoredType(definition.DataType));
                column.Caption = definition.Caption;
                column.ExtendedProperties[Field.ID_PROPERTY] = definition.ID.ToString();
                column.ExtendedProperties[Field.TYPE_PROPERTY] = definition.DataType.ToString();
                return true;
            }
        }
    }

    public class RecordCollection
    {
        private readonly VNProject _project;

        internal RecordCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// All records with exactly the layout's columns, in order, each named by its field's caption.
        /// </summary>
        public DataTable Get(DataListInfo listInfo)
        {
            // Fields are found by the layout's FieldID; since result columns are named by caption,
            // two fields with the same caption cannot share a layout.
            List<Field> fields = listInfo.Layout.Columns.Select(c => _project.Fields.GetField(c.FieldID)).ToList();
            DataTable result = new DataTable(_project.Table.TableName);

            foreach (Field field in fields)
            {
                result.Columns.Add(field.Caption, field.Column.DataType);
            }

            // An empty filter takes every row, sorted by ID.
            foreach (DataRow row in _project.Table.Select("", VNProject.ID_FIELD_NAME))
            {
                result.Rows.Add(fields.Select(f => row[f.Column]).ToArray());
            }

            return result;
        }

        /// <summary>
        /// At most maxRecords records that meet the condition, with the named columns.
        /// </summary>
        public DataTable Get(SQLStatementBuilder condition, int maxRecords, params string[] columns)
        {
            DataView view = new DataView(_project.Table, condition.ToRowFilter(), VNProject.ID_FIELD_NAME, DataViewRowState.CurrentRows);
            DataTable result = view.ToTable(false, columns);

            // Trims from the end after sorting by ID, e.g. 10 matches with maxRecords 3 keep the
            // three lowest IDs.
            while (result.Rows.Count > maxRecords)
            {
                result.Rows.RemoveAt(maxRecords);
            }

            return result;
        }

        public DtsRecord GetRecord(int id)
        {
            DataRow row = _project.Table.Select("[" + VNProject.ID_FIELD_NAME + "] = " + id).FirstOrDefault();
            return row == null ? null : new DtsRecord(_project, row);
        }

        public int[] GetIDs(SQLStatementBuilder condition)
        {
            return _project.Table.Select(condition.ToRowFilter(), VNProject.ID_FIELD_NAME)
                                 .Select(r => (int)r[VNProject.ID_FIELD_NAME]).ToArray();
        }

        /// <summary>
        /// Adds a record with the given values (new choices are added) and returns its ID.
        /// </summary>
        public int Add(FieldValueCollection values)
        {
            DataRow row;

            lock (_project.Database.Data)
            {
                // MAX over an empty table is DBNull, so the first record gets ID 1; otherwise a
                // highest ID of 41, for example, gives 42. Taking the ID and adding the row under
                // one lock keeps two adds from getting the same ID.
                object maxID = _project.Table.Compute("MAX(" + VNProject.ID_FIELD_NAME + ")", "");
                row = _project.Table.NewRow();
                row[VNProject.ID_FIELD_NAME] = maxID is DBNull ? 1 : (int)maxID + 1;
                _project.Table.Rows.Add(row);
            }

            DtsRecord record = new DtsRecord(_project, row);
            // Values are stored after the row is in the table, through the overload that adds new
            // choices and saves the file.
            record.Update(values);
            return record.ID;
        }
    }

    public class QueryCollection
    {
        private readonly Dictionary<VNQuery.DefaultQueries, VNQuery> _queries = new Dictionary<VNQuery.DefaultQueries, VNQuery>();

        public void Add(VNQuery.DefaultQueries id, SQLStatementBuilder condition)
        {
            _queries[id] = new VNQuery(condition);
        }

        public VNQuery Get(VNQuery.DefaultQueries id)
        {
            // A query never added gives null; Add replaces an existing one.
            return _queries.TryGetValue(id, out VNQuery query) ? query : null;
        }
    }
}
