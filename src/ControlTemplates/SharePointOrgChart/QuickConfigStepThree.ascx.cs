/*
 * Lets the user choose the chart's picture column, the columns shown in each box and whether items
 * link to their list item, and writes those choices to the org chart web part it is given. The
 * chart arrives through the IWizardStep.OrgChartWebPart setter. For a SharePoint list source, that
 * setter fills a drop-down and a checkbox list from the list view's visible columns; for any other
 * source, two text boxes take typed column names. Each footer button calls savePart with the step
 * to go to. savePart copies the choices onto the part, saves it through WizardHelper and raises
 * WizardChangeStep, except on finish, where WizardDone is raised instead.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using SharePointOrgChart.Common;
using SharePointOrgChart.OrgChart;
using SharePointOrgChart.OrgChart.QuickConfig;

namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
    /// <summary>
    /// Wizard step three: the picture column, the columns shown in each box and the item link.
    /// </summary>
    public class QuickConfigStepThree : UserControl, IWizardStep, INamingContainer
    {
        protected QuickConfigHeader QuickConfigHeader1;
        protected Panel pnlListColumns;
        protected DropDownList drpPicture;
        protected CheckBoxList chkFields;
        protected Panel pnlTypedColumns;
        protected TextBox txtPicture;
        protected TextBox txtFields;
        protected CheckBox chkShowItemLink;
        protected Label lblError;
        protected QuickConfigFooter QuickConfigFooter1;

        /// <summary>
        /// Null until the chart hands itself over through the IWizardStep setter.
        /// </summary>
        private global::SharePointOrgChart.OrgChart.OrgChart _oc = null;

        public event EventHandler WizardDone;
        public event EventHandler WizardChangeStep;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Controls are rebuilt on every request, so the footer's handlers are wired again on
            // each Load.
            QuickConfigFooter1.WizardDone += new EventHandler(QuickConfigFooter1_WizardDone);
            QuickConfigFooter1.NextStep += new EventHandler(QuickConfigFooter1_NextStep);
            QuickConfigFooter1.PrevStep += new EventHandler(QuickConfigFooter1_PrevStep);
            QuickConfigFooter1.NextEnabled = true;
            QuickConfigFooter1.PrevEnable = true;
        }

        /// <summary>
        /// With no chart yet this is false, so the typed-column panel is the one shown.
        /// </summary>
        private bool isListSource
        {
            get { return _oc != null && _oc.DataSourceType == OrgChart.OrgChart.DataSourceOptions.SharePointList; }
        }

        protected override void OnPreRender(EventArgs e)
        {
            QuickConfigHeader1.InEditMode = InEditMode;
            pnlListColumns.Visible = isListSource;
            pnlTypedColumns.Visible = !isListSource;

            // The text boxes are refilled from the part on every render; the list controls keep
            // their own posted selection instead.
            if (_oc != null)
            {
                txtPicture.Text = _oc.ChartItemPictureField;
                txtFields.Text = _oc.ChartItemFieldsToShow;
                chkShowItemLink.Checked = _oc.ShowItemLink;
            }
            base.OnPreRender(e);
        }

        /// <summary>
        /// Offers the columns of the chart's list view, checking those already chosen.
        /// </summary>
        private void populateListColumns()
        {
            try
            {
                SPList list = SPContext.Current.Web.GetListFromUrl(SharePointListHelper.ResolveListName(_oc.UrlForList));
                // Picks the view whose Url appears in the chart's list URL, ignoring case. For
                // example, ".../Lists/Staff/AllItems.aspx" matches a view whose Url is
                // "Lists/Staff/AllItems.aspx". With no match, the list's default view is used.
                SPView view = list.Views.Cast<SPView>().FirstOrDefault(v => _oc.UrlForList.ToLower().Contains(v.Url.ToLower())) ?? list.DefaultView;
                // The stored value is comma-separated, so "Title, Phone" becomes "Title" and
                // "Phone". A null setting yields one empty entry, which matches no column.
                string[] chosen = (_oc.ChartItemFieldsToShow ?? string.Empty).Split(',').Select(f => f.Trim()).ToArray();

                drpPicture.Items.Add(new ListItem("-- No picture --", string.Empty));
                foreach (string viewFieldName in view.ViewFields)
                {
                    // View field names come XML-encoded (for example "_x0020_" for a space), so
                    // they are decoded before the field lookup.
                    SPField field = list.Fields.GetField(XmlConvert.DecodeName(viewFieldName));
                    if (field.Hidden)
                        continue;

                    // Columns are offered and matched by title, and the title is also the value
                    // that gets stored.
                    drpPicture.Items.Add(new ListItem(field.Title, field.Title) { Selected = field.Title == _oc.ChartItemPictureField });
                    chkFields.Items.Add(new ListItem(field.Title, field.Title) { Selected = chosen.Contains(field.Title) });
                }
            }
            catch (Exception ex)
            {
                // The message is shown in the label, and any columns added before the failure stay
                // in the lists.
                lblError.Text = ex.Message;
            }
        }

        private void savePart(OrgChart.OrgChart.QuickConfigEnum step)
        {
            if (_oc != null)
            {
                _oc.QuickStartConfiguration = step;
                if (isListSource)
                {
                    _oc.ChartItemPictureField = drpPicture.SelectedValue;
                    // The checked titles are joined with commas in the list's order, the same form
                    // that populateListColumns splits.
                    _oc.ChartItemFieldsToShow = string.Join(",", chkFields.Items.Cast<ListItem>().Where(i => i.Selected).Select(i => i.Value).ToArray());
                }
                else
                {
                    _oc.ChartItemPictureField = txtPicture.Text;
                    _oc.ChartItemFieldsToShow = txtFields.Text;
                }
                // Assistant items take the same picture and columns as chart items.
                _oc.AssistantItemPictureField = _oc.ChartItemPictureField;
                _oc.AssistantItemFieldsToShow = _oc.ChartItemFieldsToShow;
                _oc.ShowItemLink = chkShowItemLink.Checked;

                WizardHelper.SaveStep(_oc, step);

                // On finish no step change is raised; QuickConfigFooter1_WizardDone raises
                // WizardDone after saving.
                if (step != OrgChart.OrgChart.QuickConfigEnum.Done)
                {
                    if (WizardChangeStep != null)
                        WizardChangeStep(this, new EventArgs());
                }
            }
        }

        private void QuickConfigFooter1_PrevStep(object sender, EventArgs e)
        {
            // the user profile service and Active Directory have no step two
            bool hasDataStep = isListSource || _oc.DataSourceType == OrgChart.OrgChart.DataSourceOptions.Database;
            // A list or database source goes back to ConfigureData; any other source goes back to
            // Start.
            savePart(hasDataStep ? OrgChart.OrgChart.QuickConfigEnum.ConfigureData : OrgChart.OrgChart.QuickConfigEnum.Start);
        }

        private void QuickConfigFooter1_NextStep(object sender, EventArgs e)
        {
            savePart(OrgChart.OrgChart.QuickConfigEnum.FormatChart);
        }

        private void QuickConfigFooter1_WizardDone(object sender, EventArgs e)
        {
            savePart(OrgChart.OrgChart.QuickConfigEnum.Done);
            if (WizardDone != null)
                WizardDone(this, e);
        }

        #region IWizardStep Members

        OrgChart.OrgChart IWizardStep.OrgChartWebPart
        {
            get { return _oc; }
            set
            {
                _oc = value;
                // the chart hands itself over before the posted choices are read: the lists must hold them by then
                if (isListSource && drpPicture.Items.Count == 0)
                {
                    // Filling only while the drop-down is empty keeps a repeated hand-over from
                    // adding every column twice.
                    populateListColumns();
                }
            }
        }

        public bool InEditMode { get; set; }

        #endregion
    }
}
