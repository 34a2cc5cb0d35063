using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CrmStandIn;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The CRM stand-in on a free 127.0.0.1 port and the example host: its ASP.NET domain runs the
    /// commands and the screens; this domain holds the connector's container, as the host builds it.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly CrmServer Crm;
        public readonly IServiceProvider Services;
        public readonly string MvcSite;
        private readonly WebFormsHost _web;
        private readonly string _site;

        public Host()
        {
            Crm = new CrmServer(new Org()).Start();
            var port = FreePort();
            _site = "http://127.0.0.1:" + port + "/";
            _web = Screens.StartWebForms(Crm.BaseAddress, port);
            Example.Host.PointAt(Crm.BaseAddress);
            Services = Example.Host.StartConnector();
            port = FreePort();
            Screens.StartMvc(port);
            MvcSite = "http://127.0.0.1:" + port + "/";
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public Org Org => Crm.Org;

        /// <summary>One typed command of the example, as one web request of the host.</summary>
        public string Run(string line) => _web.Execute(line);

        /// <summary>Opens a screen.</summary>
        public string Get(string page)
        {
            using (var client = new HttpClient()) return client.GetStringAsync(_site + page).Result;
        }

        /// <summary>Opens a screen, fills the given fields over what it shows, and posts it back.</summary>
        public string Post(string page, params string[] fields)
        {
            using (var client = new HttpClient())
            {
                var html = Get(page);
                var form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
                    .Concat(Regex.Matches(html, "<select name=\"([^\"]+)\"[^>]*>\\s*<option (?:selected=\"selected\" )?value=\"([^\"]*)\"").Cast<Match>())
                    .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
                foreach (var field in fields.Select(f => f.Split(new[] { '=' }, 2))) form[field[0]] = field[1];
                return client.PostAsync(_site + page, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
            }
        }

        public Dictionary<string, string> Record(string objectName, string field, string value)
        {
            lock (Org.Records) return Org.RecordsOf(objectName).LastOrDefault(r => r.ContainsKey(field) && r[field] == value);
        }

        public void Dispose() => Crm.Dispose();
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}
