/*
 * Wraps one DataColumn of a project table as a field: its ID and data type are kept as strings in
 * the column's ExtendedProperties and parsed on every read. ChoiceTable keeps the choices of every
 * choice field of every project in one shared Choices table, picking out one field's rows by
 * project table name and field name on each call.
 */
using System;
using System.Data;
using System.Linq;

namespace VNDBUtils
{
    public class Field
    {
        internal const string ID_PROPERTY = "FieldID";
        internal const string TYPE_PROPERTY = "DataType";

        private readonly VNProject _project;

        internal DataColumn Column { get; }

        internal Field(VNProject project, DataColumn column)
        {
            _project = project;
            Column = column;
        }

        public string Name
        {
            get { return Column.ColumnName; }
        }

        public int ID
        {
            // A column without the ID property reads as 0, since Convert.ToInt32 turns null into
            // 0.
            get { return Convert.ToInt32(Column.ExtendedProperties[ID_PROPERTY]); }
        }

        public string Caption
        {
            get { return Column.Caption; }
        }

        public DataType DataType
        {
            get { return (DataType)Enum.Parse(typeof(DataType), (string)Column.ExtendedProperties[TYPE_PROPERTY]); }
        }

        public ChoiceTable ChoiceValues
        {
            // Each read builds a new ChoiceTable over the same shared table; other types give
            // null.
            get { return DataType == DataType.CHOICE ? new ChoiceTable(_project, Name) : null; }
        }

        internal static Type StoredType(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.TEXT:
                    return typeof(string);
                case DataType.DECIMAL:
                    return typeof(decimal);
                case DataType.DATETIME:
                case DataType.DATE:
                case DataType.TIME:
                    return typeof(DateTime);
                default:
                    // LONG, BOOL and CHOICE all store an int, so a choice cell holds the choice's
                    // ID.
                    return typeof(int);
            }
        }
    }

    /// <summary>
    /// The choices of one choice field, kept in the Choices table by ID and name.
    /// </summary>
    public class ChoiceTable
    {
        private readonly VNProject _project;
        private readonly string _fieldName;
        private readonly DataTable _choices;

        internal ChoiceTable(VNProject project, string fieldName)
        {
            _project = project;
            _fieldName = fieldName;
            _choices = project.Database.GetTable("Choices",
                new DataColumn("Project", typeof(string)), new DataColumn("Field", typeof(string)),
                new DataColumn("ID", typeof(int)), new DataColumn("Name", typeof(string)));
        }

        private DataRow[] Rows()
        {
            lock (_project.Database.Data)
            {
                return _choices.Rows.Cast<DataRow>()
                    .Where(r => (string)r["Project"] == _project.Table.TableName && (string)r["Field"] == _fieldName).ToArray();
            }
        }

        public bool ValueExists(string name)
        {
            return GetID(name) != 0;
        }

        /// <summary>
        /// The choice's ID, or 0 when there is no choice of that name.
        /// </summary>
        public int GetID(string name)
        {
            DataRow row = Rows().FirstOrDefault(r => string.Equals((string)r["Name"], name, StringComparison.OrdinalIgnoreCase));
            // Returning 0 for not found works because IDs given by AddChoiceToDB start at 1.
            return row == null ? 0 : (int)row["ID"];
        }

        public string GetName(int id)
        {
            DataRow row = Rows().FirstOrDefault(r => (int)r["ID"] == id);
            // An unknown ID gives an empty name.
            return row == null ? "" : (string)row["Name"];
        }

        public int AddChoiceToDB(string name)
        {
            int id;

            lock (_project.Database.Data)
            {
                // The new ID is one more than this field's highest, e.g. choices 1, 2 and 5 give
                // 6, and no choices give 1; the name is not checked for duplicates here. Rows
                // takes the same lock again, which a Monitor allows.
                id = Rows().Select(r => (int)r["ID"]).DefaultIfEmpty(0).Max() + 1;
                _choices.Rows.Add(_project.Table.TableName, _fieldName, id, name);
            }

            _project.Database.Save();
            return id;
        }
    }
}
