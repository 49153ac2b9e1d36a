/*
 * Drives the org chart panel and search web parts through whole page requests against a chart
 * bound to the Employees list, and checks the HTML each part writes. Panel and Search build the
 * page: they add the chart and the part, connect them at LoadComplete unless the query has
 * connect=no, and write only the part's own child controls into page.Output at PreRenderComplete.
 * Click and Find send post backs with hand-built form bodies. The query string carries the parts'
 * settings under keys prefixed with each part's lower-case id, such as pn.DisplayFields and
 * sr.MaxSearch.
 */
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SharePointOrgChart.OrgChart.OrgChartPanel;
using SharePointOrgChart.OrgChart.OrgChartSearch;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// The panel and the search connected to a chart on the Employees list, as SharePoint's web part manager connects
    /// them after Load (Mono has no WebPartManager). The chart stays out of PreRender (see ListChartTests).
    /// </summary>
    public class ListPanelSearchTests
    {
        /// <summary>
        /// Renders each control in collection order through HostPage.Html and joins the pieces; an
        /// empty collection gives an empty string.
        /// </summary>
        private static string Html(ControlCollection controls)
        {
            return string.Concat(controls.Cast<Control>().Select(HostPage.Html));
        }

        static void Panel(HostPage page)
        {
            Chart chart = ListChartTests.AddChart(page);
            OrgChartPanel panel = ListChartTests.Part<OrgChartPanel>(page, "PN", "pn", p => { });
            // The connection is made after Load, at the point where the web part manager would
            // make it; connect=no leaves the panel unconnected so its no-chart message can be
            // checked.
            page.LoadComplete += delegate
            {
                if (page.Request["connect"] != "no")
                    panel.SetPanelConnectionInterface(chart.PanelInformation());
            };
            // Only the panel's children are rendered, so the output holds none of the chart's
            // markup.
            page.PreRenderComplete += delegate { page.Output = Html(panel.Controls); };
        }

        /// <summary>Posts back as the chart's link field does: the clicked key in the panel's hidden field, then __doPostBack.</summary>
        private static string Click(string key, string query)
        {
            // %24 is the URL-encoded '$' of the naming container separator, so the key lands in
            // the chart's hidden field; the event target OC with argument SPOC is the chart's own
            // post back, and the key is URL-encoded so its '/' survives the form body.
            return AspNetHost.PostBack(Panel, string.Empty, "__EVENTTARGET=OC&__EVENTARGUMENT=SPOC&OC%24OC_OrgChartPanelPrimaryKeyValue=" + HttpUtility.UrlEncode(key), query);
        }

        [Fact]
        public void PanelShowsTheClickedPerson()
        {
            // The space after "Picture," checks that display field names are trimmed, and the
            // lower-case key in department=Team still relabels the Department row as "Team".
            // Picture becomes a two-column image row, and ItemLinkField becomes a View link that
            // opens DispForm in a modal dialog.
            string html = Click("contoso/bob", "pn.DisplayFields=" + HttpUtility.UrlEncode("Picture, Job Title,Department,Account,ItemLinkField") + "&pn.ColumnTitles=department%3DTeam");

            Assert.StartsWith("<span><br /><br /><table border='0' class='ms-listviewtable' width='100%'><tr><td colspan='2' class='ms-vb'><img src='/WebResource.axd?d=", html);
            Assert.Contains("<tr><td class='ms-vb2'><strong>Job Title:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Chief Technology Officer</td></tr>"
                            + "<tr><td class='ms-vb2'><strong>Team:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>IT</td></tr>"
                            + "<tr><td class='ms-vb2'><strong>Account:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Bob Jones</td></tr>"
                            + "<tr><td colspan=2 style='text-align:center;' width='100%' class='ms-vb2'><a href='/Lists/Employees/DispForm.aspx?ID=2' onclick='SP.UI.ModalDialog.showModalDialog({url:this.href});return false;'>View</a></td></tr></table>", html);
            // The e-mail field is not in DisplayFields, so it must not leak into the table.
            Assert.DoesNotContain("bob@contoso.com", html);

            // HtmlTemplate replaces the table: {Title} and {Job Title} are filled from the item,
            // and {PresenceIndicator} becomes a span whose sip address comes from the field named
            // by PresenceEmail.
            html = Click("contoso/bob", "pn.HtmlTemplate=" + HttpUtility.UrlEncode("{Title} is {Job Title} {PresenceIndicator}") + "&pn.PresenceEmail=E-mail");
            Assert.StartsWith("<span>Bob Jones is Chief Technology Officer <span>", html);
            Assert.Contains("sip='bob@contoso.com'", html);
        }

        [Fact]
        public void PanelFallsBackToStartValueThenQueryStringAndSaysWhenItCannot()
        {
            // A plain request carries no clicked key, so the panel falls back to StartValue; with
            // no DisplayFields set, the default rows include the picture, a mailto link and a
            // PresenceIndicator row.
            string html = AspNetHost.Run(Panel, "pn.StartValue=contoso/carol&pn.PresenceEmail=E-mail");
            Assert.Contains("<img src='http://localhost/pictures/carol.png' />", html);
            Assert.Contains("<strong>Job Title:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'>Engineer</td>", html);
            Assert.Contains("<a href='mailto:carol@contoso.com'>carol@contoso.com</a>", html);
            Assert.Contains("<strong>PresenceIndicator:</strong></td><td style='text-align:left;' width='100%' class='ms-vb2'><span>", html);

            // With both set, the "who" value named by QueryStringField wins over StartValue, so
            // dave's job title appears instead of carol's.
            Assert.Contains("Personal Assistant", AspNetHost.Run(Panel, "pn.StartValue=contoso/carol&pn.QueryStringField=who&who=contoso/dave"));
            Assert.Equal("<span>Click on the organisation chart to see more information</span>", AspNetHost.Run(Panel));
            Assert.StartsWith("<span>No Org Chart Web Part Connected.", AspNetHost.Run(Panel, "connect=no"));
        }

        /// <summary>
        /// Same page shape as Panel, but the search part's SearchField defaults to Department and
        /// the chart's child controls are built before it is connected.
        /// </summary>
        static void Search(HostPage page)
        {
            Chart chart = ListChartTests.AddChart(page);
            OrgChartSearch search = ListChartTests.Part<OrgChartSearch>(page, "SR", "sr", s => { s.SearchField = "Department"; });
            page.LoadComplete += delegate
            {
                // EnsureChildControls is protected on Control, so it is reached through
                // Reflect.Call.
                Call(chart, "EnsureChildControls");
                if (page.Request["connect"] != "no")
                    search.SetSearchConnectionInterface(chart.SearchInformation());
            };
            // The results live inside the part's private UpdatePanel field "panel"; only its
            // content template is rendered.
            page.PreRenderComplete += delegate { page.Output = Html(((UpdatePanel)Get(search, "panel")).ContentTemplateContainer.Controls); };
        }

        /// <summary>Posts back the search box with the search button pressed.</summary>
        private static string Find(string text, string query)
        {
            // An image button posts its name with .x and .y click coordinates, which marks the
            // search button as pressed; __EVENTTARGET stays empty because this is not a
            // __doPostBack.
            return AspNetHost.PostBack(Search, string.Empty, "__EVENTTARGET=&SR%24txtSearch=" + HttpUtility.UrlEncode(text) + "&SR%24btnDoSearch=&SR%24btnDoSearch.x=3&SR%24btnDoSearch.y=4", query);
        }

        [Fact]
        public void SearchFindsPeopleAndLinksThemToChartAndPanel()
        {
            // The oc prefix sets the chart's LinkField. AdditionDisplayFields takes internal names
            // (Job_x0020_Title), ResultsHeader labels those columns in the same order, and %23 is
            // the URL-encoded '#' of the two row colours.
            string html = Find("it", "oc.LinkField=Title&sr.AdditionDisplayFields=Picture,Title,Job_x0020_Title&sr.ResultsHeader=Photo,Name,Job&sr.RowColor=%23eeeeee&sr.AlternateRowColor=%23dddddd");

            Assert.Contains("<br />Found <b>3</b> items.<table", html);
            Assert.Contains("<th style=\"text-align:left;\">Photo</th><th style=\"text-align:left;\">Name</th>", html);
            // Splitting on the alternate-row style gives three pieces, so exactly two of the rows
            // carry the alternate colour.
            Assert.Equal(3, html.Split(new[] { "<tr style=\"background-color:#dddddd;\">" }, 0).Length);
            Assert.Contains("<img width='64px' src='http://localhost/pictures/carol.png' />", html);
            // Each name link writes the key into both the chart's start-node field and the panel's
            // key field (the panel one only if present), then posts back to the chart, so one
            // click moves both parts.
            Assert.Contains("<a   onclick=\" var pk = document.getElementById('OC_OC_OrgChartStartNode');pk.value='contoso/bob';"
                            + "pk = document.getElementById('OC_OC_OrgChartPanelPrimaryKeyValue');if(pk!=null) pk.value='contoso/bob' ;__doPostBack('OC','SPOC')\"  href='javascript:void(0);'>Bob Jones</a>", html);
            Assert.Contains("Chief Technology Officer", html);
        }

        [Fact]
        public void SearchSaysNotFoundOrTooManyAndAppliesRulesAndSort()
        {
            Assert.Contains("Nothing matching <b>zzz</b> was found. Try a different search.", Find("zzz", null));
            // The search text is HTML-encoded in the message: "R&D <1>" shows as R&amp;D
            // &lt;1&gt;.
            Assert.Contains("Nothing matching <b>R&amp;D &lt;1&gt;</b> was found.", Find("R&D <1>", null));
            // MaxSearch=1 still reports all three matches but renders one row and adds a hint to
            // refine the search.
            string html = Find("IT", "sr.MaxSearch=1");
            Assert.Contains("Found <b>3</b> items.<br/>Consider refining your search criteria<br/>", html);
            Assert.Equal(2, html.Split(new[] { "</tr>" }, 0).Length); // one result row

            // Two SearchFields become an Or of Contains clauses in the CAML. The exclusion rule on
            // Person drops carol, leaving one engineer, and DebugMode prints the CAML
            // HTML-encoded.
            html = Find("engineer", "sr.SearchField=Department,Job_x0020_Title&sr.DataFilterExclusionRules=" + HttpUtility.UrlEncode("Person=carol$") + "&sr.SortOrder=Person%20DESC&sr.DebugMode=true");
            Assert.Contains("Found <b>1</b> items.", html);
            Assert.Contains("CAML: &lt;Where&gt;&lt;Or&gt;&lt;Contains&gt;&lt;FieldRef Name='Department'/&gt;", html);

            // Person DESC orders the three IT rows as erin, carol, bob by descending account name.
            html = Find("IT", "sr.SortOrder=Person%20DESC");
            Assert.True(html.IndexOf("contoso/erin") < html.IndexOf("contoso/carol") && html.IndexOf("contoso/carol") < html.IndexOf("contoso/bob"));

            Assert.Contains("Please connect this web part to a SharePoint Org Chart.", AspNetHost.Run(Search, "connect=no"));
        }
    }
}
