/*
 * Holds the result of creating a record: the new record's Id, a success flag and any error
 * messages.
 */
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST.Models
{
    public class CreateRecordResponse
    {
        public string Id { get; set; }
        public bool Success { get; set; }
        public IEnumerable<string> Errors { get; set; }
    }
}
