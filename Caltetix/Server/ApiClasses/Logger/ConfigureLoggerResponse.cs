/*
 * Reply to configureLogger, whose result carries the full Logger record.
 */
namespace Caltetix.Server.ApiClasses.Logger
{
    public class ConfigureLoggerResponse : APIRequestBase
    {
        public Logger result { get; set; }
    }

}
