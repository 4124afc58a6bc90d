using System;
using System.Collections.Generic;

namespace Agent.Core.Services
{
    /// <summary>
    /// A part of the agent that the service bus starts, hands on to the others and disposes.
    /// </summary>
    public interface IApplicationService : IDisposable
    {
        string ThisClassName { get; }
        string Title { get; }
        bool IsDisposed { get; }
        IApplicationServiceBus ServiceBus { set; }
    }

    /// <summary>
    /// Holds the agent's services. Initialized is raised when the bus starts its services and
    /// InitializedComplete right after; a handler added after that is called at once.
    /// </summary>
    public interface IApplicationServiceBus : IDisposable
    {
        T GetService<T>();
        List<T> GetServices<T>();
        void AddService(IApplicationService service);
        void RemoveService(IApplicationService service);
        void Initialize();
        event EventHandler Initialized;
        event EventHandler InitializedComplete;
    }

    public class ServiceDisposeTimeoutException : Exception
    {
        public ServiceDisposeTimeoutException(string message) : base(message) { }
    }
}
