/*
 * A data-bound control that turns a table of people into nested HTML tables. PerformDataBinding
 * takes the bound DataTable, links rows into trees by key and parent, picks the people to start
 * from, and has build turn each tree into Nodes. While building, create makes an OrgChartItem for
 * each visible person, raises ItemCreated and ItemPreRender, and keeps a snapshot of that item
 * kind's settings. RenderContents later draws only from those Nodes through draw, cell, box, css
 * and fill, so everything depends on the last binding. Navigation arrows post back;
 * RaisePostBackEvent either lets a handler act on them or moves StartValue and asks for a new
 * binding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using OrgChart.Core.CommandBar;
using OrgChart.Core.Items;

namespace OrgChart.Core
{
    /// <summary>Draws an organisation chart from a table of people keyed by PrimaryKey and ParentField.</summary>
    public class DataBoundOrganisationChart : DataBoundControl, IPostBackEventHandler
    {
        /// <summary>
        /// One settings object per item kind is shared by every item of that kind; a change a
        /// handler makes during one item's events stays in place for later items unless the handler
        /// restores it.
        /// </summary>
        private readonly ChartItemSettings _chartItem = new ChartItemSettings();
        private readonly AssistantItemSettings _assistantItem = new AssistantItemSettings();
        private readonly StackItemSettings _stackItem = new StackItemSettings();
        private readonly NavigationBarSettings _navigationBar = new NavigationBarSettings();
        private readonly CommandBarSettings _commandBar = new CommandBarSettings();
        private readonly DragDropSettings _dragDrop = new DragDropSettings();
        /// <summary>
        /// _items holds every created item in depth-first build order; _top holds one Node per
        /// start person.
        /// </summary>
        private readonly List<OrgChartItem> _items = new List<OrgChartItem>();
        private readonly List<Node> _top = new List<Node>();

        /// <summary>
        /// Matches a brace-delimited name with no braces inside, so "{Title}" captures Title.
        /// </summary>
        private static readonly Regex Token = new Regex(@"\{([^{}]+)\}");

        // Background colours in BackgroundImageColour order, and the CSS of each BackgroundImageStyle ({0} is the colour).
        private static readonly string[] Colours = { "#4f81bd", "#8b5a2b", "#6aa84f", "#a0a0a0", "#add8e6", "#c8a2c8", "#808000", "#f79646", "#8064a2", "#c0504d", "#4bacc6", "#ffffff", "#ffd966" };
        private static readonly string[] Styles =
        {
            "background:{0};border-radius:10px", "background:{0};border-radius:10px 10px 0 0", "background:{0};border-radius:0 0 10px 10px", "background:{0}",
            "background:linear-gradient(#ffffff,{0});border-radius:6px", "background:repeating-linear-gradient(45deg,{0},{0} 4px,#ffffff 4px,#ffffff 8px);border:1px solid {0}",
            "background:{0};border:2px outset {0};box-shadow:3px 3px 4px #888888", "background:{0}", "border:2px solid {0}"
        };

        /// <summary>
        /// Both events are raised back to back for each item during binding, not during rendering.
        /// </summary>
        public event OrganisationChartItemEventHandler ItemCreated;
        public event OrganisationChartItemEventHandler ItemPreRender;
        /// <summary>
        /// These handlers return whether they handled the move; true stops the chart from moving
        /// itself.
        /// </summary>
        public event OrganisationChartNavigationCommandEventHandler NavigateUp;
        public event OrganisationChartNavigationCommandEventHandler NavigateDown;

        public DataBoundOrganisationChart()
        {
            CssClass = "SPOCChart";
        }

        public string PrimaryKey { get; set; } = "UniqueId";
        public string ParentField { get; set; } = "ManagerId";
        /// <summary>
        /// An empty value starts from every root; any other value is compared as a string, ignoring
        /// case, with each person's key.
        /// </summary>
        public object StartValue { get; set; } = string.Empty;
        /// <summary>
        /// Zero or less means no limit; with 4, levels 1 to 4 are drawn, and level-4 people with
        /// reports get a down arrow.
        /// </summary>
        public int MaximumDepth { get; set; } = 4;
        public string SortOrder { get; set; }
        public bool EnableSmartDraw { get; set; }
        public bool EnableToolTip { get; set; }
        public bool HideFirstItem { get; set; }
        public bool HideLines { get; set; }
        public Color LineColour { get; set; } = Color.Black;
        public bool ShowFrame { get; set; }
        public bool RenderTopDown { get; set; } = true;
        public string NoDataHtml { get; set; } = "No data found!";
        public bool ShowPrimaryFieldInAutoTemplate { get; set; }
        public string SPOCVersion { get; set; }

        public ChartItemSettings ChartItem { get { return _chartItem; } }
        public AssistantItemSettings AssistantItem { get { return _assistantItem; } }
        public StackItemSettings StackItem { get { return _stackItem; } }
        public NavigationBarSettings NavigationBarSettings { get { return _navigationBar; } }
        public CommandBarSettings CommandBarSettings { get { return _commandBar; } }
        public DragDropSettings DragDrop { get { return _dragDrop; } }

        /// <summary>The bound table.</summary>
        public DataTable DataTable { get; private set; }

        /// <summary>The items drawn, in drawing order.</summary>
        public List<OrgChartItem> ChartItems { get { return _items; } }

        protected override HtmlTextWriterTag TagKey { get { return HtmlTextWriterTag.Div; } }

        #region Binding

        /// <summary>A person of the bound table and the people reporting to them.</summary>
        private class Person
        {
            public DataRow Row;
            /// <summary>
            /// Both are Convert.ToString of their columns, so a DBNull manager becomes an empty
            /// string.
            /// </summary>
            public string Key, Parent;
            public readonly List<Person> Reports = new List<Person>();
        }

        /// <summary>An item as drawn: its settings as they stood after its events, its reports and navigation.</summary>
        private class Node
        {
            public Person Person;
            public OrgChartItem Item;
            public BaseChartItemSettings Look;
            /// <summary>
            /// Set only on top nodes; null means no up arrow.
            /// </summary>
            public string UpKey;
            /// <summary>
            /// True when the person has reports that this chart does not draw under them.
            /// </summary>
            public bool Down;
            /// <summary>
            /// Row reports sit side by side, each with its own subtree; Column reports are stacked
            /// as boxes only; Assistants hang beside the connector below the item.
            /// </summary>
            public readonly List<Node> Row = new List<Node>(), Column = new List<Node>(), Assistants = new List<Node>();
        }

        protected override void PerformDataBinding(IEnumerable data)
        {
            base.PerformDataBinding(data);
            DataView view = data as DataView;
            // A DataTable source is used directly and a DataView is copied with ToTable; any other
            // data leaves DataTable null, which draws NoDataHtml.
            DataTable = DataSource as DataTable ?? (view == null ? null : view.ToTable());
            // Cleared before the empty check, so binding to empty data drops the previous chart.
            _items.Clear();
            _top.Clear();
            if (DataTable == null || DataTable.Rows.Count == 0)
                return;

            DataRow[] rows;
            try
            {
                // An empty filter selects all rows, sorted by SortOrder as a DataTable sort
                // expression such as "Title ASC".
                rows = DataTable.Select(string.Empty, SortOrder ?? string.Empty);
            }
            catch (Exception ex)
            {
                throw new OrgChartException("The sort expresion [" + SortOrder + "] is not valid: " + ex.Message);
            }

            // siblings keep the sorted order of the rows
            List<Person> people = new List<Person>();
            // Keys compare ignoring case; with duplicate keys, reports attach to the first such
            // row in sorted order, while later duplicates still appear as people.
            Dictionary<string, Person> byKey = new Dictionary<string, Person>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in rows)
            {
                Person p = new Person { Row = row, Key = Convert.ToString(row[PrimaryKey]), Parent = Convert.ToString(row[ParentField]) };
                people.Add(p);
                if (!byKey.ContainsKey(p.Key))
                    byKey.Add(p.Key, p);
            }

            string start = Convert.ToString(StartValue);
            List<Person> starts = new List<Person>();
            foreach (Person p in people)
            {
                Person manager;
                // A person is a root when their parent matches no key, which includes an empty
                // parent.
                bool isRoot = !byKey.TryGetValue(p.Parent, out manager);
                if (!isRoot)
                    manager.Reports.Add(p);
                // Without StartValue every root starts a tree; with it, every person whose key
                // matches starts one, and no match leaves _top empty so an empty table is drawn.
                if (start.Length == 0 ? isRoot : p.Key.Equals(start, StringComparison.OrdinalIgnoreCase))
                    starts.Add(p);
            }

            // Only the no-start case can detect a cycle here: if every parent is some row's key,
            // there is no root, as with A under B and B under A.
            if (start.Length == 0 && starts.Count == 0)
                throw new OrgChartException("The organisation chart is recursive: every person has a manager in the data.");

            foreach (Person p in starts)
            {
                // Each start gets its own path set and begins at depth 1.
                Node top = build(p, OrganisationItemType.Normal, 1, false, new HashSet<Person>());
                Person manager;
                // Only a visible top item whose manager is in the table gets an up arrow; starting
                // at B under A gives the argument "UA".
                if (!HideFirstItem && NavigationBarSettings.Visible && byKey.TryGetValue(p.Parent, out manager))
                    top.UpKey = manager.Key;
                _top.Add(top);
            }
        }

        private Node build(Person p, OrganisationItemType type, int depth, bool leaf, HashSet<Person> path)
        {
            // path holds the people on the current branch, so meeting one again means the data
            // loops.
            if (!path.Add(p))
                throw new OrgChartException("The organisation chart is recursive: " + p.Key + " reports to itself.");

            // HideFirstItem hides only depth 1: no item or assistants are made for it, but its
            // reports are still drawn.
            bool hidden = depth == 1 && HideFirstItem;
            Node node = new Node { Person = p };
            if (!hidden)
                create(node, type);

            // With MaximumDepth 4, a depth-3 node builds its depth-4 reports, while a depth-4 node
            // stops; leaves and assistants never descend.
            bool deeper = !leaf && type != OrganisationItemType.Assistant && (MaximumDepth <= 0 || depth < MaximumDepth);
            // Assistants never get a down arrow; other nodes get one when they have reports and
            // did not descend.
            node.Down = !deeper && type != OrganisationItemType.Assistant && NavigationBarSettings.Visible && p.Reports.Count > 0;
            if (deeper)
            {
                List<Person> reports = new List<Person>();
                foreach (Person report in p.Reports)
                {
                    // Reports flagged by AssistantField become assistants at this node's depth and
                    // are built as leaves; under a hidden top node they are dropped.
                    if (!isTrue(report.Row, AssistantItem.AssistantField))
                        reports.Add(report);
                    else if (!hidden)
                        node.Assistants.Add(build(report, OrganisationItemType.Assistant, depth, true, path));
                }

                // When the level below is StackDepth and it has at least StackThreshold reports,
                // all of them stack in one column; for example StackDepth 3 and threshold 5 stack
                // the 6 reports of a depth-2 person.
                bool stack = StackItem.ShowStackItems && depth + 1 == StackItem.StackDepth && reports.Count >= StackItem.StackThreshold;
                foreach (Person report in reports)
                {
                    // Smart draw also puts reports without reports of their own into the column
                    // unless ExcludeFromSmartDraw is true; column nodes are leaves, so a stacked
                    // person with reports shows a down arrow instead of a subtree.
                    bool column = stack || (EnableSmartDraw && report.Reports.Count == 0 && !isTrue(report.Row, "ExcludeFromSmartDraw"));
                    (column ? node.Column : node.Row).Add(build(report, stack ? OrganisationItemType.Stack : OrganisationItemType.Normal, depth + 1, column, path));
                }
            }

            // Removing the person when the branch ends lets path track only the current ancestors.
            path.Remove(p);
            return node;
        }

        /// <summary>Creates the item, raises its events and keeps the settings as they stand after them.</summary>
        private void create(Node node, OrganisationItemType type)
        {
            // The item starts with its kind's template; a handler may replace HtmlTemplate for
            // this item alone.
            node.Item = new OrgChartItem { DataItem = node.Person.Row, ItemType = type, HtmlTemplate = settings(type).HtmlTemplate };
            // Added before the events, so ChartItems already holds the item while its handlers
            // run.
            _items.Add(node.Item);

            OrganisationChartItemEventArgs e = new OrganisationChartItemEventArgs(node.Item);
            if (ItemCreated != null)
                ItemCreated(this, e);
            if (ItemPreRender != null)
                ItemPreRender(this, e);

            // Taken after both events, so settings changed by a handler for this item are kept for
            // it; box reads only this snapshot.
            node.Look = settings(type).Snapshot();
        }

        private BaseChartItemSettings settings(OrganisationItemType type)
        {
            return type == OrganisationItemType.Assistant ? _assistantItem : type == OrganisationItemType.Stack ? (BaseChartItemSettings)_stackItem : _chartItem;
        }

        private static bool isTrue(DataRow row, string column)
        {
            // A missing or unnamed column counts as false.
            if (string.IsNullOrEmpty(column) || !row.Table.Columns.Contains(column))
                return false;
            string value = Convert.ToString(row[column]).Trim();
            // Only "1", "true" or "yes" after trimming count, in any case; DBNull gives "" and so
            // false.
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Navigation

        public void RaisePostBackEvent(string eventArgument)
        {
            // The arguments come from arrow, which registers them for validation by passing true.
            Page.ClientScript.ValidateEvent(UniqueID, eventArgument);
            // The first letter picks the direction and the rest is the key: "UA" goes up to A,
            // "DB" down to B.
            bool up = eventArgument.StartsWith("U");
            CommandEventArgs e = new CommandEventArgs(up ? "NavigateUp" : "NavigateDown", eventArgument.Substring(1));
            OrganisationChartNavigationCommandEventHandler handler = up ? NavigateUp : NavigateDown;

            // nobody handled it: the chart moves itself
            if (handler == null || !handler(this, e))
            {
                // With no handler, or one that returns false, the chart restarts at the key and is
                // marked to bind again.
                StartValue = e.CommandArgument;
                RequiresDataBinding = true;
            }
        }

        private string navigation(Node node)
        {
            // No arrows without the bar or a Page, since the postback links need the page's
            // ClientScript.
            if (!NavigationBarSettings.Visible || Page == null)
                return string.Empty;

            string html = string.Empty;
            if (node.UpKey != null)
                html += arrow("U" + node.UpKey, NavigationBarSettings.NavUpImageUrl, "&#9650;", NavigationBarSettings.NavigateUpToolTip);
            if (node.Down)
                html += arrow("D" + node.Person.Key, NavigationBarSettings.NavDownImageUrl, "&#9660;", NavigationBarSettings.NavigateDownToolTip);
            // The select button posts the same "D" argument as the down arrow, restarting the
            // chart at this item, and shows on every non-assistant item.
            if (NavigationBarSettings.ShowSelectButton && node.Item.ItemType != OrganisationItemType.Assistant)
                html += arrow("D" + node.Person.Key, null, "&#9673;", "Select");
            return html;
        }

        private string arrow(string argument, string imageUrl, string glyph, string toolTip)
        {
            // Small gives 12, Medium 16 and Large 20 pixels, used both as the glyph's font size
            // and as the image's width and height.
            int size = 12 + 4 * (int)NavigationBarSettings.IconSize;
            string link = Page.ClientScript.GetPostBackClientHyperlink(this, argument, true);
            // The link, tooltip and image address are attribute-encoded; the glyph is written as
            // given, an HTML entity.
            return string.Format("<a class='SPOCNav' href=\"{0}\" title=\"{1}\" style='font-size:{2}px;text-decoration:none'>{3}</a>",
                HttpUtility.HtmlAttributeEncode(link), HttpUtility.HtmlAttributeEncode(toolTip), size,
                string.IsNullOrEmpty(imageUrl) ? glyph : string.Format("<img src=\"{0}\" alt='' style='width:{1}px;height:{1}px;border:0'/>", HttpUtility.HtmlAttributeEncode(imageUrl), size));
        }

        #endregion

        #region Drawing

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            // The frame uses the same colour as the connector lines.
            if (ShowFrame)
                writer.AddStyleAttribute("border", "1px solid " + ColorTranslator.ToHtml(LineColour));
            base.AddAttributesToRender(writer);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // A null SPOCVersion leaves the version blank in the marker comment.
            StringBuilder html = new StringBuilder("<!-- SharePoint Org Chart " + SPOCVersion + " -->");
            if (DataTable == null || DataTable.Rows.Count == 0)
            {
                // NoDataHtml is written as HTML, unencoded.
                html.Append(NoDataHtml);
            }
            else
            {
                // Each top tree sits in its own cell, side by side.
                html.Append("<table cellpadding='0' cellspacing='0' style='margin:auto'><tr>");
                foreach (Node node in _top)
                    html.Append("<td valign='top'>").Append(draw(node, HideFirstItem)).Append("</td>");
                html.Append("</tr></table>");
            }
            writer.Write(html.ToString());
        }

        private string line(string style)
        {
            // With HideLines the borders become "0", so connectors vanish while their cells keep
            // their size.
            return HideLines ? "0" : "1px " + style + " " + ColorTranslator.ToHtml(LineColour);
        }

        /// <summary>An item above (or below, bottom-up) the connector and the row of its reports.</summary>
        private string draw(Node node, bool hidden)
        {
            // One cell per row report plus one shared cell for all column reports; 3 row reports
            // and any column give 4.
            int cells = node.Row.Count + (node.Column.Count > 0 ? 1 : 0);
            List<string> rows = new List<string>();
            // A hidden top item draws neither its box nor its connector row, and its reports get
            // no upward bars.
            if (!hidden)
            {
                rows.Add(string.Format("<td colspan='{0}' align='center'>{1}</td>", Math.Max(cells, 1), box(node)));
                // The connector row holds a 15px vertical line in the middle column and the
                // assistants in the right half, each after a short line in its own LineStyle.
                if (cells > 0 || node.Assistants.Count > 0)
                {
                    StringBuilder assistants = new StringBuilder();
                    foreach (Node assistant in node.Assistants)
                        assistants.AppendFormat("<td><div style='width:15px;border-top:{0}'></div></td><td>{1}</td>", line(((AssistantItemSettings)assistant.Look).LineStyle.ToLower()), box(assistant));
                    rows.Add(string.Format("<td colspan='{0}'><table cellpadding='0' cellspacing='0' style='margin:auto;border-collapse:collapse'><tr><td style='width:50%'></td><td style='height:15px;border-left:{1}'></td><td style='width:50%'><table cellpadding='0' cellspacing='0'><tr>{2}</tr></table></td></tr></table></td>",
                        Math.Max(cells, 1), line("solid"), assistants));
                }
            }

            if (cells > 0)
            {
                StringBuilder reports = new StringBuilder();
                int i = 0;
                foreach (Node report in node.Row)
                    reports.Append(cell(draw(report, false), i++, cells, hidden, extension(report.Person.Row)));
                if (node.Column.Count > 0)
                {
                    // Column reports are drawn as boxes only, inside a left border, in the last
                    // cell with no extension.
                    StringBuilder column = new StringBuilder("<div style='display:inline-block;text-align:left;border-left:" + line("solid") + ";padding-left:8px'>");
                    foreach (Node report in node.Column)
                        column.Append("<div style='padding:4px 0'>").Append(box(report)).Append("</div>");
                    reports.Append(cell(column.Append("</div>").ToString(), i, cells, hidden, 0));
                }
                rows.Add(reports.ToString());
            }

            // Bottom-up reverses the rows so reports sit above the item, and cell flips its bar to
            // match.
            if (!RenderTopDown)
                rows.Reverse();
            return "<table cellpadding='0' cellspacing='0' style='border-collapse:collapse;margin:auto'><tr>" + string.Join("</tr><tr>", rows.ToArray()) + "</tr></table>";
        }

        /// <summary>A report's cell: its share of the line joining the reports, its connector, then the report.</summary>
        private string cell(string content, int index, int count, bool hidden, int extension)
        {
            string edge = RenderTopDown ? "border-top:" : "border-bottom:";
            // The left half's right border is the vertical connector, 15 plus extension pixels
            // high; the horizontal edge runs on the left half unless first and on the right half
            // unless last, so with 3 cells index 0 has only the right, 1 both and 2 only the left,
            // joining the centres of the outer reports.
            string bar = hidden ? string.Empty : string.Format(
                "<table cellpadding='0' cellspacing='0' style='width:100%;border-collapse:collapse'><tr><td style='width:50%;height:{0}px;border-right:{1}{2}'></td><td style='width:50%{3}'></td></tr></table>",
                15 + extension, line("solid"), index > 0 ? ";" + edge + line("solid") : string.Empty, index < count - 1 ? ";" + edge + line("solid") : string.Empty);
            content = "<div style='padding:0 4px'>" + content + "</div>";
            return "<td valign='" + (RenderTopDown ? "top" : "bottom") + "' align='center'>" + (RenderTopDown ? bar + content : content + bar) + "</td>";
        }

        private static int extension(DataRow row)
        {
            int pixels = 0;
            // A missing or non-numeric ExtendVertical gives 0, since TryParse sets 0 on failure.
            if (row.Table.Columns.Contains("ExtendVertical"))
                int.TryParse(Convert.ToString(row["ExtendVertical"]), out pixels);
            return pixels;
        }

        /// <summary>The item itself with its navigation arrows where NavigationBarSettings.Position puts them.</summary>
        private string box(Node node)
        {
            BaseChartItemSettings look = node.Look;
            DataRow row = node.Person.Row;
            // The item's own template wins over its settings' template; if both are empty,
            // {AutoTemplate} is used.
            string template = string.IsNullOrEmpty(node.Item.HtmlTemplate) ? look.HtmlTemplate : node.Item.HtmlTemplate;
            // After filling, "[!" and "!]" turn into braces, so a template can show braces that
            // fill does not read as tokens; filled values are not encoded.
            string item = string.Format("<div class='{0}' style='display:inline-block;vertical-align:middle;{1}'{2}>{3}</div>",
                HttpUtility.HtmlAttributeEncode(look.CssClass), css(look),
                EnableToolTip && !string.IsNullOrEmpty(look.ToolTip) ? " title=\"" + HttpUtility.HtmlAttributeEncode(fill(look.ToolTip, row)) + "\"" : string.Empty,
                fill(string.IsNullOrEmpty(template) ? "{AutoTemplate}" : template, row).Replace("[!", "{").Replace("!]", "}"));

            string nav = navigation(node);
            if (nav.Length == 0)
                return item;
            // Any position other than the three named ones, that is CenterRight, puts the arrows
            // to the right.
            switch (NavigationBarSettings.Position)
            {
                case NavigationBarPosition.Top: return "<div>" + nav + "</div>" + item;
                case NavigationBarPosition.Bottom: return item + "<div>" + nav + "</div>";
                case NavigationBarPosition.CenterLeft: return "<span style='vertical-align:middle'>" + nav + "</span>" + item;
                default: return item + "<span style='vertical-align:middle'>" + nav + "</span>";
            }
        }

        /// <summary>The item's background: a custom image, the colour, style and size drawn in CSS, or only its own size.</summary>
        private static string css(BaseChartItemSettings look)
        {
            string css = string.Empty;
            Style style = look.ItemStyle;
            // A custom image stretches over the item; otherwise the generated background picks
            // width by Size (100, 150, 200, 150, 200, 260) and minimum height by Size % 3 (50, 70,
            // 90), so MediumWide gives 200 by 70.
            if (!string.IsNullOrEmpty(look.ImageUrl))
                css = "background:url(\"" + look.ImageUrl + "\") no-repeat;background-size:100% 100%;";
            else if (look.ShowBackgroundImage)
                css = string.Format(Styles[(int)look.BackgroundImageStyle], Colours[(int)look.Colour]) + string.Format(";width:{0}px;min-height:{1}px;",
                    new[] { 100, 150, 200, 150, 200, 260 }[(int)look.Size], new[] { 50, 70, 90 }[(int)look.Size % 3]);
            // ItemStyle's size applies only when the generated background has not set one.
            if (!string.IsNullOrEmpty(look.ImageUrl) || !look.ShowBackgroundImage)
                css += (style.Width.IsEmpty ? "" : "width:" + style.Width + ";") + (style.Height.IsEmpty ? "" : "min-height:" + style.Height + ";");
            // The fore colour applies in every case.
            if (!style.ForeColor.IsEmpty)
                css += "color:" + ColorTranslator.ToHtml(style.ForeColor) + ";";
            return css;
        }

        /// <summary>Puts the row's values in place of the {FieldName} tokens; {AutoTemplate} shows all its fields.</summary>
        private string fill(string template, DataRow row)
        {
            return Token.Replace(template, delegate(Match m)
            {
                string name = m.Groups[1].Value;
                if (name == "AutoTemplate")
                    return autoTemplate(row);
                // A token finds its column by name, then by XML-encoded name, so "{Job Title}"
                // also finds "Job_x0020_Title"; unknown tokens stay as written and values are not
                // encoded.
                DataColumn column = row.Table.Columns[name] ?? row.Table.Columns[XmlConvert.EncodeName(name)];
                return column == null ? m.Value : Convert.ToString(row[column]);
            });
        }

        private string autoTemplate(DataRow row)
        {
            StringBuilder html = new StringBuilder();
            // Hides the parent, the assistant flag and the two layout columns, plus the primary
            // key unless ShowPrimaryFieldInAutoTemplate is set; names compare ignoring case.
            List<string> hide = new List<string> { ParentField, AssistantItem.AssistantField, "ExtendVertical", "ExcludeFromSmartDraw" };
            if (!ShowPrimaryFieldInAutoTemplate)
                hide.Add(PrimaryKey);
            foreach (DataColumn column in row.Table.Columns)
            {
                string value = Convert.ToString(row[column]);
                // Empty values are skipped; each remaining value gets its own div, unencoded.
                if (value.Length > 0 && !hide.Exists(h => column.ColumnName.Equals(h, StringComparison.OrdinalIgnoreCase)))
                    html.Append("<div>").Append(value).Append("</div>");
            }
            return html.ToString();
        }

        #endregion
    }
}
