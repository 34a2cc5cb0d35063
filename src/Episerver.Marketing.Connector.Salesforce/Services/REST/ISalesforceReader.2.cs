/*
 * Contract for fetching raw Salesforce object data, either one object type or record, or the
 * object list.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceReader
    {
        string Read(string baseUrl, string oAuthAccessToken, string objectName, string id = null);
        string Read(string baseUrl, string oAuthAccessToken);
    }
}
