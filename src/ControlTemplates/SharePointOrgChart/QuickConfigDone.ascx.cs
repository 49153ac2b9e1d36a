/*
 * Code-behind for a user control that does nothing when the page loads and only stores a string,
 * set and read through the SPOCID property.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using SharePointOrgChart.OrgChart;

namespace SharePointOrgChart.ControlTemplates.SharePointOrgChart
{
    public partial class QuickConfigDone : UserControl
    {
        /// <summary>
        /// Backing field for SPOCID; it stays null until a caller assigns the property.
        /// </summary>
        string _SPOCID;

        protected void Page_Load(object sender, EventArgs e)
        {

        }
        public string SPOCID
        {
            get
            {
                return _SPOCID;
            }
            set
            {
                _SPOCID = value;
            }
        }
    }

}
