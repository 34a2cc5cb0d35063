// The example host's typed commands: one line, one web request of the host, its answer as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using EPiServer.MarketingAutomationIntegration.Core;
using EPiServer.MarketingAutomationIntegration.Salesforce.Contracts.DataClasses;
using EPiServer.XForms;
using EPiServer.XForms.Util;
using Episerver.Marketing.Connector.Salesforce.Internal;
using Episerver.Marketing.Connector.Salesforce.Services.REST;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SoapService = EPiServer.MarketingAutomation.Connectors.Salesforce.SalesforceService;

namespace Example
{
    /// <summary>
    /// Holds the state that carries over from one command to the next. That state is the cookies
    /// collected from earlier answers, the connector instance last saved, and the REST access token
    /// and instance URL obtained by rest-auth.
    /// </summary>
    public class Commands
    {
        /// <summary>
        /// Returned by help and appended to the answer for an unknown command. The revoke command
        /// listed here never reaches Run, because Program handles that line itself before calling
        /// Execute.
        /// </summary>
        public const string Help = @"provider | settings USER PASSWORD TOKEN SANDBOX UPDATEENTITY | dashboard
post-form ""FOLDER"" FIELD=VALUE... | save OBJECTTYPEID FIELD=VALUE... | cookie OBJECTTYPEID VALUE
contact-lists | database-lists | columns LISTID | profile [OBJECTTYPEID]
soap-names | soap-definitions OBJECT... | soap-get OBJECT FIELD=VALUE | soap-logout
connector-save name=.. key=.. secret=.. (user=.. password=.. token=.. sandbox=true|false | instanceurl=..)
connector-form [INSTANCEID] | rest-auth [INSTANCEID] | rest-version | rest-objects | rest-describe OBJECT | rest-read OBJECT ID
rest-create OBJECT FIELD=VALUE... | rest-update OBJECT ID FIELD=VALUE... | rest-create-async OBJECT FIELD=VALUE...
revoke | schema-status DBFILE | schema-update DBFILE | cookies | help";

        private readonly string _siteUrl;
        private readonly StructureMap.IContainer _providerContainer;
        private readonly IServiceProvider _connectorServices;
        /// <summary>
        /// Cookie name to value. A later Set-Cookie with the same name overwrites the earlier
        /// value, and the whole set is sent back as the Cookie header of every command.
        /// </summary>
        private readonly Dictionary<string, string> _cookies = new Dictionary<string, string>();
        /// <summary>
        /// Stays Guid.Empty until connector-save succeeds. It is the default instance for
        /// connector-form and rest-auth, and the instance used when a token is refreshed.
        /// </summary>
        private Guid _instanceId;
        /// <summary>
        /// Both this field and the instance URL below stay null until rest-auth runs; Rest,
        /// InstanceUrl and DataUrl run rest-auth themselves when they find them null.
        /// </summary>
        private string _accessToken;
        private string _instanceUrl;

        /// <summary>
        /// The CRM address is applied before either container starts, and both containers are kept
        /// for the lifetime of this object.
        /// </summary>
        public Commands(string crmAddress, string siteUrl)
        {
            _siteUrl = siteUrl;
            Host.PointAt(crmAddress);
            _providerContainer = Host.StartProvider();
            _connectorServices = Host.StartConnector();
        }

        /// <summary>
        /// Read afresh on each use from the WorkingContext that Host.StartProvider filled in.
        /// </summary>
        private IProvider Provider => WorkingContext.Current.ActiveProvider;

        private IProviderServices Services => _providerContainer.GetInstance<IProviderServices>();

        /// <summary>
        /// GetRequiredService throws for an unregistered type, and Execute turns that exception
        /// into an error line.
        /// </summary>
        private T Connector<T>() => _connectorServices.GetRequiredService<T>();

