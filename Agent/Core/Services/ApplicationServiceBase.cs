using System;

namespace Agent.Core.Services
{
    /// <summary>
    /// Base of the agent's services: follows the bus it is put on, so that ServiceBus_Initialized
    /// and ServiceBus_InitializedComplete run when the bus starts its services (or at once when it
    /// is added to a bus that already has).
    /// </summary>
    public abstract class ApplicationServiceBase : IApplicationService
    {
        private IApplicationServiceBus _serviceBus;

        public abstract string ThisClassName { get; }

        public virtual string Title => ThisClassName;

        public bool IsDisposed { get; private set; }

        public IApplicationServiceBus ServiceBus
        {
            protected get { return _serviceBus; }
            set
            {
                _serviceBus = value;
                if (value == null)
                    return;
                value.Initialized += (sender, args) => ServiceBus_Initialized();
                value.InitializedComplete += (sender, args) => ServiceBus_InitializedComplete();
            }
        }

        protected virtual void ServiceBus_Initialized()
        {
        }

        protected virtual void ServiceBus_InitializedComplete()
        {
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
