namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
    public partial class QuickConfigDone
    {
        protected global::Microsoft.SharePoint.WebControls.CssRegistration CssLink1;

        protected global::System.Web.UI.WebControls.Button Button1;
    }
}
