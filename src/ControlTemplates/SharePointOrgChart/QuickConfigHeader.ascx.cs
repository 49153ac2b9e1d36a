/*
 * Renders the header of a five-step wizard, marking which step is current. The host page sets
 * StepNumber and InEditMode, and OnPreRender reads them just before rendering. The image of the
 * matching step gets the red picture and its label gets the "active" CSS class. Every other step
 * gets the grey picture and an empty class. The control also shows a warning label when in edit
 * mode and sets the logo image.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
    public class QuickConfigHeader : UserControl, INamingContainer
    {
        /// <summary>
        /// ASP.NET fills these protected fields from the server controls in the .ascx markup, so
        /// each name must match a control ID there.
        /// </summary>
        protected Image Image1;
        protected Microsoft.SharePoint.WebControls.CssRegistration CssLink1;
        protected Image Step1Image;
        protected Label Step1Text;
        protected Image Step2Image;
        protected Label Step2Text;
        protected Image Step3Image;
        protected Label Step3Text;
        protected Image Step4Image;
        protected Label Step4Text;
        protected Image Step5Image;
        protected Label Step5Text;
        protected Label lblWizWarning;

        private string _stepTitle;
        public string StepTitle
        {
            get { return _stepTitle; }
            set { _stepTitle = value; }
        }
        private int _stepNumber;
        /// <summary>
        /// Valid steps are 1 to 5. Any other value, including the default 0, leaves every step grey
        /// with no active label.
        /// </summary>
        public int StepNumber
        {
            get { return _stepNumber; }
            set { _stepNumber = value; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }
        private bool _editing;
        /// <summary>
        /// Controls only whether lblWizWarning is visible. It defaults to false, which hides the
        /// warning.
        /// </summary>
        public bool InEditMode
        {
            get { return _editing; }
            set { _editing = value; }
        }
        /// <summary>
        /// Properties are read here rather than in Page_Load, so a host may set them during its own
        /// Load or event handlers and they still take effect.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            lblWizWarning.Visible = InEditMode;
            // Example: with StepNumber 3, Step3Image gets
            // "/_Layouts/Images/SharePointOrgChart/3_red.jpg" and Step1Image gets
            // ".../1_grey.jpg".
            Step1Image.ImageUrl = (StepNumber == 1)
                                      ? string.Format("/_Layouts/Images/SharePointOrgChart/{0}_red.jpg",
                                                      1)
                                      : string.Format("/_Layouts/Images/SharePointOrgChart/{0}_grey.jpg",
                                                      1);
            Step2Image.ImageUrl = (StepNumber == 2)
                                      ? string.Format("/_Layouts/Images/SharePointOrgChart/{0}_red.jpg",
                                                      2)
                                      : string.Format("/_Layouts/Images/SharePointOrgChart/{0}_grey.jpg",
                                                      2);
            Step3Image.ImageUrl = (StepNumber == 3)
                                      ? string.Format("/_Layouts/Images/SharePointOrgChart/{0}_red.jpg",
                                                      3)
                                      : string.Format("/_Layouts/Images/SharePointOrgChart/{0}_grey.jpg",
                                                      3);
            Step4Image.ImageUrl = (StepNumber == 4)
                                      ? string.Format("/_Layouts/Images/SharePointOrgChart/{0}_red.jpg",
                                                      4)
                                      : string.Format("/_Layouts/Images/SharePointOrgChart/{0}_grey.jpg",
                                                      4);
            Step5Image.ImageUrl = (StepNumber == 5)
                                      ? string.Format("/_Layouts/Images/SharePointOrgChart/{0}_red.jpg",
                                                      5)
                                      : string.Format("/_Layouts/Images/SharePointOrgChart/{0}_grey.jpg",
                                                      5);
            // An empty string removes any CSS class, so only the current step's label is styled as
            // active.
            Step1Text.CssClass = (StepNumber == 1)
                                     ? "active"
                                     : "";
            Step2Text.CssClass = (StepNumber == 2)
                                     ? "active"
                                     : "";
            Step3Text.CssClass = (StepNumber == 3)
                                     ? "active"
                                     : "";
            Step4Text.CssClass = (StepNumber == 4)
                                     ? "active"
                                     : "";
            Step5Text.CssClass = (StepNumber == 5)
                                     ? "active"
                                     : "";
            Image1.ImageUrl = "/_Layouts/Images/SharePointOrgChart/sharepointOrgChartLogo.jpg";

            // The base call raises the PreRender event after the values above are set, so its
            // handlers see the final state.
            base.OnPreRender(e);
        }
    }
}
