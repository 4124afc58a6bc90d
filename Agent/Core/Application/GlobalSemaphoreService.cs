using System;

namespace Agent.Core.Application
{
    /// <summary>
    /// Provide global synchronization services such as is needed for Logging
    /// </summary>
    public class GlobalSemaphoreService: Services.ApplicationServiceBase, IApplicationSemaphoreService
    {
        /// <summary>
        /// Get the service name
        /// </summary>
        public override string ThisClassName => "Agent.Core.GlobalSemaphoreService";

        /// <summary>
        /// Global object to use for thread locking
        /// </summary>
        private static readonly object SyncLock = new object();

        /// <summary>
        /// Runs the action while holding a single lock shared by every instance in the process, so
        /// calls never overlap.
        /// </summary>
        public void SynchronizeThread(System.Action action)
        {
            lock (SyncLock)
            {
                // Exceptions from the action propagate after the lock is released.
                action.Invoke();
            }
        }

    }
}
