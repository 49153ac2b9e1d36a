/*
 * Starts one LDAP server for the whole test class through the xUnit class fixture and runs the org
 * chart parts against it inside AspNetHost pages. Each test passes the server's URL as the query
 * parameter ldap. UseDirectory copies it into the InitialLDAPPath setting and sets a SharePoint
 * context with Bob as the current user. A case then adds the chart, and in some tests the panel
 * and search, and hooks page events that write a text summary into HostPage.Output. The tests
 * compare that text, with the shared OU=People suffix stripped, or the HTML the parts render.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using SharePointOrgChart.OrgChart;
using SharePointOrgChart.OrgChart.OrgChartPanel;
using SharePointOrgChart.OrgChart.OrgChartSearch;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>Debian's slapd (stubs/ldap) with data/ldap/directory.ldif, for the tests of one class.</summary>
    public sealed class LdapDirectory : IDisposable
    {
        /// <summary>
        /// Private run folder, unique per fixture instance; start-slapd receives it, and Dispose
        /// reads slapd.pid from it and then deletes it.
        /// </summary>
        private readonly string _run = Path.Combine(Path.GetTempPath(), "spoc-ldap-" + Guid.NewGuid().ToString("N"));

        public LdapDirectory()
        {
            // Walks up from the test output folder to the first ancestor holding
            // stubs/ldap/start-slapd, so the script must lie above the output folder; the LDIF
            // file, by contrast, is taken from the output folder itself.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/ldap/start-slapd"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // The script path, LDIF path and run folder are joined with single spaces into one
            // bash command line, so none of them may contain a space.
            ProcessStartInfo start = new ProcessStartInfo("bash", string.Join(" ", Path.Combine(dir, "stubs/ldap/start-slapd"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data/ldap/directory.ldif"), _run)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                // The script's whole standard output, trimmed, is taken as the port slapd listens
                // on; ReadToEnd returns only once the script closes its output.
                string port = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                // A failed start fails the fixture constructor, and with it every test of the
                // class.
                Assert.True(p.ExitCode == 0, "slapd did not start");
                Url = "LDAP://127.0.0.1:" + port + "/DC=example,DC=com";
            }
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            // Kills the process whose id start-slapd wrote to slapd.pid, then removes the run
            // folder; the -c argument is in single quotes so bash receives both commands as one
            // script.
            Process.Start("bash", "-c 'kill $(cat " + _run + "/slapd.pid); rm -rf " + _run + "'").WaitForExit();
        }
    }

    public class ActiveDirectoryTests : IClassFixture<LdapDirectory>
    {
        /// <summary>
        /// Suffix of every person's DN in the directory; ChartCase strips it from each row, and
        /// tests append it to build full DNs.
        /// </summary>
        private const string People = ",OU=People,DC=example,DC=com";
        private readonly string _ldap;

        public ActiveDirectoryTests(LdapDirectory directory)
        {
            // Escaped because it travels in the query string; UseDirectory reads it back decoded
            // through Request["ldap"].
            _ldap = "ldap=" + Uri.EscapeDataString(directory.Url);
        }

        /// <summary>
        /// The application setting InitialLDAPPath, as the host's web.config would give it (the settings are
        /// read-only in memory, so the case opens them).
        /// </summary>
        static void UseDirectory(HostPage page)
        {
            // The setting is changed for the case page's own path and for the photo page's path,
            // since GetSection with a path returns that path's settings;
            // PhotoPageServesThePictureAsPngAndItsTrace relies on the change lasting for its later
            // requests to ADImageServer.aspx.
            foreach (string path in new[] { page.Request.Path, "/_layouts/SharePointOrgChart/ADImageServer.aspx" })
            {
                NameValueCollection settings = (NameValueCollection)WebConfigurationManager.GetSection("appSettings", path);
                // IsReadOnly is a non-public property of NameObjectCollectionBase; while it is
                // true, the assignment below throws NotSupportedException.
                typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, false);
                settings["InitialLDAPPath"] = page.Request["ldap"];
            }

            // Bob Lead is the current user, which is why a chart with no start value, query
            // parameter or picker choice starts at Bob in ChartShowsTheHierarchyOfTheStartPerson;
            // Cy is added to the site users besides him.
            SPWeb web = new SPSite("http://localhost").RootWeb;
            web.CurrentUser = new SPUser(1, @"i:0#.w|example\bob", "bob@example.com", "Bob Lead");
            web.SiteUsers.Add(@"i:0#.w|example\cy", "cy@example.com", "Cy Lee", "");
            SPContext.Current = new SPContext(web);
        }

        /// <summary>An Active Directory chart on the page, hidden so that Mono does not run its OnPreRender (InEditMode).</summary>
        static Chart AddChart(HostPage page)
        {
            // pk and start come from the query string, with Person as the default primary key
            // column; QueryStringField names the who parameter, which outranks start in the tests;
            // with MaxChartDepth 2 the default chart holds Ann above Bob and Dee two levels below
            // him.
            Chart chart = new Chart
            {
                ID = "OC",
                DataSourceType = Chart.DataSourceOptions.ActiveDirectory,
                PrimaryKey = page.Request["pk"] ?? "Person",
                QuickStartConfiguration = Chart.QuickConfigEnum.Done,
                MaxChartDepth = 2,
                ShowPeoplePicker = true,
                QueryStringField = "who",
                StartValue = page.Request["start"],
                ManagerFilter = page.Request["managers"],
                Visible = false
            };
            // Added while the case runs in PreInit, so the chart takes part in the rest of the
            // page cycle, including loading post-back data for its people picker.
            page.PartsHolder.Controls.Add(chart);
            return chart;
        }


        /// <summary>
        /// OrgChart.OnPreRender stops at InEditMode under Mono, so the case runs what comes behind it: the navigation
        /// handler the chart engine calls (userNavigated) and fetchDataTableFromActiveDirectory, by reflection.
        /// </summary>
        static void ChartCase(HostPage page)
        {
            UseDirectory(page);
            Chart chart = AddChart(page);
            page.PreRender += delegate
            {
                // FindControl makes the chart create its child controls first, so the people
                // picker OC_PP exists before the navigation handler and the fetch run.
                chart.FindControl("OC_PP");
                // nav stands for a navigation arrow: a NavigateUp command carrying the DN to start
                // from; the tests show it winning over a picker choice posted in the same request.
                if (page.Request["nav"] != null)
                    Call(chart, "userNavigated", chart, new CommandEventArgs("NavigateUp", page.Request["nav"]));
                DataTable table = (DataTable)Call(chart, "fetchDataTableFromActiveDirectory");
                // The first line gives the picker's UniqueID for post-back tests, the second the
                // chart's GlobalError, then one line per row as
                // Person|Manager|IsAssistant|displayName; for example the key "CN=Amy
                // Aide,OU=People,DC=example,DC=com-CN=Bob Lead,OU=People,DC=example,DC=com" shows
                // as "CN=Amy Aide-CN=Bob Lead".
                page.Output = "picker=" + chart.FindControl("OC_PP").UniqueID + "\nerror=" + chart.GlobalError + "\n" + string.Join("\n",
                    table.Rows.Cast<DataRow>().Select(r => string.Join("|", r["Person"], r["Manager"], r["IsAssistant"], r["displayName"]).Replace(People, "")));
            };
        }

        private static string FetchChart(string query, string form = null)
        {
            // Without form fields the page is fetched with GET; with them it is posted back with
            // no previous HTML, so only the given fields and no hidden fields are sent.
            string result = form == null ? AspNetHost.Run(ChartCase, query) : AspNetHost.PostBack(ChartCase, "", form, query);
            // Drops the picker line and keeps everything from error= onward; IndexOf finds the
            // newline before error=, and adding one skips it.
            return result.Substring(result.IndexOf("\nerror=") + 1);
        }

        [Fact]
        public void ChartShowsTheHierarchyOfTheStartPerson()
        {
            // the current user: manager above, reports to depth 2, the assistant beside, no disabled account
            Assert.Equal(string.Join("\n", "error=",
                "CN=Ann Boss||false|Ann Boss",
                "CN=Bob Lead|CN=Ann Boss|false|Bob Lead",
                "CN=Amy Aide-CN=Bob Lead|CN=Bob Lead|true|Amy Aide",
                "CN=Cy Lee|CN=Bob Lead|false|Cy Lee",
                "CN=Dee Rep|CN=Cy Lee|false|Dee Rep"), FetchChart(_ldap));

            // the start value, the query string (DOMAIN/name as links carry it), the manager filter
            Assert.Equal("error=\nCN=Cy Lee||false|Cy Lee\nCN=Dee Rep|CN=Cy Lee|false|Dee Rep\nCN=Eve New|CN=Dee Rep|false|Eve New", FetchChart(_ldap + "&start=dee"));
            // The who parameter, DOMAIN/name with an escaped slash, outranks start=ann: the chart
            // starts at Eve and shows her manager Dee above her.
            Assert.Equal("error=\nCN=Dee Rep||false|Dee Rep\nCN=Eve New|CN=Dee Rep|false|Eve New", FetchChart(_ldap + "&start=ann&who=example%2feve"));
            // managers goes to ManagerFilter; with title=Head* Dee Rep is absent from the result.
            Assert.DoesNotContain("Dee Rep", FetchChart(_ldap + "&managers=title=Head*"));
            // The unbalanced filter "(title=" yields a GlobalError naming
            // ActiveDirectorySource.GetHierarchy and the directory URL.
            Assert.StartsWith("error=ActiveDirectorySource.GetHierarchy [LDAP://127.0.0.1:", FetchChart(_ldap + "&managers=%28title%3D"));

            // the people picker on post back; a navigation arrow wins over it
            string first = AspNetHost.Run(ChartCase, _ldap);
            // Cuts the picker's UniqueID out of the first output line, after the seven characters
            // of "picker=", and posts cy as its value with an empty __EVENTTARGET, as a plain form
            // submit sends.
            string picker = Uri.EscapeDataString(first.Substring(7, first.IndexOf('\n') - 7)) + "=cy&__EVENTTARGET=";
            Assert.StartsWith("error=\nCN=Bob Lead||false|Bob Lead\nCN=Cy Lee|CN=Bob Lead", FetchChart(_ldap, picker));
            // With nav to Ann and the same picker choice, the rows begin at Ann instead of at Cy's
            // manager Bob.
            Assert.StartsWith("error=\nCN=Ann Boss||false|Ann Boss\nCN=Bob Lead|CN=Ann Boss", FetchChart(_ldap + "&nav=" + Uri.EscapeDataString("CN=Ann Boss" + People), picker));

            // someone the directory does not hold
            Assert.Equal("error=Cannot find [nobody] in Active Directory\n", FetchChart(_ldap + "&start=nobody"));
        }

        /// <summary>The panel and the search, connected to the chart as SharePoint's WebPartManager would connect them.</summary>
        static void PartsCase(HostPage page)
        {
            UseDirectory(page);
            Chart chart = AddChart(page);
            var panel = new OrgChartPanel { ID = "P" };
            // SearchField lists the two attributes the search text is matched against.
            var search = new OrgChartSearch { ID = "S", SearchField = "displayName,title", AdditionDisplayFields = "PictureUrl" };
            page.PartsHolder.Controls.Add(panel);
            page.PartsHolder.Controls.Add(search);
            // Connected at LoadComplete, after posted fields such as the panel's key and the
            // search text have been loaded; FindControl builds the chart's child controls first.
            page.LoadComplete += delegate
            {
                chart.FindControl("OC_PP");
                panel.SetPanelConnectionInterface(chart);
                search.SetSearchConnectionInterface(chart);
            };
            page.PreRenderComplete += delegate
            {
                // Output is the panel's first Label plus every control in the search's UpdatePanel
                // other than the search box and button, each rendered alone by HostPage.Html.
                page.Output = HostPage.Html(panel.Controls.OfType<Label>().First()) + string.Concat(search.Controls.OfType<UpdatePanel>().First().ContentTemplateContainer.Controls.Cast<Control>().Where(c => !(c is TextBox || c is ImageButton)).Select(HostPage.Html));
            };
        }

        [Fact]
        public void PanelShowsTheClickedPerson()
        {
            // the chart hands the panel an assistant's key
            string html = AspNetHost.PostBack(PartsCase, "", "OC%24OC_OrgChartPanelPrimaryKeyValue="
                + Uri.EscapeDataString("CN=Amy Aide" + People + "-CN=Bob Lead" + People) + "&__EVENTTARGET=", _ldap);
            Assert.Contains("<strong>displayName:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Amy Aide</td>", html);
            Assert.Contains("<strong>title:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Assistant</td>", html);
            // The photo URL carries the DN form-encoded, with lowercase %3d and %2c and + for
            // spaces.
            Assert.Contains("<img src='/_layouts/SharePointOrgChart/ADImageServer.aspx?DN=CN%3dAmy+Aide%2cOU%3dPeople%2cDC%3dexample%2cDC%3dcom' />", html);
        }

        [Fact]
        public void SearchFindsPeopleInTheListedAttributes()
        {
            // "rep" is in Dee's name and title and in the title of Dan, whose account is disabled
            string html = AspNetHost.PostBack(PartsCase, "", "S%24txtSearch=rep&__EVENTTARGET=S%24btnDoSearch", _ldap);
            Assert.Contains("Found <b>1</b> items.", html);
            // The result writes the found person's full DN into the pk field in script.
            Assert.Contains("pk.value='CN=Dee Rep" + People + "'", html);
            Assert.Contains(">Dee Rep</a>", html);
            Assert.Contains("<img width='64px' src='/_layouts/SharePointOrgChart/ADImageServer.aspx?DN=CN%3dDee+Rep", html);
            // With pk=DN as the primary key column, the search still writes the full DN.
            Assert.Contains("pk.value='CN=Dee Rep" + People + "'", AspNetHost.PostBack(PartsCase, "", "S%24txtSearch=rep&__EVENTTARGET=S%24btnDoSearch", _ldap + "&pk=DN"));
        }

        [Fact]
        public void PhotoPageServesThePictureAsPngAndItsTrace()
        {
            // A case page run sets InitialLDAPPath for the photo page's path too; the requests
            // below go straight to ADImageServer.aspx.
            AspNetHost.Run(UseDirectory, _ldap);
            // Form-encoded DN of Bob, the person whose photo the directory holds.
            string bob = "DN=" + Uri.EscapeDataString("CN=Bob Lead" + People);

            // the 3 x 2 photo as PNG (the host hands the bytes back as UTF-8 text: the header survives)
            string png = AspNetHost.Instance.Request("_layouts/SharePointOrgChart/ADImageServer.aspx", bob, null);
            // Byte 0 of the PNG signature is not valid UTF-8 on its own and decodes to one
            // replacement character, so PNG stands at characters 1 to 3.
            Assert.Equal("PNG", png.Substring(1, 3));
            // IHDR is followed by width then height as big-endian four-byte numbers, here 3 and 2.
            Assert.Contains("IHDR\0\0\0\u0003\0\0\0\u0002", png);

            Assert.Equal("Cleared Buffer<br/>Created ADS<br/>Read Picture:<br/>78Wrote picture to memory Output Stream<br/>",
                AspNetHost.Instance.Request("_layouts/SharePointOrgChart/ADImageServer.aspx", "Debug=1&" + bob, null));

            // someone without a photo
            Assert.Equal("", AspNetHost.Instance.Request("_layouts/SharePointOrgChart/ADImageServer.aspx", "DN=" + Uri.EscapeDataString("CN=Ann Boss" + People), null));

            // a directory that does not answer: the trace says so without the failure's details
            AspNetHost.Run(UseDirectory, "ldap=" + Uri.EscapeDataString("LDAP://127.0.0.1:1/DC=example,DC=com"));
            // Running UseDirectory again replaced InitialLDAPPath for both paths, so this request
            // goes to port 1, where nothing listens.
            Assert.Equal("Cleared Buffer<br/>Created ADS<br/>Inner Exception", AspNetHost.Instance.Request("_layouts/SharePointOrgChart/ADImageServer.aspx", "Debug=1&" + bob, null));
        }
    }
}
