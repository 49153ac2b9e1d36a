/*
 * Drives the chart engine, DataBoundOrganisationChart, over an in-memory table of nine people and
 * checks the HTML it draws, and drives the OrgChart web part through reflection. Each case runs
 * inside an AspNetHost page: it adds engines or the part in PreInit or Init, binds in Load, and in
 * LoadComplete or PreRenderComplete writes rendered HTML or values into HostPage.Output, several
 * results joined by "|||" that the test splits apart. Part gives the web part a SharePoint web
 * whose SPOC_DEMO property dates the trial, and the trial tests read the part's button and post it
 * back.
 */
using System;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using OrgChart.Core;
using SharePointOrgChart.OrgChart.QuickConfig;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// The chart engine as the project drives it. OrgChart.OnPreRender stops at InEditMode under Mono (see NOTES.md), so the
    /// OrgChart cases run its own methods behind that point (CreateChildControls, databindOrgChart, the events it hooks)
    /// and hide the part before PreRender unless its trial has lapsed (that branch does not reach InEditMode).
    /// </summary>
    public class ChartEngineTests
    {
        /// <summary>
        /// Every item kind uses this template, so each drawn person appears as 'who'&gt;Name&lt;
        /// and At can locate them in the HTML.
        /// </summary>
        private const string Who = "<span class='who'>{Name}</span>";

        // Ann heads the chart; Pam is her assistant; Dan and Dora are leaves (Dora is kept out of smart draw); Otto is five levels down.
        public static DataTable People()
        {
            // Also the select method of the ObjectDataSource in Branches, which calls it by name,
            // so it must stay public and static.
            DataTable table = new DataTable();
            table.Columns.Add("UniqueId");
            table.Columns.Add("ManagerId");
            table.Columns.Add("Name");
            table.Columns.Add("IsAssistant", typeof(bool));
            table.Columns.Add("ExcludeFromSmartDraw", typeof(bool));
            table.Columns.Add("ExtendVertical");
            // Each row is UniqueId, ManagerId, Name, a for an assistant, x for excluded from smart
            // draw, ExtendVertical; empty fields may be left off the end.
            string[] rows = { "1,,Ann", "2,1,Pam,a", "3,1,Dev", "4,1,Ops,,,40", "5,3,Dan", "6,3,Dora,,x", "7,4,Olaf", "8,7,Oona", "9,8,Otto" };
            foreach (string row in rows)
            {
                // Three commas are appended so every row splits into at least six fields:
                // "2,1,Pam,a" gives 2, 1, Pam, a, "", "", so Pam is an assistant, not excluded,
                // with ExtendVertical 0, while "4,1,Ops,,,40" keeps 40.
                string[] v = (row + ",,,").Split(',');
                table.Rows.Add(v[0], v[1], v[2], v[3] == "a", v[4] == "x", v[5] == "" ? "0" : v[5]);
            }
            return table;
        }


        /// <summary>
        /// Adds an engine with the ID chart; a case that adds several gives the others their own
        /// IDs, as LookAndFeel does for b and c.
        /// </summary>
        private static DataBoundOrganisationChart Engine(HostPage page, DataTable data)
        {
            DataBoundOrganisationChart chart = new DataBoundOrganisationChart { ID = "chart", DataSource = data };
            chart.ChartItem.HtmlTemplate = Who;
            chart.AssistantItem.HtmlTemplate = Who;
            chart.StackItem.HtmlTemplate = Who;
            page.PartsHolder.Controls.Add(chart);
            return chart;
        }

        /// <summary>An OrgChart part as SharePoint adds it, on a web whose trial began the given days ago.</summary>
        private static Chart Part(HostPage page, int trialDays)
        {
            SPWeb web = new SPSite("http://localhost").RootWeb;
            web.CurrentUser = new SPUser(1, "i:0#.w|example\\ann", "ann@example.com", "Ann");
            // SPOC_DEMO holds the trial's start as text: trialDays 0 dates it now, 50 puts it 50
            // days back, and each request that runs the case sets it anew before the part reads
            // it.
            web.Properties["SPOC_DEMO"] = DateTime.Now.AddDays(-trialDays).ToString();
            SPContext.Current = new SPContext(web);
            Chart part = new Chart { ID = "oc", QuickStartConfiguration = Chart.QuickConfigEnum.Done };
            // The web and context are set while the case runs in PreInit; the part itself joins
            // the page at Init.
            page.Init += delegate { page.PartsHolder.Controls.Add(part); };
            return part;
        }

        static void LookAndFeel(HostPage page)
        {
            DataBoundOrganisationChart a = Engine(page, People());
            a.ChartItem.Colour = BackgroundImageColour.Teal;
            a.ChartItem.BackgroundImageStyle = BackgroundImageStyle.Gradient;
            a.ChartItem.Size = BackgroundImageSize.LargeBoth;
            a.AssistantItem.LineStyle = "Dashed";
            a.LineColour = System.Drawing.Color.Red;
            // With depth 3 Ann, Ops and Olaf are drawn, and Oona, a level further down, is not.
            a.MaximumDepth = 3;
            a.SortOrder = "Name DESC";
            a.EnableSmartDraw = true;

            DataBoundOrganisationChart b = Engine(page, People());
            b.ID = "b";
            b.MaximumDepth = 3;
            b.RenderTopDown = false;
            b.StackItem.ShowStackItems = true;
            b.StackItem.StackDepth = 3;
            b.StackItem.StackThreshold = 2;
            b.StackItem.Colour = BackgroundImageColour.Red;

            DataBoundOrganisationChart c = Engine(page, People());
            c.ID = "c";
            c.HideFirstItem = true;

            // Bound in Load and rendered in PreRenderComplete, each engine alone through
            // HostPage.Html, joined by |||.
            page.Load += delegate { a.DataBind(); b.DataBind(); c.DataBind(); };
            page.PreRenderComplete += delegate { page.Output = HostPage.Html(a) + "|||" + HostPage.Html(b) + "|||" + HostPage.Html(c); };
        }

        private static int At(string html, string name)
        {
            // Ordinal index of the person's span, or -1 when the name is not drawn; the trailing <
            // stops a name from matching a longer one that begins with it.
            return html.IndexOf("'who'>" + name + "<", StringComparison.Ordinal);
        }

        [Fact]
        public void ChartIsDrawnWithTheLookAndFeelSettings()
        {
            string[] html = Regex.Split(AspNetHost.Run(LookAndFeel), Regex.Escape("|||"));

            // assistant beside Ann on a dashed line; siblings sorted by name descending; three levels; Dan (a leaf) in the
            // smart-draw column, Dora (excluded) in the row; Olaf, last level with reports, gets a down arrow
            string a = html[0];
            // Checks the draw order by position in the HTML: Ann, Pam, Ops with Olaf below, Dev
            // with Dora, then the smart-draw column, found as the last padding-left:8px, holding
            // Dan.
            Assert.True(At(a, "Ann") < At(a, "Pam") && At(a, "Pam") < At(a, "Ops") && At(a, "Ops") < At(a, "Olaf") && At(a, "Olaf") < At(a, "Dev")
                && At(a, "Dev") < At(a, "Dora") && At(a, "Dora") < a.LastIndexOf("padding-left:8px") && a.LastIndexOf("padding-left:8px") < At(a, "Dan"), a);
            Assert.Equal(-1, At(a, "Oona"));
            Assert.Contains("border-top:1px dashed Red", a);
            Assert.Contains("height:55px", a); // Ops's connector lengthened by its ExtendVertical 40
            // The down arrow posts back to the engine named chart with D followed by the person's
            // UniqueId, here Olaf's 7.
            Assert.Contains("__doPostBack('chart','D7')", HttpUtility.HtmlDecode(a));
            Assert.Matches("linear-gradient\\(#ffffff,#4bacc6\\);border-radius:6px;width:200px;min-height:90px;'><span class='who'>Ann<", a);

            // bottom-up: the reports above their manager, the line joining them below; Dev's two reports stacked at level three in red
            string b = html[1];
            Assert.True(At(b, "Dan") < At(b, "Dev") && At(b, "Dev") < At(b, "Ann"), b);
            Assert.Contains("border-bottom:1px solid Black", b);
            Assert.Contains("border-right:1px solid Black;border-bottom:1px solid Black", b);
            // #c0504d is the colour the engine writes for BackgroundImageColour.Red, as
            // ItemCreatedHandlerColoursEachItem shows for Dev.
            Assert.Matches("#c0504d[^>]*><span class='who'>Dan<", b);
            Assert.Matches("#c0504d[^>]*><span class='who'>Dora<", b);

            // hidden first item: Ann and her assistant are not drawn, her reports are, down to the fourth level
            string c = html[2];
            Assert.Equal(-1, At(c, "Ann"));
            Assert.Equal(-1, At(c, "Pam"));
            Assert.True(At(c, "Dev") > 0 && At(c, "Oona") > 0 && At(c, "Otto") == -1, c);
        }

        static void ColourPerItem(HostPage page)
        {
            DataBoundOrganisationChart chart = Engine(page, People());
            chart.ItemCreated += delegate(object sender, OrganisationChartItemEventArgs e)
            {
                // The handler changes the shared ChartItem colour as each item is created, so the
                // colour is taken per item: Dev is red, and Ann, Ops and Dan are blue.
                chart.ChartItem.Colour = "Dev".Equals(e.DataItem["Name"]) ? BackgroundImageColour.Red : BackgroundImageColour.Blue;
            };
            page.Load += delegate { chart.DataBind(); };
            page.PreRenderComplete += delegate { page.Output = HostPage.Html(chart); };
        }

        [Fact]
        public void ItemCreatedHandlerColoursEachItem()
        {
            string html = AspNetHost.Run(ColourPerItem);

            Assert.Matches("#c0504d[^>]*><span class='who'>Dev<", html);
            Assert.Matches("#4f81bd[^>]*><span class='who'>Ann<", html);
            Assert.Matches("#4f81bd[^>]*><span class='who'>Ops<", html);
            Assert.Matches("#4f81bd[^>]*><span class='who'>Dan<", html);
        }

        static void Branches(HostPage page)
        {
            DataTable loop = People();
            // Ann's manager becomes Ops, whose manager is Ann, so the table has a loop and no row
            // without a manager.
            loop.Rows[0]["ManagerId"] = "4";
            // Binds a fresh engine and returns its item count and HTML as count:html, or the
            // message of the OrgChartException the bind throws.
            Func<DataTable, string, object, string> bind = delegate(DataTable data, string sort, object start)
            {
                DataBoundOrganisationChart chart = Engine(page, data);
                chart.NoDataHtml = "Nobody here";
                chart.SortOrder = sort;
                chart.StartValue = start;
                try
                {
                    chart.DataBind();
                    return chart.ChartItems.Count + ":" + HostPage.Html(chart);
                }
                catch (OrgChartException ex)
                {
                    return "OrgChartException:" + ex.Message;
                }
            };

            Chart part = Part(page, 0);
            page.Load += delegate
            {
                // a start value that matches nobody: OrgChart binds again from AutoStart's root
                DataBoundOrganisationChart component = part.OrgChartComponent;
                component.DataSource = People();
                component.StartValue = "nobody";
                Call(part, "databindOrgChart");
                // Records the StartValue OrgChart ended with and the item count; the test expects
                // 1:8, Ann's id as the new start.
                string retried = component.StartValue + ":" + component.ChartItems.Count;

                // bound through a data source control named by DataSourceID
                ObjectDataSource source = new ObjectDataSource(typeof(ChartEngineTests).AssemblyQualifiedName, "People") { ID = "people" };
                page.PartsHolder.Controls.Add(source);
                DataBoundOrganisationChart bySource = new DataBoundOrganisationChart { DataSourceID = "people" };
                page.PartsHolder.Controls.Add(bySource);
                bySource.DataBind();

                // In order: an empty copy of the columns, an unknown sort column, the loop started
                // at Ops, the loop with no start, a start nobody matches on a bare engine, the
                // OrgChart retry, and the DataSourceID item count.
                page.Output = string.Join("|||", bind(People().Clone(), null, ""), bind(People(), "Nope", ""), bind(loop, null, "4"), bind(loop, null, ""),
                    bind(People(), null, "nobody"), retried, bySource.ChartItems.Count.ToString());
                part.Visible = false;
            };
        }

        [Fact]
        public void BranchesNoDataBadSortLoopAndStartValueNotFound()
        {
            string[] lines = Regex.Split(AspNetHost.Run(Branches), Regex.Escape("|||"));

            Assert.Contains("Nobody here", lines[0]);
            Assert.StartsWith("OrgChartException:The sort expresion", lines[1]);
            Assert.StartsWith("OrgChartException:", lines[2]);
            Assert.StartsWith("OrgChartException:", lines[3]);
            // On a bare engine a start value that matches nobody gives zero items and no
            // exception, unlike the OrgChart part, which binds again.
            Assert.StartsWith("0:", lines[4]);
            Assert.DoesNotContain("'who'", lines[4]);
            Assert.Equal("1:8", lines[5]);
            Assert.Equal("8", lines[6]);
        }

        static void Navigate(HostPage page)
        {
            Chart part = Part(page, 0);
            page.Load += delegate
            {
                // Only the first GET binds the people; on post back the part handles the arrow's
                // event itself.
                if (!page.IsPostBack)
                {
                    Call(part, "EnsureChildControls");
                    part.OrgChartComponent.DataSource = People();
                    Call(part, "databindOrgChart");
                }
            };
            page.LoadComplete += delegate
            {
                // orgChartStartNode is the part's private hidden field; after the arrow's post
                // back it holds the id the chart starts from.
                page.Output = "start=" + ((System.Web.UI.HtmlControls.HtmlInputHidden)Get(part, "orgChartStartNode")).Value;
                part.Visible = false;
            };
            page.PreRenderComplete += delegate
            {
                if (page.IsPostBack)
                    return;
                // On the first GET the part, hidden through PreRender, is shown again and
                // rendered: the engine first, then the whole part.
                part.Visible = true;
                page.Output = HostPage.Html(part.OrgChartComponent) + "|||" + HostPage.Html(part);
            };
        }

        [Fact]
        public void DownArrowPostsBackAndOrgChartStartsThere()
        {
            string html = HttpUtility.HtmlDecode(Regex.Split(AspNetHost.Run(Navigate), Regex.Escape("|||"))[0]);
            // D8 is the down arrow of Oona, UniqueId 8.
            Match arrow = Regex.Match(html, @"__doPostBack\('([^']+)','(D8)'\)");
            Assert.True(arrow.Success, html);

            // Posts back only the arrow's event target and argument; the part's handler then sets
            // the start node to 8.
            string after = AspNetHost.PostBack(Navigate, "", "__EVENTTARGET=" + HttpUtility.UrlEncode(arrow.Groups[1].Value) + "&__EVENTARGUMENT=D8");
            Assert.Equal("start=8", after);
        }

        [Fact]
        public void EvaluationExpiryIsWrittenInPlaceOfTheChart()
        {
            // The first piece is the engine alone, the second the whole part, as Navigate renders
            // them on a first GET.
            string[] html = Regex.Split(AspNetHost.Run(Navigate), Regex.Escape("|||"));

            Assert.Contains("<div>Ann</div>", html[0]);
            Assert.StartsWith("Thank you for evaluating the SharePoint Org Chart this evaluation version has expired", html[1]);
            Assert.DoesNotContain("SPOCChart", html[1]);
        }

        static void LapsedTrial(HostPage page)
        {
            // A trial dated 50 days back makes the part show the continue button and its message
            // instead of the chart.
            Chart part = Part(page, 50);
            page.PreRenderComplete += delegate
            {
                // expiredButton is a private field, read by reflection.
                Button button = (Button)Get(part, "expiredButton");
                Label message = null;
                // Keeps the last Label among the part's direct children, the expiry message.
                foreach (Control control in part.Controls)
                    message = control as Label ?? message;
                // Output lines: the button's UniqueID, Visible:Text, the message, whether the
                // engine is visible, and SPOC_DEMO as the request leaves it.
                page.Output = string.Join("\n", button.UniqueID, button.Visible + ":" + button.Text, message.Text,
                    part.OrgChartComponent.Visible.ToString(), SPContext.Current.Web.Properties["SPOC_DEMO"]);
            };
        }

        [Fact]
        public void LapsedTrialAsksToContinueAndTheButtonMovesTheDate()
        {
            string[] lines = AspNetHost.Run(LapsedTrial).Split('\n');
            Assert.Equal("True:.... Press Here To Continue Evaluation ....", lines[1]);
            Assert.Contains("(days 50)<br/>Thank you for evaluating the SharePoint Org Chart", lines[2]);
            Assert.Equal("False", lines[3]);

            // A Button raises Click when its UniqueID is posted as a form field, so the name comes
            // from the UniqueID written first by the case.
            lines = AspNetHost.PostBack(LapsedTrial, "", "__EVENTTARGET=&" + HttpUtility.UrlEncode(lines[0]) + "=Continue").Split('\n');
            // Part dates the trial 50 days back on this request too and the click moves it,
            // leaving it about 48 days back, a change of two days; the 0.1-day window allows for
            // time passing.
            Assert.InRange((DateTime.Now - DateTime.Parse(lines[4])).TotalDays, 47.9, 48.1);
        }

        static void WizardPreview(HostPage page)
        {
            // Settings the step reads from the part: two fields to show, a CSS background in Teal,
            // depth 3 and the navigation bar.
            Chart chart = new Chart { ChartItemFieldsToShow = "Title,Department", BackGroundType = Chart.BackgroundTypes.CSS, ChartItemColour = BackgroundImageColour.Teal, MaxChartDepth = 3, ShowNavigationBar = true };
            page.Init += delegate
            {
                // as OrgChart.setUpWizardStep loads the step
                Control step = page.LoadControl("~/_CONTROLTEMPLATES/SharePointOrgChart/QuickConfigStepFour.ascx");
                ((IWizardStep)step).OrgChartWebPart = chart;
                // Added in Init after the step has been handed the part, so its settings are there
                // when the step's own events run.
                page.PartsHolder.Controls.Add(step);
            };
        }

        [Fact]
        public void WizardPreviewDrawsTheSampleChart()
        {
            string html = HttpUtility.HtmlDecode(AspNetHost.Run(WizardPreview));

            // from sample person 1 down three levels: 1, assistant 99, 2, 3, 4, 8, 9, 10 and 11, each in the CSS box of the chosen colour
            Assert.Equal(9, Regex.Matches(html, "<img src='/_Layouts/Images/SharePointOrgChart/defaultphoto.jpg'").Count);
            // Each of the nine sample boxes carries the chosen colour as a CSS background-color,
            // and no SPOCBGCOLOUR token is left in the HTML.
            Assert.Equal(9, Regex.Matches(html, "background-color: Teal;'><table class='SPOCTemplate'").Count);
            Assert.Equal(9, Regex.Matches(html, "<b>Title</b></div><div>Department</div>").Count);
            Assert.DoesNotContain("SPOCBGCOLOUR", html);
            // U0 is an up arrow and D4 a down arrow for sample person 4, in the same
            // letter-plus-id form as the engine's arrows.
            Assert.Contains("','U0')", html);
            Assert.Contains("','D4')", html);
        }
    }
}
