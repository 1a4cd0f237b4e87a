using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VNDBUtils
{
    public enum DataType
    {
        TEXT,
        LONG,
        DECIMAL,
        BOOL,
        DATETIME,
        DATE,
        TIME,
        CHOICE
    }

    public static class YesNo
    {
        /// <summary>
        /// NotSet is what an empty BOOL field reads as: neither Yes nor No.
        /// </summary>
        public enum Values
        {
            NotSet = 0,
            Yes = 1,
            No = 2
        }
    }

    /// <summary>
    /// The definition of a project field in code: the DtsFields classes hold one for each field.
    /// </summary>
    public class FieldDefinition
    {
        /// <summary>
        /// The ID field that every project has.
        /// </summary>
        public static readonly FieldDefinition RecordID = new FieldDefinition(1, VNProject.ID_FIELD_NAME, "ID", DataType.LONG);

        public int ID { get; }
        public string Name { get; }
        public string Caption { get; }
        public DataType DataType { get; }

        public FieldDefinition(int id, string name, string caption, DataType dataType)
        {
            ID = id;
            Name = name;
            Caption = caption;
            DataType = dataType;
        }

        /// <summary>
        /// The definitions declared as static fields of a DtsFields class.
        /// </summary>
        public static IEnumerable<FieldDefinition> All(Type dtsFields)
        {
            return dtsFields.GetFields(BindingFlags.Public | BindingFlags.Static)
                            .Select(f => f.GetValue(null)).OfType<FieldDefinition>();
        }
    }
}
