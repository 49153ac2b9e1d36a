/*
 * Runs a bound chart through the hosted ASP.NET page cycle to check CSV export, printing and the
 * row connection. AspNetHost.Run takes a page-setup method and an optional query string, and
 * returns what the page puts in Output. DrawnChart adds the chart at Init, binds it at
 * LoadComplete from ChartEngineTests.People, then hides it. Each scenario then hooks
 * PreRenderComplete to run a menu controller's OnPreRender by reflection and write the results to
 * Output. The export test then asks for the CSV page with AspNetHost.Instance.Request, using the
 * key in the link.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// Export to Excel, print and the row connection of a drawn chart. OrgChart.OnPreRender stops at InEditMode under
    /// Mono (see NOTES.md): the chart runs its own databindOrgChart and its menu controllers' OnPreRender.
    /// </summary>
    public class ExportAndConnectionTests
    {

        /// <summary>The chart "oc" titled People, drawn from the engine tests' people after the page loads.</summary>
        private static Chart DrawnChart(HostPage page, Action<Chart> settings)
        {
            // Set inside the setup method so the context exists in the domain where the page runs.
            SPContext.Current = new SPContext(new SPSite("http://localhost").RootWeb);
            Chart chart = new Chart { ID = "oc", Title = "People", QuickStartConfiguration = Chart.QuickConfigEnum.Done };
            settings(chart);
            // Added during Init so the chart takes part in the rest of the page's life cycle.
            page.Init += delegate { page.PartsHolder.Controls.Add(chart); };
            page.LoadComplete += delegate
            {
                // Child controls must exist before OrgChartComponent can be given a data source.
                Call(chart, "EnsureChildControls");
                chart.OrgChartComponent.DataSource = ChartEngineTests.People();
                Call(chart, "databindOrgChart");
                // An invisible control gets no PreRender call, so hiding it after binding keeps
                // the chart's own OnPreRender from running.
                chart.Visible = false;
            };
            return chart;
        }

        static void Export(HostPage page)
        {
            // The optional "fields" query key becomes ColumnsToExport; with no key it is null.
            Chart chart = DrawnChart(page, c => { c.ShowExportToExcel = true; c.ColumnsToExport = page.Request["fields"]; });
            page.PreRenderComplete += delegate
            {
                // The optional "name" key overwrites the first row's Name before export, so a
                // multi-line value can be tested.
                if (page.Request["name"] != null)
                    chart.OrgChartComponent.DataTable.Rows[0]["Name"] = page.Request["name"];
                object export = Get(chart, "_ExportController");
                export.GetType().GetMethod("OnPreRender").Invoke(export, null);
                WebPartVerbCollection verbs = (WebPartVerbCollection)typeof(Chart).GetProperty("Verbs").GetValue(chart, null);
                // The link and the first verb's click handler are joined with "|" for the test to
                // split.
                page.Output = ((HtmlAnchor)Get(export, "_link")).HRef + "|" + verbs[0].ClientClickHandler;
            };
        }

        [Fact]
        public void ExportsTheDrawnChartAsCsv()
        {
            string[] menu = AspNetHost.Run(Export).Split('|');
            string link = menu[0];
            // The export key is the chart's ID followed by "_CSV".
            Assert.Equal("/_layouts/SharePointOrgChart/ExportToExcel.aspx?KEY=oc_CSV", link);
            Assert.Equal("window.location.href='" + link + "'", menu[1]);
            // The link's path without its leading slash and its query are passed separately to
            // fetch the CSV the export stored.
            string[] csv = AspNetHost.Instance.Request(link.Substring(1, link.IndexOf('?') - 1), link.Substring(link.IndexOf('?') + 1), null).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Every CSV line ends with a comma after its last field.
            Assert.Equal("UniqueId,ManagerId,Name,IsAssistant,ExcludeFromSmartDraw,ExtendVertical,", csv[0]);
            Assert.Equal("3,1,Dev,False,False,0,", csv[3]);
            Assert.Equal(9, csv.Length);

            link = AspNetHost.Run(Export, "fields=Name,UniqueId").Split('|')[0];
            // The FIELDS value comes from the "fields" key and is URL-encoded, so its comma
            // appears as %2c.
            Assert.EndsWith("?KEY=oc_CSV&FIELDS=Name%2cUniqueId", link);
            csv = AspNetHost.Instance.Request("_layouts/SharePointOrgChart/ExportToExcel.aspx", "KEY=oc_CSV&FIELDS=Name,UniqueId", null).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "Name,UniqueId,", "Ann,1,", "Pam,2," }, new[] { csv[0], csv[1], csv[2] });

            // No KEY at all and a KEY with nothing stored under it give two different messages.
            Assert.Equal("The Key cannot be found!", AspNetHost.Instance.Request("_layouts/SharePointOrgChart/ExportToExcel.aspx", null, null));
            Assert.Equal("Could not retrieve: gone_CSV", AspNetHost.Instance.Request("_layouts/SharePointOrgChart/ExportToExcel.aspx", "KEY=gone_CSV", null));

            // a value over two lines stays one quoted field
            AspNetHost.Run(Export, "name=" + Uri.EscapeDataString("Ann\nLee"));
            // The header line ends with the platform newline, while the quoted field keeps its own
            // bare "\n" inside.
            Assert.StartsWith("Name," + Environment.NewLine + "\"Ann\nLee\",", AspNetHost.Instance.Request("_layouts/SharePointOrgChart/ExportToExcel.aspx", "KEY=oc_CSV&FIELDS=Name", null));
        }

        static void Print(HostPage page)
        {
            Chart chart = DrawnChart(page, c => c.ShowPrintLink = true);
            page.PreRenderComplete += delegate
            {
                object print = Get(chart, "_PrintController");
                print.GetType().GetMethod("OnPreRender").Invoke(print, null);
                // The onclick script and DisplayTitle are joined with "|" so the test can build
                // the expected script from whatever title the host gives.
                page.Output = ((HtmlAnchor)Get(print, "_link")).Attributes["onclick"] + "|" + chart.DisplayTitle;
            };
        }

        [Fact]
        public void PrintIconPrintsTheChartUnderItsTitle()
        {
            // Mono's WebPart.DisplayTitle does not give the Title ("Untitled"): the call carries whatever DisplayTitle is
            string[] print = AspNetHost.Run(Print).Split('|');
            // The print call names the chart's inner component by its client ID
            // "oc_DataBoundOrganisationChart1".
            Assert.Equal("javascript:spocpf('oc_DataBoundOrganisationChart1','" + print[1] + "');return false;", print[0]);
        }

        /// <summary>A list web part's row, as a row provider hands it on (columns named by their XML-encoded titles).</summary>
        public class RowProvider : IWebPartRow
        {
            private readonly DataRowView _row;

            public RowProvider(string column, string value)
            {
                // A one-column, one-row table whose single view row stands for the provider's
                // current row.
                DataTable table = new DataTable();
                table.Columns.Add(column);
                table.Rows.Add(value);
                _row = table.DefaultView[0];
            }

            /// <summary>
            /// Its properties are the row's columns, named as given, for example "Job_x0020_Title".
            /// </summary>
            public PropertyDescriptorCollection Schema { get { return TypeDescriptor.GetProperties(_row); } }
            /// <summary>
            /// The row is handed over at once, inside the call.
            /// </summary>
            public void GetRowData(RowCallback callback) { callback(_row); }
        }

        static void RowConnection(HostPage page)
        {
            // Debug mode fills _debugInformation. The "field" query key names the provider column
            // the start value is read from.
            Chart chart = DrawnChart(page, c => { c.DebugMode = true; c.RowProviderConnectionField = page.Request["field"]; });
            // as the web part manager joins the list's row provider to the chart's row consumer
            chart.SetRowConnectionInterface(new RowProvider("Job_x0020_Title", "3"));
            page.PreRenderComplete += delegate
            {
                // The start value and the debug text are joined with "|"; the start value is empty
                // when no column matched.
                page.Output = chart.OrgChartComponent.StartValue + "|" + Get(chart, "_debugInformation");
            };
        }

        [Fact]
        public void RowProviderValueBecomesTheStartValue()
        {
            // "Job+Title" decodes to "Job Title", which matches the provider column
            // "Job_x0020_Title", so its value "3" becomes the start value.
            Assert.StartsWith("3|Got Start Value <b>[3]</b> From Data Row Connection", AspNetHost.Run(RowConnection, "field=Job+Title"));

            string missing = AspNetHost.Run(RowConnection);
            // With no field given, the message names Person, and the valid fields are listed by
            // their decoded titles.
            Assert.StartsWith("|Tried to set start point from Data Row Connection.  But provider list does not contain field <b>Person</b><br/>Valid fields are : Job Title <hr/>", missing);
        }
    }
}
