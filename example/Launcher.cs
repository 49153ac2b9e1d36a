// The example's web server, doing the part of SharePoint's IIS: serves the site in this program's output folder
// (default.aspx, web.config, farm.xml, and the views the build copies from src to _CONTROLTEMPLATES and _layouts)
// on 127.0.0.1 through HttpListener, running each request in an ASP.NET application domain made by ApplicationHost
// (Debian's xsp4 does not start). Usage: mono OrgChartExample.exe PORT
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace SharePointOrgChart.Example
{
    /// <summary>
    /// Main and Serve run in the program's own domain and pass each request across to a Site living
    /// in the ASP.NET domain.
    /// </summary>
    public static class Launcher
    {
        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8012";
            // The trailing slash of the base directory is removed so the site path and its
            // combined "bin" path are plain folder paths.
            string site = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            // ASP.NET loads the site's assemblies from its bin folder: here, the output folder itself
            if (!Directory.Exists(Path.Combine(site, "bin")))
                Process.Start("ln", "-s . \"" + Path.Combine(site, "bin") + "\"").WaitForExit();
            // Creates a new application domain rooted at the site folder with virtual path "/" and
            // returns a remoting proxy to a Site there; this comes after the bin link so that
            // domain finds its assemblies.
            Site host = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", site);

            HttpListener listener = new HttpListener();
            // HttpListener prefixes must end in "/", and this one takes every path on the port.
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving http://127.0.0.1:{0}/", port);
            // GetContext blocks until a request arrives, and each request is served before the
            // next is taken, so requests run one at a time.
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(host, context);
                }
                catch (Exception ex)
                {
                    // a browser that went away, say: the next request is served all the same
                    Console.Error.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.RawUrl, ex.Message);
                    // Drops the connection without finishing the response.
                    context.Response.Abort();
                }
            }
        }

        /// <summary>Hands the request's method, URL, headers and body to the site and sends back its response.</summary>
        private static void Serve(Site host, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // Headers travel as "Name: value" strings and the body as a byte array, plain values
            // that cross into the other domain by copy; Worker splits each string back at its
            // first colon.
            List<string> headers = new List<string>();
            foreach (string name in request.Headers.AllKeys)
                headers.Add(name + ": " + request.Headers[name]);
            MemoryStream body = new MemoryStream();
            if (request.HasEntityBody)
                request.InputStream.CopyTo(body);

            // A cross-domain call that returns a serialized copy of the Reply.
            Reply reply = host.Process(request.HttpMethod, request.RawUrl, headers.ToArray(), body.ToArray());
            HttpListenerResponse response = context.Response;
            response.StatusCode = reply.Status;
            response.StatusDescription = reply.StatusText;
            // Content-Length, Transfer-Encoding and Connection are left out because HttpListener
            // sets them itself; the length is taken from the whole body below.
            foreach (string[] header in reply.Headers)
                if (header[0] != "Content-Length" && header[0] != "Transfer-Encoding" && header[0] != "Connection")
                    response.Headers.Add(header[0], header[1]);
            response.ContentLength64 = reply.Body.Length;
            response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            response.Close();
        }
    }

    /// <summary>A response as it crosses back from the ASP.NET application domain.</summary>
    [Serializable]
    public class Reply
    {
        /// <summary>
        /// Stays 200 OK unless ASP.NET calls SendStatus.
        /// </summary>
        public int Status = 200;
        public string StatusText = "OK";
        public List<string[]> Headers = new List<string[]>();
        /// <summary>
        /// Null until Site.Process copies the worker's output into it.
        /// </summary>
        public byte[] Body;
    }

    /// <summary>The site's side: lives in the ASP.NET application domain and runs one request there.</summary>
    public class Site : MarshalByRefObject
    {
        /// <summary>
        /// A null lease keeps the Site alive for as long as the domain lives; under the default
        /// lease it could be released after a spell without calls, and the proxy held by Main would
        /// stop working.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        public Reply Process(string method, string rawUrl, string[] headers, byte[] body)
        {
            Worker worker = new Worker(method, rawUrl, headers, body);
            // ProcessRequest can finish the request on another thread, so the wait for
            // EndOfRequest's signal is what makes Output complete before it is read.
            HttpRuntime.ProcessRequest(worker);
            worker.Done.WaitOne();
            worker.Reply.Body = worker.Output.ToArray();
            return worker.Reply;
        }
    }

    /// <summary>Hands ASP.NET one HttpListener request (method, URL, headers, body) and keeps its response as bytes.</summary>
    internal class Worker : SimpleWorkerRequest
    {
        private readonly string _method, _path, _query;
        /// <summary>
        /// Case-insensitive, so ASP.NET's lookups by known names such as "Host" match whatever case
        /// the client sent.
        /// </summary>
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly byte[] _body;
        public readonly Reply Reply = new Reply();
        public readonly MemoryStream Output = new MemoryStream();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);

        /// <summary>
        /// The base gets an empty page, an empty query and a null writer; the overrides below
        /// supply every value instead.
        /// </summary>
        public Worker(string method, string rawUrl, string[] headers, byte[] body) : base("", "", TextWriter.Null)
        {
            _method = method;
            int mark = rawUrl.IndexOf('?');
            // For example, "/a%20b.aspx?x=1" gives path "/a b.aspx" and query "x=1". The path is
            // unescaped and the query stays escaped.
            _path = Uri.UnescapeDataString(mark < 0 ? rawUrl : rawUrl.Substring(0, mark));
            if (_path == "/") _path = "/default.aspx";
            _query = mark < 0 ? "" : rawUrl.Substring(mark + 1);
            foreach (string header in headers)
                _headers[header.Substring(0, header.IndexOf(':'))] = header.Substring(header.IndexOf(':') + 2);
            _body = body;
        }

        public override string GetHttpVerbName() { return _method; }
        public override string GetUriPath() { return _path; }
        public override string GetFilePath() { return _path; }
        public override string GetPathInfo() { return string.Empty; }
        /// <summary>
        /// The leading slash is dropped so Path.Combine joins the path under the application's
        /// folder instead of treating it as rooted.
        /// </summary>
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, _path.Substring(1)); }
        public override string GetQueryString() { return _query; }
        public override string GetRawUrl() { return _query.Length == 0 ? _path : _path + "?" + _query; }
        public override string GetRemoteAddress() { return "127.0.0.1"; }
        public override string GetServerName() { return "127.0.0.1"; }
        public override int GetLocalPort() { return new Uri("http://" + (GetKnownRequestHeader(HeaderHost) ?? "127.0.0.1")).Port; }

        /// <summary>
        /// Known headers are looked up by name in the same dictionary as unknown ones.
        /// </summary>
        public override string GetKnownRequestHeader(int index) { return GetUnknownRequestHeader(GetKnownRequestHeaderName(index)); }
        public override string GetUnknownRequestHeader(string name)
        {
            string value;
            return _headers.TryGetValue(name, out value) ? value : null;
        }
        public override string[][] GetUnknownRequestHeaders()
        {
            // Only headers that have no known index are listed here, so no header is reported
            // twice.
            return _headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
        }
        public override byte[] GetPreloadedEntityBody() { return _body; }
        /// <summary>
        /// The whole body was read by Serve, so ASP.NET never asks for more of it.
        /// </summary>
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Reply.Status = statusCode;
            Reply.StatusText = statusDescription;
        }
        /// <summary>
        /// Known response headers are stored by name in the same list as the others, which Serve
        /// copies to the response.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value) { Reply.Headers.Add(new[] { name, value }); }
        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Position = offset;
                // A negative length means the rest of the file: from a 1000-byte file with offset
                // 200 and length -1, 800 bytes are read.
                byte[] data = new byte[length < 0 ? file.Length - offset : length];
                file.Read(data, 0, data.Length);
                Output.Write(data, 0, data.Length);
            }
        }
        /// <summary>
        /// Nothing is sent early: the whole response is held in Output until the request ends.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }
        /// <summary>
        /// Releases the wait in Site.Process.
        /// </summary>
        public override void EndOfRequest() { Done.Set(); }
    }
}
