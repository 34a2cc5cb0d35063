/*
 * One entry in the object list: an object's label and API name, plus flags for whether it can be
 * created, queried, retrieved, searched, updated or activated.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST.Models
{
    public class SObject
    {
        public string Label { get; set; }

        public string Name { get; set; }

        public bool Activateable { get; set; }

        public bool Creatable { get; set; }

        public bool Custom { get; set; }

        public bool Queryable { get; set; }

        public bool Retrieveable { get; set; }

        public bool Searchable { get; set; }

        public bool Updateable { get; set; }
    }
}
