using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SharePointOrgChart.Tests
{
    /// <summary>
    /// Runs pages inside an ASP.NET application domain made by ApplicationHost over the test output folder, as
    /// SharePoint hosts the project's web parts. A test names a case (a static method of this assembly taking the
    /// HostPage) that builds the page as SharePoint would; the response text comes back to the test.
    /// </summary>
    public class AspNetHost : MarshalByRefObject
    {
        /// <summary>
        /// One host serves every test, so the application domain, its settings and
        /// SPContext.Current carry over between cases.
        /// </summary>
        private static AspNetHost _host;

        public static AspNetHost Instance
        {
            get
            {
                if (_host == null)
                {
                    string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
                    // ApplicationHost loads AspNetHost from the application's bin folder. Linking
                    // bin to the folder itself puts the test assembly there.
                    if (!Directory.Exists(Path.Combine(dir, "bin")))
                        Process.Start("ln", "-s . " + Path.Combine(dir, "bin")).WaitForExit();
                    _host = (AspNetHost)ApplicationHost.CreateApplicationHost(typeof(AspNetHost), "/", dir);
                }
                return _host;
            }
        }

        /// <summary>
        /// A null lease keeps the host object from being disconnected between tests that are far
        /// apart in time.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        /// <summary>GETs page?query, or POSTs form fields to it, and returns the response text.</summary>
        public string Request(string page, string query, string form)
        {
            using (StringWriter writer = new StringWriter())
            {
                // This runs inside the ASP.NET domain, because callers reach Instance through a
                // remoting proxy.
                HttpRuntime.ProcessRequest(new Request(page, query, form, writer));
                return writer.ToString();
            }
        }

        /// <summary>Runs the case Class.Method on site/case.aspx; the case gets the page in PreInit.</summary>
        public static string Run(Action<HostPage> testCase, string query = null)
        {
            return Instance.Request("site/case.aspx", Query(testCase, query), null);
        }

        /// <summary>Posts the page back: its hidden fields and the given form fields (name=value&amp;...).</summary>
        public static string PostBack(Action<HostPage> testCase, string previousHtml, string fields, string query = null)
        {
            StringBuilder form = new StringBuilder();
            // Matches hidden fields only with their attributes in the order type, name, id, value.
            // Values are HTML-decoded, then URL-encoded. An empty previousHtml sends only the
            // given fields.
            foreach (Match hidden in Regex.Matches(previousHtml, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form.Append(hidden.Groups[1].Value).Append('=').Append(HttpUtility.UrlEncode(HttpUtility.HtmlDecode(hidden.Groups[2].Value))).Append('&');
            form.Append(fields);
            return Instance.Request("site/case.aspx", Query(testCase, query), form.ToString());
        }

        private static string Query(Action<HostPage> testCase, string query)
        {
            MethodInfo method = testCase.Method;
            // HostPage splits this at the last dot. The delegate must therefore be a named static
            // method of this assembly.
            return "case=" + HttpUtility.UrlEncode(method.DeclaringType.FullName + "." + method.Name) + (query == null ? "" : "&" + query);
        }
    }

    internal class Request : SimpleWorkerRequest
    {
        private readonly byte[] _body;
        private readonly string _path;
        private readonly string _query;

        public Request(string page, string query, string form, TextWriter output) : base(page, query, output)
        {
            // Pages are relative to the application root "/", so "site/case.aspx" becomes
            // "/site/case.aspx".
            _path = "/" + page;
            _query = query;
            _body = form == null ? null : Encoding.UTF8.GetBytes(form);
        }

        public override string GetUriPath() { return _path; }
        public override string GetFilePath() { return _path; }
        public override string GetPathInfo() { return string.Empty; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, _path.Substring(1)); }
        public override string GetRawUrl() { return _query == null ? _path : _path + "?" + _query; }

        /// <summary>
        /// Any form, even an empty one, makes the request a POST.
        /// </summary>
        public override string GetHttpVerbName() { return _body == null ? "GET" : "POST"; }
        public override byte[] GetPreloadedEntityBody() { return _body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            // Without this content type ASP.NET would not parse the body into Request.Form.
            if (_body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
            if (_body != null && index == HeaderContentLength) return _body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }
    }

    /// <summary>The page of site/case.aspx: a form with a ScriptManager and a Parts placeholder.</summary>
    public class HostPage : Page
    {
        protected PlaceHolder Parts;

        public PlaceHolder PartsHolder { get { return Parts; } }

        /// <summary>When set, written as the response instead of the page.</summary>
        public string Output { get; set; }

        protected override void OnPreInit(EventArgs e)
        {
            // A request without a case value gives null here and fails at LastIndexOf.
            string name = Request.QueryString["case"];
            int dot = name.LastIndexOf('.');
            Type type = typeof(HostPage).Assembly.GetType(name.Substring(0, dot), true);
            MethodInfo method = type.GetMethod(name.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // The case runs before PreInit handlers and before any control is built, so it can
            // hook later events and add controls.
            method.Invoke(null, new object[] { this });
            base.OnPreInit(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Output replaces the whole page, form and hidden fields included.
            if (Output != null) writer.Write(Output);
            else base.Render(writer);
        }

        /// <summary>Lets Html render form controls by themselves.</summary>
        public override void VerifyRenderingInServerForm(Control control) { }

        /// <summary>The HTML of a control, rendered by itself.</summary>
        public static string Html(Control control)
        {
            using (StringWriter text = new StringWriter())
            {
                control.RenderControl(new HtmlTextWriter(text));
                return text.ToString();
            }
        }
    }
}
