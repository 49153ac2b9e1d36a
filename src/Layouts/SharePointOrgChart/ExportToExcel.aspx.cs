/*
 * Sends the org chart as a downloadable CSV file, chosen by the KEY request parameter, with its
 * columns taken from FIELDS. Page_Load checks the key and stores it in _Key, and only then calls
 * exportToExcel, which needs that field to be set before it builds the CsvExport.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using SharePointOrgChart.OrgChart;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using SharePointOrgChart.Common;
using SharePointOrgChart.UserProfileIntegration;

namespace SharePointOrgChart.Layouts.SharePointOrgChart
{
    public class ExportToExcel : LayoutsPageBase
    {
        /// <summary>
        /// Holds the KEY value between Page_Load and exportToExcel, and stays empty until Page_Load
        /// assigns it.
        /// </summary>
        private string _Key = string.Empty;

        private void exportToExcel()
        {
            Response.Clear();
            Response.Buffer = true;
            Response.ContentType = "text/csv";
            // The attachment disposition makes browsers download the result as OrgChart.csv
            // instead of showing it.
            Response.AddHeader("Content-Disposition", "attachment;filename=OrgChart.csv");
            CsvExport csv = new CsvExport(_Key);
            string fields = Request["FIELDS"];
            csv.LoadData(fields);
            csv.Export(Response);
            Response.Flush();
            // SuppressContent and CompleteRequest keep the page's own markup out of the downloaded
            // file.
            Response.SuppressContent = true;
            System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();

        }
        protected void Page_Load(object sender, EventArgs e)
        {           
            try
            {
                //Should have been checked for in the Page Launcher - just being Safe!
                _Key = Request["KEY"];
                if (_Key.NotSet())
                {
                    Response.Write("The Key cannot be found!");
                }
                else
                {
                    exportToExcel();
                }
            }
            catch (Exception ex)
            {
                // Clearing drops any partly written CSV, so the client sees only the error
                // message.
                Response.Clear();
                Response.Write(ex.Message);
                System.Web.HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
        }
    }
}
