using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI.WebControls;

namespace OrgChart.Core
{
    /// <summary>An item drawn on the chart: a person's row, its kind and its own template.</summary>
    public class OrgChartItem
    {
        public DataRow DataItem { get; set; }
        public OrganisationItemType ItemType { get; set; }
        public string HtmlTemplate { get; set; }
    }

    public class OrganisationChartItemEventArgs : EventArgs
    {
        public OrganisationChartItemEventArgs(OrgChartItem item)
        {
            Item = item;
        }

        public OrgChartItem Item { get; private set; }
        public DataRow DataItem { get { return Item.DataItem; } }
    }

    public delegate void OrganisationChartItemEventHandler(object sender, OrganisationChartItemEventArgs e);

    /// <summary>Raised by a navigation arrow; CommandArgument holds the key to start from.</summary>
    public delegate bool OrganisationChartNavigationCommandEventHandler(object sender, CommandEventArgs e);

    public class OrgChartException : Exception
    {
        public OrgChartException(string message) : base(message) { }
    }

    /// <summary>Works out where a chart starts: the first row whose manager is empty or not in the table.</summary>
    public class AutoStart
    {
        public AutoStart(string primaryKey, string parentField, DataTable table)
        {
            StartValue = string.Empty;
            DataRow[] rows = table.Select();
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in rows)
                keys.Add(Convert.ToString(row[primaryKey]));

            foreach (DataRow row in rows)
            {
                string manager = Convert.ToString(row[parentField]);
                if (manager.Length == 0 || !keys.Contains(manager))
                {
                    StartValue = row[primaryKey];
                    return;
                }
            }
        }

        public object StartValue { get; protected set; }
    }
}
