using System.Web.UI;
using System.Web.UI.WebControls;
using Xunit;

namespace SharePointOrgChart.Tests
{
    public class HostSmokeTests
    {
        static void Hello(HostPage page)
        {
            UpdatePanel panel = new UpdatePanel { ID = "P" };
            panel.ContentTemplateContainer.Controls.Add(new Label { Text = "hello " + page.Request["who"] });
            page.Load += delegate { page.PartsHolder.Controls.Add(panel); };
        }

        [Fact]
        public void Hosts()
        {
            string html = AspNetHost.Run(Hello, "who=world");
            Assert.Contains("hello world", html);
        }
    }
}
