// Stand-in for SharePoint's web controls (Microsoft.SharePoint.WebControls): the context site, CSS and script
// registration, the people picker (resolves typed accounts against the web's users) and the layouts page base.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration.Claims;

namespace Microsoft.SharePoint.WebControls
{
    public class SPControl : Control
    {
        public static SPSite GetContextSite(HttpContext context)
        {
            // The context argument is ignored and the site comes from SPContext.Current, while
            // SharePoint takes it from the HTTP context it is given.
            return SPContext.Current.Site;
        }
    }

    public class LayoutsPageBase : Page
    {
    }

    /// <summary>Writes a link to a style sheet.</summary>
    public class CssRegistration : Control
    {
        public string Name { get; set; }
        public bool RevealToNonIE { get; set; }
        public string After { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            // The link is written where the control stands and RevealToNonIE and After are
            // ignored, while SharePoint registers the sheet so it is written in the page head in
            // order.
            writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"{0}\"/>", HttpUtility.HtmlAttributeEncode(Name));
        }
    }

    public class ScriptLink : Control
    {
        /// <summary>Adds a script tag for the file to the page.</summary>
        public static void Register(Page page, string name, bool localizable)
        {
            // The localizable flag is ignored and the name is used as the script URL as given,
            // while SharePoint looks the file up under the layouts folder.
            page.ClientScript.RegisterClientScriptInclude(typeof(ScriptLink), name, name);
        }
    }

    public class PickerEntity
    {
        public string Key { get; set; }
        public string DisplayText { get; set; }
        public bool IsResolved { get; set; }
    }

    /// <summary>A text box for accounts; on post back each typed name, account or e-mail is resolved against the web's users.</summary>
    public class PeopleEditor : WebControl, IPostBackDataHandler
    {
        private readonly ArrayList _resolved = new ArrayList();

        public bool AutoPostBack { get; set; }
        public string SelectionSet { get; set; }
        public bool ShowEntityDisplayTextInTextBox { get; set; }
        public bool MultiSelect { get; set; }
        public string CommaSeparatedAccounts { get; set; }
        public ArrayList ResolvedEntities { get { return _resolved; } }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            CommaSeparatedAccounts = postCollection[postDataKey];
            _resolved.Clear();
            foreach (string typed in (CommaSeparatedAccounts ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string text = typed.Trim();
                SPUser user = SPContext.Current.Web.SiteUsers.FirstOrDefault(u =>
                    Account(u).Equals(text, StringComparison.OrdinalIgnoreCase)
                    || Account(u).EndsWith("\\" + text, StringComparison.OrdinalIgnoreCase)
                    || text.Equals(u.Name, StringComparison.OrdinalIgnoreCase)
                    || text.Equals(u.Email, StringComparison.OrdinalIgnoreCase));
                if (user != null)
                    _resolved.Add(new PickerEntity { Key = Account(user), DisplayText = user.Name, IsResolved = true });
                if (!MultiSelect) break;
            }
            return _resolved.Count > 0;
        }

        private static string Account(SPUser user)
        {
            try { return SPClaimProviderManager.Local.DecodeClaim(user.LoginName).Value; }
            catch (ArgumentException) { return user.LoginName; }
        }

        public void RaisePostDataChangedEvent() { }

        protected override void OnPreRender(EventArgs e)
        {
            Page.RegisterRequiresPostBack(this);
            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, string.Join("; ", _resolved.Cast<PickerEntity>().Select(p => ShowEntityDisplayTextInTextBox ? p.DisplayText : p.Key)));
            if (AutoPostBack)
                writer.AddAttribute(HtmlTextWriterAttribute.Onchange, Page.ClientScript.GetPostBackEventReference(this, string.Empty));
            AddAttributesToRender(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
        }
    }
}
