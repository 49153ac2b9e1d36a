/*
 * An HTTP module that builds one SharePoint site from farm.xml on the first request and then hands
 * every request a fresh SPContext around that same cached web. Init also installs
 * AppBrowsersProvider before any request, so that requests get the App_Browsers control adapters.
 * Load fills the site in a fixed order: users, then profiles, then lists with their fields and
 * items, then the web parts of each page. Order inside farm.xml matters too, because a lookup
 * field finds its target list by title when it is added. Attribute values pass through Value,
 * which fills in application settings.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace SharePointOrgChart.Example
{
    /// <summary>
    /// Does SharePoint's part for each request: loads the sample farm of farm.xml into the SharePoint stand-in on the
    /// first request (the site at the request's address, its users, their User Profile service profiles, its lists and
    /// its pages' stored web parts), then sets SPContext.Current to the site's web, signed in as the first user.
    /// A value "$(Name)" in farm.xml is the application setting Name (services.config, written by example/run).
    /// </summary>
    public class SampleFarm : IHttpModule
    {
        /// <summary>
        /// Guards the one-time load so that concurrent first requests build the site once; _web is
        /// static and shared by every request in the application domain.
        /// </summary>
        private static readonly object _loading = new object();
        private static SPWeb _web;

        public void Init(HttpApplication application)
        {
            // The provider is static, so each HttpApplication instance's Init sets it again to an
            // equal object.
            HttpCapabilitiesBase.BrowserCapabilitiesProvider = new AppBrowsersProvider();
            application.BeginRequest += delegate
            {
                // The lock is taken on every request, but after the first load only the null check
                // runs; if Load throws, _web stays null and the next request tries again.
                lock (_loading)
                {
                    if (_web == null)
                        _web = Load(XDocument.Load(HttpRuntime.AppDomainAppPath + "farm.xml").Root, application.Request.Url.GetLeftPart(UriPartial.Authority));
                }
                // A new context per request, always wrapping the one shared web.
                SPContext.Current = new SPContext(_web);
            };
        }

        public void Dispose() { }

        private static string Value(XAttribute attribute)
        {
            // Each $(Name) made of word characters is replaced by that setting, for example
            // "$(Host)/x" with Host set to h gives "h/x".
            return Regex.Replace(attribute.Value, @"\$\((\w+)\)", m => ConfigurationManager.AppSettings[m.Groups[1].Value]);
        }

        private static string Value(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            // A missing attribute gives null rather than an empty string, and that null goes on to
            // the SharePoint calls.
            return attribute == null ? null : Value(attribute);
        }

        private static SPWeb Load(XElement farm, string url)
        {
            SPSite site = new SPSite(url);
            SPWeb web = site.RootWeb;
            foreach (XElement user in farm.Elements("user"))
                web.SiteUsers.Add(Value(user, "login"), Value(user, "email"), Value(user, "name"), null);
            // The first user element becomes the signed-in user; with no user elements First
            // throws.
            web.CurrentUser = web.SiteUsers.First();

            UserProfileManager profiles = new UserProfileManager(SPServiceContext.GetContext(site));
            profiles.MySiteHostUrl = url + "/my";
            foreach (XElement person in farm.Elements("profile"))
            {
                UserProfile profile = profiles.CreateUserProfile(Value(person, "AccountName"));
                // Every attribute other than AccountName names a profile property by its local
                // name.
                foreach (XAttribute property in person.Attributes().Where(a => a.Name != "AccountName"))
                    profile[property.Name.LocalName].Value = Value(property);
                profile.Commit();
            }

            foreach (XElement element in farm.Elements("list"))
            {
                // Add returns the new list's Guid, which indexes the collection to get the list
                // back.
                SPList list = web.Lists[web.Lists.Add(Value(element, "title"), Value(element, "description"), SPListTemplateType.GenericList)];
                foreach (XElement field in element.Elements("field"))
                {
                    string name = Value(field, "name");
                    // The type attribute must be an SPFieldType member name, or Enum.Parse throws.
                    SPFieldType type = (SPFieldType)Enum.Parse(typeof(SPFieldType), Value(field, "type"));
                    list.DefaultView.ViewFields.Add(type == SPFieldType.Lookup
                        ? list.Fields.AddLookup(name, web.Lists[Value(field, "list")].ID, false)
                        : list.Fields.Add(name, type, false));
                    // The lookup's shown column is set after the field exists, by fetching it
                    // again by name.
                    if (type == SPFieldType.Lookup)
                        ((SPFieldLookup)list.Fields[name]).LookupField = Value(field, "show");
                    // URL fields are shown as images.
                    if (type == SPFieldType.URL)
                        ((SPFieldUrl)list.Fields[name]).DisplayFormat = SPUrlFieldFormatType.Image;
                }
                foreach (XElement row in element.Elements("item"))
                {
                    SPListItem item = list.Items.Add();
                    foreach (XAttribute value in row.Attributes())
                    {
                        // Attribute names are XML-encoded column names, so "Job_x0020_Title" sets
                        // the column "Job Title".
                        string field = XmlConvert.DecodeName(value.Name.LocalName);
                        // Boolean columns take bool.Parse of the text ("true" or "false", any
                        // case); all other columns store the text itself.
                        item[field] = list.Fields[field].Type == SPFieldType.Boolean ? (object)bool.Parse(Value(value)) : Value(value);
                    }
                    item.Update();
                }
            }

            foreach (XElement page in farm.Elements("page"))
            {
                SPLimitedWebPartManager manager = web.GetFile(Value(page, "url")).GetLimitedWebPartManager(PersonalizationScope.Shared);
                foreach (XElement stored in page.Elements("part"))
                {
                    // The type attribute must resolve through Type.GetType; with throwOnError true
                    // an unknown type throws.
                    WebPart part = (WebPart)Activator.CreateInstance(Type.GetType(Value(stored, "type"), true));
                    foreach (XAttribute property in stored.Attributes().Where(a => a.Name != "type"))
                    {
                        PropertyDescriptor descriptor = TypeDescriptor.GetProperties(part)[property.Name.LocalName];
                        // Every other attribute must name a property of the part, and its text is
                        // converted through that property's TypeConverter using the invariant
                        // culture.
                        descriptor.SetValue(part, descriptor.Converter.ConvertFromInvariantString(Value(property)));
                    }
                    // Each part is appended at the end of zone "Main", so parts keep their
                    // farm.xml order.
                    manager.AddWebPart(part, "Main", manager.WebParts.Count);
                }
            }
            return web;
        }
    }
}
