/*
 * Contract for handling an expired-token WebException for a connector instance, given a retry
 * function.
 */
using System;
using System.Net;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    public interface IExceptionHandler
    {
        T HandleTokenExpiredException<T>(WebException ex, Func<object> retryFunction, Guid instanceId);
    }
}
