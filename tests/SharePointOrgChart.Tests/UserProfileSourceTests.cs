using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.Office.Server.Search.Administration;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using SharePointOrgChart.OrgChart;
using SharePointOrgChart.OrgChart.OrgChartPanel;
using SharePointOrgChart.OrgChart.OrgChartSearch;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// The User Profile data source (object model and Enhanced Fetch Mode through Search) of the chart, the panel and
    /// the search part, over profiles put into the farm as SharePoint's API fills them. OrgChart.OnPreRender stops at
    /// InEditMode under Mono (see NOTES.md), so the chart cases run the chart's own binding behind that point
    /// (bindOrgChartToUserProfiles, which fetchOrgChartData calls) and take the part out before PreRender.
    /// </summary>
    public class UserProfileSourceTests
    {
        // account|first|last|title|manager|assistant|picture: carol heads; dave is her assistant and reports to her;
        // ivy is bob's assistant but reports to carol; alice (the signed-in user) reports to bob.
        private static readonly string[] People =
        {
            @"contoso\carol|Carol|Chief|Chief Executive||contoso\dave|/photos/carol.jpg",
            @"contoso\dave|Dave|Desk|Executive Assistant|contoso\carol||",
            @"contoso\bob|Bob|Boss|Director of R&D|contoso\carol|contoso\ivy|",
            @"contoso\ivy|Ivy|Inbox|Assistant|contoso\carol||",
            @"contoso\alice|Alice|Archer|Manager|contoso\bob||",
            @"contoso\erin|Erin|Eng|Engineer|contoso\bob||",
            @"contoso\frank|Frank|Field|Developer|contoso\alice||",
            @"contoso\grace|Grace|Grid|Tester|contoso\frank||",
        };

        /// <summary>The site (alice signed in, trial begun today), its profiles and its search application, as a host fills them.</summary>
        private static void Farm()
        {
            // Site and web are made per request; the web's current user is set to alice further
            // down.
            SPSite site = new SPSite("http://127.0.0.1/sites/hr");
            SPWeb web = site.RootWeb;
            web.Properties["SPOC_DEMO"] = DateTime.Now.ToString();
            SPContext.Current = new SPContext(web);

            UserProfileManager profiles = new UserProfileManager(SPServiceContext.GetContext(site));
            // The profiles are copied into a list first so none is removed while the manager
            // itself is being enumerated.
            foreach (UserProfile old in profiles.Cast<UserProfile>().ToList())
                profiles.RemoveUserProfile(old["AccountName"].ToString());
            profiles.MySiteHostUrl = "http://127.0.0.1/my";

            string[] names = { "AccountName", "FirstName", "LastName", "Title", "Manager", "Assistant", "PictureURL" };
            foreach (string person in People)
            {
                string[] values = person.Split('|');
                UserProfile profile = profiles.CreateUserProfile(values[0]);
                // Starting at 1 skips AccountName, which is already the profile's key; empty
                // values stay unset, so carol has no Manager and ends up at the top.
                for (int i = 1; i < names.Length; i++)
                    if (values[i].Length > 0) profile[names[i]].Value = values[i];
                // E-mail is the lower-case first name at contoso.test; the phone ends in the first
                // name's length, so Carol (5 letters) gets 555-0105.
                profile["WorkEmail"].Value = values[1].ToLower() + "@contoso.test";
                profile["WorkPhone"].Value = "555-010" + values[1].Length;
                profile["Department"].Value = "Sales";
                profile["SPS-HireDate"].Value = new DateTime(2011, 3, 14);
                profile.Commit();
                // Each person also becomes a site user with a claims-style login so one of them
                // can be made the signed-in user.
                web.SiteUsers.Add("i:0#.w|" + values[0], values[1].ToLower() + "@contoso.test", values[1] + " " + values[2], "");
            }
            web.CurrentUser = web.SiteUsers[@"i:0#.w|contoso\alice"];

            // The search application is registered once and reused by later requests; a proxy to
            // it is added to this site's context on every call.
            SearchServiceApplication search = SearchService.Service.SearchApplications.GetValue<SearchServiceApplication>("People Search");
            if (search == null)
                SearchService.Service.SearchApplications.Add(search = new SearchServiceApplication("People Search"));
            SPServiceContext.GetContext(site).ApplicationProxies.Add(new SearchServiceApplicationProxy(search));
        }

        /// <summary>
        /// Writes one line per row, joining the asked columns with '|'; a column the table lacks
        /// prints "-", and a null table prints "(no table)".
        /// </summary>
        private static string Rows(DataTable table, params string[] columns)
        {
            if (table == null) return "(no table)";
            return string.Join("\n", table.Rows.Cast<DataRow>().Select(r =>
                string.Join("|", columns.Select(c => table.Columns.Contains(c) ? Convert.ToString(r[c]) : "-"))));
        }

        /// <summary>
        /// The chart on the User Profile source, set from the query: link (PersonLink), start (Start Value), fetch (Enhanced
        /// Fetch Mode, keyed by AccountName), iterative, fields (Chart Item fields), service (Search Service Name). Writes the
        /// start value, the error and the rows that bindOrgChartToUserProfiles hands the chart.
        /// </summary>
        static void ChartCase(HostPage page)
        {
            Farm();
            var q = page.Request.QueryString;
            // Max Chart Depth 2 limits the levels under the start, and ShowPeoplePicker gives the
            // chart its Chart_PP picker field.
            Chart chart = new Chart
            {
                ID = "Chart",
                QuickStartConfiguration = Chart.QuickConfigEnum.Done,
                DataSourceType = Chart.DataSourceOptions.UserProfile,
                MaxChartDepth = 2,
                ShowPeoplePicker = true,
                StartValue = q["start"],
                FetchMode = q["fetch"] != null,
                IterativeUPSSearch = q["iterative"] != null,
                ChartItemFieldsToShow = q["fields"],
                SearchServiceName = q["service"],
            };
            // Enum.Parse takes the option by its exact name, such as MySite or Email.
            if (q["link"] != null)
                chart.PersonLink = (SharePointListHelper.PersonLinkOptions)Enum.Parse(typeof(SharePointListHelper.PersonLinkOptions), q["link"]);
            // Search rows are keyed by AccountName; "assistant=" is an empty string, not null, so
            // it overrides the default and leaves the chart without an assistant property.
            if (chart.FetchMode)
            {
                chart.PrimaryKey = "AccountName";
                chart.AssistantId = q["assistant"] ?? "Assistant";
            }
            page.Init += delegate { page.PartsHolder.Controls.Add(chart); };
            page.LoadComplete += delegate
            {
                chart.FindControl("Chart_PP"); // the part's child controls, as a post back would make them
                // The chart is removed right after binding so it never reaches PreRender.
                DataTable table = (DataTable)Call(chart, "bindOrgChartToUserProfiles");
                page.PartsHolder.Controls.Remove(chart);
                page.Output = "start=" + chart.OrgChartComponent.StartValue + "\nerror=" + chart.GlobalError + "\n"
                    + (chart.FetchMode ? Rows(table, "AccountName", "Manager", "Assistant", "FullName", "PictureURL")
                                       : Rows(table, "Person", "Manager", "IsAssistant", "NeverExclude", "FullName", "PictureURL", "SPS-HireDate"));
            };
        }

        private static string[] Lines(string output)
        {
            // Table rows are also joined with '\n', so each row becomes its own entry after the
            // two header lines.
            return output.Split('\n');
        }

        [Fact]
        public void ChartFromTheObjectModelStartsAtTheSignedInUsersManager()
        {
            string[] rows = Lines(AspNetHost.Run(ChartCase, "link=MySite&fields=SPS-HireDate"));

            // alice's manager bob is the start with his manager on top; his reports down to Max Chart Depth (2), then one
            // person of the next level kept by NeverExclude; bob's assistant beside him; names link to My Site pages; hire dates are dates.
            Assert.Equal(@"start=contoso\bob", rows[0]);
            Assert.Equal("error=", rows[1]);
            // carol tops the chart with an empty Manager, and her hire date comes out as a long
            // date because SPS-HireDate is among the fields.
            Assert.Equal(@"contoso\carol||False||<a class='orgchart'  href='http://127.0.0.1/my/Person.aspx?accountname=contoso%5Ccarol'>Carol Chief</a>|/photos/carol.jpg|" + new DateTime(2011, 3, 14).ToLongDateString(), rows[2]);
            Assert.StartsWith(@"contoso\bob|contoso\carol|False||<a class='orgchart'  href='http://127.0.0.1/my/Person.aspx?accountname=contoso%5Cbob'>Bob Boss</a>|", rows[3]);
            // bob has no PictureURL, so his picture is a web resource image.
            Assert.Contains("WebResource.axd", rows[3]);
            // The assistant copy's key joins manager and assistant with ':', which keeps it from
            // clashing with ivy's own row.
            Assert.StartsWith(@"contoso\bob:contoso\ivy|contoso\bob|True||", rows[4]);
            Assert.StartsWith(@"contoso\alice|contoso\bob|False||", rows[5]);
            Assert.StartsWith(@"contoso\frank|contoso\alice|False|True|", rows[6]);
            Assert.StartsWith(@"contoso\erin|contoso\bob|False||", rows[7]);
            // Eight lines are the two header lines plus six rows: carol, bob, ivy's copy, alice,
            // frank and erin.
            Assert.Equal(8, rows.Length);
        }

        [Fact]
        public void ChartStartsFromThePropertyTheQueryStringAndThePeoplePicker()
        {
            // "[me]" resolves to the signed-in user, so bob moves up to the top and the depth rule
            // now keeps grace one level below frank.
            string[] me = Lines(AspNetHost.Run(ChartCase, "start=%5Bme%5D"));
            Assert.Equal(@"start=contoso\alice", me[0]);
            Assert.StartsWith(@"contoso\bob||False||", me[2]);
            Assert.StartsWith(@"contoso\grace|contoso\frank|False|True|", me[5]);
            // With no link option, the name posts back to the chart with the account written with
            // '/' instead of '\', and the quotes are HTML-encoded.
            Assert.Contains("pk.value=&quot;contoso/alice&quot;;__doPostBack(&quot;Chart&quot;,&quot;SPOC&quot;)", me[3]);

            // The SPOCSD query value overrides Start Value; erin has no reports, so the chart
            // holds only her manager and her.
            string[] query = Lines(AspNetHost.Run(ChartCase, "start=%5Bme%5D&SPOCSD=contoso%5Cerin"));
            Assert.Equal(@"start=contoso\erin", query[0]);
            Assert.Equal(new[] { @"contoso\bob|", @"contoso\erin|contoso\bob" }, query.Skip(2).Select(r => string.Join("|", r.Split('|').Take(2))));

            // A name posted in the picker field also sets the start, giving the same two rows.
            string[] picked = Lines(AspNetHost.PostBack(ChartCase, "", "__EVENTTARGET=&Chart%24Chart_PP=Erin+Eng"));
            Assert.Equal(@"start=contoso\erin", picked[0]);
            Assert.Equal(4, picked.Length);
        }

        [Fact]
        public void ChartFromSearchReadsEveryPersonAndPlacesTheAssistants()
        {
            // "people search" finds the application registered as "People Search", so the lookup
            // ignores case.
            string[] rows = Lines(AspNetHost.Run(ChartCase, "fetch=1&service=people+search&link=Email&fields=Title,FullName"));

            Assert.Equal("error=", rows[1]);
            // Search rows carry the assistant's account in carol's Assistant column.
            Assert.Equal(@"contoso\carol||contoso\dave|<a class='orgchart'  href='mailto:carol@contoso.test'>Carol Chief</a>|/photos/carol.jpg", rows[2]);
            // dave reports to carol, his manager: marked as her assistant where he is
            Assert.StartsWith(@"contoso\dave|contoso\carol|true|<a class='orgchart'  href='mailto:dave@contoso.test'>Dave Desk</a>|", rows[3]);
            // ivy reports to carol, not to bob whose assistant she is: she stays under carol and a copy goes beside bob
            Assert.StartsWith(@"contoso\ivy|contoso\carol||", rows[5]);
            // The copy beside bob gets a 36-character GUID key, with bob as manager and the
            // assistant flag set.
            Assert.Matches(@"^[0-9a-f-]{36}\|contoso\\bob\|true\|<a class='orgchart'  href='mailto:ivy@contoso.test'>Ivy Inbox</a>\|", rows[10]);
            // Eleven lines: two header lines, one row per person, and ivy's copy.
            Assert.Equal(People.Length + 3, rows.Length);
        }

        [Fact]
        public void ChartFromSearchIterativelyWalksDownFromTheStart()
        {
            string[] rows = Lines(AspNetHost.Run(ChartCase, "fetch=1&iterative=1&SPOCSD=contoso%5Cbob"));

            // bob, his manager's key above him, reports from one query per manager, his assistant fetched and placed beside him
            Assert.Equal("error=", rows[1]);
            // The first three columns of each row show the walk order: bob, then his manager
            // fetched by key, then down through alice, frank and grace before erin, and ivy last
            // as bob's assistant.
            Assert.Equal(new[] { @"contoso\bob|contoso\carol|contoso\ivy", @"contoso\carol||", @"contoso\alice|contoso\bob|",
                                 @"contoso\frank|contoso\alice|", @"contoso\grace|contoso\frank|", @"contoso\erin|contoso\bob|",
                                 @"contoso\ivy|contoso\carol|" },
                rows.Skip(2).Take(7).Select(r => string.Join("|", r.Split('|').Take(3))));
            Assert.Matches(@"^[0-9a-f-]{36}\|contoso\\bob\|true\|", rows[9]);
            // Ten lines make eight rows; dave is absent because the walk never goes below carol.
            Assert.Equal(10, rows.Length);

            // with no assistant property the walk gives the same people without assistants
            string[] plain = Lines(AspNetHost.Run(ChartCase, "fetch=1&iterative=1&assistant=&SPOCSD=contoso%5Cbob"));
            Assert.Equal("error=", plain[1]);
            // Without the assistant property, ivy and her copy drop out, leaving six rows.
            Assert.Equal(8, plain.Length);
        }

        [Fact]
        public void ChartSaysWhatStopsTheUserProfileSource()
        {
            string missing = AspNetHost.Run(ChartCase, "fetch=1&fields=Title,Nickname");
            // Asking for a field that is not a managed property stops the fetch, so no table is
            // returned and the message names the field.
            Assert.Contains("error=SharePoint Org Chart could not connect to User Profile Service<BR/>Error Processing Search Request :<br/>The Search Application does not contain the managed property<b>Nickname</b>", missing);
            Assert.EndsWith("(no table)", missing);

            // A Search Service Name that matches no registered application gives its own error.
            string service = AspNetHost.Run(ChartCase, "fetch=1&service=Intranet+Search");
            Assert.Contains("could not connect to User Profile Service<BR/>Cannot find Search Service [Intranet Search].", service);

            // a Start Value that names nobody falls back to the signed-in user
            string[] unknown = Lines(AspNetHost.Run(ChartCase, "start=contoso%5Cnobody"));
            Assert.Equal(@"start=contoso\alice", unknown[0]);
            Assert.StartsWith(@"contoso\bob||False||", unknown[2]);
            Assert.StartsWith(@"contoso\alice|contoso\bob|False||", unknown[3]);
        }

        /// <summary>What the chart hands the panel and the search part over their connections.</summary>
        private class Connection : IPanelInfo, ISearchInfo
        {
            public string PrimaryKeyValue { get; set; }
            public string PrimaryKey { get { return "Person"; } }
            public string ManagerId { get { return "Manager"; } }
            public string IsAssistant { get { return "IsAssistant"; } }
            public string SharePointList { get { return null; } }
            public Chart.DataSourceOptions DataSource { get { return Chart.DataSourceOptions.UserProfile; } }
            public Chart.DataSourceOptions DataSourceType { get { return Chart.DataSourceOptions.UserProfile; } }
            public string LinkField { get { return ""; } }
            public string OrgChartPanelClientID { get { return "Chart_PanelKey"; } }
            public string OrgChartStartNodeClientID { get { return "Chart_StartNode"; } }
            public string JavaScriptPostBackCommand { get { return "__doPostBack('Chart','SPOC')"; } }
        }

        /// <summary>Panels connected to a chart on the User Profile source; writes each one's child controls.</summary>
        static void PanelCase(HostPage page)
        {
            Farm();
            // Default uses the built-in field set. Fields asks for a profile property that does
            // not exist and turns off the My Site link. Template uses an HTML template. Unknown
            // has no key, so it falls back to StartValue or the "who" query.
            OrgChartPanel[] panels =
            {
                new OrgChartPanel { ID = "Default" },
                new OrgChartPanel { ID = "Fields", DisplayFields = "FullName, Nickname,PresenceIndicator", PresenceEmail = "WorkEmail", SuppressLinkToMySite = true },
                new OrgChartPanel { ID = "Template", HtmlTemplate = "<p>{FullName} is {Title} in {Department}</p>" },
                new OrgChartPanel { ID = "Unknown", StartValue = "contoso/nobody", QueryStringField = "who" },
            };
            // Keys pair with panels by index; the empty one goes to the Unknown panel.
            string[] people = { "contoso/carol", "contoso/alice", "contoso/bob", "" };
            page.Init += delegate
            {
                // Here the panels are connected at Init, with no chart on the page.
                for (int i = 0; i < panels.Length; i++)
                {
                    page.PartsHolder.Controls.Add(panels[i]);
                    panels[i].SetPanelConnectionInterface(new Connection { PrimaryKeyValue = people[i] });
                }
            };
            page.PreRenderComplete += delegate
            {
                // Panels are separated by "\n====\n" so the test can split them back apart.
                page.Output = string.Join("\n====\n", panels.Select(p => string.Concat(p.Controls.Cast<Control>().Select(HostPage.Html))));
            };
        }

        [Fact]
        public void PanelShowsTheConnectedPersonsProfile()
        {
            string[] panels = AspNetHost.Run(PanelCase).Split(new[] { "\n====\n" }, StringSplitOptions.None);

            // The default fields are picture, FullName linked to My Site, Title, WorkPhone,
            // WorkEmail and Department; the phone ends in 5 because Carol has five letters.
            Assert.Equal("<span><br /><br /><table border='0' class='ms-listviewtable' width='100%'>"
                + "<tr><td colspan='2' class='ms-vb'><img src='/photos/carol.jpg' /></td><td class='ms-vb'></td></tr>"
                + "<tr><td class='ms-vb2'><strong>FullName:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'><a href='http://127.0.0.1/my/Person.aspx?accountname=contoso%5Ccarol'>Carol Chief</a></td></tr>"
                + "<tr><td class='ms-vb2'><strong>Title:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Chief Executive</td></tr>"
                + "<tr><td class='ms-vb2'><strong>WorkPhone:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>555-0105</td></tr>"
                + "<tr><td class='ms-vb2'><strong>WorkEmail:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>carol@contoso.test</td></tr>"
                + "<tr><td class='ms-vb2'><strong>Department:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Sales</td></tr></table></span>", panels[0]);

            // SuppressLinkToMySite leaves the name as plain text, and the unknown Nickname shows
            // an error in its cell rather than failing the panel.
            Assert.Contains("<strong>FullName:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Alice Archer</td>", panels[1]);
            Assert.Contains("<strong>Nickname:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Error with Nickname</td>", panels[1]);
            Assert.Contains("sip='alice@contoso.test'", panels[1]);

            // Template placeholders are filled and HTML-encoded ("R&D" becomes R&amp;D), while
            // FullName keeps its My Site link.
            Assert.Equal("<span><p><a href='http://127.0.0.1/my/Person.aspx?accountname=contoso%5Cbob'>Bob Boss</a> is Director of R&amp;D in Sales</p></span>", panels[2]);
            // A key that matches no profile gives only a message, with no span around it.
            Assert.Equal("Could not retrieve user:contoso/nobody", panels[3]);
            // The "who" value overrides StartValue and is HTML-encoded when it is echoed back.
            Assert.EndsWith("Could not retrieve user:contoso/R&amp;D &lt;1&gt;", AspNetHost.Run(PanelCase, "who=contoso%2FR%26D%20%3C1%3E"));
        }

        /// <summary>A search part connected to a chart on the User Profile source; a search writes its results.</summary>
        static void SearchCase(HostPage page)
        {
            Farm();
            OrgChartSearch search = new OrgChartSearch { ID = "Find" };
            page.Init += delegate
            {
                page.PartsHolder.Controls.Add(search);
                // A fresh Connection leaves PrimaryKeyValue null; the search part uses only its
                // column names and client ids.
                search.SetSearchConnectionInterface(new Connection());
            };
            // the first request gives the page and its hidden fields without the part (Mono's WebPart cannot render itself)
            page.SaveStateComplete += delegate { search.Visible = false; };
            page.PreRenderComplete += delegate
            {
                // The first request writes nothing; results are read only on post back.
                if (!page.IsPostBack) return;
                Control results = search.Controls.OfType<UpdatePanel>().Single().ContentTemplateContainer;
                // Only literal text and result tables are kept from the results panel.
                page.Output = string.Concat(results.Controls.Cast<Control>().Where(c => c is LiteralControl || c is Table).Select(HostPage.Html));
            };
        }

        [Fact]
        public void SearchFindsPeopleInTheProfiles()
        {
            // The first response is handed to each post back so the form's hidden fields go along
            // with the search.
            string page = AspNetHost.Run(SearchCase);
            // "ARCH" matches Archer without regard to case, so alice is the only result.
            string found = AspNetHost.PostBack(SearchCase, page, "Find%24txtSearch=ARCH&Find%24btnDoSearch.x=1&Find%24btnDoSearch.y=1");

            Assert.Contains("Found <b>1</b> items.", found);
            Assert.Contains("<th style=\"text-align:left;\">Picture</th><th style=\"text-align:left;\">Name</th><th style=\"text-align:left;\">Title</th><th style=\"text-align:left;\">Email</th>"
                + "<th style=\"text-align:left;\">Phone</th><th style=\"text-align:left;\">Department</th><th style=\"text-align:left;\">MySite</th>", found);
            // Without a search-chosen column list the default headers appear, and alice, who has
            // no PictureURL, gets a web resource image.
            Assert.Contains("<td><span><img width='64px' src='/WebResource.axd?", found);
            Assert.Contains("pk.value='contoso/alice';pk = document.getElementById('Chart_PanelKey');if(pk!=null) pk.value='contoso/alice' ;__doPostBack('Chart','SPOC')\"  href='javascript:void(0);'>Alice Archer</a>", found);
            // Title, mailto e-mail, phone (five letters in Alice gives 555-0105) and department
            // fill alice's row.
            Assert.Contains("<td><span>Manager</span></td><td><span><a href='mailto:alice@contoso.test'>alice@contoso.test</a></span></td><td><span>555-0105</span></td><td><span>Sales</span></td>", found);
            Assert.Contains("<td><span><a href='http://127.0.0.1/my/Person.aspx?accountname=contoso%5Calice'>>></a></span></td>", found);

            string none = AspNetHost.PostBack(SearchCase, page, "Find%24txtSearch=zed&Find%24btnDoSearch.x=1&Find%24btnDoSearch.y=1");
            // With no match, the whole output is just the not-found message.
            Assert.Equal("<br />Nothing matching <b>zed</b> was found. Try a different search.", none);
        }
    }
}
