using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace VNDBUtils
{
    /// <summary>
    /// One record of a project.
    /// </summary>
    public class DtsRecord
    {
        private readonly VNProject _project;
        private readonly DataRow _row;

        internal DtsRecord(VNProject project, DataRow row)
        {
            _project = project;
            _row = row;
        }

        public int ID
        {
            get { return (int)_row[VNProject.ID_FIELD_NAME]; }
        }

        public object GetFieldValue(Field field)
        {
            object value = _row[field.Name];
            return value is DBNull ? null : value;
        }

        public string GetFieldValueS(FieldDefinition definition)
        {
            return Convert.ToString(GetFieldValue(_project.Fields.GetField(definition)), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The field's value as a number; NULL reads as 0.
        /// </summary>
        public int GetFieldValueL(FieldDefinition definition)
        {
            return Convert.ToInt32(GetFieldValue(_project.Fields.GetField(definition)) ?? 0, CultureInfo.InvariantCulture);
        }

        public YesNo.Values GetFieldValueYN(FieldDefinition definition)
        {
            return (YesNo.Values)GetFieldValueL(definition);
        }

        public bool InQuery(VNQuery query)
        {
            return _project.Table.Select(query.Condition.ToRowFilter()).Contains(_row);
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection();
        }

        public void Update(FieldValueCollection values)
        {
            Update(values, true);
        }

        /// <summary>
        /// Stores the values and saves the data. A choice field given a name that is not one of its
        /// choices gets that choice added when addNewChoices is set; else it stores NULL.
        /// </summary>
        public void Update(FieldValueCollection values, bool addNewChoices)
        {
            foreach (KeyValuePair<string, object> value in values)
            {
                Field field = _project.Fields.GetField(value.Key, false);
                object stored = _project.ToStoredValue(field, value.Value, addNewChoices);

                lock (_project.Database.Data)
                {
                    _row[field.Name] = stored;
                }
            }

            _project.Database.Save();
        }
    }

    /// <summary>
    /// Values to save, one per field: adding a field again replaces its value.
    /// </summary>
    public class FieldValueCollection : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Add(FieldDefinition definition, object value)
        {
            _values[definition.Name] = value;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A condition on a project's records, joined with AND; it becomes a DataView row filter.
    /// </summary>
    public class SQLStatementBuilder
    {
        private readonly List<string> _conditions = new List<string>();

        public void AddEqualCondition(FieldDefinition definition, object value)
        {
            string literal = value is string text
                ? "'" + text.Replace("'", "''") + "'"
                : Convert.ToString(value, CultureInfo.InvariantCulture);

            _conditions.Add("[" + definition.Name + "] = " + literal);
        }

        public void AddCondition_IsNotNull(FieldDefinition definition)
        {
            _conditions.Add("[" + definition.Name + "] IS NOT NULL");
        }

        public string ToRowFilter()
        {
            return string.Join(" AND ", _conditions);
        }
    }

    public class VNQuery
    {
        public enum DefaultQueries
        {
            GoogleAssets
        }

        public SQLStatementBuilder Condition { get; }

        public VNQuery(SQLStatementBuilder condition)
        {
            Condition = condition;
        }
    }
}
