/*
 * Creates or updates one record and waits for the reply. The field dictionary is serialized to
 * JSON and sent with a bearer token: as a plain post to the object's URL for a new record, or as a
 * PATCH on the record's URL when an id is given. The raw reply text is returned, and failures are
 * logged before being rethrown.
 */
using System;
using System.Collections.Generic;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework.Serializers;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    [ServiceConfiguration(typeof(ISalesforceWriter))]
    public class SalesforceWriter : ISalesforceWriter
    {
        /// <summary>
        /// JSON serializer
        /// </summary>
        private readonly IDataSerializer _serializer = new JsonDefaultSerializer();

        /// <summary>
        /// Web request helper for getting web response from the salesforce instance
        /// </summary>
        private readonly IWebClientHelper _webClientHelper;

        public SalesforceWriter(IWebClientHelper webClientHelper)
        {
            _webClientHelper = webClientHelper;
        }

        /// <summary>
        /// Writes the given object to the salesforce.
        /// </summary>
        /// <param name="baseUrl">webservice instance url</param>
        /// <param name="objectName">salesforce object name</param>
        /// <param name="fields">fields of the object to write the object with values</param>
        /// <param name="id">Optional id to update the existing object</param>
        /// <returns>HTTP JSON response as string</returns>
        public string Write(string baseUrl, string oAuthAccessToken, string objectName, Dictionary<string, string> fields, string id = "")
        {
            var response = string.Empty;
            // With objectName Contact and no id, the request goes to baseUrl/sobjects/Contact;
            // with id 001 it goes to baseUrl/sobjects/Contact/001/.
            string resourceUrl = baseUrl + "/sobjects/" + objectName;
            var headers = BuildHeaders(oAuthAccessToken);
            var postData = _serializer.Serialize(fields);

            try
            {
                // A blank or whitespace id selects create, so an id made only of spaces never
                // leads to a PATCH.
                if (string.IsNullOrWhiteSpace(id))
                {
                    response = _webClientHelper.GetResponse(resourceUrl, null, null, headers, postData);
                }
                else
                {
                    // Make a patch request to update the existing object
                    resourceUrl = resourceUrl + "/" + id + "/";
                    response = _webClientHelper.HttpPatch(resourceUrl, null, null, headers, postData);
                }
            }
            catch (Exception exception)
            {
                LogManager.GetLogger(typeof(SalesforceWriter)).Error(exception.Message, exception);
                // A bare throw keeps the original exception and its stack trace after logging, so
                // callers receive the same exception.
                throw;
            }
            return response;
        }

        private Dictionary<string, string> BuildHeaders(string accessToken)
        {
            return new Dictionary<string, string>
            {
                {"Content-Type", "application/json"},
                {"Authorization", "Bearer " + accessToken}
            };
        }
    }
}
