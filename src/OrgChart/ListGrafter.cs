/*
 * Merges the rows of a second SharePoint list into the org chart's DataTable. Column names from
 * that list are XML-decoded, missing ones are added as string columns, and each merged row is
 * flagged in a boolean marker column. Each merged row takes its manager value from a chosen field,
 * and its primary key is either copied or generated as a new GUID. Any failure is rethrown as an
 * OrgChartException naming the list.
 */
using System;
using System.Data;
using System.Xml;
using OrgChart.Core;
using SharePointOrgChart.Common;

namespace SharePointOrgChart.OrgChart
{
    public class ListGrafter
    {
        /// <summary>
        /// Set to true on merged rows; rows already in the table get DBNull when the column is
        /// first added.
        /// </summary>
        public const string GraftColumn = "FromGraftedList";
        private string listName;
        private OrgChart _spoc;
        
        public ListGrafter(string ListName, OrgChart SPOC) {
            listName = ListName;
            _spoc = SPOC;
        }

        /// <summary>
        /// Changes and returns the same table it was given. It returns the table unchanged when no
        /// list name is set or the table is null, and ManagerField falls back to the chart's
        /// ManagerId when it is not set.
        /// </summary>
        internal DataTable Graft(System.Data.DataTable dataTable, string ManagerField)
        {
            try
            {

                if (StringUtils.NotSet(listName) || dataTable == null)
                    return dataTable;

                var managerFieldName = StringUtils.IsSet(ManagerField) ? ManagerField : _spoc.ManagerId;
                SharePointListHelper _helper = new SharePointListHelper();
                DataTable graftedTable = _helper.GetDataTable(listName, true, _spoc.ShowItemLinkText);

                // Add any columns that are missing from the original table
               
                    foreach (DataColumn dataColumn in graftedTable.Columns)
                    {
                        // Names are decoded in the source table itself, for example "_x0020_"
                        // becomes a space, so the lookups by name below match in both tables.
                        dataColumn.ColumnName = XmlConvert.DecodeName(dataColumn.ColumnName); 
                        if (!dataTable.Columns.Contains(dataColumn.ColumnName))
                        {
                            dataTable.Columns.Add(dataColumn.ColumnName, typeof(string));
                        }
                    }

                    if (!dataTable.Columns.Contains(GraftColumn))
                    {
                        dataTable.Columns.Add(GraftColumn, typeof(bool));
                    }

                    // add rows to orgchart table from grafted table
                    foreach (DataRow dataRow in graftedTable.Rows)
                    {
                        // The row is added before its values are set; columns that are read-only
                        // in the target table are left empty.
                        DataRow newRow = dataTable.NewRow();
                        dataTable.Rows.Add(newRow);
                        foreach (DataColumn dataColumn in graftedTable.Columns)
                        {
                            if (dataTable.Columns[dataColumn.ColumnName].ReadOnly)
                            {
                                    // skip read only (calculated) columns
                                continue;
                            }
                            // Each value is copied as a string, and DBNull becomes an empty
                            // string.
                            newRow[dataColumn.ColumnName] = Convert.ToString(dataRow[dataColumn.ColumnName]);
                        }
                        // make sure manager is set
                        newRow[_spoc.ManagerId] = Convert.ToString(dataRow[managerFieldName]);
                        // make sure primary key is set
                        if (dataRow.Table.Columns.Contains(_spoc.PrimaryKey) && Common.StringUtils.IsSet(Convert.ToString(dataRow[_spoc.PrimaryKey]))) {
                            // The key is copied only when the source list has that column and the
                            // value is non-empty; otherwise a random GUID makes sure every merged
                            // row has a key.
                            newRow[_spoc.PrimaryKey] = Convert.ToString(dataRow[_spoc.PrimaryKey]);
                        }
                        else
                        {
                            newRow[_spoc.PrimaryKey] = Guid.NewGuid().ToString();
                        }
                        newRow[GraftColumn] = true;
                    }

                return dataTable;
            }
            catch(Exception exc) {
                // The message is joined with an HTML line break, and the original exception is not
                // attached as the inner exception.
                throw new OrgChartException("Unable to attach list " + listName + "</br>" + exc.Message);
            }
        }
    }

}
