/*
 * Token endpoint reply; the underscored names mirror the reply's JSON keys. The authenticator
 * throws whenever Error holds text.
 */
namespace Episerver.Marketing.Connector.Salesforce.Services.REST.Models
{
    public class OAuthResponse
    {
        public string Id { get; set; }

        public string Access_Token { get; set; }

        public string Instance_Url { get; set; }

        public string Issued_At { get; set; }

        public string Signature { get; set; }

        public string Error { get; set; }

        public string Error_Description { get; set; }
    }
}
