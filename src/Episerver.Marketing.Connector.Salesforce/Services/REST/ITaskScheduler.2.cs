/*
 * Contract for queuing work that receives a cancellation token.
 */
using System;
using System.Threading;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface ITaskScheduler
    {
        void QueueBackgroundWorkItem(Action<CancellationToken> workItem);
    }
}
