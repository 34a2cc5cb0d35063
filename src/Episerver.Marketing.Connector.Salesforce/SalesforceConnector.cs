using System;
using Episerver.Marketing.Connector.Framework;
using Episerver.Marketing.Connector.Framework.Data;
using Episerver.Marketing.Connector.Salesforce.Services;

namespace Episerver.Marketing.Connector.Salesforce
{
    /// <summary>
    /// The Salesforce marketing connector; the container builds it, and the admin screens test
    /// credentials through it before saving them.
    /// </summary>
    public class SalesforceConnector : IMarketingConnector
    {
        private readonly ISalesforceService _salesforceService;

        public SalesforceConnector(ISalesforceService salesforceService)
        {
            _salesforceService = salesforceService;
        }

        public Guid Id => Constants.SalesforceConnectorId;

        public Guid InstanceId { get; set; }

        public string Name { get; set; } = "Salesforce";

        public bool TestCredentials(ConnectorCredentials credentials)
        {
            return _salesforceService.Login(credentials);
        }
    }
}
