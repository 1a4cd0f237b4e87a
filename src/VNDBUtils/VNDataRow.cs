/*
 * Small helpers for reading rows and laying out dhtmlx grid lists: VNDataRow reads cells as
 * invariant-culture text or ints, VNString escapes grid text, and the layout classes describe a
 * list's columns.
 */
using System;
using System.Data;
using System.Globalization;
using System.Security;

namespace VNDBUtils
{
    /// <summary>
    /// Reads a DataRow's columns as text, or as numbers where NULL and non-numbers read as 0.
    /// </summary>
    public class VNDataRow
    {
        private readonly DataRow _row;

        public VNDataRow(DataRow row)
        {
            _row = row;
        }

        public string Get(string column)
        {
            return Get(_row, column);
        }

        public int GetL(string column)
        {
            return GetL(_row, column);
        }

        public static string Get(DataRow row, string column)
        {
            // A NULL cell gives an empty string.
            return Convert.ToString(row[column], CultureInfo.InvariantCulture);
        }

        public static int GetL(DataRow row, string column)
        {
            // A failed parse leaves 0: "12.5", "" and NULL all give 0, while " 7 " gives 7.
            int.TryParse(Get(row, column), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value);
            return value;
        }
    }

    public static class VNString
    {
        public static string EncodeXMLValueForDataGrid(string value)
        {
            // Escapes the five XML special characters; null gives an empty string.
            return SecurityElement.Escape(value ?? "");
        }
    }

    public class DataListInfo
    {
        public ListLayout Layout { get; } = new ListLayout();
        public bool AddRecordURL { get; set; }
    }

    public class ListLayout
    {
        public System.Collections.Generic.List<ListLayoutColumn> Columns { get; } = new System.Collections.Generic.List<ListLayoutColumn>();
    }

    public class ListLayoutColumn
    {
        public enum AlignEnum
        {
            Left,
            Right,
            Center
        }

        public string Title { get; set; }
        public AlignEnum Align { get; set; }
        /// <summary>
        /// ListController sets this to 100 divided by the column count, e.g. 33 for three columns.
        /// </summary>
        public int Width { get; set; }
        public int FieldID { get; set; }
    }
}
