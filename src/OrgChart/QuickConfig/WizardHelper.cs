/*
 * Saves quick-configuration wizard progress for an OrgChart web part. SaveStep finds the stored
 * instance with the same ID in the current page's shared web part manager and copies the
 * data-source, display and layout settings onto it from the in-memory part. It then records the
 * wizard step and saves. Unsafe updates are enabled only around the save, and any failure is
 * rethrown as OrgChartException with the original message.
 */
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint;
using System.Web.UI.WebControls.WebParts;
using SharePointOrgChart.Common;
using SharePointOrgChart.Rules;
using System.Web.UI;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Web;
using Microsoft.Office.Server.UserProfiles;
using OrgChart.Core;

namespace SharePointOrgChart.OrgChart.QuickConfig
{
    public class WizardHelper
    {
        internal static void SaveStep(OrgChart saveMe, OrgChart.QuickConfigEnum step)
        {
            try
            {
                // The page file is found from the full URL of the current request, so this must
                // run during a request for the page that holds the part.
                SPFile wpFile = SPContext.Current.Web.GetFile(HttpContext.Current.Request.Url.ToString());

                using (SPLimitedWebPartManager mgr = wpFile.GetLimitedWebPartManager(PersonalizationScope.Shared))
                {
                    // When the part with that ID is missing or is not an OrgChart, o is null, the
                    // next line throws, and the catch turns that into OrgChartException.
                    OrgChart o = mgr.WebParts[saveMe.ID] as OrgChart;
                    o.Title = saveMe.Title;
                    o.DataSourceType = saveMe.DataSourceType;
                    o.UrlForList = saveMe.UrlForList;
                    o.DatabaseConnectionString = saveMe.DatabaseConnectionString;
                    o.DatabaseQuery = saveMe.DatabaseQuery;
                    o.PrimaryKey = saveMe.PrimaryKey;
                    o.ManagerId = saveMe.ManagerId;
                    o.ChartItemPictureField = saveMe.ChartItemPictureField;
                    o.AssistantItemPictureField = saveMe.AssistantItemPictureField;
                    o.ChartItemFieldsToShow = saveMe.ChartItemFieldsToShow;
                    o.AssistantItemFieldsToShow = saveMe.AssistantItemFieldsToShow;
                    o.ShowItemLink = saveMe.ShowItemLink;

                    o.TemplateStyle = saveMe.TemplateStyle;
                    o.ChartItemSize = saveMe.ChartItemSize;
                    o.ChartItemColour = saveMe.ChartItemColour;
                    o.ChartItemBackgroundImageStyle = saveMe.ChartItemBackgroundImageStyle;
                    // Assistant boxes take the chart-item size, colour and style, so after a
                    // wizard save they always match the chart boxes.
                    o.AssistantItemSize = saveMe.ChartItemSize;
                    o.AssistantItemColour = saveMe.ChartItemColour;
                    o.AssistantItemBackgroundImageStyle = saveMe.ChartItemBackgroundImageStyle;
                    o.BackGroundType = saveMe.BackGroundType;
                    o.MaxChartDepth = saveMe.MaxChartDepth;
                    o.BackGroundType = saveMe.BackGroundType;
                    o.ShowNavigationBar = saveMe.ShowNavigationBar;
                    // o.BackGroundType has just been copied, so this tests the incoming value;
                    // image sizes are copied only for CSS backgrounds, and otherwise the stored
                    // sizes stay.
                    if (o.BackGroundType == OrgChart.BackgroundTypes.CSS)
                    {
                        o.ChartItemImageHeight = saveMe.ChartItemImageHeight;
                        o.ChartItemImageWidth = saveMe.ChartItemImageWidth;
                        o.AssistantItemImageHeight = saveMe.ChartItemImageHeight;
                        o.AssistantItemImageWidth = saveMe.ChartItemImageWidth;
                    }
                    o.UseSmartDraw = saveMe.UseSmartDraw;

                    try
                    {
                        // Lets SharePoint accept the update from a request it would otherwise
                        // refuse as unsafe, such as a GET; the finally block turns it off again
                        // even when SaveChanges throws.
                        SPContext.Current.Web.AllowUnsafeUpdates = true;
                        // The step is set only on the stored copy, just before saving, so saveMe
                        // keeps its previous value.
                        o.QuickStartConfiguration = step;
                        mgr.SaveChanges(o);

                    }
                    finally
                    {
                        SPContext.Current.Web.AllowUnsafeUpdates = false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // the step is not stored: the wizard must not go on as if it were
                throw new OrgChartException("The chart's settings could not be saved: " + ex.Message);
            }
        }

    }
}
