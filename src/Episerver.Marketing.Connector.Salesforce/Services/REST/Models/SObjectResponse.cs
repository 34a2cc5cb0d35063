/*
 * Wraps the object list reply: its encoding, the maximum batch size and the SObject entries.
 */
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST.Models
{
    public class SObjectResponse
    {
        public string Encoding { get; set; }
        public int MaxBatchSize { get; set; }
        public IEnumerable<SObject> SObjects { get; set; }
    }
}
