namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{

    public partial class QuickConfigStepFour
    {

        protected QuickConfigHeader QuickConfigHeader1;

        protected global::System.Web.UI.WebControls.CheckBox chkNavigation;

        protected global::System.Web.UI.WebControls.CheckBox chkSmartDraw;

        protected global::System.Web.UI.WebControls.TextBox txtDepth;

        protected global::System.Web.UI.WebControls.DropDownList drpTemplateStyle;

        protected global::System.Web.UI.WebControls.DropDownList drpBackgroundType;

        protected global::System.Web.UI.WebControls.DropDownList drpColour;

        protected global::System.Web.UI.WebControls.DropDownList drpBgStyle;

        protected global::System.Web.UI.WebControls.DropDownList drpSize;

        protected global::System.Web.UI.WebControls.Panel pnlCSSSize;

        protected global::System.Web.UI.WebControls.TextBox txtHeight;

        protected global::System.Web.UI.WebControls.TextBox txtWidth;

        protected global::System.Web.UI.WebControls.PlaceHolder OrgChartHolder;

        protected global::System.Web.UI.WebControls.Button btnPreview;

        protected QuickConfigFooter QuickConfigFooter1;
    }
}
