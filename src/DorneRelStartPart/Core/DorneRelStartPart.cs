/*
 * Offers the reader a list of start items and hands the chosen item's value to a connected chart.
 * CreateChildControls builds a drop-down or radio list and fills it with the items that Presenter,
 * given this part as its view, returns. StartValue makes sure those controls exist, then returns
 * the selection or the NothingChosen marker. StartValueProvider exposes the part itself as the
 * TISPOCStartProvider connection. For a list source, an extra editor part is offered in the tool
 * pane.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DorneRelConnections.V1;
using SharePointOrgChart.DorneRelStartPart.Core.Models;

namespace SharePointOrgChart.DorneRelStartPart.Core {
    /// <summary>
    /// Lets the reader choose where the org chart starts, from typed items, a database query or a SharePoint list,
    /// and hands the chosen value to the chart through its "Starting Value" connection.
    /// </summary>
    [ToolboxItemAttribute(false)]
    [AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    public class DorneRelStartPart : WebPart, IStartPartView, TISPOCStartProvider {
        /// <summary>
        /// Sent when nothing is chosen. It is also the value of the drop-down's prompt item, so
        /// picking the prompt sends the same as making no choice.
        /// </summary>
        private const string NothingChosen = "[[{{-";
        private ListControl _startItems;

        #region Settings
        /// <summary>
        /// Shared personalization stores one value for all readers of the page.
        /// </summary>
        [WebDisplayName("Data Source Type"), WebDescription("Where the start items come from - typed items, a database query or a SharePoint list")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Source")]
        public DataSourceType DataSource { get; set; } = DataSourceType.Manual;

        [WebDisplayName("Display As"), WebDescription("Show the start items as a drop down list or as radio buttons")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Source")]
        public DisplayType DisplayType { get; set; } = DisplayType.DropDownList;

        [WebDisplayName("Start Items"), WebDescription("One item per line written Text|Value, e.g. 'Alice Smith|contoso\\alice'.  A line without '|' is both the text and the value.")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Source - Manual")]
        public string ManualDataText { get; set; }

        [WebDisplayName("SQL Server Connection String"), WebDescription("SQL Server Connection String")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Source - Database")]
        public string ConnectionString { get; set; }

        [WebDisplayName("SQL Query"), WebDescription("SQL Query, e.g. select Person_Name, Person from emp;")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Source - Database")]
        public string Query { get; set; }

        [WebDisplayName("Text Column"), WebDescription("The column of the query shown for each item")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Source - Database")]
        public string TextField { get; set; }

        [WebDisplayName("Value Column"), WebDescription("The column of the query sent to the org chart as its start value")]
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(true), Category("Data Source - Database")]
        public string ValueField { get; set; }

        /// <summary>
        /// These list settings are hidden from the tool pane (WebBrowsable false) but are still
        /// saved with the part.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public Guid ListId { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public Guid ViewId { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public Guid ValueFieldId { get; set; }

        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public Guid TextFieldId { get; set; }
        #endregion

        protected override void CreateChildControls() {
            // RadioBox gives radio buttons; any other DisplayType gives a drop-down.
            _startItems = DisplayType == DisplayType.RadioBox ? (ListControl)new RadioButtonList() : new DropDownList();
            _startItems.ID = "StartItems";
            // Each selection posts the page back, so the connected chart reads the new value on
            // that request.
            _startItems.AutoPostBack = true;
            // Only the drop-down gets the prompt item; a radio list starts with nothing selected,
            // at SelectedIndex -1.
            if (DisplayType == DisplayType.DropDownList) {
                _startItems.Items.Add(new ListItem("-- Choose --", NothingChosen));
            }

            try {
                foreach (StartItem item in new Presenter(this).GetStartItems()) {
                    _startItems.Items.Add(new ListItem(item.Text, item.Value));
                }
            } catch (Exception ex) {
                // The item source's error is shown HTML-encoded above the list, which is still
                // added holding whatever items came before the failure.
                Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(ex.Message) + "<br/>"));
            }
            Controls.Add(_startItems);
        }

        /// <summary>
        /// The chosen item's value, or "[[{{-" while nothing is chosen.
        /// </summary>
        public string StartValue {
            get {
                // The connection can ask for the value before the part has built its controls, so
                // they are built here first.
                EnsureChildControls();
                // For example, a radio list with no selection has index -1 and returns the marker,
                // and the drop-down's prompt at index 0 returns the marker too.
                return _startItems.SelectedIndex < 0 ? NothingChosen : _startItems.SelectedValue;
            }
        }

        [ConnectionProvider("Starting Value", "ID", AllowsMultipleConnections = true)]
        public TISPOCStartProvider StartValueProvider() {
            return this;
        }

        public override EditorPartCollection CreateEditorParts() {
            ArrayList editors = new ArrayList();
            // Only a list source gets the extra editor; the other sources are set through the
            // browsable properties above.
            if (DataSource == DataSourceType.List) {
                editors.Add(new ChartDataSourceEditor(ID + "_listSource", "Start Part List"));
            }
            return new EditorPartCollection(editors);
        }
    }
}
