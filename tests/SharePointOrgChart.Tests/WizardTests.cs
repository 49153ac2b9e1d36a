/*
 * Drives the quick configuration wizard through simulated requests and postbacks, then reads back
 * what each step saved to the stored chart part. Wizard handles every request. On "new=1" it
 * rebuilds the farm into the static _web, which later requests and Draw reuse, so the calls within
 * a test must run in order. It emits the saved chart's fields as a pipe-separated STATE line,
 * which State splits for the assertions, and Post replays a page with extra form fields. Draw
 * renders the saved chart from the same web and lists the primary keys of the items it drew.
 */
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using SharePointOrgChart.OrgChart.QuickConfig;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// The quick configuration wizard on a page whose stored web part is the chart "oc". OrgChart.setUpWizardStep stops at
    /// InEditMode under Mono (see NOTES.md), so each case lays out the chart's controls as its CreateChildControls does
    /// (the evaluation button, then the saved step, handed the chart built from the page's stored part, as SharePoint
    /// builds it) and, after a step change, as its OnPreRender does (cleared, then the new step); the saved part follows.
    /// </summary>
    public class WizardTests
    {
        /// <summary>
        /// Set only by a "new=1" request and read by every later Wizard and Draw call, so each walk
        /// must start with one.
        /// </summary>
        private static SPWeb _web;

        /// <summary>
        /// Reads the part "oc" afresh from the page's stored web parts, so callers see what was
        /// saved rather than the copy the steps change; the manager is disposed on return.
        /// </summary>
        private static Chart StoredChart(HostPage page)
        {
            using (SPLimitedWebPartManager manager = _web.GetFile(page.Request.Url.ToString()).GetLimitedWebPartManager(PersonalizationScope.Shared))
                return (Chart)manager.WebParts["oc"];
        }

        static void Wizard(HostPage page)
        {
            if (page.Request["new"] != null)
            {
                _web = Farm.Build();
                // Adds a view named Heads and a Head text field to the Employees list; the
                // view-reopening case later posts them as the list and the manager column.
                ListChartTests.AddView("Heads", null, "Title", Farm.Employees.Fields.Add("Head", SPFieldType.Text, false));
                // Stores a blank chart with ID "oc" in zone Main, which StoredChart then finds by
                // that ID.
                _web.GetFile(page.Request.Url.ToString()).GetLimitedWebPartManager(PersonalizationScope.Shared).AddWebPart(new Chart { ID = "oc" }, "Main", 0);
            }
            SPContext.Current = new SPContext(_web);
            Chart chart = StoredChart(page);
            // With "static=1" the steps get a chart that is not on the page, so nothing they
            // change can be saved.
            if (page.Request["static"] != null)
                chart = new Chart { ID = "static" };
            page.Init += delegate
            {
                page.PartsHolder.Controls.Add(new Button { Visible = false });
                AddStep(page, chart);
            };
            page.PreRender += delegate
            {
                // Only a step's change or done event sets this item, and then the controls are
                // rebuilt so AddStep picks the control for the chart's new
                // QuickStartConfiguration.
                if (page.Items["event"] != null)
                {
                    page.PartsHolder.Controls.Clear();
                    AddStep(page, chart);
                }
            };
            page.PreRenderComplete += delegate
            {
                // Read back after all handlers so STATE shows persisted values; the assertions
                // index the fields as 0 step, 1 data source, 2 list URL, 3 key, 4 manager, 5
                // picture, 6 fields shown, 7 item link, 8 colour, 9 depth, 10 event, 11 list
                // titles, 12 title.
                Chart saved = StoredChart(page);
                page.PartsHolder.Controls.Add(new LiteralControl(string.Format("<pre>STATE {0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}</pre>",
                    saved.QuickStartConfiguration, saved.DataSourceType, saved.UrlForList, saved.PrimaryKey, saved.ManagerId, saved.ChartItemPictureField,
                    saved.ChartItemFieldsToShow, saved.ShowItemLink, saved.ChartItemColour, saved.MaxChartDepth, page.Items["event"],
                    string.Join(",", _web.Lists.Select(l => l.Title)), saved.Title)));
            };
        }

        /// <summary>
        /// Indexed by the numeric QuickStartConfiguration, so its order must follow that enum's
        /// values from Start to Done.
        /// </summary>
        private static readonly string[] Steps = { "QuickConfigStepOne", "QuickConfigStepTwo", "QuickConfigStepThree", "QuickConfigStepFour", "QuickConfigDone" };

        private static void AddStep(HostPage page, Chart chart)
        {
            Control step = page.LoadControl("~/_CONTROLTEMPLATES/SharePointOrgChart/" + Steps[(int)chart.QuickStartConfiguration] + ".ascx");
            // A fixed ID, so every step's posted field names begin with STEP4$, which the posts
            // below send URL-encoded as STEP4%24.
            step.ID = "STEP4";
            page.PartsHolder.Controls.Add(step);
            IWizardStep wizardStep = step as IWizardStep;
            if (wizardStep != null)
            {
                // Kept false so the step runs as it would on a page outside edit mode.
                wizardStep.InEditMode = false;
                wizardStep.WizardDone += delegate { page.Items["event"] = "done"; };
                wizardStep.OrgChartWebPart = chart;
                wizardStep.WizardChangeStep += delegate { page.Items["event"] = "change"; };
            }
        }

        private static string[] State(string html)
        {
            // Fields come back in the order Wizard wrote them; a page with no STATE line gives a
            // single empty entry.
            return Regex.Match(html, "<pre>STATE (.*)</pre>").Groups[1].Value.Split('|');
        }

        private static string Post(string html, string fields)
        {
            // Replays the page in html as a postback to Wizard, adding the given form fields.
            return AspNetHost.PostBack(Wizard, html, fields);
        }

        static void Draw(HostPage page)
        {
            SPContext.Current = new SPContext(_web);
            Chart chart = StoredChart(page);
            // Hidden, so the chart goes through the page's life cycle without rendering; its data
            // is pulled through its own private methods after load.
            chart.Visible = false;
            page.PartsHolder.Controls.Add(chart);
            page.LoadComplete += delegate
            {
                Call(chart, "EnsureChildControls");
                // Holds the two results fetchDataFromSharePointList passes out through
                // by-reference parameters, read back from the array after the call.
                object[] args = { null, false };
                Call(chart, "fetchDataFromSharePointList", args);
                ListChartTests.Wire(chart, (DataTable)args[0], (bool)args[1]);
                Call(chart, "databindOrgChart");
                // Each drawn item's primary key, in drawing order, for comparison with the
                // expected people.
                page.Output = string.Join(",", chart.OrgChartComponent.ChartItems.Select(i => i.DataItem[chart.PrimaryKey]));
            };
        }

        [Fact]
        public void ExistingListWalksFromStartToDoneWithTheButtonsAndTheChartDrawsFromTheSavedValues()
        {
            string html = AspNetHost.Run(Wizard, "new=1");
            // Value 5 in the data-source list is the choice the moves case below expects to lead
            // to ActiveDirectory.
            Assert.Contains("<option value=\"5\">Active Directory</option>", html);
            Assert.Equal("Start", State(html)[0]);

            // each button answers the next step, and the walk goes on from that page
            html = Post(html, "STEP4%24txtTitle=Team&STEP4%24drpDataSource=1&STEP4%24QuickConfigFooter1%24btnNext=Next");
            Assert.Equal(new[] { "ConfigureData", "SharePointList" }, State(html).Take(2));
            // Index 10 is the wizard event raised on the last post.
            Assert.Equal("change", State(html)[10]);

            // Posting __EVENTTARGET for drpLists runs its change handler, which fills the view and
            // column lists for Employees.
            html = Post(html, "__EVENTTARGET=STEP4%24drpLists&STEP4%24drpLists=Employees");
            Assert.Contains("<option value=\"Lists/Employees/AllItems.aspx\">All Items</option>", html);
            Assert.Contains("<option value=\"Job Title\">Job Title</option>", html);
            html = Post(html, "STEP4%24drpLists=Employees&STEP4%24drpView=Lists%2FEmployees%2FAllItems.aspx&STEP4%24drpPrimaryKey=Person&STEP4%24drpManager=Manager&STEP4%24QuickConfigFooter1%24btnNext=Next");
            // The saved URL gains a leading slash over the posted view value.
            Assert.Equal(new[] { "ShowColumns", "SharePointList", "/Lists/Employees/AllItems.aspx", "Person", "Manager" }, State(html).Take(5));

            Assert.Contains("<label for=\"STEP4_chkFields_3\">Job Title</label>", html);
            html = Post(html, "STEP4%24drpPicture=Picture&STEP4%24chkFields%240=Title&STEP4%24chkFields%243=Job+Title&STEP4%24chkShowItemLink=on&STEP4%24QuickConfigFooter1%24btnNext=Next");
            // Only the step and indexes 5 to 7 are kept; Job Title was checked as item 3 and comes
            // back after Title.
            Assert.Equal(new[] { "FormatChart", "Picture", "Title,Job Title", "True" }, State(html).Where((s, i) => i == 0 || (i >= 5 && i <= 7)));

            // back from step four and on again: the saved box style is shown, not the first
            html = Post(html, "STEP4%24txtDepth=2&STEP4%24drpTemplateStyle=PhotoLeft&STEP4%24drpBackgroundType=Graphical&STEP4%24drpColour=Green&STEP4%24drpBgStyle=4&STEP4%24drpSize=MediumBoth&STEP4%24QuickConfigFooter1%24btnPrevStep=Previous");
            html = Post(html, "STEP4%24drpPicture=Picture&STEP4%24chkFields%240=Title&STEP4%24chkFields%243=Job+Title&STEP4%24chkShowItemLink=on&STEP4%24QuickConfigFooter1%24btnNext=Next");
            // drpBgStyle=4 was only ever posted together with Previous, so going back must have
            // saved it.
            Assert.Contains("<option selected=\"selected\" value=\"4\">Solid</option>", html);

            html = Post(html, "STEP4%24chkNavigation=on&STEP4%24txtDepth=2&STEP4%24drpTemplateStyle=PhotoLeft&STEP4%24drpBackgroundType=Graphical&STEP4%24drpColour=Green&STEP4%24drpBgStyle=1&STEP4%24drpSize=MediumBoth&STEP4%24QuickConfigFooter1%24btnDone=Done");
            // The title "Team" typed in step one survives every later step, at index 12.
            Assert.Equal(new[] { "Done", "Title,Job Title", "Green", "2", "done", "Team" }, State(html).Where((s, i) => i == 0 || i == 6 || i == 8 || i == 9 || i == 10 || i == 12));

            // the saved list, view, key and manager columns
            Assert.Equal("contoso\\alice,contoso\\dave,contoso\\bob,contoso\\carol,contoso\\erin", AspNetHost.Run(Draw));
        }

        [Fact]
        public void EachDataSourceChoiceMovesToItsStepAndANewListIsCreatedAndDrawn()
        {
            // Each entry holds the data-source value in its first character and, after the colon,
            // the expected step and source; for example, "3:ShowColumns|UserProfile" posts 3 and
            // expects both of those.
            string[] moves = { "1:ConfigureData|SharePointList", "2:ShowColumns|SharePointList", "3:ShowColumns|UserProfile", "4:ConfigureData|Database", "5:ShowColumns|ActiveDirectory" };
            foreach (string move in moves)
            {
                // A fresh farm for each choice, so no choice sees another's saved part.
                string html = AspNetHost.Run(Wizard, "new=1");
                html = Post(html, "STEP4%24txtTitle=Team&STEP4%24drpDataSource=" + move[0] + "&STEP4%24QuickConfigFooter1%24btnNext=Next");
                Assert.Equal(move.Substring(2), string.Join("|", State(html).Take(2)));
            }

            // the last walk chose a new list: step one created it with the sample people and saved its columns
            string newList = AspNetHost.Run(Wizard, "new=1");
            // Done straight from step one with choice 2 creates the list Team and saves its
            // columns without visiting the other steps.
            string[] state = State(Post(newList, "STEP4%24txtTitle=Team&STEP4%24drpDataSource=2&STEP4%24QuickConfigFooter1%24btnDone=Done"));
            Assert.Equal(new[] { "Done", "SharePointList", "Team", "Person", "Manager", "Picture", "PersonFullName,Job Title", "False" }, state.Take(8));
            Assert.Equal("done", state[10]);
            Assert.Equal("Employees,Team", state[11]);
            Assert.Equal("One, Number (CEO),Deux, Numero (Director-1),Quattro, Numero (Manager-1),Vijf, Nummer (Manager-2),Trois, Nombre (Director-2),Sechs, Nummer (Manager-3),Tujuh, Nomor (Manager-4)",
                AspNetHost.Run(Draw));

            // a typed list name that cannot be read: step three says why
            string unread = AspNetHost.Run(Wizard, "new=1");
            unread = Post(unread, "STEP4%24drpDataSource=1&STEP4%24QuickConfigFooter1%24btnNext=Next");
            // Nurses names no list, so the warning appears while STATE still moves on to
            // ShowColumns.
            unread = Post(unread, "STEP4%24txtListName=Nurses&STEP4%24txtPrimaryKey=Person&STEP4%24txtManager=Manager&STEP4%24QuickConfigFooter1%24btnNext=Next");
            Assert.Equal("ShowColumns", State(unread)[0]);
            Assert.Contains("class=\"SPOCWizardWarning\">There is no list at Nurses</span>", unread);

            // the user profile service has no step two: step three goes back to the start
            string back = AspNetHost.Run(Wizard, "new=1");
            back = Post(back, "STEP4%24drpDataSource=3&STEP4%24QuickConfigFooter1%24btnNext=Next");
            back = Post(back, "STEP4%24txtPicture=PictureURL&STEP4%24txtFields=FullName%2CTitle&STEP4%24QuickConfigFooter1%24btnPrevStep=Previous");
            // Previous from step three lands on Start yet keeps the data source and the typed
            // picture and fields.
            Assert.Equal(new[] { "Start", "UserProfile", "PictureURL", "FullName,Title" }, State(back).Where((s, i) => i <= 1 || i == 5 || i == 6));

            // step two opened again shows the saved view's columns, the saved ones chosen
            string view = AspNetHost.Run(Wizard, "new=1");
            view = Post(view, "STEP4%24drpDataSource=1&STEP4%24QuickConfigFooter1%24btnNext=Next");
            // Here the list name is a view URL, whose Head column the reopened step two shows
            // selected.
            view = Post(view, "STEP4%24txtListName=Lists%2FEmployees%2FHeads.aspx&STEP4%24txtPrimaryKey=Title&STEP4%24txtManager=Head&STEP4%24QuickConfigFooter1%24btnNext=Next");
            view = Post(view, "STEP4%24QuickConfigFooter1%24btnPrevStep=Previous");
            Assert.Contains("<option selected=\"selected\" value=\"Head\">Head</option>", view);

            // a chart part that is not stored on the page cannot save its steps: the wizard says so and does not move on
            string unsaved = AspNetHost.Run(Wizard, "new=1&static=1");
            // The extra "static=1" keeps the step bound to the unstored chart on the postback as
            // well.
            unsaved = AspNetHost.PostBack(Wizard, unsaved, "STEP4%24drpDataSource=1&STEP4%24QuickConfigFooter1%24btnNext=Next", "static=1");
            // The apostrophe arrives HTML-encoded as &#39;.
            Assert.Contains("The chart&#39;s settings could not be saved", unsaved);
        }
    }
}
