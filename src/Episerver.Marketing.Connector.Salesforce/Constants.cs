using System;

namespace Episerver.Marketing.Connector.Salesforce
{
    public static class Constants
    {
        /// <summary>
        /// Identifies this connector among the marketing connectors; every instance's credentials are
        /// stored under it.
        /// </summary>
        public static readonly Guid SalesforceConnectorId = new Guid("5b3b5a5e-8f1e-4c39-9f3a-2f2c6a9d5e41");
    }
}
