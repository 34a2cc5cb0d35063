// The example host's screens: the WebForms admin pages served in-process by System.Web's
// ApplicationHost behind an HttpListener, and the connector's MVC controller in Kestrel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using EPiServer.ServiceLocation;
using Episerver.Marketing.Connector.Salesforce;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;

namespace Example
{
    public static class Screens
    {
        /// <summary>Serves the web folder (admin pages and the parts' markup) on 127.0.0.1:port.</summary>
        public static WebFormsHost StartWebForms(string crmAddress, int port)
        {
            // ApplicationHost loads its host type from the application's bin folder, so the
            // binaries, language files and module files are copied under the web root first.
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var root = Path.Combine(bin, "web");
            Copy(bin, Path.Combine(root, "bin"), "*.dll");
            Copy(bin, Path.Combine(root, "bin"), "*.exe");
            Copy(Path.Combine(bin, "lang"), Path.Combine(root, "bin", "lang"), "*.xml");
            Copy(Path.Combine(bin, "modules"), Path.Combine(root, "modules"), "*", SearchOption.AllDirectories);
            // The returned object is a proxy into the new ASP.NET application domain, and every
            // call on it runs there.
            var host = (WebFormsHost)ApplicationHost.CreateApplicationHost(typeof(WebFormsHost), "/", root);
            // Creates the command runner inside that domain, using the listener address as its
            // site URL.
            host.Start(crmAddress, "http://127.0.0.1:" + port + "/");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // A background thread accepts requests, so it does not keep the process alive. Each
            // request is answered on the thread pool, so a slow page does not block the next
            // accept.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Answer(host, context));
                }
            }) { IsBackground = true }.Start();
            return host;
        }

        private static void Answer(WebFormsHost host, HttpListenerContext context)
        {
            var request = context.Request;
            var body = new MemoryStream();
            // The whole body is buffered, because the worker request hands it to ASP.NET as fully
            // preloaded.
            request.InputStream.CopyTo(body);
            int status;
            string location, cookies;
            var output = host.Process(request.HttpMethod, request.Url.AbsolutePath, request.Url.Query.TrimStart('?'), request.ContentType, body.ToArray(), request.Headers["Cookie"], out status, out location, out cookies);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/html; charset=utf-8";
            if (location != null) context.Response.RedirectLocation = location;
            // Process joins the cookies with newlines; they are split back here so that each
            // becomes its own Set-Cookie header.
            foreach (var cookie in cookies.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) context.Response.Headers.Add("Set-Cookie", cookie);
            context.Response.OutputStream.Write(output, 0, output.Length);
            context.Response.Close();
        }

        private static void Copy(string from, string to, string pattern, SearchOption search = SearchOption.TopDirectoryOnly)
        {
            // A missing source folder is skipped without error.
            if (!Directory.Exists(from)) return;
            foreach (var source in Directory.GetFiles(from, pattern, search))
            {
                // The leading '/' is trimmed because Path.Combine would otherwise discard the
                // target folder. For example, from /b/modules and /b/modules/x/y.dll give x/y.dll
                // under the target.
                var target = Path.Combine(to, source.Substring(from.Length).TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files are overwritten, so every start refreshes the copies.
                File.Copy(source, target, true);
            }
        }

        /// <summary>The connector's MVC controller and its precompiled view in Kestrel on 127.0.0.1:port.</summary>
        public static IWebHost StartMvc(int port)
        {
            var web = new WebHostBuilder()
                .UseKestrel()
                .UseUrls("http://127.0.0.1:" + port)
                .UseContentRoot(AppDomain.CurrentDomain.BaseDirectory)
                .ConfigureServices(services =>
                {
                    // The connector's services are registered in Kestrel's container, and its
                    // controllers are added as an application part.
                    ServiceContainer.Register(services, typeof(SalesforceConnector).Assembly);
                    var mvc = services.AddMvc().AddApplicationPart(typeof(SalesforceConnector).Assembly);
                    mvc.ConfigureApplicationPartManager(parts =>
                    {
                        // Adds the precompiled Razor views from the assemblies related to the
                        // connector, so the controller's view can be found.
                        foreach (var views in RelatedAssemblyAttribute.GetRelatedAssemblies(typeof(SalesforceConnector).Assembly, true))
                            parts.ApplicationParts.Add(new CompiledRazorAssemblyPart(views));
                    });
                })
                .Configure(app => app.UseMvc(routes => routes.MapRoute("default", "{controller}/{action}")))
                .Build();
            // Start returns once the server is listening and does not block.
            web.Start();
            return web;
        }
    }

    /// <summary>
    /// Lives in the ASP.NET application domain: runs the screens' requests and the typed commands
    /// there, so both share the host's state.
    /// </summary>
    public class WebFormsHost : MarshalByRefObject
    {
        /// <summary>
        /// Null until Start runs, so Execute must not be called before Start.
        /// </summary>
        private Commands _commands;

        /// <summary>
        /// A null lease keeps this remote object alive for as long as its domain lives, so the
        /// proxy does not expire between commands.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Start(string crmAddress, string siteUrl)
        {
            _commands = new Commands(crmAddress, siteUrl);
        }

        public string Execute(string line)
        {
            return _commands.Execute(line);
        }

        public byte[] Process(string method, string path, string query, string contentType, byte[] body, string cookie, out int status, out string location, out string cookies)
        {
            // A port of 0 makes the worker report the base class's local port.
            var worker = new Worker(method, path.TrimStart('/'), query, contentType, body, cookie, "127.0.0.1", 0);
            HttpRuntime.ProcessRequest(worker);
            // HttpRuntime can finish the request asynchronously, so the worker waits for
            // EndOfRequest for up to 60 seconds. After a timeout, whatever was collected is
            // returned, with status 200 if none was sent.
            worker.Done.WaitOne(TimeSpan.FromSeconds(60));
            status = worker.Status;
            location = worker.Location;
            cookies = string.Join("\n", worker.Cookies);
            return worker.Output.ToArray();
        }

        /// <summary>One request: its method, body and cookies, and the answer it collects.</summary>
        internal class Worker : SimpleWorkerRequest
        {
            private readonly string _method, _contentType, _cookie, _server;
            private readonly int _port;
            private readonly string _page;
            private readonly byte[] _body;
            public readonly MemoryStream Output = new MemoryStream();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public readonly List<string> Cookies = new List<string>();
            /// <summary>
            /// Stays 200 unless the runtime calls SendStatus.
            /// </summary>
            public int Status = 200;
            public string Location;

            public Worker(string method, string page, string query, string contentType, byte[] body, string cookie, string server, int port)
                : base(page, query, new StringWriter())
            {
                _server = server;
                _port = port;
                _page = page;
                _method = method;
                _contentType = contentType;
                _body = body;
                _cookie = cookie;
            }

            public override string GetHttpVerbName() => _method;

            public override string GetServerName() => _server;

            /// <summary>
            /// Both the URI path and the file path are the page with a leading '/', and there is no
            /// extra path info.
            /// </summary>
            public override string GetUriPath() => "/" + _page;

            public override string GetFilePath() => GetUriPath();

            public override string GetPathInfo() => string.Empty;

            public override int GetLocalPort() => _port == 0 ? base.GetLocalPort() : _port;

            /// <summary>
            /// Only the content type, length and cookie headers come from this request. Every other
            /// header falls back to the base class.
            /// </summary>
            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    case HeaderContentType: return _contentType;
                    case HeaderContentLength: return _body.Length.ToString();
                    case HeaderCookie: return _cookie;
                    default: return base.GetKnownRequestHeader(index);
                }
            }

            public override byte[] GetPreloadedEntityBody() => _body;

            /// <summary>
            /// Tells the runtime that the preloaded bytes are the whole body, so it never tries to
            /// read more.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() => true;

            public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;

            public override void SendKnownResponseHeader(int index, string value)
            {
                // Only Location and Set-Cookie are kept; every other response header is dropped.
                if (index == HeaderLocation) Location = value;
                if (index == HeaderSetCookie) Cookies.Add(value);
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                // Set-Cookie can also arrive as an unknown header, and those values are collected
                // too.
                if (name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)) Cookies.Add(value);
            }

            public override void SendResponseFromMemory(byte[] data, int length) => Output.Write(data, 0, length);

            /// <summary>
            /// Releases the wait in Process.
            /// </summary>
            public override void EndOfRequest() => Done.Set();
        }
    }
}
