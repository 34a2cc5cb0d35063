/*
 * Contract for getting an OAuthResponse from either a stored instance id or supplied credentials,
 * where ignoreCache asks for a fresh result; also looks up stored credentials.
 */
using System;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Salesforce.Services.REST.Models;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceAuthenticator
    {
        OAuthResponse Authenticate(Guid instanceId, bool ignoreCache = false);
        OAuthResponse Authenticate(ConnectorCredentials credentials, bool ignoreCache = false);

        ConnectorCredentials GetConnectorCredentials(Guid instanceId);

    }
}
