/*
 * Read-only panel inputs: key column and value, manager and assistant values, the SharePoint list
 * and the data source option.
 */
namespace SharePointOrgChart.OrgChart {
    public interface IPanelInfo {
        string PrimaryKeyValue {
            get;
        }
        string PrimaryKey {
            get;
        }
        string ManagerId {
            get;
        }
        string IsAssistant {
            get;
        }
        string SharePointList {
            get;
        }
        OrgChart.DataSourceOptions DataSource {
            get;
        }
    }
}
