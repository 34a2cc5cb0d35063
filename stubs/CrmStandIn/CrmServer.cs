// Stand-in for the CRM server (it can't be had here): answers the SOAP partner API and the REST and
// OAuth API on 127.0.0.1 from the in-memory Org, as far as the add-ons call them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using Newtonsoft.Json;

namespace CrmStandIn
{
    public class CrmServer : IDisposable
    {
        public const string SoapPath = "/services/Soap/u/39.0";
        public const string SandboxSoapPath = "/sandbox/services/Soap/u/39.0";
        const string PartnerNs = "urn:partner.soap.sforce.com";
        static readonly string[] Versions = { "9.0", "39.0", "52.0" };

        private readonly TcpListener _listener;

        public Org Org { get; private set; }

        /// <summary>http://127.0.0.1:port, without a trailing slash.</summary>
        public string BaseAddress { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1 only (port 0 takes a free one). Requests may carry any Host header,
        /// since callers keep the CRM's own host names there.
        /// </summary>
        public CrmServer(Org org, int port = 0)
        {
            Org = org;
            // Plain HTTP on the loopback address with no TLS, whereas the real service is reached
            // only over HTTPS.
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public CrmServer Start()
        {
            _listener.Start();
            BaseAddress = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }) { IsBackground = true }.Start();
            return this;
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        /// <summary>One request and its answer on one connection (HTTP/1.1, then closed).</summary>
        private void Serve(TcpClient client)
        {
            // Each connection carries one request and is then closed, so keep-alive connections
            // that a real server would reuse are not supported here.
            using (client)
            using (var stream = client.GetStream())
            {
                var head = new StringBuilder();
                int b;
                while (!head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0) head.Append((char)b);
                var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) return;
                var exchange = new Exchange { Stream = stream, Method = lines[0].Split(' ')[0], Path = lines[0].Split(' ')[1].Split('?')[0] };
                foreach (var line in lines.Skip(1))
                {
                    var colon = line.IndexOf(':');
                    if (colon > 0) exchange.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                if (string.Equals(exchange.Header("Expect"), "100-continue", StringComparison.OrdinalIgnoreCase))
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                var body = new MemoryStream();
                if (string.Equals(exchange.Header("Transfer-Encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
                {
                    int size;
                    while ((size = Convert.ToInt32(ReadLine(stream), 16)) > 0)
                    {
                        Copy(stream, body, size);
                        ReadLine(stream);
                    }
                }
                else Copy(stream, body, int.Parse(exchange.Header("Content-Length") ?? "0"));
                Handle(exchange, Encoding.UTF8.GetString(body.ToArray()));
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') if (b != '\r') line.Append((char)b);
            return line.ToString();
        }

        private static void Copy(Stream from, Stream to, int count)
        {
            var buffer = new byte[8192];
            int read;
            while (count > 0 && (read = from.Read(buffer, 0, Math.Min(count, buffer.Length))) > 0)
            {
                to.Write(buffer, 0, read);
                count -= read;
            }
        }

        private class Exchange
        {
            public Stream Stream;
            public string Method;
            public string Path;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public string Header(string name)
            {
                string value;
                return Headers.TryGetValue(name, out value) ? value : null;
            }
        }

        private void Handle(Exchange context, string body)
        {
            var path = context.Path;
            try
            {
                if (path.StartsWith("/services/Soap/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/sandbox/services/Soap/", StringComparison.OrdinalIgnoreCase))
                    Soap(context, path.StartsWith("/sandbox/", StringComparison.OrdinalIgnoreCase), body);
                else if (path.Equals("/services/oauth2/token", StringComparison.OrdinalIgnoreCase) && context.Method == "POST")
                    Token(context, body);
                else if (path.StartsWith("/services/data", StringComparison.OrdinalIgnoreCase))
                    Rest(context, path, body);
                else
                    Send(context, 404, "text/plain", "not found");
            }
            catch (Exception ex)
            {
                Send(context, 500, "text/plain", ex.Message);
            }
        }

        private static void Send(Exchange context, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + ((HttpStatusCode)status) + "\r\nContent-Type: " + contentType
                + "\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            context.Stream.Write(head, 0, head.Length);
            context.Stream.Write(bytes, 0, bytes.Length);
        }

        #region SOAP

        private void Soap(Exchange context, bool sandboxEndpoint, string body)
        {
            var doc = new XmlDocument();
            doc.LoadXml(body);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.AddNamespace("p", PartnerNs);
            var call = doc.SelectSingleNode("/s:Envelope/s:Body/*", ns) as XmlElement;
            var session = doc.SelectSingleNode("/s:Envelope/s:Header/p:SessionHeader/p:sessionId", ns);
            var result = new StringBuilder();
            try
            {
                if (call == null) throw new OrgException("INVALID_REQUEST", "No operation in the request body");
                if (call.LocalName != "login" && !Org.IsValidSession(session == null ? null : session.InnerText))
                    throw new OrgException("INVALID_SESSION_ID", "Invalid Session ID found in SessionHeader: Illegal Session");
                switch (call.LocalName)
                {
                    case "login": Login(call, sandboxEndpoint, result); break;
                    case "logout": Org.EndSession(session.InnerText); break;
                    case "describeGlobal":
                        result.Append("<result>");
                        // Each describeGlobal entry carries only the object name, while the real
                        // service also returns labels, key prefixes and permission flags for every
                        // object.
                        foreach (var o in Org.Objects) result.Append("<sobjects><name>" + o.Name + "</name></sobjects>");
                        result.Append("</result>");
                        break;
                    case "describeSObjects":
                        foreach (XmlNode name in call.ChildNodes)
                        {
                            var def = Org.Object(name.InnerText);
                            if (def == null) throw new OrgException("INVALID_TYPE", "sObject type '" + name.InnerText + "' is not supported.");
                            result.Append("<result>");
                            foreach (var f in def.Fields)
                                result.AppendFormat("<fields><createable>{0}</createable><name>{1}</name><nillable>{2}</nillable></fields>", Bool(f.Createable), f.Name, Bool(!f.Required));
                            result.Append("<name>" + def.Name + "</name></result>");
                        }
                        break;
                    case "query": Query(call.InnerText, result); break;
                    case "create":
                    case "update":
                        foreach (XmlElement record in call.ChildNodes.OfType<XmlElement>()) Save(call.LocalName == "create", record, result);
                        break;
                    default: throw new OrgException("INVALID_OPERATION", "Unknown operation " + call.LocalName);
                }
            }
            catch (OrgException ex)
            {
                Send(context, 500, "text/xml; charset=utf-8", Envelope("<soapenv:Fault><faultcode xmlns=\"\">sf:" + ex.Code + "</faultcode><faultstring xmlns=\"\">" + Escape(ex.Code + ": " + ex.Message) + "</faultstring></soapenv:Fault>"));
                return;
            }
            Send(context, 200, "text/xml; charset=utf-8", Envelope("<" + call.LocalName + "Response>" + result + "</" + call.LocalName + "Response>"));
        }

        private void Login(XmlElement call, bool sandboxEndpoint, StringBuilder result)
        {
            var user = call["username", PartnerNs];
            var password = call["password", PartnerNs];
            if (user == null || password == null || !Org.CheckUser(user.InnerText, password.InnerText) || Org.IsSandbox != sandboxEndpoint)
                throw new OrgException("INVALID_LOGIN", "Invalid username, password, security token; or user locked out.");
            // The login result holds just these three elements, while the real one also carries
            // the user id, user info and a metadata server URL, and its server URL names the
            // caller's own org.
            result.AppendFormat("<result><passwordExpired>{0}</passwordExpired><serverUrl>{1}</serverUrl><sessionId>{2}</sessionId></result>",
                Bool(Org.PasswordExpired), BaseAddress + SoapPath + "/00D000000000001", Org.NewSession());
        }

        private void Query(string soql, StringBuilder result)
        {
            // Only SELECT with at most one equality WHERE is understood; anything else SOQL
            // allows, such as AND, LIMIT, ORDER BY or relationship fields, is rejected here as
            // malformed.
            var match = Regex.Match(soql, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) throw new OrgException("MALFORMED_QUERY", "unexpected token in: " + soql);
            var def = Org.Object(match.Groups[2].Value);
            if (def == null) throw new OrgException("INVALID_TYPE", "sObject type '" + match.Groups[2].Value + "' is not supported.");
            var fields = match.Groups[1].Value.Split(',').Select(f => f.Trim()).Select(def.RequireField).ToList();
            IEnumerable<Dictionary<string, string>> records;
            lock (Org.Records) records = Org.RecordsOf(def.Name).ToList();
            if (match.Groups[3].Success)
            {
                var where = def.RequireField(match.Groups[3].Value);
                var value = Regex.Replace(match.Groups[4].Value, @"\\(.)", "$1");
                records = records.Where(r => r.ContainsKey(where.Name) && string.Equals(r[where.Name], value, StringComparison.OrdinalIgnoreCase));
            }
            var list = records.ToList();
            // All matches come back in one batch with done set to true, where the real service
            // pages large results through a query locator.
            result.Append("<result><done>true</done><queryLocator xsi:nil=\"true\"/>");
            foreach (var record in list)
            {
                result.Append("<records xsi:type=\"sf:sObject\"><sf:type>" + def.Name + "</sf:type><sf:Id>" + record["Id"] + "</sf:Id>");
                foreach (var field in fields)
                {
                    string value;
                    result.Append(record.TryGetValue(field.Name, out value) ? "<sf:" + field.Name + ">" + Escape(value) + "</sf:" + field.Name + ">" : "<sf:" + field.Name + " xsi:nil=\"true\"/>");
                }
                result.Append("</records>");
            }
            result.Append("<size>" + list.Count + "</size></result>");
        }

        /// <summary>
        /// Names listed in fieldsToNull are skipped, so an update leaves those fields unchanged,
        /// unlike the real service, which clears them.
        /// </summary>
        private void Save(bool create, XmlElement record, StringBuilder result)
        {
            string type = null, id = null;
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement element in record.ChildNodes.OfType<XmlElement>())
            {
                if (element.LocalName == "type") type = element.InnerText;
                else if (element.LocalName == "Id") id = element.InnerText;
                else if (element.LocalName != "fieldsToNull") fields[element.LocalName] = element.InnerText;
            }
            try
            {
                if (create) id = Org.Create(type, fields);
                else Org.Update(type, id, fields);
                result.Append("<result><id>" + id + "</id><success>true</success></result>");
            }
            catch (OrgException ex)
            {
                result.Append("<result><errors><message>" + Escape(ex.Message) + "</message><statusCode>" + ex.Code + "</statusCode></errors><id xsi:nil=\"true\"/><success>false</success></result>");
            }
        }

        private static string Envelope(string body)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns=\""
                + PartnerNs + "\" xmlns:sf=\"urn:sobject.partner.soap.sforce.com\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body>"
                + body + "</soapenv:Body></soapenv:Envelope>";
        }

        private static string Escape(string text)
        {
            return SecurityElement.Escape(text);
        }

        private static string Bool(bool value)
        {
            return value ? "true" : "false";
        }

        #endregion

        #region REST

        private void Token(Exchange context, string body)
        {
            var form = HttpUtility.ParseQueryString(body);
            var host = (context.Header("Host") ?? string.Empty).Split(':')[0].ToLowerInvariant();
            string error = null;
            if (form["client_id"] != Org.ClientId || form["client_secret"] != Org.ClientSecret)
                error = "invalid_client_id";
            else if (form["grant_type"] == "password")
            {
                var loginHost = Org.IsSandbox ? "test.salesforce.com" : "login.salesforce.com";
                if (host != loginHost || !Org.CheckUser(form["username"], form["password"])) error = "invalid_grant";
            }
            else if (form["grant_type"] == "client_credentials")
            {
                if (!host.EndsWith(".salesforce.com") || host == "login.salesforce.com" || host == "test.salesforce.com") error = "invalid_grant";
            }
            else error = "unsupported_grant_type";

            if (error != null)
            {
                Send(context, 400, "application/json", JsonConvert.SerializeObject(new { error, error_description = "authentication failure" }));
                return;
            }
            var issued = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            Send(context, 200, "application/json", JsonConvert.SerializeObject(new
            {
                access_token = Org.NewSession(),
                instance_url = BaseAddress,
                id = BaseAddress + "/id/00D000000000001/005000000000001",
                token_type = "Bearer",
                issued_at = issued,
                signature = Convert.ToBase64String(Encoding.UTF8.GetBytes(issued))
            }));
        }

        private void Rest(Exchange context, string path, string body)
        {
            var parts = path.Trim('/').Split('/');
            if (parts.Length == 2)
            {
                // Lists just three API versions, where the real service lists every version it
                // supports.
                Json(context, 200, Versions.Select(v => new { label = "Version " + v, url = "/services/data/v" + v, version = v }));
                return;
            }
            var auth = context.Header("Authorization") ?? string.Empty;
            if (!auth.StartsWith("Bearer ") || !Org.IsValidSession(auth.Substring(7)))
            {
                Json(context, 401, new[] { new { message = "Session expired or invalid", errorCode = "INVALID_SESSION_ID" } });
                return;
            }
            if (!Versions.Contains(parts[2].TrimStart('v')) || parts.Length < 4 || parts[3] != "sobjects")
            {
                NotFound(context);
                return;
            }
            var method = context.Method;
            if (parts.Length == 4 && method == "GET")
            {
                // Every object is reported with the same fixed capability flags and its name as
                // label, instead of per-object values.
                Json(context, 200, new
                {
                    encoding = "UTF-8",
                    maxBatchSize = 200,
                    sobjects = Org.Objects.Select(o => new { label = o.Name, name = o.Name, activateable = false, creatable = true, custom = false, queryable = true, retrieveable = true, searchable = true, updateable = true })
                });
                return;
            }
            var def = Org.Object(parts[4]);
            if (def == null)
            {
                NotFound(context);
                return;
            }
            try
            {
                if (parts.Length == 5 && method == "POST")
                {
                    var id = Org.Create(def.Name, JsonConvert.DeserializeObject<Dictionary<string, string>>(body));
                    Json(context, 201, new { id, success = true, errors = new string[0] });
                }
                else if (parts.Length == 6 && parts[5] == "describe" && method == "GET")
                {
                    Json(context, 200, new
                    {
                        label = def.Name, name = def.Name, custom = false, queryable = true, retrieveable = true, searchable = true, updateable = true,
                        fields = def.Fields.Select(f => new { label = f.Name, name = f.Name, custom = false, creatable = f.Createable, updateable = f.Createable, nillable = !f.Required })
                    });
                }
                else if (parts.Length == 6 && method == "GET")
                {
                    var record = Org.Find(def.Name, parts[5]);
                    if (record == null) NotFound(context);
                    else
                    {
                        var output = new Dictionary<string, object> { { "attributes", new { type = def.Name, url = path } } };
                        foreach (var field in def.Fields) output[field.Name] = record.ContainsKey(field.Name) ? record[field.Name] : null;
                        Json(context, 200, output);
                    }
                }
                else if (parts.Length == 6 && method == "PATCH")
                {
                    Org.Update(def.Name, parts[5], JsonConvert.DeserializeObject<Dictionary<string, string>>(body));
                    Send(context, 204, "application/json", null);
                }
                else Json(context, 405, new[] { new { message = "HTTP Method '" + method + "' not allowed", errorCode = "METHOD_NOT_ALLOWED" } });
            }
            catch (OrgException ex)
            {
                Json(context, ex.Code == "ENTITY_IS_DELETED" ? 404 : 400, new[] { new { message = ex.Message, errorCode = ex.Code } });
            }
        }

        private static void NotFound(Exchange context)
        {
            Json(context, 404, new[] { new { message = "The requested resource does not exist", errorCode = "NOT_FOUND" } });
        }

        private static void Json(Exchange context, int status, object value)
        {
            Send(context, status, "application/json;charset=UTF-8", JsonConvert.SerializeObject(value));
        }

        #endregion
    }
}
