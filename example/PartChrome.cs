using System;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.Adapters;
using System.Web.UI.WebControls.WebParts;

namespace SharePointOrgChart.Example
{
    /// <summary>
    /// The part chrome SharePoint's web part zones draw around each part: its title over its child controls (Mono's
    /// WebPart cannot draw itself, its Direction throws). It runs the part's CreateChildControls, Load and PreRender,
    /// so that a part that stops there shows its error in its place and the rest of the page goes on.
    /// App_Browsers/parts.browser gives it to every web part.
    /// </summary>
    public class PartChrome : ControlAdapter
    {
        private Exception _error;

        /// <summary>
        /// Mono's Part keeps a second, unused control collection behind base.Controls, so a part's own
        /// base.Controls.Clear() (OrgChartPanel's, before it makes its controls again) clears nothing there: the chrome
        /// clears them first, as that call does under .NET.
        /// </summary>
        protected override void CreateChildControls()
        {
            Run(() =>
            {
                Control.Controls.Clear();
                base.CreateChildControls();
            });
        }

        protected override void OnLoad(EventArgs e)
        {
            Run(() => base.OnLoad(e));
        }

        protected override void OnPreRender(EventArgs e)
        {
            Run(() => base.OnPreRender(e));
        }

        private void Run(Action step)
        {
            if (_error != null) return;
            try
            {
                step();
            }
            catch (Exception ex)
            {
                // the part's controls are neither run on nor drawn after its error
                _error = ex;
                Control.Controls.Clear();
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class='part' id='{0}_chrome'><h2>{1}</h2>", Control.ClientID, HttpUtility.HtmlEncode(((WebPart)Control).Title));
            if (_error == null)
                RenderChildren(writer);
            else
                writer.Write("<div class='error'>This web part stopped{0}: {1}: {2}</div>", _error.TargetSite == null ? "" : " in "
                    + _error.TargetSite.DeclaringType.Name + "." + _error.TargetSite.Name, _error.GetType().FullName, HttpUtility.HtmlEncode(_error.Message));
            writer.Write("</div>");
        }
    }

    /// <summary>
    /// Gives each request the browser capabilities with App_Browsers' control adapters, as ASP.NET does: Mono's default
    /// provider copies only the capabilities, without the adapters. SampleFarm sets it.
    /// </summary>
    public class AppBrowsersProvider : HttpCapabilitiesProvider
    {
        public override HttpBrowserCapabilities GetBrowserCapabilities(HttpRequest request)
        {
            return (HttpBrowserCapabilities)HttpCapabilitiesBase.GetConfigCapabilities(null, request);
        }
    }
}
