/*
 * Admin controller that loads a records-service connector's stored settings into a form and saves
 * edited settings after checking them. GetConnectorForm fills a SalesforceModel from the
 * credentials stored for an instance, or opens a blank form with a fresh instance id for a new
 * connector. CreateOrUpdate turns the posted model into a ConnectorCredentials dictionary and runs
 * HasValidFields. It then tries a login through the injected service and saves only if that login
 * succeeds. UseExternalClientApp decides which sign-in fields are stored and checked: an instance
 * URL when it is true, or username, password, token and sandbox flag when it is false.
 */
using System;
using EPiServer.Framework.Localization;
using Microsoft.AspNetCore.Mvc;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Salesforce.Services;
using Episerver.Marketing.Connector.Salesforce.Services.REST;
using Episerver.Marketing.Connector.Salesforce.Services.REST.Models;
using Episerver.Marketing.Connector.Internal;
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Internal
{
    [ValidateAntiForgeryReleaseToken]
    public class SalesforceConnectorController : BaseConnectorFormController
    {
        readonly ISalesforceService _salesforceRestService;

        public SalesforceConnectorController(IMarketingConnectorManager marketingConnectorManager, ISalesforceService salesforceRestService, EPiServer.Framework.Localization.LocalizationService localizationService)
            :base(marketingConnectorManager, localizationService)
        {
            _salesforceRestService = salesforceRestService;
        }

        [HttpGet]
        public override IActionResult GetConnectorForm([FromQuery] Guid connectorId, [FromQuery] Guid instanceId = default(Guid))
        {
            // A new form gets a fresh instance id. The model's ConnectorId is always the constant,
            // and the connectorId from the query is used only for the lookup below.
            var model = new SalesforceModel
            {
                ConnectorId = Constants.SalesforceConnectorId,
                ConnectorInstanceId = Guid.NewGuid()
            };

            // An empty instanceId means a new connector, so no lookup is made and the form opens
            // blank.
            if (instanceId != default(Guid))
            {
                // When nothing is stored for this pair, the model keeps its fresh id and empty
                // fields.
                var connectorCredential = GetConnectorCredentials(connectorId, instanceId);
                if (connectorCredential != null)
                {
                    model.ConnectorInstanceId = connectorCredential.ConnectorInstanceId;
                    model.ConnectorName = connectorCredential.ConnectorName;
                    model.ConsumerKey = connectorCredential.GetStringValue("ConsumerKey");
                    model.ConsumerSecret = connectorCredential.GetStringValue("ConsumerSecret");
                    model.EnableAsyncMode = connectorCredential.GetBoolValue("EnableAsyncMode");
                    // The key is checked first, so stored credentials that lack it open as false
                    // without calling GetBoolValue.
                    model.UseExternalClientApp = connectorCredential.CredentialFields.ContainsKey("UseExternalClientApp") && connectorCredential.GetBoolValue("UseExternalClientApp");
                    model.InstanceUrl = connectorCredential.GetStringValue("InstanceUrl");
                    model.IsSandbox = connectorCredential.GetBoolValue("IsSandbox");
                    model.Password = connectorCredential.GetStringValue("Password");
                    model.Token = connectorCredential.GetStringValue("Token");
                    model.UpdateEntity = connectorCredential.GetBoolValue("UpdateEntity");
                    model.Username = connectorCredential.GetStringValue("Username");
                }
            }

            return View(model);
        }

        /// <summary>
        /// Create/Update a new connector
        /// </summary>
        [HttpPost]
        public ActionResult CreateOrUpdate([FromForm] SalesforceModel model)
        {
            try
            {
                string validationErrors = "";

                // These fields are shared by both sign-in modes. The branch below adds only the
                // chosen mode's keys, so the stored dictionary never holds both sets.
                var credentialFields = new Dictionary<string, object>
                {
                    { "ConsumerKey", model.ConsumerKey },
                    { "ConsumerSecret", model.ConsumerSecret },
                    { "EnableAsyncMode", model.EnableAsyncMode },
                    { "UpdateEntity", model.UpdateEntity },
                    { "UseExternalClientApp", model.UseExternalClientApp }
                };

                if (model.UseExternalClientApp)
                {
                    credentialFields["InstanceUrl"] = model.InstanceUrl;
                }
                else
                {
                    credentialFields["Username"] = model.Username;
                    credentialFields["Password"] = model.Password;
                    credentialFields["Token"] = model.Token;
                    credentialFields["IsSandbox"] = model.IsSandbox;
                }

                var credentials = new ConnectorCredentials
                {
                    ConnectorId = model.ConnectorId,
                    ConnectorInstanceId = model.ConnectorInstanceId,
                    ConnectorName = model.ConnectorName,
                    CredentialFields = credentialFields
                };

                // On false, validationErrors holds whatever message HasValidFields left in it.
                if (HasValidFields(credentials, ref validationErrors))
                {
                    // Because of the && order, credentials are saved only after a login with them
                    // succeeds. A failed login and a failed save both return the same
                    // authentication error.
                    if (TestCredentials(credentials) && _marketingConnectorManager.SaveConnectorCredentials(credentials))
                    {
                        return Ok();
                    }
                    else
                    {
                        return BadRequest(_localizationService.GetString("/episerver/salesforce/admin/errorauthentication"));
                    }
                }

                return BadRequest(validationErrors);
            }
            catch (System.Exception ex)
            {
                // Any exception from building, validating, logging in or saving ends here as a 400
                // with the authentication message, with the exception message also passed to
                // GetString.
                return BadRequest(_localizationService.GetString("/episerver/salesforce/admin/errorauthentication", ex.Message));
            }
        }

        /// <summary>
        /// Returns the login result for the posted, still unsaved credentials; nothing is stored
        /// here.
        /// </summary>
        private bool TestCredentials(ConnectorCredentials credentials)
        {
            return _salesforceRestService.Login(credentials);
        }

        /// <summary>
        /// Returns false at the first missing or invalid field.
        /// </summary>
        private bool HasValidFields(ConnectorCredentials credentials, ref string errorString)
        {
            // Set before any check, so every false result carries this generic message unless
            // IsConnectorNameValid writes another through its ref argument.
            errorString = _localizationService.GetString("/episerver/salesforce/admin/errorauthentication");

            //Connector Name should be given
            if (string.IsNullOrEmpty(credentials.ConnectorName?.Trim()))
            {
                // A name of only spaces, such as "  ", trims to empty and fails here.
                return false;
            }

            //Connector Name must be unique
            if (!IsConnectorNameValid(credentials, ref errorString))
            {
                return false;
            }

            // CreateOrUpdate always adds both keys, so the indexer finds them; a null or
            // whitespace value fails.
            if (string.IsNullOrEmpty(credentials.CredentialFields["ConsumerKey"]?.ToString().Trim()) || string.IsNullOrEmpty(credentials.CredentialFields["ConsumerSecret"]?.ToString().Trim()))
            {
                return false;
            }

            if (credentials.CredentialFields.ContainsKey("UseExternalClientApp") && (bool)credentials.CredentialFields["UseExternalClientApp"])
            {
                // In external-app mode the instance URL check alone decides the result, and the
                // username, password and token checks are skipped. A missing InstanceUrl key is
                // checked as an empty string.
                return Services.REST.SalesforceAuthenticator.IsValidInstanceUrl(credentials.CredentialFields.ContainsKey("InstanceUrl") ? credentials.CredentialFields["InstanceUrl"]?.ToString() : string.Empty);
            }
            else
            {
                // These keys exist only when CreateOrUpdate took its non-external branch, which is
                // the only path that reaches here.
                if (string.IsNullOrEmpty(credentials.CredentialFields["Username"]?.ToString().Trim()) ||
                    string.IsNullOrEmpty(credentials.CredentialFields["Password"]?.ToString().Trim()) ||
                    string.IsNullOrEmpty(credentials.CredentialFields["Token"]?.ToString().Trim()))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Represents the form used to collect authentication information from the admin, authenticate, and save the connector to the site definitions database
    /// </summary>
    public class SalesforceModel : BaseConnectorModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public bool EnableAsyncMode { get; set; }
        /// <summary>
        /// True stores and checks InstanceUrl; false stores and checks Username, Password, Token
        /// and IsSandbox.
        /// </summary>
        public bool UseExternalClientApp { get; set; }
        public string InstanceUrl { get; set; }
        public bool IsSandbox { get; set; }
        public bool UpdateEntity { get; set; }
    }
}
