/*
 * Opens a SQL Server connection with ConnectionString, runs Query and adds one StartItem per row,
 * in the order the reader returns them. Each item takes the TextField and ValueField columns
 * converted to strings. The using blocks close the reader, command and connection even when a step
 * throws, and any such exception passes out of PopulateList to its caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SharePointOrgChart.DorneRelStartPart.Core.Models {
    /// <summary>
    /// Start items read from a SQL Server query: the text and value of each row.
    /// </summary>
    internal class DatabaseStartModel : IStartPartModel {
        public string ConnectionString { get; set; }
        public string Query { get; set; }
        public string TextField { get; set; }
        public string ValueField { get; set; }

        public void PopulateList(List<StartItem> _itemsList) {
            using (SqlConnection conn = new SqlConnection(ConnectionString)) {
                conn.Open();
                using (SqlCommand command = new SqlCommand(Query, conn))
                using (SqlDataReader reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        // Convert.ToString turns a DBNull column into an empty string, so a null
                        // cell gives an empty text or value.
                        _itemsList.Add(new StartItem() { Text = Convert.ToString(reader[TextField]), Value = Convert.ToString(reader[ValueField]) });
                    }
                }
            }
        }
    }
}
