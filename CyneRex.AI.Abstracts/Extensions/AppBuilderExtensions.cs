using System;
using Owin;

namespace CyneRex.AI.Abstracts.Extensions
{
    /// <summary>
    /// Keeps the host's service provider on the OWIN app builder, so a startup class can reach it.
    /// </summary>
    public static class AppBuilderExtensions
    {
        private const string ServicesKey = "CyneRex.AI.Services";

        public static IAppBuilder SetServices(this IAppBuilder app, IServiceProvider services)
        {
            app.Properties[ServicesKey] = services;
            return app;
        }

        public static IServiceProvider GetServices(this IAppBuilder app)
        {
            return app.Properties.TryGetValue(ServicesKey, out var services) && services is IServiceProvider provider
                ? provider
                : throw new InvalidOperationException("The host set no service provider on the app builder (SetServices).");
        }
    }
}
