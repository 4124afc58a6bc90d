/*
 * Keeps the agent's services in one list behind a single lock, and tells them when the bus starts
 * and stops. The list is filled from the loader the first time anything reads it. Each added
 * service gets this bus, so it can subscribe to Initialized and InitializedComplete. Initialize
 * raises those two events in that order outside the lock. Dispose takes the list away and disposes
 * the services last-first, each within a time limit. Exceptions from handlers and from disposal go
 * to the exception strategies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agent.Core.Exceptions;
using Agent.Core.Logging;

namespace Agent.Core.Services
{
    /// <summary>
    /// Holds the agent's services. The loader runs on first use; Initialize tells every service,
    /// and any added later, that the bus has started; Dispose disposes them, last added first.
    /// </summary>
    public class ApplicationServiceBus : IApplicationServiceBus
    {
        /// <summary>
        /// How long Dispose waits for one service before reporting it and moving on to the next.
        /// </summary>
        private static readonly TimeSpan DisposeTimeout = TimeSpan.FromSeconds(30);

        private readonly Func<IEnumerable<IApplicationService>> _loader;
        private readonly ExceptionStrategies _strategies;
        private readonly ILogWriter _logWriter;
        private readonly object _lock = new object();
        private List<IApplicationService> _services;
        private EventHandler _initialized;
        private EventHandler _initializedComplete;
        private bool _isInitialized;

        public ApplicationServiceBus(Func<IEnumerable<IApplicationService>> loader, ExceptionStrategies strategies, ILogWriter logWriter)
        {
            _loader = loader;
            _strategies = strategies;
            _logWriter = logWriter;
        }

        private List<IApplicationService> Services
        {
            get
            {
                lock (_lock)
                {
                    if (_services == null)
                    {
                        // The list is assigned before the loop because AddService reads Services
                        // again on the same thread. The lock is reentrant and the list already
                        // exists, so the loader runs only once.
                        _services = new List<IApplicationService>();
                        foreach (var service in _loader())
                            AddService(service);
                    }
                    return _services;
                }
            }
        }

        public T GetService<T>()
        {
            return GetServices<T>().FirstOrDefault();
        }

        public List<T> GetServices<T>()
        {
            lock (_lock)
                return Services.OfType<T>().ToList();
        }

        public void AddService(IApplicationService service)
        {
            lock (_lock)
                Services.Add(service);
            // If the service's setter subscribes to the events after Initialize has run, Subscribe
            // calls its handler at once.
            service.ServiceBus = this;
        }

        public void RemoveService(IApplicationService service)
        {
            lock (_lock)
                Services.Remove(service);
            // The service is disposed even when it was not in the list.
            service.Dispose();
        }

        public event EventHandler Initialized
        {
            add { Subscribe(ref _initialized, value); }
            remove { lock (_lock) _initialized -= value; }
        }

        public event EventHandler InitializedComplete
        {
            add { Subscribe(ref _initializedComplete, value); }
            remove { lock (_lock) _initializedComplete -= value; }
        }

        /// <summary>
        /// Once the bus has started, a new subscriber is called at once instead of waiting.
        /// </summary>
        private void Subscribe(ref EventHandler handlers, EventHandler handler)
        {
            // The handler is added and the flag read under the same lock Initialize takes. So each
            // handler runs exactly once: either it is in Initialize's copy of the handlers, or it
            // sees the flag set and is raised here.
            bool started;
            lock (_lock)
            {
                handlers += handler;
                started = _isInitialized;
            }
            if (started)
                Raise(handler);
        }

        public void Initialize()
        {
            EventHandler initialized, complete;
            lock (_lock)
            {
                // The services are loaded first, while _isInitialized is still false. Handlers
                // they subscribe while being added are then raised once below, not at once in
                // Subscribe.
                _ = Services;
                _isInitialized = true;
                initialized = _initialized;
                complete = _initializedComplete;
            }
            _logWriter?.AddEntry(new LogEntry(MessageLevel.AppLifecycle, nameof(ApplicationServiceBus), "Starting services"));
            // The events are raised outside the lock, on copies of the handler lists, so a handler
            // may call back into the bus.
            Raise(initialized);
            Raise(complete);
        }

        private void Raise(EventHandler handlers)
        {
            if (handlers == null)
                return;
            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                // Each handler has its own try, so one that throws does not stop the rest.
                try
                {
                    handler(this, EventArgs.Empty);
                }
                catch (Exception e)
                {
                    _strategies.Process(e);
                }
            }
        }

        public void Dispose()
        {
            List<IApplicationService> services;
            lock (_lock)
            {
                // This reads the field, not Services, so disposing a bus that was never used does
                // not run the loader. The list is replaced, so a later call finds nothing left to
                // dispose.
                services = _services ?? new List<IApplicationService>();
                _services = new List<IApplicationService>();
            }
            for (int i = services.Count - 1; i >= 0; i--)
            {
                var service = services[i];
                try
                {
                    // Each Dispose runs on a task. A service that takes longer than DisposeTimeout
                    // is reported and left running while the next one is disposed. An exception
                    // from Dispose reaches the catch below wrapped in an AggregateException.
                    if (!Task.Run(() => service.Dispose()).Wait(DisposeTimeout))
                        _strategies.Process(new ServiceDisposeTimeoutException($"{service.ThisClassName} did not stop within {DisposeTimeout}"));
                }
                catch (Exception e)
                {
                    _strategies.Process(e);
                }
            }
        }
    }
}
