/*
 * Holds the parts of an object description that are kept: label, API name, capability flags and
 * the list of Field entries.
 */
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST.Models
{
    public class DescribeResponse
    {
        public string Label { get; set; } 
        
        public string Name { get; set; }
        
        public bool Custom { get; set; }
        public bool Queryable { get; set; }
        public bool Retrieveable { get; set; }
        public bool Searchable { get; set; }
        public bool Updateable { get; set; }
        public IEnumerable<Field> Fields { get; set; }
    }
}
