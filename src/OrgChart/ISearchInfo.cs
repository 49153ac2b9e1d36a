/*
 * Read-only search inputs: link, key and manager values, the SharePoint list, client ids of the
 * chart panel and start node, a JavaScript postback command, and the data source option.
 */
namespace SharePointOrgChart.OrgChart {
    public interface ISearchInfo {
        string LinkField {
            get;
        }

        string PrimaryKey {
            get;
        }

        string ManagerId {
            get;
        }
        string SharePointList {
            get;
        }

        string OrgChartPanelClientID {
            get;
        }

        string OrgChartStartNodeClientID {
            get;
        }

        string JavaScriptPostBackCommand {
            get;
        }

        OrgChart.DataSourceOptions DataSourceType {
            get;
        }
    }
}
