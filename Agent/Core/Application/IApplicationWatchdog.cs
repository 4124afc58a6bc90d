namespace Agent.Core.Application
{
    /// <summary>
    /// Watches that the agent still works: services beat the dog as they go.
    /// </summary>
    public interface IApplicationWatchdog
    {
        void BeatDog();
    }

    /// <summary>
    /// Runs actions one at a time across the agent's threads.
    /// </summary>
    public interface IApplicationSemaphoreService
    {
        void SynchronizeThread(System.Action action);
    }
}
