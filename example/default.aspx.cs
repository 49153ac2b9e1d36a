using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using SharePointOrgChart.OrgChart.OrgChartPanel;
using SharePointOrgChart.OrgChart.OrgChartSearch;
using Chart = SharePointOrgChart.OrgChart.OrgChart;
using StartPart = SharePointOrgChart.DorneRelStartPart.Core.DorneRelStartPart;

namespace SharePointOrgChart.Example
{
    /// <summary>
    /// The web part page, as SharePoint's web part manager builds it: the page's stored parts with their saved properties
    /// (from the SharePoint stand-in's SPLimitedWebPartManager) go into the zone at Init and are connected after Load:
    /// the start part's start value to the chart, the chart to the panel and to the search.
    /// </summary>
    public class DefaultPage : Page
    {
        protected PlaceHolder Main;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The manager is disposed once its parts are in the zone. The parts themselves stay in
            // Main.
            using (var manager = SPContext.Current.Web.GetFile(Request.Path).GetLimitedWebPartManager(PersonalizationScope.Shared))
            {
                foreach (WebPart part in manager.WebParts)
                    Main.Controls.Add(part);
            }
        }

        /// <summary>
        /// Connections are made after Load, when every part has been added and has loaded its saved
        /// properties.
        /// </summary>
        protected override void OnLoadComplete(EventArgs e)
        {
            base.OnLoadComplete(e);
            Chart chart = Part<Chart>();
            chart.DorneRelQuickStartWebPart(Part<StartPart>().StartValueProvider());
            Part<OrgChartPanel>().SetPanelConnectionInterface(chart.PanelInformation());
            Part<OrgChartSearch>().SetSearchConnectionInterface(chart.SearchInformation());
        }

        /// <summary>
        /// Returns the first part of type T in the zone. First() throws if the page holds no such
        /// part.
        /// </summary>
        private T Part<T>() where T : WebPart
        {
            return Main.Controls.OfType<T>().First();
        }
    }
}
