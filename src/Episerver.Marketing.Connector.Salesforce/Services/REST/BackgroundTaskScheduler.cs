/*
 * Runs queued work on the thread pool, outside the calling request.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.ServiceLocation;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    [ServiceConfiguration(typeof(ITaskScheduler))]
    public class BackgroundTaskScheduler : ITaskScheduler
    {
        public void QueueBackgroundWorkItem(Action<CancellationToken> workItem)
        {
            Task.Run(() => workItem(CancellationToken.None));
        }
    }
}
