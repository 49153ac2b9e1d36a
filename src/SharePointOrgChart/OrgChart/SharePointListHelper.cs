using System;
using System.Data;
using System.Web.UI.WebControls;

namespace SharePointOrgChart.OrgChart
{
    /// <summary>
    /// Reads a SharePoint list into a DataTable for the chart, the panel and the search.
    /// </summary>
    public class SharePointListHelper
    {
        public enum PersonLinkOptions
        {
            UpdatePanel,
            Email,
            MySite,
            Nothing
        }

        public string DefaultPhoto { get; set; }
        public string ClassId { get; set; }
        public string JavaScriptPostBackCommand { get; set; }
        public string PrimaryKey { get; set; }
        public string ManagerId { get; set; }
        public string LinkField { get; set; }
        public PersonLinkOptions PersonLink { get; set; }
        public string GlobalError { get; set; }
        public bool IncludeIDColumn { get; set; }
        public string CAMLQuery { get; set; }
        public string DebugModeCAMLQuery { get; set; }
        public bool ListContainstPersonType { get; private set; }

        public DataTable GetDataTable(string listNameOrUrl, bool resolveLookups, string itemLinkText)
        {
            throw new NotImplementedException();
        }

        public void PopulateViews(string listNameOrUrl, DropDownList viewSelector)
        {
            throw new NotImplementedException();
        }

        public static string ResolveListName(string listNameOrUrl)
        {
            throw new NotImplementedException();
        }
    }
}
