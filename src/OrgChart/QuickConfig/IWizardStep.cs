/*
 * Contract for a quick-configuration wizard step: it holds the chart web part and an edit-mode
 * flag, and raises events for completion or a change of step.
 */
using System;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using SharePointOrgChart.Common;
using SharePointOrgChart.OrgChart.QuickConfig;

namespace SharePointOrgChart.OrgChart.QuickConfig {
    interface IWizardStep {
        OrgChart OrgChartWebPart { get; set; }
        bool InEditMode { get; set; }
        event EventHandler WizardDone;
        event EventHandler WizardChangeStep;
    }
}
