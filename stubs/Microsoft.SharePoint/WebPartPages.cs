// Stand-in for SharePoint's web part page classes (Microsoft.SharePoint.WebPartPages): a page file keeps its
// web parts' types and personalizable property values; the limited web part manager hands out parts built
// from them and saves a part's values back, as SharePoint does for a page's stored web parts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public class SPFile
    {
        internal readonly List<StoredWebPart> Parts = new List<StoredWebPart>();

        internal SPFile(SPWeb web, string url)
        {
            Web = web;
            Url = url;
        }

        public SPWeb Web { get; private set; }
        public string Url { get; private set; }

        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            // The scope is ignored, so shared and user scope see the same stored parts, while
            // SharePoint keeps a user's personalization apart from the shared values.
            return new SPLimitedWebPartManager(this);
        }
    }

    internal class StoredWebPart
    {
        public Type Type;
        public string ID;
        public string ZoneId;
        public int ZoneIndex;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPLimitedWebPartManager : IDisposable
    {
        private readonly SPFile _file;
        private readonly List<WebPart> _parts;

        internal SPLimitedWebPartManager(SPFile file)
        {
            _file = file;
            _parts = file.Parts.Select(Create).ToList();
        }

        public SPLimitedWebPartCollection WebParts { get { return new SPLimitedWebPartCollection(_parts); } }

        public void AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            StoredWebPart stored = new StoredWebPart { Type = webPart.GetType(), ID = webPart.ID, ZoneId = zoneId, ZoneIndex = zoneIndex };
            _file.Parts.Add(stored);
            Save(webPart, stored);
            _parts.Add(webPart);
        }

        public void SaveChanges(WebPart webPart)
        {
            StoredWebPart stored = _file.Parts.FirstOrDefault(p => p.ID == webPart.ID);
            if (stored == null)
                throw new ArgumentException("The web part is not on this page: " + webPart.ID);
            Save(webPart, stored);
        }

        private static IEnumerable<PropertyInfo> Personalizable(Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                            && p.GetCustomAttributes(typeof(PersonalizableAttribute), true).Cast<PersonalizableAttribute>().Any(a => a.IsPersonalizable));
        }

        private static void Save(WebPart part, StoredWebPart stored)
        {
            stored.Values.Clear();
            stored.Values["Title"] = part.Title;
            foreach (PropertyInfo property in Personalizable(part.GetType()))
            {
                object value = property.GetValue(part, null);
                Array array = value as Array;
                stored.Values[property.Name] = array != null ? array.Clone() : value;
            }
        }

        private static WebPart Create(StoredWebPart stored)
        {
            WebPart part = (WebPart)Activator.CreateInstance(stored.Type);
            part.ID = stored.ID;
            foreach (KeyValuePair<string, object> value in stored.Values)
            {
                PropertyInfo property = stored.Type.GetProperty(value.Key);
                Array array = value.Value as Array;
                property.SetValue(part, array != null ? array.Clone() : value.Value, null);
            }
            return part;
        }

        public void Dispose() { }
    }

    public class SPLimitedWebPartCollection : IEnumerable
    {
        private readonly List<WebPart> _parts;

        internal SPLimitedWebPartCollection(List<WebPart> parts) { _parts = parts; }

        public WebPart this[string id] { get { return _parts.FirstOrDefault(p => p.ID == id); } }
        public WebPart this[int index] { get { return _parts[index]; } }
        public int Count { get { return _parts.Count; } }
        public IEnumerator GetEnumerator() { return _parts.GetEnumerator(); }
    }

    /// <summary>The tool pane's collapsible section: a title over the editor's content panel.</summary>
    public class TPPanel : Panel
    {
        public TPPanel(string title, Control content, bool collapsed)
        {
            // The collapsed flag is ignored and the section always shows its content, while
            // SharePoint's tool pane can start it folded.
            Controls.Add(new LiteralControl("<div class='UserSectionTitle'>" + System.Web.HttpUtility.HtmlEncode(title) + "</div>"));
            Controls.Add(content);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SPWebCategoryNameAttribute : Attribute
    {
        /// <summary>
        /// The category name is dropped, while SharePoint's attribute keeps it for grouping
        /// properties in the tool pane.
        /// </summary>
        public SPWebCategoryNameAttribute(string categoryName) { }
    }
}
