/*
 * Checks that the chart's tool-pane editor parts show the chart's rule properties and write edits
 * back to them. Parts builds the parts through the chart's own creation method and hands each the
 * chart. Inputs collects a part's text boxes and drop-down lists in control-tree order, and Shown
 * and Enter read and write either kind. Each test sets properties on a new chart and calls
 * SyncChanges to fill the inputs, then checks them. It then types new values, calls ApplyChanges
 * and checks the chart's properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using OrgChart.Core;
using SharePointOrgChart.OrgChart;
using SharePointOrgChart.Rules;
using Xunit;
using static SharePointOrgChart.Tests.Reflect;
using OrgChartWebPart = SharePointOrgChart.OrgChart.OrgChart;

namespace SharePointOrgChart.Tests
{
    public class EditorPartTests
    {
        /// <summary>
        /// The tool pane's parts for the chart, each handed the chart as the editor zone would. Mono's WebPart has no
        /// CreateEditorParts member and its EditorPart no WebPartToEdit setter: the chart's own method is called by
        /// reflection and the part's field is set.
        /// </summary>
        private static EditorPart[] Parts(OrgChartWebPart chart)
        {
            // A current context must exist before the parts are built; each call installs a new
            // site's root web.
            SPContext.Current = new SPContext(new SPSite("http://127.0.0.1/").RootWeb);
            // The collection comes back as object from the reflective call and is cast to the
            // editor zone's collection type.
            EditorPartCollection parts = (EditorPartCollection)Call(chart, "CreateEditorParts");
            foreach (EditorPart part in parts)
                Set(part, "webPartToEdit", chart);
            // Copied into an array so the tests can pick a part by position, with the quick-format
            // part at 0.
            return parts.Cast<EditorPart>().ToArray();
        }

        /// <summary>The part's text boxes and lists in page order.</summary>
        private static List<Control> Inputs(Control control)
        {
            // Depth-first walk: a control is added before its own children are searched, which
            // keeps page order.
            List<Control> inputs = new List<Control>();
            foreach (Control child in control.Controls)
            {
                if (child is TextBox || child is DropDownList)
                    inputs.Add(child);
                // The search goes on below a matching control too, so inputs nested inside another
                // input are also found.
                inputs.AddRange(Inputs(child));
            }
            return inputs;
        }

        private static string Shown(Control input)
        {
            TextBox box = input as TextBox;
            // Any control that is not a TextBox is treated as a DropDownList; another control type
            // would fail the cast.
            return box != null ? box.Text : ((DropDownList)input).SelectedValue;
        }

        private static void Enter(Control input, string text)
        {
            TextBox box = input as TextBox;
            if (box != null)
                box.Text = text;
            else
                ((DropDownList)input).SelectedValue = text;
        }

        /// <summary>
        /// Only the second quick rule, index 1, is set, so the other rows should show their
        /// defaults.
        /// </summary>
        [Fact]
        public void QuickFormatPartShowsAndWritesBackTheQuickRules()
        {
            OrgChartWebPart chart = new OrgChartWebPart { ID = "oc" };
            chart.QuickField[1] = "Department";
            chart.QuickOp[1] = UserRuleEnum.InList;
            chart.QuickValue[1] = "IT,HR";
            chart.QuickColor[1] = BackgroundImageColour.Teal;

            EditorPart[] parts = Parts(chart);
            // One quick-format part is followed by four conditional-format parts, so parts[n] for
            // n from 1 to 4 edits rule n.
            Assert.Equal(new[] { typeof(QuickFormatEditorPart), typeof(ConditionalFormatToolPart), typeof(ConditionalFormatToolPart), typeof(ConditionalFormatToolPart), typeof(ConditionalFormatToolPart) },
                parts.Select(p => p.GetType()));

            EditorPart quick = parts[0];
            quick.SyncChanges();
            // The panel is matched by its full type name rather than by a type reference.
            Assert.Equal("Microsoft.SharePoint.WebPartPages.TPPanel", quick.Controls[0].GetType().FullName);
            List<Control> inputs = Inputs(quick.Controls[0]);
            // Twenty inputs are five rows of field, operator, value and colour, where row n edits
            // QuickField[n] through QuickColor[n]. For example, inputs 4 to 7 show index 1.
            Assert.Equal(20, inputs.Count);
            Assert.Equal(new[] { "Department", "InList", "IT,HR", "Teal" }, inputs.Skip(4).Take(4).Select(Shown));
            // An unset row shows an empty field, the Disabled operator, an empty value and Blue.
            Assert.Equal(new[] { "", "Disabled", "", "Blue" }, inputs.Take(4).Select(Shown));

            // Inputs 8 to 11 are row 2, so these edits should land in QuickField[2] to
            // QuickColor[2].
            Enter(inputs[8], "Grade");
            Enter(inputs[9], "Between");
            Enter(inputs[10], "1,3");
            Enter(inputs[11], "Red");
            Assert.True(quick.ApplyChanges());
            Assert.Equal("Grade", chart.QuickField[2]);
            Assert.Equal(UserRuleEnum.Between, chart.QuickOp[2]);
            Assert.Equal("1,3", chart.QuickValue[2]);
            Assert.Equal(BackgroundImageColour.Red, chart.QuickColor[2]);
            // Applying writes every row back, and row 1 still holds what SyncChanges showed, so
            // the first rule survives unchanged.
            Assert.Equal(new object[] { "Department", UserRuleEnum.InList, "IT,HR", BackgroundImageColour.Teal },
                new object[] { chart.QuickField[1], chart.QuickOp[1], chart.QuickValue[1], chart.QuickColor[1] });
        }

        [Fact]
        public void ConditionalFormatPartsShowAndWriteBackTheirOwnRule()
        {
            OrgChartWebPart chart = new OrgChartWebPart { ID = "oc" };
            // Rule 1 is set only so the end of the test can check that another rule's part leaves
            // it alone.
            chart.Field1 = "Title";
            chart.Field3 = "Grade";
            chart.Operator3 = UserRuleEnum.GreaterThan;
            chart.Value3 = "5";
            chart.CF3Colour = BackgroundImageColour.Orange;
            chart.CF3BackgroundImageStyle = BackgroundImageStyle.Gradient;
            chart.CF3HtmlTemplate = "<b>{Name}</b>";
            chart.CF3Size = BackgroundImageSize.LargeWide;
            chart.CF3ImageUrl = "/_layouts/images/box.png";
            chart.CF3ImageHeight = 80;
            chart.CF3ImageWidth = 150;

            EditorPart[] parts = Parts(chart);
            // parts[3] edits rule 3 because parts[0] is the quick-format part.
            EditorPart third = parts[3];
            third.SyncChanges();
            Assert.Equal("Microsoft.SharePoint.WebPartPages.TPPanel", third.Controls[0].GetType().FullName);
            List<Control> inputs = Inputs(third.Controls[0]);
            // Ten inputs in order: field, operator, value, colour, style, template, size, image
            // URL, height and width. The numbers are shown as text.
            Assert.Equal(new[] { "Grade", "GreaterThan", "5", "Orange", "Gradient", "<b>{Name}</b>", "LargeWide", "/_layouts/images/box.png", "80", "150" },
                inputs.Select(Shown));

            // The empty height should be stored as int.MinValue, not zero. A blank value is also
            // allowed with IsEmpty.
            string[] entered = { "Status", "IsEmpty", "", "Lilac", "OutlineOnly", "<i>{Name}</i>", "SmallWide", "/x.png", "", "90" };
            for (int i = 0; i < entered.Length; i++)
                Enter(inputs[i], entered[i]);
            Assert.True(third.ApplyChanges());
            Assert.Equal(new object[] { "Status", UserRuleEnum.IsEmpty, "", BackgroundImageColour.Lilac, BackgroundImageStyle.OutlineOnly, "<i>{Name}</i>", BackgroundImageSize.SmallWide, "/x.png", int.MinValue, 90 },
                new object[] { chart.Field3, chart.Operator3, chart.Value3, chart.CF3Colour, chart.CF3BackgroundImageStyle, chart.CF3HtmlTemplate, chart.CF3Size, chart.CF3ImageUrl, chart.CF3ImageHeight, chart.CF3ImageWidth });

            // the first rule's part shows and keeps rule 1 only
            parts[1].SyncChanges();
            // Inputs is given the part itself; the recursive walk still reaches the inputs inside
            // its panel.
            Assert.Equal("Title", Shown(Inputs(parts[1])[0]));
            Assert.True(parts[1].ApplyChanges());
            Assert.Equal("Title", chart.Field1);
            // Applying part 1 writes only rule 1, so Field3 keeps what part 3 wrote.
            Assert.Equal("Status", chart.Field3);
        }
    }
}
