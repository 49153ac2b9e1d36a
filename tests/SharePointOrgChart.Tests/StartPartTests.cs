/*
 * Tests the start-value web part on its three data sources (typed-in lines, a SharePoint list view
 * and a SQL query) and its "Starting Value" connection into the chart. ManualStart, ListStart and
 * DatabaseStart each place the part on a page and write what it renders. ManualStart also joins
 * the part to a chart bound to ChartEngineTests.People, so the part's chosen value, the chart's
 * start value and the chart's items can be compared in one output. The editor test loads a
 * list-backed part into its ChartDataSourceEditor with SyncChanges, changes a dropdown and writes
 * the settings back with ApplyChanges.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using SharePointOrgChart.DorneRelStartPart.Core;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;
using StartPart = SharePointOrgChart.DorneRelStartPart.Core.DorneRelStartPart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// The start part and its "Starting Value" connection to the chart, joined as SharePoint's web part manager joins
    /// them. OrgChart.OnPreRender stops at InEditMode under Mono (see NOTES.md): the chart runs its own databindOrgChart
    /// and is hidden before PreRender.
    /// </summary>
    public class StartPartTests : IClassFixture<SqlServerReplacement>
    {
        /// <summary>
        /// Supplied by xunit's IClassFixture, so one database server serves every test in the
        /// class; only its Port is read here.
        /// </summary>
        private readonly SqlServerReplacement _sql;

        public StartPartTests(SqlServerReplacement sql)
        {
            _sql = sql;
        }


        // Mono's WebPart has no CreateEditorParts to call through: call the part's own
        private static System.Web.UI.WebControls.WebParts.EditorPartCollection EditorParts(StartPart part)
        {
            // Reached through Reflect.Call; a list-backed part yields the ChartDataSourceEditor
            // first, and a default part yields none.
            return (System.Web.UI.WebControls.WebParts.EditorPartCollection)Call(part, "CreateEditorParts");
        }

        /// <summary>A web with an "Offices" list: each office's head, and a calculated label.</summary>
        private static SPList Offices()
        {
            // Setting SPContext.Current gives the part a current web to read the list from;
            // Lists.Add returns the new list's id, which indexes the collection.
            SPWeb web = new SPSite("http://localhost").RootWeb;
            SPContext.Current = new SPContext(web);
            SPList list = web.Lists[web.Lists.Add("Offices", "", SPListTemplateType.GenericList)];
            list.Fields.Add("Head", SPFieldType.Text, false);
            list.Fields.Add("Label", SPFieldType.Calculated, false);
            ((SPFieldCalculated)list.Fields["Label"]).Formula = "=[Title]&\" office\"";
            list.DefaultView.ViewFields.Add("Head");
            // Two offices with heads "3" and "4"; ListStart adds a third office with no head.
            foreach (string[] office in new[] { new[] { "Leeds", "3" }, new[] { "York", "4" } })
            {
                SPListItem item = list.Items.Add();
                item["Title"] = office[0];
                item["Head"] = office[1];
                item.Update();
            }
            return list;
        }

        static void ManualStart(HostPage page)
        {
            Offices();
            // Each line is text|value. The blank line yields no entry, and a line with no '|' uses
            // its text as the value, so "Ops" gets the value "Ops" while "Dev|3" gets "3".
            StartPart start = new StartPart { ID = "sp", ManualDataText = "Ann|1\r\nDev|3\r\n\r\nOps" };
            if (page.Request["radio"] != null) start.DisplayType = DisplayType.RadioBox;
            // The chart is joined to the part's provider in code before Init, as the web part
            // manager would join them.
            Chart chart = new Chart { ID = "oc", QuickStartConfiguration = Chart.QuickConfigEnum.Done };
            chart.DorneRelQuickStartWebPart(start.StartValueProvider());
            // Both parts are added at Init so they load post back data and view state with the
            // page.
            page.Init += delegate
            {
                page.PartsHolder.Controls.Add(start);
                page.PartsHolder.Controls.Add(chart);
            };
            page.LoadComplete += delegate
            {
                // The chart is bound by hand after Load and hidden before PreRender, so its items
                // are read straight from OrgChartComponent.
                Call(chart, "EnsureChildControls");
                chart.OrgChartComponent.DataSource = ChartEngineTests.People();
                Call(chart, "databindOrgChart");
                chart.Visible = false;
                // The output has four '|'-separated fields: the part's value, the chart's start
                // value, the chart's item names, and the part's first child control as HTML.
                page.Output = start.StartValue + "|" + chart.OrgChartComponent.StartValue + "|"
                    + string.Join(",", chart.OrgChartComponent.ChartItems.Select(i => i.DataItem["Name"])) + "|" + HostPage.Html(start.Controls[0]);
            };
        }

        [Fact]
        public void ChosenStartReachesTheChart()
        {
            // On a first request the part's value is the same one the "-- Choose --" option
            // carries, and the chart starts from its top with no start value.
            string[] before = AspNetHost.Run(ManualStart).Split('|');
            Assert.Equal("[[{{-", before[0]);
            Assert.Equal("", before[1]);
            Assert.StartsWith("Ann,Pam,Dev", before[2]);
            Assert.Contains("<option value=\"3\">Dev</option>", before[3]);
            Assert.Contains("<option value=\"Ops\">Ops</option>", before[3]);

            // Posting the StartItems dropdown as the event target with value 3 stands for the user
            // picking "Dev".
            string[] after = AspNetHost.PostBack(ManualStart, "", "__EVENTTARGET=sp%24StartItems&sp%24StartItems=3").Split('|');
            // The chosen value reaches both the part and the chart, whose items now begin at the
            // person keyed 3.
            Assert.Equal(new[] { "3", "3", "Dev,Dan,Dora" }, after.Take(3));

            // The radio layout keeps the same initial value but renders radio inputs and leaves
            // out the "-- Choose --" entry.
            string[] radio = AspNetHost.Run(ManualStart, "radio=1").Split('|');
            Assert.Equal("[[{{-", radio[0]);
            Assert.Contains("type=\"radio\"", radio[3]);
            Assert.DoesNotContain("-- Choose --", radio[3]);
        }

        static void ListStart(HostPage page)
        {
            SPList list = Offices();
            // Hull has no Head, so its value comes out empty.
            SPListItem hull = list.Items.Add();
            hull["Title"] = "Hull";
            hull.Update();
            // swap=1 exchanges the fields, making Head the text and Label the value.
            string[] fields = page.Request["swap"] != null ? new[] { "Head", "Label" } : new[] { "Label", "Head" };
            StartPart start = new StartPart
            {
                ID = "sp", DataSource = DataSourceType.List, ListId = page.Request["gone"] != null ? Guid.NewGuid() : list.ID, ViewId = list.DefaultView.ID,
                TextFieldId = list.Fields[fields[0]].Id, ValueFieldId = list.Fields[fields[1]].Id
            };
            page.Init += delegate { page.PartsHolder.Controls.Add(start); };
            page.PreRenderComplete += delegate { page.Output = HostPage.Html(start.Controls[0]); };
        }

        [Fact]
        public void ListItemsGiveTextAndValue()
        {
            string html = AspNetHost.Run(ListStart);
            Assert.Contains("<option value=\"3\">Leeds office</option>", html);
            Assert.Contains("<option value=\"4\">York office</option>", html);
            // an office with no head is listed; a list that cannot be read says why
            Assert.Contains("<option value=\"\">Hull office</option>", html);
            // Swapped, Hull's empty Head becomes the text and its label the value.
            Assert.Contains("<option value=\"Hull office\"></option>", AspNetHost.Run(ListStart, "swap=1"));
            Assert.StartsWith("List does not exist.<br/>", AspNetHost.Run(ListStart, "gone=1"));
        }

        static void DatabaseStart(HostPage page)
        {
            // The part still needs a current SharePoint context even though its rows come from
            // SQL.
            SPContext.Current = new SPContext(new SPSite("http://localhost").RootWeb);
            StartPart start = new StartPart
            {
                ID = "sp", DataSource = DataSourceType.Database, Query = page.Request["query"], TextField = "Person_Name", ValueField = "Person",
                ConnectionString = "Server=127.0.0.1," + page.Request["port"] + ";Database=orgchart;User Id=sa;Password=sa"
            };
            page.Init += delegate { page.PartsHolder.Controls.Add(start); };
            page.PreRenderComplete += delegate { page.Output = string.Concat(start.Controls.Cast<System.Web.UI.Control>().Select(HostPage.Html)); };
        }

        [Fact]
        public void DatabaseRowsGiveTextAndValue()
        {
            string html = AspNetHost.Run(DatabaseStart, "port=" + _sql.Port + "&query=" + HttpUtility.UrlEncode("select Person_Name, Person from People where Manager = 'E1'"));
            Assert.Contains("<option value=\"E2\">Bob Smith</option>", html);
            // The apostrophe in the name is HTML-encoded as &#39; in the option text.
            Assert.Contains("<option value=\"E3\">Di O&#39;Neil</option>", html);

            // This query returns no Person_Name or Person column, so the database error is written
            // above a dropdown that holds only the "-- Choose --" option; "\r" is stripped so the
            // check holds for either line ending.
            html = AspNetHost.Run(DatabaseStart, "port=" + _sql.Port + "&query=" + HttpUtility.UrlEncode("select Name from People"));
            Assert.Contains("no such column: Name", html);
            Assert.EndsWith("<option value=\"[[{{-\">-- Choose --</option>\n\n</select>", html.Replace("\r", ""));
        }

        [Fact]
        public void EditorSavesListViewAndFieldsIntoThePart()
        {
            SPList list = Offices();
            StartPart part = new StartPart { ID = "sp", DataSource = DataSourceType.List, ListId = list.ID, ViewId = list.DefaultView.ID, ValueFieldId = list.Fields["Head"].Id };
            // The part's first editor part is cast to ChartDataSourceEditor; it fails the cast if
            // the part gives any other editor first.
            ChartDataSourceEditor editor = (ChartDataSourceEditor)EditorParts(part)[0];
            // Mono's EditorPart has no WebPartToEdit setter: set its field as the editor zone would
            Set(editor, "webPartToEdit", part);

            // SyncChanges copies the part's list, view and field ids into the editor's dropdowns,
            // so the value dropdown selects Head's id.
            editor.SyncChanges();
            DropDownList text = (DropDownList)Get(editor, "_listText");
            Assert.Equal(list.Fields["Head"].Id.ToString(), ((DropDownList)Get(editor, "_listValue")).SelectedValue);
            text.SelectedValue = list.Fields["Label"].Id.ToString();

            // ApplyChanges returns true and writes the list, view, value field and newly chosen
            // text field ids back into the part.
            Assert.True(editor.ApplyChanges());
            Assert.Equal(new[] { list.ID, list.DefaultView.ID, list.Fields["Head"].Id, list.Fields["Label"].Id }, new[] { part.ListId, part.ViewId, part.ValueFieldId, part.TextFieldId });
            // A part left at its defaults gets no editor parts at all.
            Assert.Empty(EditorParts(new StartPart()));
        }
    }
}
