/*
 * Serves the Salesforce connector's admin form and saves its settings. The GET action builds a
 * SalesforceModel and fills it from stored credentials when an existing instance id is given. The
 * POST action turns the posted model into a ConnectorCredentials bag and checks the required
 * fields and the name. It then tries a live login through the injected Salesforce service, and
 * only after that saves through the connector manager from the base controller. Every failure path
 * answers BadRequest with a localized message, and the field keys written on save are the same
 * ones read back on the GET path.
 */
using EPiServer.Framework.Localization;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Internal;
using Episerver.Marketing.Connector.Salesforce.Services;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Internal
{
    [ValidateAntiForgeryReleaseToken]
    public class SalesforceConnectorController : BaseConnectorFormController
    {
        private readonly ISalesforceService _salesforceRestService;        

        public SalesforceConnectorController(IMarketingConnectorManager marketingConnectorManager,
                                             ISalesforceService salesforceRestService,
                                             LocalizationService localizationService) : 
                                             base(marketingConnectorManager, localizationService)
        {
            _salesforceRestService = salesforceRestService;            
        }

        [HttpGet]
        public override IActionResult GetConnectorForm([FromQuery] Guid connectorId, [FromQuery]Guid instanceId = new Guid())
        {
            SalesforceModel model = new SalesforceModel()
            {
                ConnectorId = Constants.SalesforceConnectorId,
                ConnectorInstanceId = Guid.NewGuid()
            };

            if (instanceId != Guid.Empty)
            {
                ConnectorCredentials credentialsData = GetConnectorCredentials(connectorId, instanceId);
                // If no stored credentials come back, the form stays blank but keeps the instance
                // id generated above.
                if (credentialsData != null)
                {
                    model.ConnectorInstanceId = credentialsData.ConnectorInstanceId;
                    model.ConnectorName = credentialsData.ConnectorName;
                    model.ConsumerKey = credentialsData.GetStringValue("ConsumerKey");
                    model.ConsumerSecret = credentialsData.GetStringValue("ConsumerSecret");
                    model.EnableAsyncMode = credentialsData.GetBoolValue("EnableAsyncMode");
                    model.IsSandbox = credentialsData.GetBoolValue("IsSandbox");
                    model.Password = credentialsData.GetStringValue("Password");
                    model.Token = credentialsData.GetStringValue("Token");
                    model.UpdateEntity = credentialsData.GetBoolValue("UpdateEntity");
                    model.Username = credentialsData.GetStringValue("Username");
                }
            }
            return View(model);
        }

        [HttpPost]
        public ActionResult CreateOrUpdate([FromForm]SalesforceModel model)
        {
            try
            {
                string errorString = "";
                var credentialsData = new ConnectorCredentials
                {
                    ConnectorId = model.ConnectorId,
                    ConnectorInstanceId = model.ConnectorInstanceId,
                    ConnectorName = model.ConnectorName,
                    CredentialFields = new Dictionary<string, object>
                    {
                        { "Username", model.Username },
                        { "Password", model.Password },
                        { "Token", model.Token },
                        { "ConsumerKey", model.ConsumerKey },
                        { "ConsumerSecret", model.ConsumerSecret },
                        { "IsSandbox", model.IsSandbox },
                        { "UpdateEntity", model.UpdateEntity },
                        { "EnableAsyncMode", model.EnableAsyncMode }
                    }
                };

                if (HasValidFields(credentialsData, ref errorString))
                {
                    // Login runs first, and because of && the save is skipped when login returns
                    // false. A login that throws goes to the catch below instead.
                    if (TestCredentials(credentialsData) && _marketingConnectorManager.SaveConnectorCredentials(credentialsData))
                    {
                        return Ok();
                    }

                    return BadRequest(_localizationService.GetString("/episerver/salesforce/admin/errorauthentication"));
                }
                else
                {
                    return BadRequest(errorString);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here as a BadRequest rather than propagating, including one
                // thrown during login or by validation.
                return BadRequest(_localizationService.GetString("/episerver/salesforce/admin/errorauthentication", ex.Message));
            }
        }

        private bool TestCredentials(ConnectorCredentials credentials)
        {
            return _salesforceRestService.Login(credentials);
        }

        /// <summary>
        /// Returns false when the connector name or any of Username, Password, Token, ConsumerKey
        /// or ConsumerSecret is null, empty or whitespace; IsConnectorNameValid runs only once
        /// those all pass. errorString is preset to the generic authentication message, so each
        /// required-field failure reports that message; IsConnectorNameValid gets it by ref and so
        /// can replace it.
        /// </summary>
        private bool HasValidFields(ConnectorCredentials credentials, ref string errorString)
        {
            errorString = _localizationService.GetString("/episerver/salesforce/admin/errorauthentication");
            // A value such as "  " trims to "" and fails. A null field value becomes null through
            // ?. and fails too, while a null ConnectorName makes Trim throw.
            if (string.IsNullOrEmpty(credentials.ConnectorName.Trim()) || 
                string.IsNullOrEmpty(credentials.CredentialFields["Username"]?.ToString().Trim()) ||
                string.IsNullOrEmpty(credentials.CredentialFields["Password"]?.ToString().Trim()) ||
                string.IsNullOrEmpty(credentials.CredentialFields["Token"]?.ToString().Trim())      ||
                string.IsNullOrEmpty(credentials.CredentialFields["ConsumerKey"]?.ToString().Trim())  ||
                string.IsNullOrEmpty(credentials.CredentialFields["ConsumerSecret"]?.ToString().Trim()) ||
                (!IsConnectorNameValid(credentials, ref errorString)))
            {
                return false;
            }

            return true;
        }

    }
}
