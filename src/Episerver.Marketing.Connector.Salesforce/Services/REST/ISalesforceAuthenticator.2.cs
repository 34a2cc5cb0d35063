/*
 * Contract for getting an OAuth response from a stored instance id or from supplied credentials,
 * and for looking up an instance's stored credentials.
 */
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Salesforce.Services.REST.Models;
using System;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceAuthenticator
    {
        OAuthResponse Authenticate(Guid instanceId, bool ignoreCache = false);

        OAuthResponse Authenticate(ConnectorCredentials credentials, bool ignoreCache = false);

        ConnectorCredentials GetConnectorCredentials(Guid instanceId);
    }
}
