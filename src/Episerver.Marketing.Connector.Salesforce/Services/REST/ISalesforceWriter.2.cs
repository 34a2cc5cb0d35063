/*
 * Contract for a synchronous record write that returns the raw response; an id is optional.
 */
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceWriter
    {
        string Write(string baseUrl, string oAuthAccessToken, string objectName, Dictionary<string, string> fields, string id = null);
    }
}
