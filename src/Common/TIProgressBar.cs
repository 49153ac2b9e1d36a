#region

using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using SharePointOrgChart.OrgChart;

#endregion

namespace SharePointOrgChart.Common
{
	/// <summary>
	/// Wires an UpdateProgress to an UpdatePanel and gives it a loading image as its template.
	/// </summary>
	public class TIProgressBar
	{


		#region Methods

		private UpdateProgress _updateProgressBar = null;
		private UpdatePanel _panel = null;

		public TIProgressBar(UpdateProgress updateProgressBar, UpdatePanel panel)
		{
			_updateProgressBar = updateProgressBar;
			_panel = panel;
		}

		/// <summary>
		/// this function sets up a Progress Bar for the org chart
		/// if you use an update panel, this can be used for user feedback for longer processing
		/// you must set up an asynctrigger , see sample code below as an example
		/// 
		///			<asp:UpdateProgress runat="server" ID="UpdateProgress1" AssociatedUpdatePanelID="UpdatePanel1">
		///				<ProgressTemplate>
		///					<asp:Panel ID="Panel1" runat="server" Width="100%">
		///						<img alt="loading..." src="_layouts/SharePointOrgChart/loading.gif"  width="32" heigh="32" />
		///					</asp:Panel>
		///				</ProgressTemplate>
		///			</asp:UpdateProgress>
		/// </summary>
		/// <param name="progressText"></param>
		internal void SetUp(string progressText, System.Web.UI.Page page)
		{
			{
				// The progress control is tied to the panel by the panel's ID, so the panel's ID
				// must be set before SetUp runs.
				_updateProgressBar.AssociatedUpdatePanelID = _panel.ID;
				/* Update Progress Box */
				_updateProgressBar.ID = "SPOC1";
				// 2000 ms: the image appears only when an asynchronous postback takes longer than
				// two seconds.
				_updateProgressBar.DisplayAfter = 2000;
				Panel p = new Panel();
				p.Width = Unit.Percentage(100);
				// The template adds this same Panel instance. The image added to p below still
				// shows, because the template holds p itself.
				_updateProgressBar.ProgressTemplate = new CompiledTemplateBuilder(container => container.Controls.Add(p));
				//hack for SharePoint way of getting images
				HtmlImage img = new HtmlImage();
				// The image is served as a resource embedded in the assembly of GetType(). The
				// name given here must match the embedded resource name exactly.
				img.Src = page.ClientScript.GetWebResourceUrl(GetType(), "SharePointOrgChart.OrgChart.loading.gif");
				img.Width = 32;
				img.Height = 32;
				p.Controls.Add(img);
				/*----------------------*/
			}
		}

		#endregion
	}
}
