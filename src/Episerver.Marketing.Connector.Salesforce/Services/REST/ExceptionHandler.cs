/*
 * Handles a failed web request for a caller. A 401 Unauthorized reply forces a token refresh
 * through the authenticator and runs the caller's retry function again. Any other failure is
 * rethrown with the response body as its message. A per-async-flow counter caps how deeply these
 * refresh-and-retry rounds can nest, and a static lock makes concurrent refreshes run one at a
 * time.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Episerver.Marketing.Common.Exceptions;
using EPiServer.ServiceLocation;

namespace Episerver.Marketing.Connector.Salesforce.Services.REST
{
    [ServiceConfiguration(typeof(IExceptionHandler))]
    public class ExceptionHandler : IExceptionHandler
    {
        private static readonly object _lock = new object();

        // Thread-safe, async-flow-safe retry counter — prevents concurrent requests from sharing state
        private static readonly AsyncLocal<int> _retryCount = new AsyncLocal<int>();

        private const int MaxRetries = 2;

        private readonly ISalesforceAuthenticator _authenticator;

        public ExceptionHandler(ISalesforceAuthenticator authenticator)
        {
            _authenticator = authenticator;
        }

        /// <summary>
        /// The retry function's result is cast to T, so it must return a value that can be cast to
        /// T or the cast throws.
        /// </summary>
        public T HandleTokenExpiredException<T>(WebException ex, Func<object> retryFunction, Guid instanceId)
        {
            int currentAttempt = _retryCount.Value;

            if (ex.Status == WebExceptionStatus.ProtocolError
                && ex.Response is HttpWebResponse httpResponse
                && httpResponse.StatusCode == HttpStatusCode.Unauthorized)
            {
                // If the retried call lands back here on another 401 in the same async flow, it
                // sees the raised count. At 0 it refreshes and retries at 1, at 1 it retries at 2,
                // and the third 401 throws.
                if (currentAttempt >= MaxRetries)
                {
                    throw new ConfigurationInvalidException(
                        "Failed to authenticate after " + MaxRetries + " retry attempt(s). Check if credentials are valid.", ex);
                }

                // Lock only around the token refresh call
                lock (_lock)
                {
                    // The returned token is only checked for null and not used here, so the retry
                    // function must fetch credentials itself to benefit from the refresh.
                    if (_authenticator.Authenticate(instanceId, true) == null)
                    {
                        throw new ConfigurationInvalidException(
                            "Failed to fetch new access token. Check if credentials expired.", ex);
                    }
                }

                // Increment on the async-local slot for this request context
                _retryCount.Value = currentAttempt + 1;

                try
                {
                    return (T)retryFunction();
                }
                finally
                {
                    // Restore the previous count so subsequent unrelated calls are not affected
                    _retryCount.Value = currentAttempt;
                }
            }

            // Reached for any failure that is not an HTTP 401; with no response attached, the
            // rethrown message is empty.
            var outputString = string.Empty;
            if (ex.Response != null)
            {
                using (var response = (HttpWebResponse)ex.Response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    outputString = reader.ReadToEnd();
                }
            }

            throw new Exception(outputString, ex);
        }
    }
}
