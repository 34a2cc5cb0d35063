/*
 * Creates or updates a Salesforce record synchronously: it sends the field map as JSON with a
 * bearer token and returns the raw response text.
 */
using EPiServer.Logging;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework.Serializers;
using System;
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public class SalesforceWriter : ISalesforceWriter
    {
        private readonly IDataSerializer _serializer = new JsonDefaultSerializer();
        private readonly IWebClientHelper _webClientHelper;

        public SalesforceWriter(IWebClientHelper webClientHelper)
        {
            _webClientHelper = webClientHelper;
        }

        /// <summary>
        /// A blank id creates a record, sending the body to /sobjects/{objectName} through
        /// GetResponse. Any other id updates with PATCH; for example, Contact with id 003X goes to
        /// .../sobjects/Contact/003X/.
        /// </summary>
        public string Write(string baseUrl, string oAuthAccessToken, string objectName, Dictionary<string, string> fields, string id = "")
        {
            var result = string.Empty;
            var url = baseUrl + "/sobjects/" + objectName;
            var headers = BuildHeaders(oAuthAccessToken);
            var fieldsJson = _serializer.Serialize(fields);

            try
            {
                if (string.IsNullOrWhiteSpace(id))
                {
                    result = _webClientHelper.GetResponse(url, null, null, headers, fieldsJson);
                }
                else
                {
                    url = url + "/" + id + "/";
                    result = _webClientHelper.HttpPatch(url, null, null, headers, fieldsJson);
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(typeof(SalesforceWriter)).Error(ex.Message, ex);
                // Logged, then rethrown with throw;, so the caller still sees the original
                // exception and its stack trace.
                throw;
            }

            return result;
        }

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
