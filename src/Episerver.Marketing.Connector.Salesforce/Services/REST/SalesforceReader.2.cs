using Episerver.Marketing.Common.Helpers;
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    /// <summary>
    /// Requests sObject resources with a bearer token and returns the raw response body.
    /// </summary>
    public class SalesforceReader : ISalesforceReader
    {
        private readonly IWebClientHelper _webClientHelper;
        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="webClientHelper"></param>
        public SalesforceReader(IWebClientHelper webClientHelper)
        {
           _webClientHelper = webClientHelper;
        }

        /// <summary>
        /// Reads an object from Salesforce
        /// </summary>
        /// <param name="baseUrl">the Salesforce base url</param>
        /// <param name="oAuthAccessToken">The authentication token to use</param>
        /// <param name="objectName">The object name to use i.e. Account</param>
        /// <param name="id">The object id to retrieve (optional)</param>
        /// <returns></returns>
        public string Read(string baseUrl, string oAuthAccessToken, string objectName, string id = "")
        {
            string listUrl = baseUrl + "/sobjects/" + objectName;
            // A null or whitespace id selects the describe resource, e.g.
            // base/sobjects/Account/describe/. Any other id selects that record, e.g.
            // base/sobjects/Account/abc/.
            string describeUrl = string.IsNullOrWhiteSpace(id) ? (listUrl + "/describe/") : (listUrl + "/" + id + "/");
            return GetResponse(describeUrl, oAuthAccessToken);
        }

        /// <summary>
        /// reads a list of objects from Salesforce
        /// </summary>
        /// <param name="baseUrl">the Salesforce base url</param>
        /// <param name="oAuthAccessToken">The authentication token to use</param>
        /// <returns></returns>
        public string Read(string baseUrl, string oAuthAccessToken)
        {
            // Lists every sObject at baseUrl.
            string describeUrl = baseUrl + "/sobjects/";
            return GetResponse(describeUrl, oAuthAccessToken);
        }

        private string GetResponse(string url, string oAuthAccessToken)
        {
            return _webClientHelper.GetResponse(url, null, null, BuildHeaders(oAuthAccessToken), null);
        }

        /// <summary>
        /// Every request carries the token as a Bearer authorization header.
        /// </summary>
        private Dictionary<string, string> BuildHeaders(string accessToken)
        {
            return new Dictionary<string, string>()
            {
                {"Content-Type", "application/json"},
                {"Authorization", "Bearer " + accessToken},
            };
        }
    }
}
