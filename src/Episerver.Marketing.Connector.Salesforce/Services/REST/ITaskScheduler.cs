/*
 * Contract for queuing background work that receives a cancellation token.
 */
using System.Threading;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ITaskScheduler
    {
        void QueueBackgroundWorkItem(System.Action<CancellationToken> workItem);
    }
}
