// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll): SharePoint is the host program
// and is not rebuilt here. This is a plain in-memory farm: sites, webs, users and property bags that the host
// (example/) or a test creates; only the members the project calls, plus the few a host needs to fill it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Current is one static property shared by every thread and request here, while SharePoint's
    /// SPContext.Current is read-only and comes from the current HTTP request.
    /// </summary>
    public class SPContext
    {
        /// <summary>The request's context; set by the host (or a test) as SharePoint would for each page.</summary>
        public static SPContext Current { get; set; }

        public SPContext(SPWeb web)
        {
            Web = web;
            FormContext = new SPFormContext();
        }

        public SPWeb Web { get; private set; }
        public SPSite Site { get { return Web.Site; } }
        public SPFormContext FormContext { get; private set; }
    }

    public enum SPControlMode { Invalid, Display, Edit, New }

    public class SPFormContext
    {
        public SPControlMode FormMode { get; set; }
    }

    public class SPSite : IDisposable
    {
        /// <summary>
        /// Every call builds a new, empty site with a new ID, while SharePoint opens the existing
        /// site collection at the URL and throws if there is none.
        /// </summary>
        public SPSite(string url)
        {
            Url = url.TrimEnd('/');
            ID = Guid.NewGuid();
            RootWeb = new SPWeb(this, "", Url);
        }

        public Guid ID { get; private set; }
        public string Url { get; private set; }
        public SPWeb RootWeb { get; private set; }
        /// <summary>
        /// This returns the same root web object every time, whatever URL the site was given, while
        /// SharePoint returns a new SPWeb for the web at that URL.
        /// </summary>
        public SPWeb OpenWeb() { return RootWeb; }
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        private readonly Dictionary<string, SPFile> _files = new Dictionary<string, SPFile>(StringComparer.OrdinalIgnoreCase);

        internal SPWeb(SPSite site, string title, string url)
        {
            Site = site;
            Title = title;
            Url = url;
            ServerRelativeUrl = new Uri(url + "/").AbsolutePath;
            Lists = new SPListCollection(this);
            Properties = new SPPropertyBag();
            SiteUsers = new SPUserCollection();
            UIVersion = 15;
        }

        public SPSite Site { get; private set; }
        public string Title { get; set; }
        public string Url { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public SPListCollection Lists { get; private set; }
        public SPPropertyBag Properties { get; private set; }
        public SPUserCollection SiteUsers { get; private set; }
        /// <summary>The signed-in user; the host sets it from the request.</summary>
        public SPUser CurrentUser { get; set; }
        public bool AllowUnsafeUpdates { get; set; }
        public int UIVersion { get; set; }

        /// <summary>The file at a full or server-relative URL (query and host ignored).</summary>
        public SPFile GetFile(string url)
        {
            string path = WebRelative(url);
            SPFile file;
            if (!_files.TryGetValue(path, out file))
            {
                file = new SPFile(this, path);
                _files.Add(path, file);
            }
            return file;
        }

        /// <summary>The list whose root folder holds the given (full, server- or web-relative) URL.</summary>
        public SPList GetListFromUrl(string url)
        {
            string path = WebRelative(url);
            foreach (SPList list in Lists)
            {
                string root = list.RootFolderUrl;
                if (path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                    return list;
            }
            throw new System.IO.FileNotFoundException("There is no list at " + url);
        }

        internal string WebRelative(string url)
        {
            string path = url ?? string.Empty;
            Uri absolute;
            if (Uri.TryCreate(path, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith("http"))
                path = absolute.AbsolutePath;
            int query = path.IndexOfAny(new[] { '?', '#' });
            if (query >= 0) path = path.Substring(0, query);
            path = Uri.UnescapeDataString(path);
            if (path.StartsWith(ServerRelativeUrl, StringComparison.OrdinalIgnoreCase))
                path = path.Substring(ServerRelativeUrl.Length);
            return path.Trim('/');
        }

        public void Dispose() { }
    }

    public class SPPropertyBag : StringDictionary
    {
        /// <summary>
        /// This does nothing because the values live only in memory, while SharePoint writes the
        /// bag to its database here.
        /// </summary>
        public void Update() { }
    }

    public class SPUser
    {
        public SPUser(int id, string loginName, string email, string name)
        {
            ID = id;
            LoginName = loginName;
            Email = email;
            Name = name;
        }

        public int ID { get; private set; }
        public string LoginName { get; private set; }
        public string Email { get; private set; }
        public string Name { get; private set; }
    }

    public class SPUserCollection : IEnumerable<SPUser>
    {
        private readonly List<SPUser> _users = new List<SPUser>();

        public void Add(string loginName, string email, string name, string notes)
        {
            _users.Add(new SPUser(_users.Count + 1, loginName, email, name));
        }

        public SPUser this[string loginName]
        {
            get { return _users.First(u => u.LoginName.Equals(loginName, StringComparison.OrdinalIgnoreCase)); }
        }

        public int Count { get { return _users.Count; } }
        public IEnumerator<SPUser> GetEnumerator() { return _users.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // The code runs with no change of identity, while SharePoint runs it as the
            // application pool account.
            secureCode();
        }
    }

    public class SPTimeZone
    {
        public string Description { get; set; }
    }

    public class SPServiceContext
    {
        private static readonly Dictionary<Guid, SPServiceContext> _contexts = new Dictionary<Guid, SPServiceContext>();

        public static SPServiceContext GetContext(SPSite site)
        {
            lock (_contexts)
            {
                SPServiceContext context;
                if (!_contexts.TryGetValue(site.ID, out context))
                {
                    context = new SPServiceContext { Site = site };
                    _contexts.Add(site.ID, context);
                }
                return context;
            }
        }

        public SPSite Site { get; private set; }

        /// <summary>The service application proxies connected to the site; the host adds them.</summary>
        public List<SPServiceApplicationProxy> ApplicationProxies { get; } = new List<SPServiceApplicationProxy>();

        public SPServiceApplicationProxy GetDefaultProxy(Type serviceApplicationProxyType)
        {
            return ApplicationProxies.FirstOrDefault(serviceApplicationProxyType.IsInstanceOfType);
        }
    }
}
