/*
 * Adapts a Unity container to the Web API dependency resolver contract, so requests for services
 * go through Unity. A failed lookup becomes null or an empty list rather than an exception. Each
 * scope is a child container that is disposed along with its scope.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Unity;

namespace Agent.Common
{
    public class UnityWebApiDependencyResolver : IDependencyResolver
    {
        protected IUnityContainer container;

        public UnityWebApiDependencyResolver(IUnityContainer container)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            try
            {
                return container.Resolve(serviceType);
            }
            catch (ResolutionFailedException)
            {
                // Web API treats null from GetService as "not registered" and falls back to its
                // own default for the type.
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try
            {
                return container.ResolveAll(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return new List<object>();
            }
        }

        public IDependencyScope BeginScope()
        {
            // The new resolver owns the child container, so disposing the scope disposes that
            // child rather than the parent container.
            return new UnityWebApiDependencyResolver(container.CreateChildContainer());
        }

        public void Dispose()
        {
            container.Dispose();
        }
    }
}
