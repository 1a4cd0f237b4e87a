using System;
using System.Data;
using System.IO;

namespace VNDBUtils
{
    /// <summary>
    /// The census data: a DataSet kept in one XML file (with its schema), read when opened and
    /// written after each change.
    /// </summary>
    public class VNDatabase
    {
        private readonly string _path;

        public DataSet Data { get; } = new DataSet("Census");

        public VNDatabase(string path)
        {
            _path = path;

            if (File.Exists(path))
            {
                Data.ReadXml(path, XmlReadMode.ReadSchema);
            }
        }

        /// <summary>
        /// Returns the table, creating it with the given columns when it is missing.
        /// </summary>
        public DataTable GetTable(string name, params DataColumn[] columns)
        {
            lock (Data)
            {
                DataTable table = Data.Tables[name];

                if (table == null)
                {
                    table = Data.Tables.Add(name);
                    table.Columns.AddRange(columns);
                }

                return table;
            }
        }

        public void Save()
        {
            lock (Data)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                Data.WriteXml(_path, XmlWriteMode.WriteSchema);
            }
        }
    }
}
