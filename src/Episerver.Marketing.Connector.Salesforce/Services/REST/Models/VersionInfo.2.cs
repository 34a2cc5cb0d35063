/*
 * One API version entry; SalesforceVersions parses Version as a decimal.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST.Models
{
    public class VersionInfo
    {
        public string Label { get; set; }

        public string Url { get; set; }

        public string Version { get; set; }
    }
}