        /// <summary>Runs one command as one web request that carries the cookies earlier answers set.</summary>
        public string Execute(string line)
        {
            // A quoted run becomes one argument without its quotes, and anything else splits on
            // whitespace. For example, post-form "[Salesforce] Contact" Email=a@b gives post-form,
            // [Salesforce] Contact and Email=a@b.
            var args = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            if (args.Length == 0) return string.Empty;
            // Each command gets a fresh HttpContext for a GET of the site root, so code that
            // caches in HttpContext.Current.Items, such as the SOAP login, keeps that cache for
            // one command only.
            var site = new Uri(_siteUrl);
            // For example, two stored cookies give "a=1; b=2". With none stored, the string is
            // empty.
            var cookies = string.Join("; ", _cookies.Select(c => c.Key + "=" + c.Value));
            var response = (HttpContext.Current = new HttpContext(new WebFormsHost.Worker("GET", "", "", null, new byte[0], cookies, site.Host, site.Port))).Response;
            try
            {
                return Run(args[0], args.Skip(1).ToArray());
            }
            catch (Exception ex)
            {
                // Missing arguments (IndexOutOfRangeException), bad numbers or booleans
                // (FormatException) and add-on failures all end up here. Only one level of inner
                // exception is shown.
                return "error: " + ex.Message + (ex.InnerException != null ? " (" + ex.InnerException.Message + ")" : "");
            }
            finally
            {
                // This runs even when the command failed, so cookies set before an exception are
                // still kept for the next command.
                foreach (var name in response.Cookies.AllKeys) _cookies[name] = response.Cookies[name].Value;
                HttpContext.Current = null;
            }
        }

