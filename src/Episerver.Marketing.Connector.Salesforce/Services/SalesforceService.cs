using EPiServer.ServiceLocation;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Salesforce.Services.REST;

namespace Episerver.Marketing.Connector.Salesforce.Services
{
    [ServiceConfiguration(typeof(ISalesforceService))]
    public class SalesforceService : ISalesforceService
    {
        private readonly ISalesforceAuthenticator _authenticator;

        public SalesforceService(ISalesforceAuthenticator authenticator)
        {
            _authenticator = authenticator;
        }

        /// <summary>
        /// True when the credentials get an access token; the authenticator's exception passes
        /// through, so the caller can show its cause.
        /// </summary>
        public bool Login(ConnectorCredentials credentials)
        {
            var response = _authenticator.Authenticate(credentials);
            return response != null && !string.IsNullOrEmpty(response.Access_Token);
        }
    }
}
