/*
 * Form model for the Salesforce connector; the controller copies each property to and from the
 * CredentialFields entry with the same name.
 */
using Episerver.Marketing.Connector.Framework.Data;

namespace Episerver.Marketing.Connector.Salesforce.Internal
{
    public class SalesforceModel : BaseConnectorModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public bool EnableAsyncMode { get; set; }
        public bool IsSandbox { get; set; }
        public bool UpdateEntity { get; set; }
    }
}
