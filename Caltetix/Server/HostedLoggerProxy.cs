/*
 * Declares an internal class whose only member is a parameterless constructor.
 */
namespace Caltetix.Server
{
    internal class HostedLoggerProxy
    {
        public HostedLoggerProxy() { }
    }
}
