/*
 * Contract that returns the latest API version string for an instance URL.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceVersions
    {
        string GetLatestAPIVersion(string instanceUrl);
    }
}
