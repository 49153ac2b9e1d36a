using System;
using System.Data;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using OrgChart.Core;
using SharePointOrgChart.Rules;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// Item looks set by ConditionalFormatter as the engine draws an OrgChart's items. OrgChart.OnPreRender stops at InEditMode
    /// under Mono (see NOTES.md), so createOrgChart cannot run: the case hooks OrgChart's own oc_ItemCreated and oc_ItemPreRender
    /// to its OrgChartComponent as createOrgChart does, binds through OrgChart's databindOrgChart and hides the part before PreRender.
    /// </summary>
    public class ConditionalFormatTests
    {
        // Ann heads the chart with Pam as her assistant; Sam, Olga and Dev report to her
        private static DataTable People()
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "UniqueId", "ManagerId", "Name", "Department", "Grade" })
                table.Columns.Add(column);
            // IsAssistant is the only typed column. Grade stays text, and rule 1 compares it with
            // "8".
            table.Columns.Add("IsAssistant", typeof(bool));
            table.Rows.Add("1", "", "Ann", "Board", "9", false);
            // Pam matches only the quick rule. Her "Sales" against its "sales" shows EqualTo
            // ignores case.
            table.Rows.Add("2", "1", "Pam", "Sales", "1", true);
            // Sam matches both the quick rule and rule 1, so his look shows which of them wins.
            table.Rows.Add("3", "1", "Sam", "Sales", "9", false);
            // Olga matches no rule. Dev, next, matches rule 2 only, since his grade of 5 is below
            // rule 1's limit.
            table.Rows.Add("4", "1", "Olga", "Ops", "2", false);
            table.Rows.Add("5", "1", "Dev", "IT", "5", false);
            return table;
        }

        private static Chart Part(HostPage page, string id, Chart.BackgroundTypes background)
        {
            SPWeb web = new SPSite("http://localhost").RootWeb;
            web.Properties["SPOC_DEMO"] = DateTime.Now.ToString();
            SPContext.Current = new SPContext(web);
            // ChartItemColour is the look of items that no rule matches, which is Olga's look in
            // both charts.
            Chart part = new Chart { ID = id, QuickStartConfiguration = Chart.QuickConfigEnum.Done, BackGroundType = background, ChartItemColour = BackgroundImageColour.Teal };
            part.QuickField[1] = "Department";
            part.QuickOp[1] = UserRuleEnum.EqualTo;
            part.QuickValue[1] = "sales";
            part.QuickColor[1] = BackgroundImageColour.Red;
            part.Field1 = "Grade";
            part.Operator1 = UserRuleEnum.GreaterThan;
            part.Value1 = "8";
            part.CF1Colour = BackgroundImageColour.Green;
            // LargeWide is what widens Ann's box to 260px by 90px. Unmatched boxes stay 150px by
            // 70px.
            part.CF1Size = BackgroundImageSize.LargeWide;
            part.CF1BackgroundImageStyle = BackgroundImageStyle.Gradient;
            part.CF1HtmlTemplate = "<b>{Name}</b> grade {Grade}";
            part.Field2 = "Department";
            part.Operator2 = UserRuleEnum.InList;
            part.Value2 = "IT,HR";
            part.CF2ImageUrl = "/_layouts/images/it.png";
            // This height and width reach Dev's box as min-height 80px and width 150px.
            part.CF2ImageHeight = 80;
            part.CF2ImageWidth = 150;
            page.Init += delegate { page.PartsHolder.Controls.Add(part); };
            page.Load += delegate
            {
                // Makes the child controls first, since OrgChartComponent is hooked next.
                Call(part, "EnsureChildControls");
                DataBoundOrganisationChart component = part.OrgChartComponent;
                // Both handlers are hooked before databindOrgChart runs, so every item made while
                // binding passes through them.
                component.ItemCreated += (OrganisationChartItemEventHandler)Delegate.CreateDelegate(typeof(OrganisationChartItemEventHandler), part, "oc_ItemCreated");
                component.ItemPreRender += (OrganisationChartItemEventHandler)Delegate.CreateDelegate(typeof(OrganisationChartItemEventHandler), part, "oc_ItemPreRender");
                // the item templates createOrgChart sets for the background type
                string template = "<span class='who'>{Name}</span>";
                // The CSS chart wraps the template in the part's CssDiv. The closing div is
                // asserted after each name.
                component.ChartItem.HtmlTemplate = background == Chart.BackgroundTypes.CSS ? part.CssDiv + template + "</div>" : template;
                component.AssistantItem.HtmlTemplate = template;
                component.DataSource = People();
                Call(part, "databindOrgChart");
            };
            // Hidden before PreRender so OnPreRender does not run. Looks shows the parts again
            // only at PreRenderComplete, to write their components.
            page.LoadComplete += delegate { part.Visible = false; };
            return part;
        }

        static void Looks(HostPage page)
        {
            Chart graphical = Part(page, "g", Chart.BackgroundTypes.Graphical);
            graphical.DebugMode = true;
            Chart css = Part(page, "c", Chart.BackgroundTypes.CSS);
            page.PreRenderComplete += delegate
            {
                graphical.Visible = css.Visible = true;
                // The three pieces are split on "|||" in this order: graphical, CSS, then the
                // debug text of the graphical part, the only part with DebugMode.
                page.Output = HostPage.Html(graphical.OrgChartComponent) + "|||" + HostPage.Html(css.OrgChartComponent) + "|||"
                    + Get(graphical, "_debugInformation");
            };
        }

        [Fact]
        public void QuickRulesThenRulesOneToFourSetEachItemsLook()
        {
            string[] html = Regex.Split(AspNetHost.Run(Looks), Regex.Escape("|||"));

            // rule 1 (grade above 8): colour, style, size and template; rule 2 (IT or HR): the custom image at its size
            string g = html[0];
            Assert.Contains("background:linear-gradient(#ffffff,#6aa84f);border-radius:6px;width:260px;min-height:90px;'><b>Ann</b> grade 9<", g);
            Assert.Contains("background:url(\"/_layouts/images/it.png\") no-repeat;background-size:100% 100%;width:150px;min-height:80px;'><span class='who'>Dev<", g);
            // the quick rule (Sales) colours the assistant, and Sam before rule 1 (whose template Sam still gets)
            Assert.Contains("background:#c0504d;border-radius:10px;width:150px;min-height:70px;'><span class='who'>Pam<", g);
            // Sam gets the quick rule's colour yet rule 1's template.
            Assert.Contains("background:#c0504d;border-radius:10px;width:150px;min-height:70px;'><b>Sam</b> grade 9<", g);
            // no rule: the chart item's look
            Assert.Contains("background:#4bacc6;border-radius:10px;width:150px;min-height:70px;'><span class='who'>Olga<", g);
            // the quick rule applied is written to the debug output
            Assert.Contains("<legend>User Rules Applied</legend>Field: <b>Department</b> Operator: <b>EqualTo</b> Value: <b>sales</b>", html[2]);

            // with the CSS background a matching rule's template is drawn in the CSS box of its colour
            string c = html[1];
            Assert.Contains("background-color: Green;'><b>Ann</b> grade 9</div>", c);
            Assert.Contains("background-color: Red;'><b>Sam</b> grade 9</div>", c);
            Assert.Contains("background-color: Teal;'><span class='who'>Olga</span></div>", c);
        }
    }
}
