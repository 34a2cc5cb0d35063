/*
 * One field of an object: its label, API name, whether it is custom, and whether records may set
 * it on create or update.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST.Models
{
    public class Field
    {
        // We only need the following json keys

        public string Label { get; set; }

        public string Name { get; set; }

        public bool Custom { get; set; }

        public bool Creatable { get; set; }

        public bool Updateable { get; set; }
    }
}
