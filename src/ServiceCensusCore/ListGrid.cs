using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using MqCenCore;
using VNDBUtils;
using MqUtilsNET;

namespace ServiceCensusCore
{
    /// <summary>
    /// This class creates dhtmlx grids. It is also used to compute the imported values for all imported fields.
    /// </summary>
    public class ListGrid
    {
        private VNProject _project;
        private string _fieldIDCaption;

        // List ID used to pass the record ID of the assets. It is then used for the link.
        const string COL_ID_REC_ID = "RECID";
        // Column ID for the link-url column.
        const string COL_ID_URL_LINK = "LINK";

        public ListGrid(VNProject project)
        {
            _project = project;
            _fieldIDCaption = project.GetIDField().Caption;
        }

        /// <summary>
        /// Returns the data rows for the given DataListInfo
        /// </summary>
        /// <returns>A string with format: code is the ID of fields</returns>
        public string GetXMLList(DataListInfo listInfo)
        {
            string returnValue = "";

            try
            {
                DataTable rs = _project.Records.Get(listInfo);

                try
                {
                    returnValue = GetXMLData(rs, GetColumnsSchema(listInfo), listInfo);
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return returnValue;
        }

        public string GetXMLData(DataTable table, string columnsSchema, DataListInfo listInfo)
        {
            StringBuilder xmlStr = new StringBuilder();
            xmlStr.AppendLine("<rows>");

            if (!string.IsNullOrEmpty(columnsSchema))
            {
                xmlStr.AppendLine(columnsSchema);
            }

            int colIndex;
            int firstAssetTypeID;
            try
            {
                foreach (DataRow row in table.Rows)
                {
                    // The row id comes from the project's ID field caption, which must be one of
                    // the selected columns.
                    int recID = VNDataRow.GetL(row, _fieldIDCaption);
                    firstAssetTypeID = 0;

                    xmlStr.AppendFormat("<row id='{0}'>\n", recID);

                    colIndex = 0;

                    // 1) Add first column with the ID hidden.
                    xmlStr.AppendFormat("<cell>{0}</cell>\n", recID);

                    // 2) Add all the columns as returned by the database.
                    foreach (DataColumn col in row.Table.Columns)
                    {
                        xmlStr.AppendFormat("<cell>{0}</cell>\n", VNString.EncodeXMLValueForDataGrid(VNDataRow.Get(row, col.ColumnName)));

                        // Get the asset type of the first row
                        if (firstAssetTypeID == 0 && _project.TemplateID == VNProject.ProjTemplate.Assets && listInfo.Layout.Columns[colIndex].FieldID == Asset.DtsFields.Asset_Class_ID.ID)
                        {
                            firstAssetTypeID = VNDataRow.GetL(row, col.ColumnName);
                        }
                        colIndex++;
                    }

                    // 3) Add an extra column if specified to have a url over the whole row.
                    if (listInfo.AddRecordURL)
                    {
                        // The link uses the asset class of the row, or 0 when the class column is
                        // absent, zero or the project is not an asset project.
                        xmlStr.AppendFormat("<cell>{0}</cell>\n", WebViewURL.GetBaseURLForDtsRecord(_project, recID, firstAssetTypeID));
                    }

                    xmlStr.AppendLine("</row>");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            xmlStr.AppendLine("</rows>");

            MqEventLog.LogInformation("List created has " + table.Rows.Count + " rows. Table:" + table.TableName,
                                                           MqEventLog.EventLogLevel.VERBOSE);

            return xmlStr.ToString();
        }

        private class SortTypes
        {
            public const string STRING = "str";
            public const string INT = "int";
            public const string DATE = "date";
            public const string NA = "na";
        }

        // Returns the column schema for the given DataListInfo.
        public string GetColumnsSchema(DataListInfo listInfo)
        {
            StringBuilder xmlStr = new StringBuilder();

            try
            {
                xmlStr.AppendLine("<head>");
                xmlStr.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ",
                                       COL_ID_REC_ID, ListLayoutColumn.AlignEnum.Left, 0, SortTypes.INT, COL_ID_REC_ID);

                foreach (ListLayoutColumn col in listInfo.Layout.Columns)
                {
                    xmlStr.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", VNString.EncodeXMLValueForDataGrid(col.Title), 
                                            col.Align, col.Width, GetColumnSort(col), col.FieldID);
                }

                if (listInfo.AddRecordURL)
                {
                    xmlStr.AppendFormat("<column id='{4}' width='{2}' type='ro' align='{1}' sort='{3}'>{0}</column> ", 
                                            COL_ID_URL_LINK, ListLayoutColumn.AlignEnum.Left, 0, SortTypes.STRING, COL_ID_URL_LINK);
                }

                // <settings><colwidth>%</colwidth></settings> - we use % for column widths.
                xmlStr.AppendLine("<settings><colwidth>%</colwidth></settings>");
                xmlStr.AppendLine("</head>");
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return xmlStr.ToString();
        }

        // Finds the sort string for a given column
        private string GetColumnSort(ListLayoutColumn col)
        {
            string retVal = SortTypes.STRING;
            Field fld = _project.Fields.GetField(col.FieldID);

            if (fld != null)
            {
                switch(fld.DataType)
                {
                    case DataType.LONG:
                    case DataType.DECIMAL:
                    case DataType.BOOL:
                        retVal = SortTypes.INT;
                        break;

                    case DataType.DATETIME:
                    case DataType.DATE:
                    case DataType.TIME:
                        retVal = SortTypes.DATE;
                        break;

                    default:
                        break;
                }
            }
            return retVal;
        }
    }
}
