using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EPiServer.Data;
using EPiServer.Data.SchemaUpdates;
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Salesforce;
using Episerver.Marketing.Connector.Salesforce.Internal;
using Episerver.Marketing.Connector.Salesforce.Services.REST;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Part 002: the connector's controller, screen, schema updater and REST helpers, built by the host's container.</summary>
    [Collection("host")]
    public class ConnectorTests
    {
        /// <summary>
        /// Relative to the host's WebForms site; Host.Get and Host.Post put the site address in
        /// front.
        /// </summary>
        private const string SettingsPage = "modules/Episerver.Marketing.Connector.Salesforce/Views/Admin/Settings.aspx";
        private readonly Host _host;

        public ConnectorTests(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// GetRequiredService throws when T is not registered, so a missing registration fails the
        /// test at the lookup instead of yielding null.
        /// </summary>
        private T Get<T>() => _host.Services.GetRequiredService<T>();

        /// <summary>
        /// A new controller on each call; ActivatorUtilities fills its constructor from the host's
        /// services, so the controller type itself need not be registered.
        /// </summary>
        private SalesforceConnectorController Controller() => ActivatorUtilities.CreateInstance<SalesforceConnectorController>(_host.Services);

        private static SalesforceModel Model(string name = null)
        {
            return new SalesforceModel
            {
                ConnectorId = Constants.SalesforceConnectorId,
                ConnectorInstanceId = Guid.NewGuid(),
                ConnectorName = name ?? Guid.NewGuid().ToString("N"),
                ConsumerKey = "client-key",
                ConsumerSecret = "client-secret",
                Username = "admin@example.com",
                Password = "secret",
                Token = "TOKEN1"
            };
        }

        /// <summary>
        /// Asserting OkResult here stops a test before it works with an instance that was never
        /// stored.
        /// </summary>
        private SalesforceModel Saved()
        {
            var model = Model();
            Assert.IsType<OkResult>(Controller().CreateOrUpdate(model));
            return model;
        }

        /// <summary>
        /// Fails the test unless the result is a BadRequestObjectResult; a Value that is not a
        /// string would throw on the cast.
        /// </summary>
        private static string Refusal(IActionResult result) => (string)Assert.IsType<BadRequestObjectResult>(result).Value;

        /// <summary>Signs the stored instance in; returns its data URL at the latest version, and the token.</summary>
        private string DataUrl(Guid instanceId, out string token)
        {
            // The data URL is the instance URL plus "/services/data/v" and the version
            // GetLatestAPIVersion picks for that URL, giving for example
            // ".../services/data/v52.0".
            var auth = Get<ISalesforceAuthenticator>().Authenticate(instanceId);
            token = auth.Access_Token;
            return auth.Instance_Url + "/services/data/v" + Get<ISalesforceVersions>().GetLatestAPIVersion(auth.Instance_Url);
        }

        [Fact]
        public void ConnectorFormIsBlankForANewConnectorAndFilledForAStoredOne()
        {
            // A new form must already carry a fresh non-empty instance id but no name; the stored
            // instance is then checked both as a view model and as HTML rendered by the MVC site.
            var blank = (SalesforceModel)Assert.IsType<ViewResult>(Controller().GetConnectorForm(Constants.SalesforceConnectorId)).Model;
            Assert.NotEqual(Guid.Empty, blank.ConnectorInstanceId);
            Assert.Null(blank.ConnectorName);
            var saved = Saved();
            var filled = (SalesforceModel)((ViewResult)Controller().GetConnectorForm(Constants.SalesforceConnectorId, saved.ConnectorInstanceId)).Model;
            Assert.Equal(saved.ConnectorInstanceId, filled.ConnectorInstanceId);
            Assert.Equal(saved.ConnectorName, filled.ConnectorName);
            Assert.Equal("admin@example.com", filled.Username);
            Assert.False(filled.UseExternalClientApp);
            using (var client = new System.Net.Http.HttpClient())
            {
                // The page must prefill the stored name and post back to CreateOrUpdate; .Result
                // blocks until the response arrives.
                var page = client.GetStringAsync(_host.MvcSite + "SalesforceConnector/GetConnectorForm?connectorId=" + Constants.SalesforceConnectorId + "&instanceId=" + saved.ConnectorInstanceId).Result;
                Assert.Contains("name=\"ConnectorName\" value=\"" + saved.ConnectorName + "\"", page);
                Assert.Contains("<form method=\"post\" action=\"CreateOrUpdate\">", page);
            }
        }

        [Fact]
        public void CreateOrUpdateSavesOnlyAfterTheCrmIssuesAToken()
        {
            var model = Saved();
            // The name is read back through a separate MarketingConnectorManager, which shows the
            // save reached shared storage.
            Assert.Equal(model.ConnectorName, new MarketingConnectorManager().GetConnectorCredentials(Constants.SalesforceConnectorId.ToString(), model.ConnectorInstanceId.ToString()).ConnectorName);
            var wrong = Model();
            wrong.Password = "wrong";
            // The refusal text ends in a space and is matched exactly. A refused save must store
            // nothing, so the lookup under the refused instance id gives null.
            Assert.Equal("Could not authenticate with Salesforce. ", Refusal(Controller().CreateOrUpdate(wrong)));
            Assert.Null(new MarketingConnectorManager().GetConnectorCredentials(Constants.SalesforceConnectorId.ToString(), wrong.ConnectorInstanceId.ToString()));
        }

        [Fact]
        public void ExternalClientAppSignsInAtItsInstanceUrlWithoutUserFields()
        {
            // The instance URL is accepted with and without a trailing slash. The user fields are
            // nulled to show this mode signs in without them.
            foreach (var url in new[] { "https://acme.my.salesforce.com", "https://acme.my.salesforce.com/" })
            {
                var model = Model();
                model.Username = model.Password = model.Token = null;
                model.UseExternalClientApp = true;
                model.InstanceUrl = url;
                Assert.IsType<OkResult>(Controller().CreateOrUpdate(model));
                Assert.NotNull(Get<ISalesforceAuthenticator>().Authenticate(model.ConnectorInstanceId).Access_Token);
            }
        }

        [Fact]
        public void CreateOrUpdateRefusesInvalidFields()
        {
            var taken = Saved().ConnectorName;
            // A taken name is refused with its own message. A whitespace-only name gets the
            // authentication refusal instead.
            Assert.Equal("A connector with this name already exists.", Refusal(Controller().CreateOrUpdate(Model(taken))));
            Assert.Equal("Could not authenticate with Salesforce. ", Refusal(Controller().CreateOrUpdate(Model("  "))));
            var noKey = Model();
            noKey.ConsumerKey = "";
            Assert.IsType<BadRequestObjectResult>(Controller().CreateOrUpdate(noKey));
            var noToken = Model();
            noToken.Token = " ";
            Assert.IsType<BadRequestObjectResult>(Controller().CreateOrUpdate(noToken));
            // Refused instance URLs for the external client app: plain http, the bare
            // salesforce.com host, a host outside Salesforce, and empty.
            foreach (var url in new[] { "http://acme.my.salesforce.com", "https://salesforce.com", "https://example.com", "" })
            {
                var external = Model();
                external.UseExternalClientApp = true;
                external.InstanceUrl = url;
                Assert.IsType<BadRequestObjectResult>(Controller().CreateOrUpdate(external));
            }
        }

        [Fact]
        public void SandboxUsersSignInOnTheSandboxHostOnly()
        {
            // IsSandbox on the shared Org changes which host accepts sign-in, so finally resets it
            // for the rest of the collection.
            _host.Org.IsSandbox = true;
            try
            {
                // Without IsSandbox on the model, sign-in is refused.
                Assert.IsType<BadRequestObjectResult>(Controller().CreateOrUpdate(Model()));
                var sandbox = Model();
                sandbox.IsSandbox = true;
                Assert.IsType<OkResult>(Controller().CreateOrUpdate(sandbox));
                // The connector-save command runs in the WebForms domain. The last space-separated
                // word of its answer is used as the instance id in the settings page query.
                var saved = _host.Run("connector-save name=" + Guid.NewGuid().ToString("N") + " key=client-key secret=client-secret user=admin@example.com password=secret token=TOKEN1 sandbox=true");
                Assert.Contains("<option selected=\"selected\" value=\"true\">Sandbox</option>", _host.Get(SettingsPage + "?instanceId=" + saved.Split(' ').Last()));
            }
            finally
            {
                _host.Org.IsSandbox = false;
            }
        }

        [Fact]
        public void SettingsScreenSavesTheConnectorAfterSigningIn()
        {
            // Host.Post keeps the page's hidden and select values and overwrites them with these
            // fields; the save succeeds only after sign-in.
            var name = Guid.NewGuid().ToString("N");
            var page = _host.Post(SettingsPage, "connector$uxConnectorName=" + name, "connector$uxEmail=admin@example.com", "connector$uxPassword=secret",
                "connector$uxUserKey=TOKEN1", "connector$uxConsumerKey=client-key", "connector$uxConsumerSecret=client-secret", "connector$uxSave=Save");
            Assert.Contains("The connector was saved.", page);
            Assert.Contains("Salesforce connector: " + name, page);
            // The text "Update the existing entity" must appear exactly once on the page.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(page, "Update the existing entity"));
        }

        [Fact]
        public void SettingsScreenMarksMissingFieldsAndShowsWhySignInFailed()
        {
            // An empty name and no credentials must show the Required markers for the name and the
            // user key.
            var blank = _host.Post(SettingsPage, "connector$uxConnectorName=", "connector$uxSave=Save");
            Assert.Contains("id=\"connector_uxConnectorNameRequired\">* Required", blank);
            Assert.Contains("id=\"connector_uxUserKeyRequired\">* Required", blank);
            var refused = _host.Post(SettingsPage, "connector$uxConnectorName=" + Guid.NewGuid().ToString("N"), "connector$uxEmail=admin@example.com", "connector$uxPassword=wrong",
                "connector$uxUserKey=TOKEN1", "connector$uxConsumerKey=client-key", "connector$uxConsumerSecret=client-secret", "connector$uxSave=Save");
            // The CRM's error detail follows the fixed "Could not authenticate with Salesforce. "
            // prefix.
            Assert.Contains("Could not authenticate with Salesforce. Salesforce authentication error: Credentials invalid", refused);
            Assert.DoesNotContain("The connector was saved.", refused);
        }

        [Fact]
        public void SchemaUpdaterRunsTheUpgradeScriptOnce()
        {
            // A fresh temporary file per run; SQLite creates it on first open, and finally deletes
            // it even if an assertion fails.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            var database = new ConnectionStringOptions { Name = "EPiServerDB", ConnectionString = "Data Source=" + file };
            var updater = Get<ISchemaUpdater>();
            try
            {
                // A new database has no version row, so DatabaseVersion is null and an update is
                // required. After Update, version 4.1.0 is recorded and tblSalesforceConnector
                // exists but is empty. SQLite's COUNT comes back as a long, hence 0L.
                Assert.True(updater.GetStatus(new[] { database }).IsUpdateRequired);
                updater.Update(database);
                var status = updater.GetStatus(new[] { database });
                Assert.False(status.IsUpdateRequired);
                Assert.Equal(new Version(4, 1, 0), status.DatabaseVersion);
                Assert.Equal(0L, Get<IDatabaseExecutor>().ExecuteScalar(database, "SELECT COUNT(*) FROM tblSalesforceConnector"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void StoredInstanceAuthenticatesAgainstTheCrm()
        {
            var auth = Get<ISalesforceAuthenticator>().Authenticate(Saved().ConnectorInstanceId);
            Assert.Equal(_host.Crm.BaseAddress, auth.Instance_Url);
            Assert.True(_host.Org.IsValidSession(auth.Access_Token));
        }

        [Fact]
        public void UnknownOrIncompleteInstancesDoNotAuthenticate()
        {
            // An unknown instance id and an instance stored without Password and Token both throw
            // ConfigurationInvalidException, with different messages.
            var unknown = Assert.Throws<ConfigurationInvalidException>(() => Get<ISalesforceAuthenticator>().Authenticate(Guid.NewGuid()));
            Assert.Contains("Error connecting to the salesforce instance", unknown.Message);
            var incomplete = new ConnectorCredentials
            {
                ConnectorId = Constants.SalesforceConnectorId,
                ConnectorInstanceId = Guid.NewGuid(),
                ConnectorName = "incomplete",
                CredentialFields = new Dictionary<string, object> { { "ConsumerKey", "client-key" }, { "ConsumerSecret", "client-secret" }, { "Username", "admin@example.com" } }
            };
            // Saved through the manager directly, because CreateOrUpdate would refuse these
            // incomplete credentials.
            new MarketingConnectorManager().SaveConnectorCredentials(incomplete);
            Assert.Contains("required parameters are missing", Assert.Throws<ConfigurationInvalidException>(() => Get<ISalesforceAuthenticator>().Authenticate(incomplete.ConnectorInstanceId)).Message);
        }

        [Fact]
        public void ReadsUseTheNumericallyLatestVersion()
        {
            string token;
            var url = DataUrl(Saved().ConnectorInstanceId, out token);
            // Versions must be compared as numbers: compared as strings, a version such as 9.0
            // would rank above 52.0.
            Assert.EndsWith("/services/data/v52.0", url);
            var reader = Get<ISalesforceReader>();
            // Without an object name the read lists the sobjects; with "Lead" it describes that
            // object's fields.
            Assert.Contains("Campaign", JObject.Parse(reader.Read(url, token))["sobjects"].Select(o => (string)o["name"]));
            Assert.Contains("Company", JObject.Parse(reader.Read(url, token, "Lead"))["fields"].Select(f => (string)f["name"]));
        }

        [Fact]
        public void WriterCreatesByPostAndUpdatesByPatch()
        {
            string token;
            var url = DataUrl(Saved().ConnectorInstanceId, out token);
            var writer = Get<ISalesforceWriter>();
            // Writing without an id creates the record and returns JSON holding its id. Writing
            // with the id updates it and returns an empty body; the record must then hold the
            // phone, and the Org must still have only one Contact with that id.
            var id = (string)JObject.Parse(writer.Write(url, token, "Contact", new Dictionary<string, string> { { "LastName", "Rest" } }))["id"];
            Assert.Equal("", writer.Write(url, token, "Contact", new Dictionary<string, string> { { "Phone", "123" } }, id));
            Assert.Equal("123", _host.Record("Contact", "Id", id)["Phone"]);
            Assert.Equal(1, _host.Org.RecordsOf("Contact").Count(r => r["Id"] == id));
            Assert.Equal("123", (string)JObject.Parse(Get<ISalesforceReader>().Read(url, token, "Contact", id))["Phone"]);
        }

        [Fact]
        public void BackgroundWriterCreatesTheRecordLater()
        {
            string token;
            var url = DataUrl(Saved().ConnectorInstanceId, out token);
            var name = Guid.NewGuid().ToString("N");
            // The background write returns before the record exists. The loop polls up to 100
            // times, 100 ms apart, so it waits about 10 seconds at most.
            Get<ISalesforceWriterAsync>().Write(url, token, "Contact", new Dictionary<string, string> { { "LastName", name } });
            for (var i = 0; i < 100 && _host.Record("Contact", "LastName", name) == null; i++) Thread.Sleep(100);
            Assert.NotNull(_host.Record("Contact", "LastName", name));
        }

        [Fact]
        public void ExpiredTokenIsRefreshedAndTheCallRetried()
        {
            var instanceId = Saved().ConnectorInstanceId;
            string token;
            var url = DataUrl(instanceId, out token);
            // RevokeAll invalidates the token, so the read throws WebException. The handler's
            // retry signs in again, so the retried read runs with a new token.
            _host.Org.RevokeAll();
            var reader = Get<ISalesforceReader>();
            var expired = Assert.Throws<WebException>(() => reader.Read(url, token));
            var answer = Get<IExceptionHandler>().HandleTokenExpiredException<string>(expired,
                () => reader.Read(url, Get<ISalesforceAuthenticator>().Authenticate(instanceId).Access_Token), instanceId);
            Assert.Contains("\"sobjects\"", answer);
        }

        [Fact]
        public void ExceptionHandlerGivesUpAfterTwoRetriesAndRethrowsOtherFailuresWithTheBody()
        {
            var instanceId = Saved().ConnectorInstanceId;
            string token;
            var url = DataUrl(instanceId, out token);
            var reader = Get<ISalesforceReader>();
            var handler = Get<IExceptionHandler>();
            var retries = 0;
            // retry is declared null first so the lambda can call itself. Each attempt reads with
            // a revoked token, fails, and hands the failure back to the handler; the handler must
            // give up with "after 2 retry" once retry has run exactly twice.
            Func<object> retry = null;
            retry = () =>
            {
                retries++;
                try { return reader.Read(url, "revoked"); }
                catch (WebException ex) { return handler.HandleTokenExpiredException<string>(ex, retry, instanceId); }
            };
            var unauthorized = Assert.Throws<WebException>(() => reader.Read(url, "revoked"));
            Assert.Contains("after 2 retry", Assert.Throws<ConfigurationInvalidException>(() => handler.HandleTokenExpiredException<string>(unauthorized, retry, instanceId)).Message);
            Assert.Equal(2, retries);
            // A made-up Lead id gives a not-found failure rather than an expired token. The
            // handler must rethrow it as an Exception of exactly that type, whose message carries
            // the response body's NOT_FOUND.
            var missing = Assert.Throws<WebException>(() => reader.Read(url, token, "Lead", "00Q999999999999999"));
            Assert.Contains("NOT_FOUND", Assert.Throws<Exception>(() => handler.HandleTokenExpiredException<string>(missing, () => "", instanceId)).Message);
        }
    }
}
