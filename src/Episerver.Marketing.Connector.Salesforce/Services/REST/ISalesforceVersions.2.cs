/*
 * Contract for finding the newest API version an instance URL offers.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceVersions
    {
        string GetLatestAPIVersion(string instanceUrl);
    }
}
