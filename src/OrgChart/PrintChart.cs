/*
 * Adds a print icon link to the chart's controls and, at pre-render, shows the link and wires its
 * click to a client-side print function when the chart's ShowPrintLink is set. CreateChildControls
 * must run before OnPreRender, because OnPreRender uses _link without a null check on its outer
 * branches.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Caching;
using OrgChart.Core;
using SharePointOrgChart.Common;

namespace SharePointOrgChart.OrgChart
{
    internal class PrintChart
    {
        
        #region Fields (2)

        private readonly Page _page;
        private readonly OrgChart _chart;
        private HtmlAnchor _link;

        #endregion

        #region Contructors (1)

        public PrintChart( OrgChart chart)
        {
            // The page is captured here, so chart.Page must already be set when this object is
            // built.
            _page = chart.Page;
            _chart = chart;
        }

        #endregion

        #region Methods (2)

        // Public Methods (1) 

        public void CreateChildControls(ControlCollection controlCollection)
        {
            HtmlImage printIcon = new HtmlImage();
            printIcon.EnableViewState = false;
            printIcon.Alt = "Print";
            // The icon is served as an embedded web resource from this type's assembly.
            printIcon.Src = _page.ClientScript.GetWebResourceUrl(GetType(), "SharePointOrgChart.OrgChart.PrintIcon.jpg");
            printIcon.Border = 0;
            printIcon.ID = string.Empty;

            _link = new HtmlAnchor();
            _link.EnableViewState = false;
            _link.Controls.Add(printIcon);
            // The "#" target, together with the onclick handler returning false, keeps the browser
            // from navigating.
            _link.HRef = "#";
            _link.ID = string.Empty;

            controlCollection.Add(_link);

        }

        // Public Internal Methods (1) 

        public void OnPreRender()
        {
            if (_chart.ShowPrintLink)
            {
                _link.Visible = true;

                // SCRIPT 
                string script = "/_layouts/SharePointOrgChart/PrintFunction.js";
                Microsoft.SharePoint.WebControls.ScriptLink.Register(_page, script, false);

                if (_link != null)
                {
                    // Passes the chart component's client ID and the JavaScript-encoded display
                    // title to spocpf, from the script registered above.
                    _link.Attributes.Add("onclick", "javascript:spocpf('" + _chart.OrgChartComponent.ClientID + "','" + HttpUtility.JavaScriptStringEncode(_chart.DisplayTitle) + "');return false;");
                }

            }
            else
            {
                _link.Visible = false;
            }
        }

        #endregion

    }

}
