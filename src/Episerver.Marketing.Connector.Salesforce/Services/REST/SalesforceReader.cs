/*
 * Builds REST resource URLs under a base URL and fetches them with a bearer token, returning the
 * raw JSON text. One overload lists all objects. The other returns an object's description or,
 * when an id is given, one record of that object. Both share GetResponse and BuildHeaders and send
 * no request body.
 */
using System.Collections.Generic;
using Episerver.Marketing.Common.Helpers;
using EPiServer.ServiceLocation;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    [ServiceConfiguration(typeof(ISalesforceReader))]
    public class SalesforceReader : ISalesforceReader
    {
        /// <summary>
        /// Web request helper for getting web response from the salesforce instance
        /// </summary>
        private readonly IWebClientHelper _webClientHelper;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="webClientHelper">web request helper</param>
        public SalesforceReader(IWebClientHelper webClientHelper)
        {
            _webClientHelper = webClientHelper;
        }

        /// <summary>
        /// Gets the object description using object name.
        /// </summary>
        /// <param name="baseUrl">webservice instance url</param>
        /// <param name="oAuthAccessToken">OAuth access token to authenticate the request</param>
        /// <param name="objectName">salesforce object name</param>
        /// <param name="id">Optional id of the object to get the object description</param>
        /// <returns>HTTP JSON response as string</returns>
        public string Read(string baseUrl, string oAuthAccessToken, string objectName, string id = "")
        {
            string getResourceDescriptionUrl;

            // baseUrl is concatenated as given, with no slash normalisation.
            string resourceUrl = baseUrl + "/sobjects/" + objectName;
            // A blank or whitespace id means describe. With objectName Contact the path becomes
            // baseUrl/sobjects/Contact/describe/; with id 001 it becomes
            // baseUrl/sobjects/Contact/001/.
            if (string.IsNullOrWhiteSpace(id))
            {
                getResourceDescriptionUrl = resourceUrl + "/describe/";
            }
            else
            {
                getResourceDescriptionUrl = resourceUrl + "/" + id + "/";
            }

            return GetResponse(getResourceDescriptionUrl, oAuthAccessToken);
        }

        /// <summary>
        /// Gets the sobjects
        /// </summary>
        /// <param name="baseUrl">webservice instance url</param>
        /// <param name="oAuthAccessToken">OAuth access token to authenticate the request</param>
        /// <returns>HTTP JSON response as string</returns>
        public string Read(string baseUrl, string oAuthAccessToken)
        {
            string resourceUrl = baseUrl + "/sobjects/";
            return GetResponse(resourceUrl, oAuthAccessToken);
        }

        private string GetResponse(string url, string oAuthAccessToken)
        {
            // A null body is passed, so the request carries only the URL and the two headers.
            return _webClientHelper.GetResponse(url, null, null, BuildHeaders(oAuthAccessToken), null);
        }

        private Dictionary<string, string> BuildHeaders(string accessToken)
        {
            // A new dictionary on each call, holding the JSON content type and a Bearer
            // authorization built from the access token.
            return new Dictionary<string, string>
            {
                {"Content-Type", "application/json"},
                {"Authorization", "Bearer " + accessToken}
            };
        }
    }
}
