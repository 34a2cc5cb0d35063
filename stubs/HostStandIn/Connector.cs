// Stand-in for the host's marketing connector framework (not available here): connector credentials
// kept in memory, the admin form controller and WebForms bases, the serializer, the exception type
// and a web client that does real HTTP.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Episerver.Marketing.Connector.Framework.Data
{
    public class ConnectorCredentials
    {
        public Guid ConnectorId { get; set; }

        public Guid ConnectorInstanceId { get; set; }

        public string ConnectorName { get; set; }

        public Dictionary<string, object> CredentialFields { get; set; }

        public string GetStringValue(string key)
        {
            object value;
            return CredentialFields.TryGetValue(key, out value) && value != null ? value.ToString() : null;
        }

        /// <summary>Reads a bool, or a string such as "true" or "True"; anything else is false.</summary>
        public bool GetBoolValue(string key)
        {
            object value;
            bool result;
            if (!CredentialFields.TryGetValue(key, out value) || value == null) return false;
            return value is bool ? (bool)value : bool.TryParse(value.ToString(), out result) && result;
        }
    }

    public class BaseConnectorModel
    {
        public Guid ConnectorId { get; set; }

        public Guid ConnectorInstanceId { get; set; }

        public string ConnectorName { get; set; }
    }
}

namespace Episerver.Marketing.Connector.Framework
{
    public interface IMarketingConnector
    {
        Guid Id { get; }

        Guid InstanceId { get; set; }

        string Name { get; set; }
    }

    public interface IMarketingConnectorManager
    {
        Dictionary<Guid, ConnectorCredentials> GetActiveConnectorCredentials(Guid connectorId);

        ConnectorCredentials GetConnectorCredentials(string connectorId, string instanceId);

        bool SaveConnectorCredentials(ConnectorCredentials credentials);
    }

    /// <summary>Credentials by instance id, kept in memory and shared by every manager.</summary>
    [ServiceConfiguration(typeof(IMarketingConnectorManager))]
    public class MarketingConnectorManager : IMarketingConnectorManager
    {
        private static readonly Dictionary<Guid, ConnectorCredentials> Stored = new Dictionary<Guid, ConnectorCredentials>();

        public Dictionary<Guid, ConnectorCredentials> GetActiveConnectorCredentials(Guid connectorId)
        {
            lock (Stored) return Stored.Values.Where(c => c.ConnectorId == connectorId).ToDictionary(c => c.ConnectorInstanceId, Copy);
        }

        public ConnectorCredentials GetConnectorCredentials(string connectorId, string instanceId)
        {
            lock (Stored) return Stored.Values.Where(c => c.ConnectorId.ToString() == connectorId && c.ConnectorInstanceId.ToString() == instanceId).Select(Copy).FirstOrDefault();
        }

        /// <summary>
        /// This always returns true, and the copy lives only in this process's static table, so
        /// saved credentials are lost when the program stops. The host's manager keeps them in its
        /// data store.
        /// </summary>
        public bool SaveConnectorCredentials(ConnectorCredentials credentials)
        {
            lock (Stored) Stored[credentials.ConnectorInstanceId] = Copy(credentials);
            return true;
        }

