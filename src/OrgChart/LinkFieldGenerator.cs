/*
 * Builds the HTML anchor for one person in the org chart. The constructor stores the profile
 * manager and identifying strings. The caller then sets PersonLink, calls GenerateLink to fill
 * urlAction and, in one mode, urlOnClick, and finally calls GetLink to wrap a display name. The
 * Email mode gives a mailto link, and the MySite mode gives a profile URL. The UpdatePanel mode
 * gives a click script that writes the item into a page element and runs a postback command.
 */
using System;
using System.Web;
using Microsoft.Office.Server.UserProfiles;
using SharePointOrgChart.Common;

namespace SharePointOrgChart.OrgChart
{
    public class LinkFieldGenerator
    {
        private UserProfileManager upm;

        private string _loginId;

        private string _email;

        private string _siteUrl;

        private string _ClassId;

        private string _JavaScriptPostBackCommand;

        private string _item;

        public LinkFieldGenerator(
            UserProfileManager profileManager,
            string LoginId,
            string email,
            string siteUrl,
            string ClassId,
            string JavaScriptPostBackCommand,
            string item)
        {
            upm = profileManager;
            _loginId = LoginId;
            _email = email;
            _siteUrl = siteUrl;
            _ClassId = ClassId;
            _JavaScriptPostBackCommand = JavaScriptPostBackCommand;
            _item = item.Replace('\\', '/');
        }

        /// <summary>
        /// For any other value, GenerateLink leaves urlAction and urlOnClick unchanged.
        /// </summary>
        public SharePointListHelper.PersonLinkOptions PersonLink { get; set; }

        public string urlAction { get; set; }

        public string urlOnClick { get; set; }

        public void GenerateLink()
        {
            if (PersonLink == SharePointListHelper.PersonLinkOptions.Email)
            {
                this.urlAction = string.Format("mailto:{0}", _email);
            }
            else if (PersonLink == SharePointListHelper.PersonLinkOptions.MySite)
            {
                // Stays true unless the user's profile supplies a PublicUrl.
                bool mySiteError = true;
                // try to get Public Url
                if (upm != null)
                {
                    UserProfile userDetails = upm.GetUserProfile(_loginId);

                    if (userDetails != null)
                    {
                        if ((userDetails.PublicUrl != null))
                        {
                            urlAction = userDetails.PublicUrl.AbsoluteUri;
                            mySiteError = false;
                        }
                    }
                }

                // if PublicUrl not available
                if (mySiteError)
                {
                    urlAction = string.Format("{0}/my/Person.aspx?accountname={1}", _siteUrl, Uri.EscapeDataString(_loginId ?? string.Empty));
                }
            }
            else if (PersonLink == SharePointListHelper.PersonLinkOptions.UpdatePanel)
            {
                // The href does nothing, so the onclick script does the work.
                urlAction = "javascript:;void(0);";
                if (_JavaScriptPostBackCommand.Contains("'"))
                {
                    // Every single quote becomes a double quote before the command goes into the
                    // single-quoted onclick attribute.
                    _JavaScriptPostBackCommand = _JavaScriptPostBackCommand.Replace('\'', '"');
                }

                // remove 'string;#' from jscript
                if (StringUtils.IsSet(_JavaScriptPostBackCommand))
                {
                    // Removes each "string;#", so "string;#__doPostBack(x)" becomes
                    // "__doPostBack(x)"; the cleaned command is kept in the field.
                    _JavaScriptPostBackCommand = _JavaScriptPostBackCommand.Replace("string;#", "");
                }

                // ClassId and item sit inside double-quoted JavaScript literals, so they are
                // string-encoded, while the command is inserted as a raw statement.
                string script = string.Format(
                    "var pk = document.getElementById(\"{0}\");pk.value=\"{1}\";{2};",
                    HttpUtility.JavaScriptStringEncode(_ClassId),
                    HttpUtility.JavaScriptStringEncode(_item),
                    _JavaScriptPostBackCommand);
                this.urlOnClick = string.Format("onclick='{0}'", HttpUtility.HtmlAttributeEncode(script));
            }
        }

        /// <summary>
        /// Call GenerateLink first; urlOnClick is only set in UpdatePanel mode, and the display
        /// name is HTML-encoded.
        /// </summary>
        internal string GetLink(string fullname)
        {
            return string.Format("<a class='orgchart' {0} href='{1}'>{2}</a>", urlOnClick, HttpUtility.HtmlAttributeEncode(urlAction), HttpUtility.HtmlEncode(fullname));
        }

    }
}
