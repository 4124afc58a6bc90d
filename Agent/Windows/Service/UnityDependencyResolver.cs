/*
 * Wraps a Unity container so code can resolve types through a generic Resolve call, and also acts
 * as an application service on the bus. Resolve passes straight to the container, so a failed
 * lookup surfaces as the container's exception. Dispose only sets IsDisposed and leaves the
 * container itself undisposed.
 */
using Agent.Windows.Service;
using Agent.Core.Services;

using Agent.Core.Application;

using Agent.Core.Exceptions;

using Agent.Core.HttpApi;

using Agent.Core.Logging;

using Agent.Core.Logging.Sqlite;

using Agent.Core.SensorNetworks;

using Agent.Core.Settings;

using Agent.Core.Settings.Sqlite;

using Agent.GeoNet.Sqlite;

using Unity;


namespace Agent.Windows.Service
{
    /// <summary>
    /// DependencyResolver is a class which only job is to resolve these classes based on the type passed in
    /// 
    /// </summary>
    class UnityDependencyResolver : IDependencyResolver, IApplicationService
    {
        private readonly UnityContainer _unityContainer;

        public UnityDependencyResolver(UnityContainer unityContainer)
        {
            _unityContainer = unityContainer;
        }

        public T Resolve<T>()
        {
            return _unityContainer.Resolve<T>();
        }

        public void Dispose()
        {
            IsDisposed = true;
        }

        public string ThisClassName { get { return "UnityDependencyResolver"; } }
        /// <summary>
        /// Settable from outside, but the getter is private, so only this class can read the bus.
        /// </summary>
        public IApplicationServiceBus ServiceBus { private get; set; }
        public string Title { get { return ThisClassName; } }
        public bool IsDisposed { get; private set; }
    }
}
