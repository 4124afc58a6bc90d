/*
 * Declares a public class whose only member is a parameterless constructor.
 */
namespace Caltetix.Server
{
    public class HostedLoggerInfo
    {
        public HostedLoggerInfo() { }
    }
}
