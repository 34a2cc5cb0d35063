/*
 * Contract for a record write that returns nothing to the caller.
 */
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceWriterAsync
    {
        void Write(string baseUrl, string oAuthAccessToken, string objectName, Dictionary<string, string> fields);
    }
}
