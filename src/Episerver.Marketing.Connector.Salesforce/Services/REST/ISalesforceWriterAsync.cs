/*
 * Write contract with no id and no return value, taking the same inputs.
 */
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ISalesforceWriterAsync
    {
        void Write(string baseUrl, string oAuthAccessToken, string objectName, Dictionary<string, string> fields);
    }
}
