/*
 * Contract for reading from a base URL with an access token, optionally for a named object and id.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceReader
    {
        string Read(string baseUrl, string oAuthAccessToken);
        string Read(string baseUrl, string oAuthAccessToken, string objectName, string id = null);
    }
}