        private string Run(string command, string[] a)
        {
            switch (command)
            {
                case "provider":
                    var services = Services;
                    // Prints the runtime type name of each of the five services. A null service
                    // throws here and becomes an error line.
                    return "Name=" + Provider.Name + " IsReady=" + Provider.IsReady() + " services=" + string.Join(",", new object[] { services.AuthenticationService, services.ListService, services.ProfileService, services.ProgramService, services.ScoringService }.Select(s => s.GetType().Name));
                case "settings":
                    // Existing Salesforce settings are edited in place; otherwise a new object is
                    // filled. bool.Parse accepts only true or false, in any case.
                    var settings = Provider.Settings as SalesforceSettings ?? new SalesforceSettings();
                    settings.UserName = a[0];
                    settings.Password = a[1];
                    settings.Token = a[2];
                    settings.IsSandbox = bool.Parse(a[3]);
                    settings.UpdateEntity = bool.Parse(a[4]);
                    Provider.SaveSettings(settings);
                    return "saved; IsReady=" + Provider.IsReady();
                case "dashboard":
                    return Provider.GetDashboardUrl();
                case "post-form":
                    // A name that starts with [Salesforce] gets "Salesforce/" plus the text after
                    // its last ']'. For example, "[Salesforce] Contact" gives
                    // "Salesforce/Contact"; any other name gives an empty string.
                    var form = XForm.Create(a[0], a[0].StartsWith("[Salesforce]") ? "Salesforce/" + a[0].Split(']').Last().Trim() : string.Empty);
                    var doc = new XmlDocument();
                    var instance = doc.AppendChild(doc.CreateElement("instance"));
                    // Builds <instance><Field>value</Field>...</instance>. Each field name must be
                    // a valid XML element name, or CreateElement throws.
                    foreach (var field in Fields(a.Skip(1))) instance.AppendChild(doc.CreateElement(field.Key)).InnerText = field.Value;
                    Provider.ProcessXFormData(this, new XFormDataEventArgs(new XFormData { FormId = form.Id, Data = doc }));
                    // Lists only the cookies set in this command's response, not the ones stored
                    // from earlier commands.
                    return "posted; cookies set: " + Show(HttpContext.Current.Response.Cookies.AllKeys.ToDictionary(k => k, k => HttpContext.Current.Response.Cookies[k].Value));
                case "save":
                    return "saved id=" + Provider.SaveObject(Fields(a.Skip(1)), a[0]);
                case "cookie":
                    Provider.UpsertTrackingCookie(a[1], a[0]);
                    // A cookie whose Expires was left unset is marked as a session cookie.
                    return "cookies set: " + string.Join(", ", HttpContext.Current.Response.Cookies.AllKeys.Select(k => k + (HttpContext.Current.Response.Cookies[k].Expires == DateTime.MinValue ? " (session cookie)" : "")));
                case "cookies":
                    return Show(_cookies);
                case "contact-lists":
                    return Lists(Services.ListService.GetContactLists());
                case "database-lists":
                    return Lists(Services.ListService.GetDatabaseLists());
                case "columns":
                    return string.Join(", ", Services.ListService.GetListColumns(int.Parse(a[0])));
                case "profile":
                    var profileService = Services.ProfileService;
                    var profile = a.Length == 0 ? profileService.GetCurrentProfile() : profileService.GetCurrentProfile(int.Parse(a[0]));
                    // Each column value is cast to string, so a non-string value throws
                    // InvalidCastException.
                    return profile == null ? "no profile" : "Email=" + profile.Email + "; " + Show(profile.Columns.ToDictionary(c => c.Key, c => (string)c.Value));
                case "soap-names":
                    // Every Soap() call builds a new SOAP service that signs in. Because each
                    // command has its own HttpContext, each SOAP command signs in again, and
                    // soap-logout first signs in and then logs out.
                    return string.Join(", ", Soap().GetDefinitonNames());
                case "soap-definitions":
                    return string.Join(", ", Soap().GetObjectDefinitions(a).Keys);
                case "soap-get":
                    return Show(Soap().GetObject(a[0], Fields(a.Skip(1)).ToDictionary(f => f.Key, f => (object)f.Value)));
                case "soap-logout":
                    Soap().Logout();
                    return "logged out";
                case "connector-save":
                    return ConnectorSave(Fields(a));
                case "connector-form":
                    var controller = ActivatorUtilities.CreateInstance<SalesforceConnectorController>(_connectorServices);
                    // The result must be a ViewResult carrying a SalesforceModel, or the casts
                    // throw. Without an argument, the instance saved last is shown.
                    var model = (SalesforceModel)((ViewResult)controller.GetConnectorForm(Episerver.Marketing.Connector.Salesforce.Constants.SalesforceConnectorId, a.Length > 0 ? Guid.Parse(a[0]) : _instanceId)).Model;
                    return "instance=" + model.ConnectorInstanceId + " name=" + model.ConnectorName + " user=" + model.Username + " key=" + model.ConsumerKey + " sandbox=" + model.IsSandbox + " external=" + model.UseExternalClientApp + " instanceurl=" + model.InstanceUrl;
                case "rest-auth":
                    var auth = Connector<ISalesforceAuthenticator>().Authenticate(a.Length > 0 ? Guid.Parse(a[0]) : _instanceId);
                    _accessToken = auth.Access_Token;
                    _instanceUrl = auth.Instance_Url;
                    // Only the first eight characters of the token are shown, and a shorter token
                    // makes Substring throw.
                    return "instance_url=" + auth.Instance_Url + " token=" + auth.Access_Token.Substring(0, 8) + "...";
                case "rest-version":
                    return Connector<ISalesforceVersions>().GetLatestAPIVersion(InstanceUrl());
                case "rest-objects":
                    return Rest(token => Connector<ISalesforceReader>().Read(DataUrl(), token));
                case "rest-describe":
                    return Rest(token => Connector<ISalesforceReader>().Read(DataUrl(), token, a[0]));
                case "rest-read":
                    return Rest(token => Connector<ISalesforceReader>().Read(DataUrl(), token, a[0], a[1]));
                case "rest-create":
                    return Rest(token => Connector<ISalesforceWriter>().Write(DataUrl(), token, a[0], Fields(a.Skip(1))));
                case "rest-update":
                    // a[1] is the record id, so the fields start at a[2].
                    return Rest(token => Connector<ISalesforceWriter>().Write(DataUrl(), token, a[0], Fields(a.Skip(2)), a[1])) + " (updated)";
                case "rest-create-async":
                    // The URL is built outside the lambda, so any sign-in it needs happens first,
                    // and a token-refresh retry reuses the same URL.
                    var url = DataUrl();
                    // The lambda discards whatever Write returns, and the command answers "queued"
                    // without waiting on it.
                    Rest(token => { Connector<ISalesforceWriterAsync>().Write(url, token, a[0], Fields(a.Skip(1))); return null; });
                    return "queued";
                case "schema-status":
                    var status = Connector<ISchemaUpdater>().GetStatus(new[] { Database(a[0]) });
                    // A database with no version is shown as "none".
                    return "database=" + (status.DatabaseVersion == null ? "none" : status.DatabaseVersion.ToString()) + " required=" + status.ApplicationRequiredVersion + " updateRequired=" + status.IsUpdateRequired;
                case "schema-update":
                    Connector<ISchemaUpdater>().Update(Database(a[0]));
                    return "updated";
                case "help":
                    return Help;
                default:
                    return "unknown command; " + Help;
            }
        }

