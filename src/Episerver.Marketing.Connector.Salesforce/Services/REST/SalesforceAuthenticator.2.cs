/*
 * Gets a Salesforce OAuth access token with the username-password grant. Stored credentials are
 * looked up per instance id in the connector manager's active Salesforce credentials and must hold
 * all eight expected keys. Either Authenticate overload then picks the sandbox or production token
 * endpoint, builds a form-encoded body and parses the JSON reply into an OAuthResponse. An error
 * in the reply raises ConfigurationInvalidException, and so does an unknown or incomplete
 * instance.
 */
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework.Serializers;
using Episerver.Marketing.Connector.Salesforce.Services.REST.Models;
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Web;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public class SalesforceAuthenticator : ISalesforceAuthenticator
    {
        private readonly IDataSerializer _serializer = new JsonDefaultSerializer();
        private readonly IWebClientHelper _webClientHelper;
        private readonly IMarketingConnectorManager _marketingConnectorManager;

        /// <summary>
        /// Keys into CredentialFields; they must match the keys the connector controller writes
        /// when it saves the form.
        /// </summary>
        internal const string ConsumerKey = "ConsumerKey";
        internal const string ConsumerSecret = "ConsumerSecret";
        internal const string Username = "Username";
        internal const string Password = "Password";
        internal const string Token = "Token";
        internal const string IsSandbox = "IsSandbox";
        internal const string EnableAsyncMode = "EnableAsyncMode";
        internal const string UpdateEntity = "UpdateEntity";

        public SalesforceAuthenticator(IWebClientHelper webClientHelper, IMarketingConnectorManager marketingConnectorManager)
        {
            _webClientHelper = webClientHelper;
            _marketingConnectorManager = marketingConnectorManager;
        }

        /// <summary>
        /// Each access calls the connector manager again; this class keeps no copy.
        /// </summary>
        protected Dictionary<Guid, ConnectorCredentials> Credentials
        {
            get { return _marketingConnectorManager.GetActiveConnectorCredentials(Constants.SalesforceConnectorId); }
        }

        /// <summary>
        /// Resolves and checks the stored credentials for instanceId first, so an unknown or
        /// incomplete instance throws before any request is made. ignoreCache is not read.
        /// </summary>
        public virtual OAuthResponse Authenticate(Guid instanceId, bool ignoreCache = false)
        {
            var credentials = GetConnectorCredentials(instanceId);
            // Only a sandbox flag that reads as true selects the test endpoint; anything else goes
            // to production.
            var url = credentials.GetBoolValue(IsSandbox) == true ? "https://test.salesforce.com/services/oauth2/token" : "https://login.salesforce.com/services/oauth2/token";

            // Username and password are URL-encoded here; the consumer key, secret and token go
            // into the body as they are.
            string postData = BuildPostData(credentials.GetStringValue(ConsumerKey), credentials.GetStringValue(ConsumerSecret),
                                            HttpUtility.UrlEncode(credentials.GetStringValue(Username)), HttpUtility.UrlEncode(credentials.GetStringValue(Password)),
                                            credentials.GetStringValue(Token));

            var headers = new Dictionary<string, string>()
            {
                {"Content-Type", "application/x-www-form-urlencoded"},
            };

            var rslt = _webClientHelper.GetResponse(url, null, null, headers, postData);
            var authenticatedInfo = _serializer.Deserialize<OAuthResponse>(rslt);
            // An error in the reply becomes an exception that combines the error and its
            // description; a reply without one is returned unchecked.
            if (!string.IsNullOrWhiteSpace(authenticatedInfo.Error))
            {
                throw new ConfigurationInvalidException($"Salesforce authentication error: {authenticatedInfo.Error} - {authenticatedInfo.Error_Description}");
            }

            return authenticatedInfo;
        }

        /// <summary>
        /// Authenticates a session with a salesforce instance using the supplied credentials
        /// </summary>
        /// <param name="credentials">The Salesforce credentials to use when authenticating the session</param>
        /// <param name="ignoreCache">Not used</param>
        /// <returns>An information class containing access token information Salesforce should return upon successful authentication</returns>
        public virtual OAuthResponse Authenticate(ConnectorCredentials credentials, bool ignoreCache = false)
        {
            // Sends the same request as the instance-id overload, but with caller-supplied
            // credentials and no AreCredentialsValid check. What happens when a key is missing
            // depends on GetStringValue and GetBoolValue.
            var url = credentials.GetBoolValue(IsSandbox) == true ? "https://test.salesforce.com/services/oauth2/token" : "https://login.salesforce.com/services/oauth2/token";
            string postData = BuildPostData(credentials.GetStringValue(ConsumerKey), credentials.GetStringValue(ConsumerSecret),
                                            HttpUtility.UrlEncode(credentials.GetStringValue(Username)), HttpUtility.UrlEncode(credentials.GetStringValue(Password)),
                                            credentials.GetStringValue(Token));

            var headers = new Dictionary<string, string>();
            headers.Add("Content-Type", "application/x-www-form-urlencoded");

            var rslt = _webClientHelper.GetResponse(url, null, null, headers, postData);
            var authenticatedInfo = _serializer.Deserialize<OAuthResponse>(rslt);
            if (!string.IsNullOrWhiteSpace(authenticatedInfo.Error))
            {
                throw new ConfigurationInvalidException($"Salesforce authentication error: {authenticatedInfo.Error} - {authenticatedInfo.Error_Description}");
            }
            return authenticatedInfo;
        }

        /// <summary>
        /// Throws when the instance id is not among the active credentials, or when its entry is
        /// null or lacks a required key; otherwise it returns the stored object itself.
        /// </summary>
        public ConnectorCredentials GetConnectorCredentials(Guid instanceId)
        {
            // Credentials is read twice here, so the manager is asked twice.
            if (!Credentials.ContainsKey(instanceId))
            {
                throw new ConfigurationInvalidException($"Error connecting to the salesforce instance {instanceId}");
            }

            var credentials = Credentials[instanceId];

            if (AreCredentialsValid(credentials))
            {
                return credentials;
            }

            throw new ConfigurationInvalidException("salesforce Credentials not found or some required parameters are missing.");
        }

        /// <summary>
        /// Checks only that all eight keys are present; their values are not inspected, so a key
        /// holding null or an empty string still passes.
        /// </summary>
        private bool AreCredentialsValid(ConnectorCredentials credentials)
        {
            return credentials != null &&
                   credentials.CredentialFields != null &&
                   credentials.CredentialFields.ContainsKey(ConsumerKey) &&
                   credentials.CredentialFields.ContainsKey(ConsumerSecret) &&
                   credentials.CredentialFields.ContainsKey(Username) &&
                   credentials.CredentialFields.ContainsKey(Password) &&
                   credentials.CredentialFields.ContainsKey(Token) &&
                   credentials.CredentialFields.ContainsKey(EnableAsyncMode) &&
                   credentials.CredentialFields.ContainsKey(UpdateEntity) &&
                   credentials.CredentialFields.ContainsKey(IsSandbox);
        }

        private string BuildPostData(string consumerKey, string consumerSecret, string userName, string password, string securityToken)
        {
            // The security token is appended directly to the password. For example, password
            // "p@ss" and token "T1" give password=p%40ssT1, because only the password part was
            // URL-encoded.
            return $"grant_type=password&client_id={consumerKey}&client_secret={consumerSecret}&username={userName}&password={password}{securityToken}";
        }
    }
}
