using System;
using System.Web.UI;
using SharePointOrgChart.OrgChart.QuickConfig;

namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
    public class QuickConfigStepThree : UserControl, IWizardStep, INamingContainer
    {
        public event EventHandler WizardDone;
        public event EventHandler WizardChangeStep;

        OrgChart.OrgChart IWizardStep.OrgChartWebPart { get; set; }

        public bool InEditMode { get; set; }
    }
}
