/*
 * Contract for writing string fields to a named object with an access token, optionally for an id.
 */
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceWriter
    {
        string Write(string baseUrl, string oAuthAccessToken, string objectName, Dictionary<string, string> fields, string id = null);
    }
}
