/*
 * Drives the chart with the farm's Employees list as its source, running the chart's list-reading,
 * start-value and binding methods by reflection. Part builds a web part and sets its properties
 * from "prefix.Property" query keys. AddChart builds the farm and a hidden chart on Employees.
 * ChartData and ChartBind are page setups run by AspNetHost.Run. At LoadComplete they call
 * EnsureChildControls, then fetchDataFromSharePointList, then Wire, then the debug or bind step,
 * in that order. They write labelled lines (rows, VIEWS, PANEL, DEBUG, NODE, START, ITEMS, ERROR,
 * DRAWN) that the tests find by prefix. Wire stands in for the assignments made between fetching
 * and binding, so the bind sees the same source, keys and start value.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using SharePointOrgChart.OrgChart;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using Chart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// The chart with a SharePoint list as its source. OrgChart.InEditMode throws TypeLoadException under Mono, so
    /// OnPreRender -> createOrgChart -> fetchOrgChartData cannot run here: the cases keep the part out of PreRender and
    /// run OrgChart's own methods behind that point (fetchDataFromSharePointList, ListGrafter, setStartValueFromQueryString,
    /// databindOrgChart ...) by reflection; Wire() does only the assignments createOrgChart makes between them.
    /// </summary>
    public class ListChartTests
    {

        /// <summary>A part on the page, its properties set from the query keys "prefix.Property".</summary>
        internal static T Part<T>(HostPage page, string id, string prefix, Action<T> defaults) where T : WebPart, new()
        {
            // Defaults are applied before the query keys, so a key such as "oc.DebugMode=true"
            // overrides them.
            T part = new T { ID = id };
            defaults(part);
            NameValueCollection query = page.Request.QueryString;
            foreach (string key in query.AllKeys.Where(k => k.StartsWith(prefix + ".")))
            {
                // The property is named by the text after "prefix.", so "oc.StartValue" sets
                // StartValue; a key naming no property leaves property null and the run fails.
                PropertyInfo property = typeof(T).GetProperty(key.Substring(prefix.Length + 1));
                // The type's converter turns the invariant text into the property's type, for
                // example "true" into a bool or "SharePointList" into an enum value.
                property.SetValue(part, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(query[key]), null);
            }
            // Added to the page's part holder so the part joins the page's life cycle.
            page.PartsHolder.Controls.Add(part);
            return part;
        }

        /// <summary>The farm and a chart on the Employees list, kept out of PreRender (see above).</summary>
        internal static Chart AddChart(HostPage page)
        {
            // Builds the list and sets the current context that the chart's list reads use.
            Farm.Build();
            return Part<Chart>(page, "OC", "oc", c =>
            {
                c.DataSourceType = Chart.DataSourceOptions.SharePointList;
                c.UrlForList = "Employees";
                c.QuickStartConfiguration = Chart.QuickConfigEnum.Done;
                // Hidden so the page skips the chart's PreRender; ChartBind makes it visible again
                // at PreRenderComplete to render it.
                c.Visible = false;
            });
        }

        internal static string Dump(DataTable table)
        {
            // One line per row, each "column=value" joined by "|", with DBNull printed as empty,
            // for example "Title=Alice Smith|Person=contoso\alice|Manager=|...". Rows are joined
            // by "\n", so splitting the output makes the rows come first.
            return string.Join("\n", table.Rows.Cast<DataRow>().Select(r => string.Join("|", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + r[c]))));
        }

        private static DataTable Fetch(Chart chart)
        {
            // Slot 0 receives the table and slot 1 the person-type flag; the table is read back
            // from the array after the call.
            object[] args = { null, false };
            Call(chart, "fetchDataFromSharePointList", args);
            return (DataTable)args[0];
        }

        internal static SPView AddView(string title, string query, params string[] fields)
        {
            StringCollection names = new StringCollection();
            names.AddRange(fields);
            // The view has a row limit of 30, is paged and is not made the default view.
            return Farm.Employees.Views.Add(title, names, query, 30, true, false);
        }

        static void ChartData(HostPage page)
        {
            Chart chart = AddChart(page);
            // The IT view keeps Department = IT, which is three of the five people, and shows only
            // Title, Person and Manager.
            AddView("IT", "<Where><Eq><FieldRef Name='Department'/><Value Type='Text'>IT</Value></Eq></Where>", "Title", "Person", "Manager");
            // This view is hidden; the VIEWS line expects only the default view and IT, so hidden
            // views are left out of the selector.
            AddView("Lookups", null, "Person").Hidden = true;
            page.LoadComplete += delegate
            {
                Call(chart, "EnsureChildControls");
                DropDownList views = (DropDownList)Get(chart, "ViewSelectorDropDown");
                // The optional "view" key picks a view URL in the selector before the list is
                // read.
                if (page.Request["view"] != null)
                    views.SelectedValue = page.Request["view"];
                DataTable table = Fetch(chart);
                // The flag is passed as false here instead of the value the fetch returned.
                Wire(chart, table, false);
                Call(chart, "buildUpDebugInformation", table);
                // The panel's client ID is printed so a test can find it inside the generated
                // onclick script.
                page.Output = Dump(table) + "\nVIEWS " + string.Join(",", views.Items.Cast<ListItem>().Select(i => i.Value))
                              + "\nPANEL " + ((Control)Get(chart, "orgChartPanelPrimaryKeyValue")).ClientID
                              + "\nDEBUG " + Get(chart, "_debugInformation") + "\nERROR " + chart.GlobalError;
            };
        }

        [Fact]
        public void ChartReadsTheListWithManagersResolved()
        {
            string[] rows = AspNetHost.Run(ChartData, "oc.DebugMode=true").Split('\n');

            // rows[1] is Bob: his Manager lookup is turned into the manager's Person text, and the
            // null picture becomes a web resource URL.
            Assert.StartsWith("Title=Bob Jones|Person=contoso\\bob|Manager=contoso\\alice|Job_x0020_Title=Chief Technology Officer|Department=IT|E-mail=bob@contoso.com|Picture=/WebResource.axd?d=", rows[1]);
            Assert.EndsWith("|IsAssistant=False|Account=2;#Bob Jones|ItemLinkField=<a href='/Lists/Employees/DispForm.aspx?ID=2' onclick='SP.UI.ModalDialog.showModalDialog([!url:this.href!]);return false;'>View</a>", rows[1]);
            // Alice has no manager, so her Manager value is empty.
            Assert.StartsWith("Title=Alice Smith|Person=contoso\\alice|Manager=|", rows[0]);
            Assert.Contains("VIEWS Lists/Employees/AllItems.aspx,Lists/Employees/IT.aspx", rows);
            string debug = rows.Single(r => r.StartsWith("DEBUG "));
            Assert.Contains("<b>Manager</b> : [No Value]", debug);
            Assert.Contains("<b>Job_x0020_Title</b> : [Chief Executive]", debug);
            Assert.Contains("Row Count: 5", debug);
            // The ERROR line is last and empty when nothing went wrong.
            Assert.Equal("ERROR ", rows.Last());

            // a start value from the query string is shown as text
            Assert.Contains("Start Value: R&amp;D &lt;1&gt;<br/>", AspNetHost.Run(ChartData, "oc.DebugMode=true&SPOCSD=" + HttpUtility.UrlEncode("R&D <1>")));
        }

        [Fact]
        public void ChartReadsTheSelectedViewWithIdsItemLinksAndLinkField()
        {
            string query = "oc.ShowViewSelector=true&view=" + HttpUtility.UrlEncode("Lists/Employees/IT.aspx")
                           + "&oc.IncludeIDColumn=true&oc.ShowItemLinkText=Details&oc.LinkField=Title";
            string[] rows = AspNetHost.Run(ChartData, query).Split('\n');
            string panel = rows.Single(r => r.StartsWith("PANEL ")).Substring(6);

            // The IT view gives three rows, each starting with the ID column that IncludeIDColumn
            // adds.
            Assert.Equal(3, rows.Count(r => r.StartsWith("ID=")));
            Assert.StartsWith("ID=2|Title=<a class='orgchart' onclick='", rows[0]);
            // The key is written with a slash, "contoso/bob", into the hidden panel field before
            // the "SPOC" postback to the chart "OC".
            Assert.Contains(HttpUtility.HtmlAttributeEncode("var pk = document.getElementById(\"" + panel + "\");pk.value=\"contoso/bob\";__doPostBack(\"OC\",\"SPOC\");"), rows[0]);
            Assert.Contains(">Bob Jones</a>|Person=contoso\\bob|Manager=contoso\\alice|ItemLinkField=<a href='/Lists/Employees/DispForm.aspx?ID=2' ", rows[0]);
            Assert.Contains("return false;'>Details</a>|PrimaryKeyJavaScript=<a class='orgchart' onclick=", rows[0]);
            Assert.EndsWith(">contoso\\bob</a>", rows[0]);
        }

        /// <summary>createOrgChart's own assignments between fetchOrgChartData's and databindOrgChart's work.</summary>
        internal static void Wire(Chart chart, DataTable table, bool listContainsPersonType)
        {
            // The list's table is always passed through ListGrafter, which grafts the second
            // list's rows under SecondListJoinField when a second list is set.
            chart.OrgChartComponent.DataSource = new ListGrafter(chart.SecondListUrl, chart).Graft(table, chart.SecondListJoinField);
            chart.OrgChartComponent.PrimaryKey = chart.PrimaryKey;
            chart.OrgChartComponent.ParentField = chart.ManagerId;
            HtmlInputHidden startNode = (HtmlInputHidden)Get(chart, "orgChartStartNode");
            // A start node already in the hidden field, set by navigation or the home button, wins
            // over the query string.
            if (startNode.Value != string.Empty)
                chart.OrgChartComponent.StartValue = startNode.Value;
            else
                Call(chart, "setStartValueFromQueryString", table, listContainsPersonType);
        }

        static void ChartBind(HostPage page)
        {
            Chart chart = AddChart(page);
            // A view without the Account user column, used to check start-key matching when the
            // list has no User field.
            AddView("NoAccount", null, "Title", "Person", "Manager");
            // The second list has one vacancy whose "Reports To" is bob; only the graft test joins
            // it.
            SPList vacancies = SPContext.Current.Web.Lists[SPContext.Current.Web.Lists.Add("Vacancies", "", SPListTemplateType.GenericList)];
            vacancies.DefaultView.ViewFields.Add(vacancies.Fields.Add("Reports To", SPFieldType.Text, false));
            SPListItem vacancy = vacancies.Items.Add();
            vacancy["Title"] = "Engineer (vacant)";
            vacancy["Reports To"] = "contoso\\bob";
            vacancy.Update();

            page.LoadComplete += delegate
            {
                Call(chart, "EnsureChildControls");
                // "nav" simulates the chart's navigate-up command with the key to move to.
                if (page.Request["nav"] != null)
                    Call(chart, "userNavigated", chart.OrgChartComponent, new CommandEventArgs("NavigateUp", page.Request["nav"]));
                // "home" simulates the show-all button.
                if (page.Request["home"] != null)
                    Call(chart, "btnShowAll_Click", null, new ImageClickEventArgs(1, 1));
                HtmlInputHidden startNode = (HtmlInputHidden)Get(chart, "orgChartStartNode");
                // Recorded before fetching so NODE shows what navigation or home put in the hidden
                // field.
                string node = startNode.Value;

                object[] args = { null, false };
                Call(chart, "fetchDataFromSharePointList", args);
                Wire(chart, (DataTable)args[0], (bool)args[1]);
                string error = string.Empty;
                // A binding failure, such as a missing key column, is caught so its message
                // appears on the ERROR line instead of ending the run.
                try
                {
                    Call(chart, "databindOrgChart");
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                page.Output = "NODE " + node + "\nSTART " + chart.OrgChartComponent.StartValue
                              + "\nITEMS " + string.Join(",", chart.OrgChartComponent.ChartItems.Select(i => i.DataItem["Title"] + ":" + i.ItemType))
                              + "\n" + Dump(chart.OrgChartComponent.DataSource as DataTable ?? new DataTable()) + "\nERROR " + error;
            };
            page.PreRenderComplete += delegate
            {
                // Made visible only now, after the page's PreRender pass, so the component can be
                // rendered to HTML here.
                chart.Visible = true;
                page.Output += "\nDRAWN " + HostPage.Html(chart.OrgChartComponent);
            };
        }

        [Fact]
        public void ChartDrawsTheListFromItsStart()
        {
            string html = AspNetHost.Run(ChartBind);
            // Dave is an assistant to Alice, so he is placed right after her ahead of her other
            // reports.
            Assert.Contains("\nITEMS Alice Smith:Normal,Dave Brown:Assistant,Bob Jones:Normal,Carol White:Normal,Erin Black:Normal\n", html);
            string drawn = html.Substring(html.IndexOf("\nDRAWN "));
            Assert.Contains("<div>Chief Technology Officer</div>", drawn);
            // The raw list value holds the placeholder [!url:this.href!], which appears in the
            // drawn chart as {url:this.href}.
            Assert.Contains("onclick='SP.UI.ModalDialog.showModalDialog({url:this.href});return false;'>View</a>", drawn);

            // the query string's key found among the person keys: the user name alone, with its domain, or as the
            // chart's links write it, with and without a User column in the view
            foreach (string view in new[] { "", "&oc.UrlForList=Lists/Employees/NoAccount.aspx" })
            {
                foreach (string key in new[] { "BOB", "contoso%5Cbob", "contoso/bob" })
                {
                    html = AspNetHost.Run(ChartBind, "SPOCSD=" + key + view);
                    // Every form of Bob's key starts the chart at Bob, so only he and his two
                    // reports are drawn.
                    Assert.Contains("\nITEMS Bob Jones:Normal,Carol White:Normal,Erin Black:Normal\n", html);
                }
            }
            // or the signed-in user
            Assert.Contains("\nSTART contoso\\alice\n", AspNetHost.Run(ChartBind, "SPOCSD=%5Bme%5D&oc.StartValue=contoso%5Ccarol"));
            // html still holds the last page of the loop above, which started at Bob; the chart's
            // postback for moving up carries "U" and Alice's key.
            Assert.Contains("__doPostBack(&#39;OC$DataBoundOrganisationChart1&#39;,&#39;Ucontoso\\alice&#39;)", html);
        }

        [Fact]
        public void ChartSaysWhenKeyColumnsAreMissingOrTheSame()
        {
            // The primary key and manager checks each give their own message; using the primary
            // key column as the manager field is refused.
            Assert.Contains("ERROR The SharePoint List does not contain the <b>Primary Key</b> field <b>Name</b><br/><br/>Please correct the fieldname(s) in the <b>Data Sources</b> property section.\n",
                AspNetHost.Run(ChartBind, "oc.PrimaryKey=Name"));
            Assert.Contains("ERROR <br/>The SharePoint List does not contain the <b>Manager</b> field <b>Boss</b>", AspNetHost.Run(ChartBind, "oc.ManagerId=Boss"));
            Assert.Contains("ERROR <br/>The <b>Manager Field</b> must not be the same as the <b>Primary Key</b>", AspNetHost.Run(ChartBind, "oc.ManagerId=Person"));
        }

        [Fact]
        public void ChartGraftsTheSecondListUnderItsJoinField()
        {
            string[] rows = AspNetHost.Run(ChartBind, "oc.SecondListUrl=Vacancies&oc.SecondListJoinField=" + HttpUtility.UrlEncode("Reports To")).Split('\n');
            string vacancy = rows.Single(r => r.StartsWith("Title=Engineer (vacant)|"));
            // The grafted row gets a generated 36-character GUID as its Person, and its join value
            // as its Manager.
            Assert.Matches("\\|Person=[0-9a-f-]{36}\\|Manager=contoso\\\\bob\\|", vacancy);
            Assert.EndsWith("|Reports To=contoso\\bob|FromGraftedList=True", vacancy);
            // Rows from the main list have an empty FromGraftedList.
            Assert.EndsWith("|FromGraftedList=", rows.Single(r => r.StartsWith("Title=Bob Jones|")));
        }

        [Fact]
        public void ChartStartsFromPropertyArrowOrHome()
        {
            Assert.Contains("START contoso\\alice\n", AspNetHost.Run(ChartBind, "oc.StartValue=[me]"));
            // The navigated-to node replaces the "[me]" start value.
            Assert.Contains("NODE contoso\\carol\nSTART contoso\\carol\n", AspNetHost.Run(ChartBind, "oc.StartValue=[me]&nav=" + HttpUtility.UrlEncode("contoso\\carol")));
            // The home button puts the "[me]" start, the signed-in Alice, back into the hidden
            // field.
            Assert.Contains("NODE contoso\\alice\n", AspNetHost.Run(ChartBind, "oc.StartValue=[me]&home=1"));
        }
    }
}
