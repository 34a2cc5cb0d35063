/*
 * Finds the newest API version an instance offers. It requests the version list under
 * /services/data/ without headers, deserializes it into VersionInfo entries, and returns the
 * Version string that is numerically highest.
 */
using System.Collections.Generic;
using System.Linq;
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework.Serializers;
using Episerver.Marketing.Connector.Salesforce.Services.REST.Models;
using EPiServer.ServiceLocation;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    [ServiceConfiguration(typeof(ISalesforceVersions))]
    public class SalesforceVersions : ISalesforceVersions
    {
        /// <summary>
        /// Web request helper for getting web response from the salesforce instance
        /// </summary>
        private readonly IWebClientHelper _webClientHelper;

        /// <summary>
        /// Data Serializer
        /// </summary>
        private readonly IDataSerializer _serializer = new JsonDefaultSerializer();

        public SalesforceVersions(IWebClientHelper webClientHelper)
        {
            _webClientHelper = webClientHelper;
        }

        /// <summary>
        /// Gets the latest API version.
        /// </summary>
        /// <param name="instanceUrl">Webservice instance URL.</param>
        public virtual string GetLatestAPIVersion(string instanceUrl)
        {
            string resourceUrl = instanceUrl + "/services/data/";

            // No headers are passed, so this call sends no access token.
            var response = _webClientHelper.GetResponse(resourceUrl, null, null, null, null);

            var allVersions = _serializer.Deserialize<List<VersionInfo>>(response);

            // A reply that deserializes to null is reported as a configuration problem naming the
            // instance URL.
            if (allVersions == null)
            {
                throw new ConfigurationInvalidException("Salesforce: Unable to retrieve API version for instance url: " + instanceUrl);
            }

            // Versions are compared as decimals rather than strings, so 60.0 ranks above 9.0. The
            // invariant culture keeps the dot as the decimal separator whatever the server
            // culture. A non-numeric Version makes decimal.Parse throw FormatException.
            var latestStableAPIVersion = allVersions
                .OrderByDescending(v => decimal.Parse(v.Version, System.Globalization.CultureInfo.InvariantCulture))
                .FirstOrDefault();

            return latestStableAPIVersion.Version;
        }
    }
}
