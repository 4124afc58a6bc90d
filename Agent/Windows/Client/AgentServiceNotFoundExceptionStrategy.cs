/*
 * Turns a failure to reach the agent service into a recovery attempt. When an agent-not-found
 * exception arrives, the service address is fetched and probed again, and the browser is reset if
 * the probe succeeds within the retry limit. Other exceptions, and recoveries that fail, are
 * returned as the result.
 */
using System;
using System.Net;
using Agent.Common;
using Agent.Core.Exceptions;

namespace Agent.Windows.Client
{
    internal class AgentServiceNotFoundExceptionStrategy : IExceptionStrategy
    {
        /// <summary>
        /// Supplied by the caller (see MainWindow): a source for the service address, a probe that
        /// throws on failure, and a browser reset.
        /// </summary>
        private readonly Func<string> _getTargetPage;
        private readonly Func<Uri, bool> _testTarget;
        private readonly Action _resetBrowser;

        public AgentServiceNotFoundExceptionStrategy(Func<string> getTargetPage, Func<Uri, bool> testTarget, Action resetBrowser) {
            _getTargetPage = getTargetPage;
            _testTarget = testTarget;
            _resetBrowser = resetBrowser;
        }

        public Exception ProcessException(Exception e)
        {
            // Only the agent-not-found type gets a retry; any other exception passes through
            // unchanged.
            if (e is AgentServiceNotFoundException) {
                int retries = 0;
                try {
                    RetryHelper.RetryOnException<AgentServiceNotFoundException>(() => _testTarget(new Uri(_getTargetPage())), null, 3, TimeSpan.Zero, out retries); // sleep without environment.doevent or task.delay is a bad idea;
                    // A count below the limit of 3 counts as a probe that succeeded, so the
                    // browser is reloaded and null is returned in place of the exception.
                    if (retries < 3) {
                        _resetBrowser();
                        return null;
                    }
                }  catch (Exception retriesE) {
                    // If the retries themselves throw, that newer exception replaces the original
                    // as the result.
                    e = retriesE;
                }
            }
            return e;
        }
    }

    /// <summary>
    /// The message holds the address plus either the HTTP status and reason or the message of the
    /// caught exception; only that text is copied.
    /// </summary>
    internal class AgentServiceNotFoundException : Exception
    {
        public AgentServiceNotFoundException(string agentServiceAddress, HttpStatusCode statusCode, string reasonPhrase) :
            base($"Could not connect with Agent service at {agentServiceAddress}: {statusCode} {reasonPhrase}") { }

        public AgentServiceNotFoundException(string agentServiceAddress, Exception exception) :
            base($"Could not connect with Agent service at {agentServiceAddress}: {exception?.Message}") { }
    }
}
