/*
 * Adapts a Microsoft.Extensions.DependencyInjection service provider to the ASP.NET Web API
 * dependency resolver, so controllers and other services come from that container. Root lookups go
 * straight to the provider. BeginScope opens a container scope for each call, and disposing that
 * scope releases what was resolved in it.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Microsoft.Extensions.DependencyInjection;

namespace CyneRex.AI.Chat.Api
{
    public class AIDependencyResolver : IDependencyResolver
    {
        private readonly IServiceProvider _serviceProvider;

        private readonly IServiceScopeFactory _scopeFactory;

        public AIDependencyResolver(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _scopeFactory = serviceProvider.GetService<IServiceScopeFactory>();
        }

        public object GetService(Type serviceType)
        {
            return _serviceProvider.GetService(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return _serviceProvider.GetServices(serviceType);
        }

        /// <summary>
        /// Without a scope factory, the fallback shares the root provider and its Dispose does
        /// nothing, so objects it resolves are not released when the scope ends.
        /// </summary>
        public IDependencyScope BeginScope()
        {
            if (_scopeFactory != null)
                return new AIDependencyResolverScope(_scopeFactory.CreateScope());

            return new AIDependencyResolver(_serviceProvider);
        }

        public void Dispose()
        {
        }
    }

    internal class AIDependencyResolverScope : IDependencyScope
    {
        private readonly IServiceScope _scope;

        public AIDependencyResolverScope(IServiceScope scope)
        {
            _scope = scope;
        }

        public object GetService(Type serviceType)
        {
            return _scope.ServiceProvider.GetService(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            return _scope.ServiceProvider.GetServices(serviceType);
        }

        public void Dispose()
        {
            // Disposing the scope disposes any disposable scoped and transient services created
            // through it.
            _scope.Dispose();
        }
    }
}