        /// <summary>
        /// Recognised keys are instance, name, key, secret, user, password, token, sandbox and
        /// instanceurl. Without instance=, a new Guid is used, so each such save creates a new
        /// instance.
        /// </summary>
        private string ConnectorSave(Dictionary<string, string> f)
        {
            string value;
            var model = new SalesforceModel
            {
                ConnectorId = Episerver.Marketing.Connector.Salesforce.Constants.SalesforceConnectorId,
                ConnectorInstanceId = f.TryGetValue("instance", out value) ? Guid.Parse(value) : Guid.NewGuid(),
                ConnectorName = f.TryGetValue("name", out value) ? value : null,
                ConsumerKey = f.TryGetValue("key", out value) ? value : null,
                ConsumerSecret = f.TryGetValue("secret", out value) ? value : null,
                Username = f.TryGetValue("user", out value) ? value : null,
                Password = f.TryGetValue("password", out value) ? value : null,
                Token = f.TryGetValue("token", out value) ? value : null,
                IsSandbox = f.TryGetValue("sandbox", out value) && bool.Parse(value),
                InstanceUrl = f.TryGetValue("instanceurl", out value) ? value : null,
                UseExternalClientApp = f.ContainsKey("instanceurl")
            };
            var controller = ActivatorUtilities.CreateInstance<SalesforceConnectorController>(_connectorServices);
            var result = controller.CreateOrUpdate(model);
            // Only OkResult counts as success and records the instance for later commands. Any
            // result other than BadRequestObjectResult makes the cast below throw.
            if (result is OkResult)
            {
                _instanceId = model.ConnectorInstanceId;
                return "200 saved instance " + _instanceId;
            }
            return "400 " + ((BadRequestObjectResult)result).Value;
        }

        /// <summary>Calls the CRM with the current token; a 401 goes to the ExceptionHandler, which signs in again and retries.</summary>
        private string Rest(Func<string, string> call)
        {
            // Signs in lazily with the last saved instance.
            if (_accessToken == null) Run("rest-auth", new string[0]);
            try
            {
                return call(_accessToken);
            }
            catch (WebException ex)
            {
                // Only WebException is handed on. The retry delegate signs in again, replaces the
                // stored token and repeats the same call.
                return Connector<IExceptionHandler>().HandleTokenExpiredException<string>(ex, () =>
                {
                    // The refresh updates only the token; the instance URL from the first sign-in
                    // stays in use.
                    _accessToken = Connector<ISalesforceAuthenticator>().Authenticate(_instanceId).Access_Token;
                    return call(_accessToken);
                }, _instanceId) + " (after a token refresh)";
            }
        }

        private string InstanceUrl()
        {
            if (_instanceUrl == null) Run("rest-auth", new string[0]);
            return _instanceUrl;
        }

        private string DataUrl()
        {
            // The second InstanceUrl() call finds the URL already cached. With instance URL U and
            // latest version N, the result is U/services/data/vN.
            return InstanceUrl() + "/services/data/v" + Connector<ISalesforceVersions>().GetLatestAPIVersion(InstanceUrl());
        }

        private SoapService Soap()
        {
            // The cast throws unless the provider's settings are SalesforceSettings. The SOAP
            // service's constructor signs in at once.
            var settings = (SalesforceSettings)Provider.Settings;
            return new SoapService(settings.UserName, settings.Password, settings.Token, settings.IsSandbox);
        }

        private static ConnectionStringOptions Database(string file)
        {
            return new ConnectionStringOptions { Name = "EPiServerDB", ConnectionString = "Data Source=" + file };
        }

        private static Dictionary<string, string> Fields(IEnumerable<string> pairs)
        {
            // Each pair is split at its first '=' only: Name=a=b gives Name and a=b, and a bare
            // Flag gives Flag with an empty value. A repeated name makes ToDictionary throw.
            return pairs.Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty);
        }

        private static string Show(IDictionary<string, string> values)
        {
            return string.Join("; ", values.Select(v => v.Key + "=" + v.Value));
        }

        private static string Lists(IEnumerable<EPiServer.MarketingAutomationIntegration.Domain.IDataList> lists)
        {
            // A null list is reported as the provider not being ready. Otherwise the output looks
            // like 3:Newsletter, 7:Leads.
            return lists == null ? "none (provider not ready)" : string.Join(", ", lists.Select(l => l.Id + ":" + l.Name));
        }
    }
}
