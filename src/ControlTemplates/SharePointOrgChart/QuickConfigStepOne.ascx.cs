/*
 * This user control is the first quick-configure wizard step. On load it fills a data-source
 * dropdown with five choices. At pre-render it selects the choice that matches the chart's current
 * DataSourceType and shows the chart title. When the footer's Next or Done fires, saveStep copies
 * the title and chosen source back onto the chart and persists it through WizardHelper, then
 * raises WizardChangeStep or WizardDone. The chart must be assigned through
 * IWizardStep.OrgChartWebPart before pre-render, because OnPreRender and bindDropDown read _oc
 * without a null check.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using SharePointOrgChart.OrgChart;
using SharePointOrgChart.OrgChart.QuickConfig;
namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
    public class QuickConfigStepOne : System.Web.UI.UserControl, IWizardStep, INamingContainer
    {
        protected QuickConfigHeader QuickConfigHeader1;
        protected DropDownList drpDataSource;
        protected TextBox txtTitle;
        protected QuickConfigFooter QuickConfigFooter1;

        /// <summary>
        /// Guards bindDropDown so the chart's stored source is pushed into the dropdown at most
        /// once for this control instance.
        /// </summary>
        private bool _dropDownBound = false;
        private global::SharePointOrgChart.OrgChart.OrgChart _oc = null;
        /// <summary>
        /// Called when wizard completes and the web part needs to show the chart
        /// </summary>
        public event EventHandler WizardDone;
        /// <summary>
        /// Called when the wizard changes step
        /// </summary>
        public event EventHandler WizardChangeStep;
        protected void Page_Load(object sender, EventArgs e)
        {
            // Handlers are attached on every load because each request builds a new control
            // instance with no subscriptions.
            QuickConfigFooter1.WizardDone += new EventHandler(QuickConfigFooter1_WizardDone);
            QuickConfigFooter1.NextStep += new EventHandler(QuickConfigFooter1_NextStep);
            // Items are added only when the list is empty, so entries that already exist, such as
            // those restored on postback, are not duplicated.
            if (drpDataSource.Items.Count == 0)
            {
                // The values "1" to "5" are the keys that bindDropDown and saveStep switch on. "2"
                // (new list) has no DataSourceType of its own, so bindDropDown never selects it.
                drpDataSource.Items.Add(new ListItem("An existing SharePoint list", "1"));
                drpDataSource.Items.Add(new ListItem("A new SharePoint list", "2"));
                drpDataSource.Items.Add(new ListItem("The user profile service", "3"));
                drpDataSource.Items.Add(new ListItem("A database query", "4"));
                drpDataSource.Items.Add(new ListItem("Active Directory", "5"));
            }
        }
        /// <summary>
        /// Sets up the web user control to either show quick configure text and controls or just text.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRender(EventArgs e)
        {

            QuickConfigHeader1.InEditMode = InEditMode;

            bindDropDown();

            // Assumes _oc was set; a null chart throws here.
            txtTitle.Text = _oc.Title;
            base.OnPreRender(e);
        }

        private void bindDropDown()
        {
            if (_dropDownBound)
                return;

            _dropDownBound = true;

            // Maps the stored source to a dropdown value, for example Database gives "4". Any
            // unlisted type falls back to "1".
            switch (_oc.DataSourceType)
            {
                case OrgChart.OrgChart.DataSourceOptions.Database:
                    drpDataSource.Text = "4";
                    break;
                case OrgChart.OrgChart.DataSourceOptions.UserProfile:
                    drpDataSource.Text = "3";
                    break;
                case OrgChart.OrgChart.DataSourceOptions.SharePointList:
                    drpDataSource.Text = "1";
                    break;
                case OrgChart.OrgChart.DataSourceOptions.ActiveDirectory:
                    drpDataSource.Text = "5";
                    break;

                default:
                    drpDataSource.Text = "1";
                    break;
            }
        }
        private void QuickConfigFooter1_NextStep(object sender, EventArgs e)
        {
            // With no chart assigned, Next does nothing: no save and no step change.
            if (_oc != null)
            {
                saveStep(OrgChart.OrgChart.QuickConfigEnum.ConfigureData);

                if (WizardChangeStep != null)
                {
                    this.WizardChangeStep(this, new EventArgs());
                }
            }
        }
        private void saveStep(OrgChart.OrgChart.QuickConfigEnum step)
        {
            // Holds the step that is actually persisted. It starts as the requested step and some
            // sources move it ahead.
            OrgChart.OrgChart.QuickConfigEnum stepOverRide = step;
            _oc.QuickStartConfiguration = step;
            _oc.Title = txtTitle.Text;

            switch (drpDataSource.SelectedValue)
            {
                case "1":
                    _oc.DataSourceType = OrgChart.OrgChart.DataSourceOptions.SharePointList;
                    break;
                case "2":

                    // Creates a list named after the typed title and stores the URL returned by
                    // CreateList. The new list is then configured to show the person's name, the
                    // field name GetFieldName returns for JobTitle, and the Picture field.
                    OrgChartList ocl = new OrgChartList(txtTitle.Text);
                    
                    _oc.DataSourceType = OrgChart.OrgChart.DataSourceOptions.SharePointList;
                    _oc.UrlForList = ocl.CreateList();
                    _oc.ChartItemFieldsToShow = "PersonFullName," + ocl.GetFieldName("JobTitle");
                    _oc.ChartItemPictureField = "Picture";
                    // For example, pressing Next with "2" stores ShowColumns instead of
                    // ConfigureData. Pressing Done keeps Done because the step does not match.
                    if (step == OrgChart.OrgChart.QuickConfigEnum.ConfigureData)
                    {
                        stepOverRide = OrgChart.OrgChart.QuickConfigEnum.ShowColumns;
                        _oc.QuickStartConfiguration = OrgChart.OrgChart.QuickConfigEnum.ShowColumns;
                    }
                    break;
                case "3":
                    _oc.DataSourceType = OrgChart.OrgChart.DataSourceOptions.UserProfile;

                    if (step == OrgChart.OrgChart.QuickConfigEnum.ConfigureData)
                    {
                        stepOverRide = OrgChart.OrgChart.QuickConfigEnum.ShowColumns;
                        _oc.QuickStartConfiguration = OrgChart.OrgChart.QuickConfigEnum.ShowColumns;
                    }

                    break;
                case "4":
                    _oc.DataSourceType = OrgChart.OrgChart.DataSourceOptions.Database;
                    break;

                case "5":
                    _oc.DataSourceType = OrgChart.OrgChart.DataSourceOptions.ActiveDirectory;

                    if (step == OrgChart.OrgChart.QuickConfigEnum.ConfigureData)
                    {
                        stepOverRide = OrgChart.OrgChart.QuickConfigEnum.ShowColumns;
                        _oc.QuickStartConfiguration = OrgChart.OrgChart.QuickConfigEnum.ShowColumns;
                    }

                    break;
                default:
                    _oc.DataSourceType = OrgChart.OrgChart.DataSourceOptions.SharePointList;
                    break;
            }
            // Persists the chart with the possibly overridden step, so the wizard resumes at that
            // step.
            WizardHelper.SaveStep(_oc, stepOverRide);
        }
        private void QuickConfigFooter1_WizardDone(object sender, EventArgs e)
        {
            // Saves with the Done step before notifying listeners, so they see the persisted
            // settings.
            saveStep(OrgChart.OrgChart.QuickConfigEnum.Done);
            if (WizardDone != null)
            {
                this.WizardDone(this, e);
            }
        }
        #region IWizardStep Members

        /// <summary>
        /// Explicit interface implementation: the chart can only be read or set through an
        /// IWizardStep reference.
        /// </summary>
        OrgChart.OrgChart IWizardStep.OrgChartWebPart
        {
            get
            {
                return _oc;
            }
            set
            {
                _oc = value;
            }
        }

        /// <summary>
        /// Set to true to show quick start text and controls.
        /// </summary>
        public bool InEditMode
        {
            get;
            set;
        }

        #endregion
    }
}
