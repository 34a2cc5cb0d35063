/*
 * Creates a record without waiting for the outcome. Write builds the URL and headers on the
 * caller's thread, then queues a background work item that serializes the fields and starts the
 * upload. Nothing is returned, so the caller never sees the new record's id or any failure. Errors
 * inside the work item are logged and rethrown to the scheduler.
 */
using System;
using System.Collections.Generic;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework.Serializers;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    [ServiceConfiguration(typeof(ISalesforceWriterAsync))]
    public class SalesforceWriterAsync : ISalesforceWriterAsync
    {
        /// <summary>
        /// Web request helper for getting web response from the salesforce instance
        /// </summary>
        private readonly IWebClientHelper _webClientHelper;

        /// <summary>
        /// JSON serializer
        /// </summary>
        private readonly IDataSerializer _serializer = new JsonDefaultSerializer();
        /// <summary>
        /// Runs the queued upload outside the calling request.
        /// </summary>
        private readonly ITaskScheduler _taskScheduler;

        public SalesforceWriterAsync(IWebClientHelper webClientHelper, ITaskScheduler taskScheduler)
        {
            _webClientHelper = webClientHelper;
            _taskScheduler = taskScheduler;
        }

        /// <summary>
        /// Writes the given object to the salesforce.
        /// </summary>
        /// <param name="baseUrl">webservice instance url</param>
        /// <param name="oAuthAccessToken">OAuth access token to authenticate the request</param>
        /// <param name="objectName">salesforce object name</param>
        /// <param name="fields">fields of the object to write the object with values</param>
        public void Write(string baseUrl, string oAuthAccessToken, string objectName, Dictionary<string, string> fields)
        {
            // This URL ends in a slash and takes no id, so this writer can only create records.
            string Url = baseUrl + "/sobjects/" + objectName + "/";
            var headers = BuildHeaders(oAuthAccessToken);

            // We don't want to hold up the system, so throw this onto a background thread and let it finish without waiting for a response
            _taskScheduler.QueueBackgroundWorkItem(clt =>
            {
                try
                {
                    // fields is serialized when the work item runs, not when Write is called. The
                    // caller must leave the dictionary unchanged afterwards, or the body sent may
                    // differ.
                    _webClientHelper.UploadStringAsync(Url, null, null, headers, _serializer.Serialize(fields));
                }
                catch (Exception exception)
                {
                    LogManager.GetLogger(typeof(SalesforceWriterAsync)).Error(exception.Message, exception);
                    throw;
                }
            });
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
