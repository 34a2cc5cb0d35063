/*
 * Queues the creation of a Salesforce record as background work, so Write returns once the item is
 * queued and never reports the outcome.
 */
using EPiServer.Logging;
using Episerver.Marketing.Common.Helpers;
using Episerver.Marketing.Connector.Framework.Serializers;
using System;
using System.Collections.Generic;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public class SalesforceWriterAsync : ISalesforceWriterAsync
    {
        private readonly IWebClientHelper _webClientHelper;
        private readonly IDataSerializer _serializer = new JsonDefaultSerializer();
        private readonly ITaskScheduler _taskScheduler;

        public SalesforceWriterAsync(IWebClientHelper webClientHelper, ITaskScheduler taskScheduler)
        {
            _webClientHelper = webClientHelper;
            _taskScheduler = taskScheduler;
        }

        public void Write(string baseUrl, string oAuthAccessToken, string objectName, Dictionary<string, string> fields)
        {
            // The URL and headers are built on the calling thread, but the field map is serialized
            // only when the work item runs, so changes made to it before then are included.
            var url = baseUrl + "/sobjects/" + objectName + "/";
            var headers = BuildHeaders(oAuthAccessToken);

            _taskScheduler.QueueBackgroundWorkItem(clt =>
            {
                // Exceptions are logged and rethrown inside the work item, not to the caller of
                // Write, and the cancellation token is not consulted.
                try
                {
                    _webClientHelper.UploadStringAsync(url, null, null, headers, _serializer.Serialize(fields));
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(typeof(SalesforceWriterAsync)).Error(ex.Message, ex);
                    throw;
                }
            });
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
