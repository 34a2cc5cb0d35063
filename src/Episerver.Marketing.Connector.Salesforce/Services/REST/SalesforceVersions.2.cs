/*
 * Finds the newest REST API version an instance offers by fetching its version list and picking
 * the highest numeric version.
 */
using Episerver.Marketing.Common.Exceptions;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework.Serializers;
using Episerver.Marketing.Connector.Salesforce.Services.REST.Models;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public class SalesforceVersions : ISalesforceVersions
    {
        private readonly IWebClientHelper _webClientHelper;
        private readonly IDataSerializer _serializer = new JsonDefaultSerializer();

        public SalesforceVersions(IWebClientHelper webClientHelper)
        {
            _webClientHelper = webClientHelper;
        }

        public virtual string GetLatestAPIVersion(string instanceUrl)
        {
            var url = instanceUrl + "/services/data/";
            // No headers or token are sent; the version list is requested without authentication.
            var response = _webClientHelper.GetResponse(url, null, null, null, null);
            var allVersions = _serializer.Deserialize<List<VersionInfo>>(response);

            if (allVersions == null)
            {
                throw new ConfigurationInvalidException("Salesforce: Unable to retrieve API version for instance url: " + instanceUrl);
            }

            // Versions are compared as decimals under the invariant culture, so "10.0" ranks above
            // "9.0", which a string sort would not do. A null list throws above, and an empty list
            // leaves FirstOrDefault null, so reading Version throws.
            return allVersions.OrderByDescending(v => decimal.Parse(v.Version, CultureInfo.InvariantCulture)).FirstOrDefault().Version;
        }
    }
}