        /// <summary>True when another instance of the connector already has this name.</summary>
        internal static bool IsNameTaken(Guid connectorId, Guid instanceId, string name)
        {
            lock (Stored)
                return Stored.Values.Any(c => c.ConnectorId == connectorId && c.ConnectorInstanceId != instanceId
                    && string.Equals((c.ConnectorName ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        internal static string NameTakenMessage
        {
            get { return LocalizationService.Current.GetString("/episerver/marketing/connectors/common/connectornameexists", "A connector with this name already exists."); }
        }

        private static ConnectorCredentials Copy(ConnectorCredentials c)
        {
            return new ConnectorCredentials { ConnectorId = c.ConnectorId, ConnectorInstanceId = c.ConnectorInstanceId, ConnectorName = c.ConnectorName, CredentialFields = new Dictionary<string, object>(c.CredentialFields) };
        }
    }
}

namespace Episerver.Marketing.Connector.Internal
{
    /// <summary>
    /// Nothing in this stub reads this attribute, so marking an action with it checks no
    /// anti-forgery token. The host's attribute of this name validates the token on the request.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ValidateAntiForgeryReleaseTokenAttribute : Attribute
    {
    }

    public abstract class BaseConnectorFormController : Controller
    {
        protected readonly IMarketingConnectorManager _marketingConnectorManager;
        protected readonly LocalizationService _localizationService;

        protected BaseConnectorFormController(IMarketingConnectorManager marketingConnectorManager, LocalizationService localizationService)
        {
            _marketingConnectorManager = marketingConnectorManager;
            _localizationService = localizationService;
        }

        public abstract IActionResult GetConnectorForm(Guid connectorId, Guid instanceId = default(Guid));

        protected ConnectorCredentials GetConnectorCredentials(Guid connectorId, Guid instanceId)
        {
            return _marketingConnectorManager.GetConnectorCredentials(connectorId.ToString(), instanceId.ToString());
        }

        /// <summary>False, with the message in errorString, when another instance of the connector has the name.</summary>
        protected bool IsConnectorNameValid(ConnectorCredentials credentials, ref string errorString)
        {
            if (!MarketingConnectorManager.IsNameTaken(credentials.ConnectorId, credentials.ConnectorInstanceId, credentials.ConnectorName)) return true;
            errorString = MarketingConnectorManager.NameTakenMessage;
            return false;
        }
    }
}

namespace Episerver.Marketing.Connector.Framework.UI
{
    public abstract class MarketingConnectorSettingsControl : UserControl
    {
        protected HtmlGenericControl pErrorMessage;
        protected HtmlGenericControl pStatusMessage;
        protected TextBox uxConnectorName;
        protected Button uxSave;
        protected Button uxRemove;
        protected Button uxEdit;

        public IMarketingConnector Connector { get; set; }

        /// <summary>The host's step after a connector's own save: the connector takes the saved name.</summary>
        public virtual void SaveClick()
        {
            Connector.Name = uxConnectorName.Text;
        }

        public abstract void EnableForm(bool enabled);

        protected bool IsConnectorNameValid(string name, ref bool validFields, ref string validationMessage)
        {
            if (!MarketingConnectorManager.IsNameTaken(Connector.Id, Connector.InstanceId, name)) return true;
            validationMessage = MarketingConnectorManager.NameTakenMessage;
            validFields = false;
            return false;
        }
    }

    /// <summary>
    /// The admin page of a connector: loads TControl's markup (TControl's name + .ascx beside the page)
    /// and hands it the connector, built by the container, for the instance in the query string or a new one.
    /// </summary>
    public abstract class MarketingConnectorWebFormBase<TControl, TConnector> : Page
        where TControl : MarketingConnectorSettingsControl
        where TConnector : IMarketingConnector
    {
        private const string InstanceField = "connectorInstanceId";
        private TConnector _connector;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Guid instanceId;
            Guid.TryParse(Request.QueryString["instanceId"] ?? Request.Form[InstanceField], out instanceId);
            _connector = ActivatorUtilities.CreateInstance<TConnector>(ServiceLocator.Current);
            _connector.InstanceId = instanceId == Guid.Empty ? Guid.NewGuid() : instanceId;
            var stored = new MarketingConnectorManager().GetConnectorCredentials(_connector.Id.ToString(), _connector.InstanceId.ToString());
            if (stored != null) _connector.Name = stored.ConnectorName;
            var control = (TControl)LoadControl(TemplateSourceDirectory + "/" + typeof(TControl).Name + ".ascx");
            control.ID = "connector";
            control.Connector = _connector;
            Form.Controls.Add(control);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ClientScript.RegisterHiddenField(InstanceField, _connector.InstanceId.ToString());
        }
    }
}

namespace Episerver.Marketing.Connector.Framework.Serializers
{
    public interface IDataSerializer
    {
        string Serialize(object value);

        T Deserialize<T>(string text);
    }

    public class JsonDefaultSerializer : IDataSerializer
    {
        public string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public T Deserialize<T>(string text)
        {
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}

namespace Episerver.Marketing.Common.Exceptions
{
    public class ConfigurationInvalidException : Exception
    {
        public ConfigurationInvalidException(string message) : base(message)
        {
        }

        public ConfigurationInvalidException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

namespace Episerver.Marketing.Common.Helpers
{
    public interface IWebClientHelper
    {
        string GetResponse(string url, string userName, string password, Dictionary<string, string> headers, string postData);

        string HttpPatch(string url, string userName, string password, Dictionary<string, string> headers, string postData);

        void UploadStringAsync(string url, string userName, string password, Dictionary<string, string> headers, string postData);
    }

    /// <summary>
    /// Real HTTP. GetResponse posts when there is a body and gets otherwise; an answer other than 2xx
    /// throws WebException. When SalesforceAddress is set (appSettings "SalesforceAddress"), requests
    /// for *.salesforce.com go to that address instead, path kept, the original host in the Host header.
    /// </summary>
    [ServiceConfiguration(typeof(IWebClientHelper))]
    public class WebClientHelper : IWebClientHelper
    {
        public static string SalesforceAddress { get; set; } = ConfigurationManager.AppSettings["SalesforceAddress"];

        public string GetResponse(string url, string userName, string password, Dictionary<string, string> headers, string postData)
        {
            return Send(postData == null ? "GET" : "POST", url, userName, password, headers, postData);
        }

        public string HttpPatch(string url, string userName, string password, Dictionary<string, string> headers, string postData)
        {
            return Send("PATCH", url, userName, password, headers, postData);
        }

        public void UploadStringAsync(string url, string userName, string password, Dictionary<string, string> headers, string postData)
        {
            Task.Run(() => Send("POST", url, userName, password, headers, postData)).ContinueWith(
                t => Console.Error.WriteLine("ERROR WebClientHelper: " + t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        private static string Send(string method, string url, string userName, string password, Dictionary<string, string> headers, string postData)
        {
            var uri = new Uri(url);
            var target = uri;
            if (!string.IsNullOrEmpty(SalesforceAddress) && uri.Host.EndsWith(".salesforce.com", StringComparison.OrdinalIgnoreCase))
                target = new Uri(new Uri(SalesforceAddress), uri.PathAndQuery);
            var request = (HttpWebRequest)WebRequest.Create(target);
            request.Method = method;
            if (target != uri) request.Host = uri.Host;
            if (userName != null) request.Credentials = new NetworkCredential(userName, password);
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) request.ContentType = header.Value;
                else request.Headers[header.Key] = header.Value;
            }
            if (postData != null)
            {
                var bytes = Encoding.UTF8.GetBytes(postData);
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
