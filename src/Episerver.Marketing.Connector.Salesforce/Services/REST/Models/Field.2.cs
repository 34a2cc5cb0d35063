/*
 * One field of a described object: its label, API name, custom flag and whether it can be created
 * or updated.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST.Models
{
    public class Field
    {
        public string Label { get; set; }

        public string Name { get; set; }

        public bool Custom { get; set; }

        public bool Creatable { get; set; }

        public bool Updateable { get; set; }
    }
}
