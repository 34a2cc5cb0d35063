/*
 * Declares a generic handler taking a WebException, a retry callback and a connector instance id.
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
