using System.Data;
using OrgChart.Core;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// The chart engine's AutoStart under the project's name: the key the chart starts from when none is set.
    /// </summary>
    internal class SPOCAutoStart : AutoStart
    {
        /// <summary>
        /// All arguments are passed to AutoStart unchanged.
        /// </summary>
        internal SPOCAutoStart(string primaryKey, string parentField, DataTable table)
            : base(primaryKey, parentField, table)
        {
        }
    }
}
