namespace Agent.Core.Application
{
    /// <summary>
    /// Provide an does-nothing IApplicationWatchdog
    /// </summary>
    public class NullWatchdog : IApplicationWatchdog
    {
        /// <summary>
        /// Heartbeat is ignored, so callers may beat freely.
        /// </summary>
        public void BeatDog()
        {
        }
    }
}
