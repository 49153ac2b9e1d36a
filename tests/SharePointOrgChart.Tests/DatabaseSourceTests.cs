/*
 * Exercises the chart, panel and search web parts against a database server process that is
 * started once per test class. SqlServerReplacement launches it with dotnet on a free loopback
 * port, over a temporary copy of the SQL data files; xUnit hands that one instance to
 * DatabaseSourceTests and disposes of it after the class's tests. Each case method gets a page
 * from AspNetHost, reads the port and queries from the request, adds its parts at Init and
 * connects them to the chart at LoadComplete. At PreRenderComplete it writes the parts' HTML to
 * page.Output, where the tests look for expected text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using SharePointOrgChart.Common;
using SharePointOrgChart.OrgChart.OrgChartPanel;
using SharePointOrgChart.OrgChart.OrgChartSearch;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// Starts the SQL Server replacement (stubs/SqlServer, built with the solution) with dotnet on a free port of
    /// 127.0.0.1, over a folder holding the SQL files of data/SqlServer, and stops it after the tests.
    /// </summary>
    public class SqlServerReplacement : IDisposable
    {
        private readonly Process _server;
        /// <summary>
        /// Per-run temporary folder of SQL files the server reads; Dispose deletes it.
        /// </summary>
        private readonly string _folder;

        public SqlServerReplacement()
        {
            string output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            DirectoryInfo root = new DirectoryInfo(output);
            while (!Directory.Exists(Path.Combine(root.FullName, "stubs/SqlServer"))) root = root.Parent;
            // The name of the output folder's parent is reused under the server's bin, so the
            // server is taken from the build folder that matches the tests' own.
            string program = Path.Combine(root.FullName, "stubs/SqlServer/bin", new DirectoryInfo(output).Parent.Name, "net10.0/SqlServer.dll");

            // A GUID in the name keeps each fixture's files apart from those of other runs.
            _folder = Path.Combine(Path.GetTempPath(), "orgchart-sql-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            foreach (string sql in Directory.GetFiles(Path.Combine(output, "data/SqlServer"), "*.sql"))
                File.Copy(sql, Path.Combine(_folder, Path.GetFileName(sql)));

            Port = FreePort();
            // The quoted DLL path, the port and the quoted folder are the server's three
            // arguments; output is redirected so the check below can tell whether the server
            // started.
            _server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\"", program, Port, _folder))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Blocks until the server writes its first line; null means its output ended first,
            // and whatever it wrote to standard error goes into the exception.
            if (_server.StandardOutput.ReadLine() == null)
                throw new InvalidOperationException("The SQL Server replacement did not start: " + _server.StandardError.ReadToEnd());
        }

        public int Port { get; private set; }

        /// <summary>A port of 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port; the listener is stopped at once so the
            // port can be handed on to the server.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waiting for the process to exit before deleting gives it time to release the
            // folder's files.
            _server.Kill();
            _server.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one SqlServerReplacement for all tests here and pass it to
    /// each test instance's constructor.
    /// </summary>
    public class DatabaseSourceTests : IClassFixture<SqlServerReplacement>
    {
        private readonly SqlServerReplacement _sql;

        public DatabaseSourceTests(SqlServerReplacement sql)
        {
            _sql = sql;
        }

        private static string ConnectionString(int port)
        {
            // A Connect Timeout of 5 seconds bounds how long a connection to a port with no server
            // is tried.
            return "Server=127.0.0.1," + port + ";Database=orgchart;User Id=sa;Password=sa;Connect Timeout=5";
        }

        /// <summary>
        /// The chart as SharePoint adds it, reading the query of the request's "chart" value from the server on its
        /// "port". OrgChart.OnPreRender stops at InEditMode under Mono and a web part cannot render itself there,
        /// so the chart is hidden once the connections are made (LoadComplete): its parts before that point ran.
        /// </summary>
        private static Chart AddChart(HostPage page)
        {
            SPContext.Current = new SPContext(new SPSite("http://localhost").RootWeb);
            // Port and chart query come from the request, so one case method serves every test;
            // with no 'chart' value the whole People table is read.
            Chart chart = new Chart
            {
                ID = "Chart",
                DataSourceType = Chart.DataSourceOptions.Database,
                QuickStartConfiguration = Chart.QuickConfigEnum.Done,
                PrimaryKey = "Person",
                ManagerId = "Manager",
                DatabaseConnectionString = ConnectionString(int.Parse(page.Request["port"])),
                DatabaseQuery = page.Request["chart"] ?? "select * from People"
            };
            page.Init += delegate { page.PartsHolder.Controls.Add(chart); };
            page.LoadComplete += delegate { chart.Visible = false; };
            return chart;
        }

        private static string Text(Control control)
        {
            // Joins the HTML of each child control, without the control's own tag.
            return string.Concat(control.Controls.Cast<Control>().Select(HostPage.Html));
        }

        private static void PanelCase(HostPage page)
        {
            Chart chart = AddChart(page);
            // The panel's query and display fields (empty when none are given) come from the
            // request, caching is off, and it shares the chart's connection string.
            OrgChartPanel panel = new OrgChartPanel { ID = "Panel", EnableCaching = false, DatabaseConnectionString = chart.DatabaseConnectionString, DatabaseQuery = page.Request["query"], DisplayFields = page.Request["fields"] ?? "" };
            // The 'noconnection' request value clears the connection string so that the panel's
            // message about the missing setting can be checked.
            if (page.Request["noconnection"] != null) panel.DatabaseConnectionString = null;
            page.Init += delegate { page.PartsHolder.Controls.Add(panel); };
            // The panel is connected at LoadComplete, the same point at which AddChart hides the
            // chart.
            page.LoadComplete += delegate { panel.SetPanelConnectionInterface(chart); };
            page.PreRenderComplete += delegate { page.Output = Text(panel); };
        }

        /// <summary>Posts the page back as a click on a person of the chart does: the chart's hidden key field set.</summary>
        private string Panel(string query, string selectedKey, string more = "")
        {
            // %24 is the encoded '$' of the hidden field's unique name; 'more' is appended to the
            // request values as raw text, so it must start with '&'.
            return AspNetHost.PostBack(PanelCase, "", "__EVENTTARGET=Chart&__EVENTARGUMENT=SPOC&Chart%24Chart_OrgChartPanelPrimaryKeyValue=" + selectedKey,
                "port=" + _sql.Port + "&query=" + Uri.EscapeDataString(query) + more);
        }

        [Fact]
        public void PanelShowsThePersonSelectedInTheChartThroughItsQuery()
        {
            // The panel puts the selected key E2 in place of {0}, so only Bob's row is read and
            // Ann's is not.
            string html = Panel("select Person_Name, Job_Title, Email from People where Person = '{0}'", "E2");
            Assert.Contains("<strong>Name:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Bob Smith</td>", html);
            Assert.Contains("Chief Technician", html);
            Assert.DoesNotContain("Ann", html);

            // every row of the query, its values as text
            html = Panel("select Person_Name || ' & <1>' as Person_Name from People where Manager = '{0}'", "E1", "&fields=Person_Name");
            // Both rows under E1 are shown, and the added ' & <1>' comes out HTML-encoded, as does
            // Di's apostrophe.
            Assert.Contains(">Bob Smith &amp; &lt;1&gt;</td>", html);
            Assert.Contains(">Di O&#39;Neil &amp; &lt;1&gt;</td>", html);

            // the server's error reaches the panel
            Assert.Contains("no such column: Nobody", Panel("select Nobody from People where Person = '{0}'", "E2"));

            // the panel says what to set
            Assert.Contains("Set <b>Database Query</b> property", AspNetHost.Run(PanelCase, "port=" + _sql.Port));
            // With a query set but the connection string cleared, the panel asks for the
            // connection string instead.
            Assert.Contains("Set <b>Database Connection String</b> property", Panel("select * from People", "E2", "&noconnection=1"));
        }

        /// <summary>
        /// The chart's database path. OnPreRender makes sure of the child controls (CreateChildControls builds the
        /// SqlDataSource), then createOrgChart -> fetchOrgChartData stops at InEditMode under Mono: the case makes
        /// only createOrgChart's assignments of the key and manager fields and runs databindOrgChart by reflection.
        /// </summary>
        private static void ChartCase(HostPage page)
        {
            Chart chart = AddChart(page);
            // Exclusion rules come from the request's 'exclude' value, which is null when it is
            // absent.
            chart.DataFilterExclusionRules = page.Request["exclude"];

            // the second list: a vacancy under E2
            SPWeb web = SPContext.Current.Web;
            // Lists.Add returns the new list's id, which is then used to fetch the list.
            SPList vacancies = web.Lists[web.Lists.Add("Vacancies", "", SPListTemplateType.GenericList)];
            // The ReportsTo field is also added to the list's default view.
            vacancies.DefaultView.ViewFields.Add(vacancies.Fields.Add("ReportsTo", SPFieldType.Text, false));
            SPListItem vacancy = vacancies.Items.Add();
            vacancy["Title"] = "Vacant";
            vacancy["ReportsTo"] = "E2";
            vacancy.Update();
            chart.SecondListUrl = "Vacancies";
            // The vacancy's ReportsTo value E2 is what places it under Bob Smith in the drawn
            // chart.
            chart.SecondListJoinField = "ReportsTo";
            page.PreRenderComplete += delegate
            {
                Call(chart, "EnsureChildControls");
                chart.OrgChartComponent.PrimaryKey = chart.PrimaryKey;
                chart.OrgChartComponent.ParentField = chart.ManagerId;
                // A failed bind, such as one from a query missing the key or manager column,
                // leaves its message as the output.
                try
                {
                    Call(chart, "databindOrgChart");
                    // Query rows carry Person_Name and the vacancy carries Title, so each item
                    // prints as its name, then '<', then its manager's key.
                    page.Output = string.Join(",", chart.OrgChartComponent.ChartItems.Select(item => item.DataItem["Person_Name"] + "" + item.DataItem["Title"] + "<" + item.DataItem["Manager"]));
                }
                catch (Exception e)
                {
                    page.Output = e.Message;
                }
            };
        }

        private string DrawChart(string query, string more = "")
        {
            return AspNetHost.Run(ChartCase, "port=" + _sql.Port + "&chart=" + Uri.EscapeDataString(query) + more);
        }

        [Fact]
        public void ChartIsDrawnFromItsQuery()
        {
            // Di O'Neil, the contractor, is removed by the exclusion; Ann has no manager, and the
            // vacancy joins under E2 after the query's people.
            Assert.Equal("Ann Boss<,Bob Smith<E1,Ed Low<E2,Vacant<E2", DrawChart("select * from People", "&exclude=" + Uri.EscapeDataString("Job_Title=^Contr")));

            // the chart says which column the query lacks
            Assert.Contains("The database query does not return the <b>Manager</b> field <b>Manager</b>", DrawChart("select Person, Person_Name from People"));
            // A query without Person is reported against the Primary Key setting.
            Assert.Contains("The database query does not return the <b>Primary Key</b> field <b>Person</b>", DrawChart("select Manager, Person_Name from People"));
        }

        /// <summary>The chart's own output: its messages and whether it made its SqlDataSource.</summary>
        private static string ChartText(Chart chart)
        {
            // Labels carry the chart's messages; '[SqlDataSource]' marks whether the chart built
            // its data source, which lets the tests see that a refused query went no further.
            return string.Concat(chart.Controls.OfType<Label>().Select(l => l.Text)) + (chart.Controls.OfType<SqlDataSource>().Any() ? "[SqlDataSource]" : "");
        }

        private static void SearchCase(HostPage page)
        {
            Chart chart = AddChart(page);
            // Search matches on Person_Name and also shows Job_Title; its query, truncate rules
            // and exclusion rules come from the request.
            OrgChartSearch search = new OrgChartSearch { ID = "Search", SearchField = "Person_Name", AdditionDisplayFields = "Job_Title", DatabaseConnectionString = chart.DatabaseConnectionString, DatabaseQuery = page.Request["query"], TruncateRules = page.Request["truncate"], DataFilterExclusionRules = page.Request["exclude"] };
            page.Init += delegate { page.PartsHolder.Controls.Add(search); };
            page.LoadComplete += delegate { search.SetSearchConnectionInterface(chart); };
            // The search results are taken from the UpdatePanel's content, followed by '|' and the
            // chart's own text.
            page.PreRenderComplete += delegate { page.Output = Text(search.Controls.OfType<UpdatePanel>().Single().ContentTemplateContainer) + "|" + ChartText(chart); };
        }

        /// <summary>Posts the page back as the search button does, with the typed text (and the chart's empty key field).</summary>
        private static string Search(int port, string query, string typed, string chartQuery = "select * from People", string rules = "")
        {
            // Posting as btnDoSearch with the text box filled in runs the search; the chart's key
            // field is sent empty.
            return AspNetHost.PostBack(SearchCase, "", "__EVENTTARGET=Search%24btnDoSearch&Chart%24Chart_OrgChartPanelPrimaryKeyValue=&Search%24txtSearch=" + Uri.EscapeDataString(typed),
                "port=" + port + "&query=" + Uri.EscapeDataString(query) + "&chart=" + Uri.EscapeDataString(chartQuery) + rules);
        }

        /// <summary>
        /// The typed text takes the place of {0} inside the LIKE pattern.
        /// </summary>
        private const string SearchQuery = "select * from People where Person_Name like '%{0}%'";

        [Fact]
        public void SearchFindsTheTypedTextThroughItsQuery()
        {
            // The apostrophe in the typed text does not break the quoted pattern: one person, E3,
            // is found and linked.
            string html = Search(_sql.Port, SearchQuery, "O'Neil");
            Assert.Contains("Found <b>1</b> items.", html);
            Assert.Contains("pk.value='E3'", html);
            Assert.Contains(">Di O&#39;Neil</a>", html);
            Assert.Contains("Contractor", html);
            // Text built by the query is encoded once in the result.
            Assert.Contains("<span>Engineer &amp; &lt;1&gt;</span>", Search(_sql.Port, "select Person, Person_Name, Job_Title || ' & <1>' as Job_Title from People where Person_Name like '%{0}%'", "Ed"));
            // the rules read the found text as it is shown, and truncate it encoded once
            Assert.Contains("<span title='Engineer &amp; &lt;1>'>Engineer &amp;...</span>", Search(_sql.Port, "select Person, Person_Name, Job_Title || ' & <1>' as Job_Title from People where Person_Name like '%{0}%'", "Ed", rules: "&truncate=Job_Title%3D10"));
            // Excluding Di O'Neil by name leaves the same search with nothing found.
            Assert.Contains("Nothing matching <b>O&#39;Neil</b> was found.", Search(_sql.Port, SearchQuery, "O'Neil", rules: "&exclude=" + Uri.EscapeDataString("Person_Name=Di O'Neil")));

            Assert.Contains("Nothing matching <b>Nobody</b> was found.", Search(_sql.Port, SearchQuery, "Nobody"));

            // A search query without {0} produces a message asking for it.
            string withoutPlaceholder = AspNetHost.Run(SearchCase, "port=" + _sql.Port + "&query=" + Uri.EscapeDataString("select * from People"));
            Assert.Contains("SQL Query must contain {0}", withoutPlaceholder);
        }

        [Fact]
        public void WritingQueriesAreRefused()
        {
            DatabaseQueryHelper helper = new DatabaseQueryHelper();
            // A SELECT with a placeholder passes; each writing or executing statement below fails,
            // and its query text serves as the assertion message.
            Assert.True(helper.AllowedQuery(SearchQuery));
            foreach (string query in new[] { "delete from People", "UPDATE People SET Manager = null", "insert into People values ('E9')", "drop table People", "exec sp_who" })
                Assert.False(helper.AllowedQuery(query), query);

            // Both the search query and the chart's query write to the database; the search is
            // refused with a message and the chart builds no SqlDataSource.
            string html = Search(_sql.Port, "delete from People where Person_Name = '{0}'", "Ed Low", "drop table People");
            Assert.Contains("Database query is not allowed.", html);
            Assert.DoesNotContain("[SqlDataSource]", html);
            // Ed Low is still found afterwards, so the delete was not carried out.
            Assert.Contains("Found <b>1</b> items.", Search(_sql.Port, SearchQuery, "Ed Low"));
        }

        [Fact]
        public void UnreachableServerIsReported()
        {
            // A port that was just freed, so connections to it fail.
            int nothing = SqlServerReplacement.FreePort();
            DatabaseQueryHelper helper = new DatabaseQueryHelper();
            Assert.True(helper.IsValidConnection(ConnectionString(_sql.Port)));
            Assert.False(helper.IsValidConnection(ConnectionString(nothing)));
            Assert.False(helper.IsValidConnection(null));
            // A string that is not made of key=value pairs is refused, just as a null one is.
            Assert.False(helper.IsValidConnection("Server 127.0.0.1"));

            // Both the search and the chart report the unreachable server, and the chart builds no
            // data source.
            string html = Search(nothing, SearchQuery, "Ann");
            Assert.Contains("Database connection string is invalid or database server is not accessible.", html);
            Assert.Contains("The SQL Connection String is invalid or the SQL Server is not accessible", html);
            Assert.DoesNotContain("[SqlDataSource]", html);
        }
    }
}
