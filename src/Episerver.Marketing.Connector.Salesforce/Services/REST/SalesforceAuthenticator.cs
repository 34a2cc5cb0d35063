/*
 * Obtains OAuth access tokens by posting form-encoded credentials to a token endpoint and
 * deserializing the reply into OAuthResponse. Credentials come either from the connector manager,
 * keyed by instance id, or straight from the caller. A boolean UseExternalClientApp field selects
 * the client credentials grant (key and secret only) over the password grant (key, secret,
 * username, password and security token). GetTokenEndpointUrl picks the endpoint for either grant,
 * and every path turns a non-blank Error in the reply into a ConfigurationInvalidException. Each
 * call makes a fresh request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Framework.Serializers;
using Episerver.Marketing.Connector.Salesforce.Services.REST.Models;
using EPiServer.ServiceLocation;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    [ServiceConfiguration(typeof(ISalesforceAuthenticator))]
    public class SalesforceAuthenticator : ISalesforceAuthenticator
    {
        /// <summary>
        /// Json serializer for serializing deserializing objects
        /// </summary>
        private readonly IDataSerializer _serializer = new JsonDefaultSerializer();

        /// <summary>
        /// Web request helper for getting web request from the salesforce web instance
        /// </summary>
        private readonly IWebClientHelper _webClientHelper;

        /// <summary>
        /// Source of the per-instance credential dictionaries read through Credentials.
        /// </summary>
        private readonly IMarketingConnectorManager _marketingConnectorManager;
        /// <summary>
        /// Names of entries in ConnectorCredentials.CredentialFields. AreCredentialsValid checks
        /// that they are present, and the string and bool getters read values by these names.
        /// </summary>
        internal const string ConsumerKey = "ConsumerKey";
        internal const string ConsumerSecret = "ConsumerSecret";
        internal const string Username = "Username";
        internal const string Password = "Password";
        internal const string Token = "Token";
        internal const string IsSandbox = "IsSandbox";
        internal const string EnableAsyncMode = "EnableAsyncMode";
        internal const string UpdateEntity = "UpdateEntity";
        internal const string UseExternalClientApp = "UseExternalClientApp";
        internal const string InstanceUrl = "InstanceUrl";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="webClientHelper">web client helper</param>
        public SalesforceAuthenticator(IWebClientHelper webClientHelper, IMarketingConnectorManager marketingConnectorManager)
        {
            _webClientHelper = webClientHelper;
            _marketingConnectorManager = marketingConnectorManager;
        }

        #region Public methods

        /// <summary>
        /// Read from the manager again on every access, so each use sees the currently active
        /// credentials for the Salesforce connector, keyed by instance id.
        /// </summary>
        protected Dictionary<Guid, ConnectorCredentials> Credentials => _marketingConnectorManager.GetActiveConnectorCredentials(Constants.SalesforceConnectorId);

        /// <summary>
        /// Looks up and validates the instance's credentials first, so an unknown instance or a
        /// missing field fails before any request is sent.
        /// </summary>
        public virtual OAuthResponse Authenticate(Guid instanceId, bool ignoreCache = false)
        {
            try
            {
                ConnectorCredentials credentials = GetConnectorCredentials(instanceId);

                // ContainsKey is checked first, so credentials saved without the
                // UseExternalClientApp field take the password grant.
                if (credentials.CredentialFields.ContainsKey(UseExternalClientApp)
                    && credentials.GetBoolValue(UseExternalClientApp))
                {
                    return AuthenticateWithClientCredentials(credentials);
                }

                var tokenEndpoint = GetTokenEndpointUrl(credentials);
                // Username and password are URL-encoded before formatting; the consumer key,
                // secret and token go in as stored.
                var postData = BuildResourceOwnerPasswordPostData(credentials.GetStringValue(ConsumerKey),
                    credentials.GetStringValue(ConsumerSecret),
                    HttpUtility.UrlEncode(credentials.GetStringValue(Username)),
                    HttpUtility.UrlEncode(credentials.GetStringValue(Password)),
                    credentials.GetStringValue(Token));

                Dictionary<string, string> headers = new Dictionary<string, string>()
                {
                    { "Content-Type", "application/x-www-form-urlencoded" },
                };
                // Posts the form to the token endpoint and returns the raw reply text, which is
                // then deserialized.
                var response = _webClientHelper.GetResponse(tokenEndpoint, null, null, headers, postData);
                OAuthResponse responseObj = _serializer.Deserialize<OAuthResponse>(response);

                // A reply can deserialize without a token and still carry an error code; that case
                // becomes an exception carrying both error fields.
                if (!string.IsNullOrWhiteSpace(responseObj.Error))
                {
                    throw new ConfigurationInvalidException("Salesforce authentication error: " + responseObj.Error + " - " + responseObj.Error_Description);
                }
                return responseObj;
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped here, including the exception raised just above and
                // any error from lookup, validation or the request. Callers therefore see one
                // exception type whose message carries the inner message.
                throw new ConfigurationInvalidException("Salesforce authentication error: Credentials invalid, " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Same flow as the instance-id overload, but with credentials supplied by the caller, so
        /// no lookup or AreCredentialsValid check runs before the request.
        /// </summary>
        public virtual OAuthResponse Authenticate(ConnectorCredentials credentials, bool ignoreCache = false)
        {
            try
            {
                if (credentials.CredentialFields.ContainsKey(UseExternalClientApp)
                    && credentials.GetBoolValue(UseExternalClientApp))
                {
                    return AuthenticateWithClientCredentials(credentials);
                }

                var tokenEndpoint = GetTokenEndpointUrl(credentials);
                var postData = BuildResourceOwnerPasswordPostData(credentials.GetStringValue(ConsumerKey),
                    credentials.GetStringValue(ConsumerSecret),
                    HttpUtility.UrlEncode(credentials.GetStringValue(Username)),
                    HttpUtility.UrlEncode(credentials.GetStringValue(Password)),
                    credentials.GetStringValue(Token));

                Dictionary<string, string> headers = new Dictionary<string, string>()
                {
                    { "Content-Type", "application/x-www-form-urlencoded" },
                };
                var response = _webClientHelper.GetResponse(tokenEndpoint, null, null, headers, postData);
                OAuthResponse responseObj = _serializer.Deserialize<OAuthResponse>(response);

                if (!string.IsNullOrWhiteSpace(responseObj.Error))
                {
                    throw new ConfigurationInvalidException("Salesforce authentication error: " + responseObj.Error + " - " + responseObj.Error_Description);
                }

                return responseObj;
            }
            catch (Exception ex)
            {
                throw new ConfigurationInvalidException("Salesforce authentication error: Credentials invalid, " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Authenticates using the client credentials grant type (External Client App).
        /// No username, password, or security token are required.
        /// </summary>
        /// <param name="credentials">The connector credentials containing consumer key and secret.</param>
        /// <returns>An <see cref="OAuthResponse"/> containing the access token and instance URL.</returns>
        private OAuthResponse AuthenticateWithClientCredentials(ConnectorCredentials credentials)
        {
            // Has no try block of its own; both Authenticate overloads call it inside theirs, so
            // its exceptions reach callers rewrapped.
            var tokenEndpoint = GetTokenEndpointUrl(credentials);
            var postData = BuildClientCredentialsPostData(
                credentials.GetStringValue(ConsumerKey),
                credentials.GetStringValue(ConsumerSecret));

            Dictionary<string, string> headers = new Dictionary<string, string>()
            {
                { "Content-Type", "application/x-www-form-urlencoded" },
            };
            var response = _webClientHelper.GetResponse(tokenEndpoint, null, null, headers, postData);
            OAuthResponse responseObj = _serializer.Deserialize<OAuthResponse>(response);

            if (!string.IsNullOrWhiteSpace(responseObj.Error))
            {
                throw new ConfigurationInvalidException("Salesforce authentication error: " + responseObj.Error + " - " + responseObj.Error_Description);
            }

            return responseObj;
        }

        /// <summary>
        /// Gets the Salesforce OAuth token endpoint URL based on environment type and external client app setting.
        /// When <see cref="InstanceUrl"/> is configured and the external client app is active,
        /// the token endpoint is constructed from the instance URL.
        /// </summary>
        /// <param name="credentials">The connector credentials.</param>
        /// <returns>The token endpoint URL.</returns>
        private static string GetTokenEndpointUrl(ConnectorCredentials credentials)
        {
            // The instance URL replaces the fixed endpoints only when the client app flag is
            // present and true and InstanceUrl exists and is non-blank. Otherwise IsSandbox alone
            // picks between the test and login hosts.
            if (credentials.CredentialFields.ContainsKey(UseExternalClientApp)
                && credentials.GetBoolValue(UseExternalClientApp)
                && credentials.CredentialFields.ContainsKey(InstanceUrl))
            {
                var instanceUrl = credentials.GetStringValue(InstanceUrl);
                if (!string.IsNullOrWhiteSpace(instanceUrl))
                {
                    // An unusable URL throws instead of falling back, so a mistyped InstanceUrl is
                    // reported rather than quietly sending the request to the login host.
                    if (!IsValidInstanceUrl(instanceUrl))
                    {
                        throw new ConfigurationInvalidException(
                            "Invalid Instance URL: '" + instanceUrl + "'. " +
                            "It must be a valid HTTPS URL (e.g., https://yourdomain.my.salesforce.com).");
                    }
                    // Trailing slashes are trimmed so the path joins with exactly one slash; an
                    // instance URL with or without a final slash yields the same endpoint.
                    return instanceUrl.TrimEnd('/') + "/services/oauth2/token";
                }
            }

            return credentials.GetBoolValue(IsSandbox)
                ? "https://test.salesforce.com/services/oauth2/token"
                : "https://login.salesforce.com/services/oauth2/token";
        }

        /// <summary>
        /// Validates that the instance URL is a well-formed HTTPS URL.
        /// </summary>
        internal static bool IsValidInstanceUrl(string url)
        {
            // All three must hold: the text parses as an absolute URI, the scheme is https, and
            // the host ends in .salesforce.com, ignoring case. A host of just salesforce.com fails
            // because the suffix includes the leading dot, and an http address fails on the
            // scheme.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && uri.Host.EndsWith(".salesforce.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets connector credentials by instance Id.
        /// </summary>
        /// <param name="instanceId">Instance id to get the connector credentials</param>
        /// <returns><see cref="ConnectorCredentials"/>.</returns>
        public ConnectorCredentials GetConnectorCredentials(Guid instanceId)
        {
            // An instance missing from the active credentials fails with the instance id in the
            // message.
            if (!Credentials.ContainsKey(instanceId))
            {
                throw new ConfigurationInvalidException($"Error connecting to the salesforce instance {instanceId}");
            }

            // A second read of Credentials, which fetches the dictionary from the manager again.
            var credential = Credentials[instanceId];
            if (AreCredentialsValid(credential))
            {
                return credential;
            }

            throw new ConfigurationInvalidException("salesforce Credentials not found or some required parameters are missing.");
        }

        private bool AreCredentialsValid(ConnectorCredentials credentials)
        {
            // Null credentials or a null field map count as invalid rather than throwing.
            if (credentials == null || credentials.CredentialFields == null)
            {
                return false;
            }

            // External client app (client credentials grant) only requires consumer key and secret
            if (credentials.CredentialFields.ContainsKey(UseExternalClientApp)
                && credentials.GetBoolValue(UseExternalClientApp))
            {
                // Only key presence is checked here, so fields with empty values still pass.
                return credentials.CredentialFields.ContainsKey(ConsumerKey)
                    && credentials.CredentialFields.ContainsKey(ConsumerSecret);
            }

            // The password grant requires all eight keys, so a configuration missing any one of
            // them is rejected. EnableAsyncMode, UpdateEntity and IsSandbox are among them even
            // though none is sent in the token request.
            return credentials.CredentialFields.ContainsKey(ConsumerKey) &&
                   credentials.CredentialFields.ContainsKey(ConsumerSecret) &&
                   credentials.CredentialFields.ContainsKey(Username) &&
                   credentials.CredentialFields.ContainsKey(Password) &&
                   credentials.CredentialFields.ContainsKey(Token) &&
                   credentials.CredentialFields.ContainsKey(EnableAsyncMode) &&
                   credentials.CredentialFields.ContainsKey(UpdateEntity) &&
                   credentials.CredentialFields.ContainsKey(IsSandbox);
        }
        #endregion

        /// <summary>
        /// Builds the post data for resource owner password credentials grant (legacy connected app).
        /// </summary>
        private static string BuildResourceOwnerPasswordPostData(string consumerKey, string consumerSecret,
            string userName, string password, string securityToken)
        {
            // Placeholders 3 and 4 sit side by side, so the security token is appended to the
            // password with no separator. For example, password p@ss, encoded by the caller as
            // p%40ss, and token T1 give password=p%40ssT1.
            return string.Format("grant_type=password&client_id={0}&client_secret={1}&username={2}&password={3}{4}",
                consumerKey, consumerSecret, userName, password, securityToken);
        }

        /// <summary>
        /// Builds the post data for the client credentials grant type (External Client App).
        /// </summary>
        private static string BuildClientCredentialsPostData(string consumerKey, string consumerSecret)
        {
            // Only the grant type, key and secret are sent, joined as given.
            return "grant_type=client_credentials"
                + "&client_id=" + consumerKey
                + "&client_secret=" + consumerSecret;
        }
    }
}
