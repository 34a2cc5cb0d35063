/*
 * Declares the login check SalesforceConnector calls to test credentials.
 */
using Episerver.Marketing.Connector.Framework.Data;

namespace Episerver.Marketing.Connector.Salesforce.Services
{
    public interface ISalesforceService
    {
        bool Login(ConnectorCredentials credentials);
    }
}
