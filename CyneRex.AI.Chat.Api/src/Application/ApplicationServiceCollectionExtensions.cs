/*
 * Adds the chat's two services as singletons, so every request shares one instance of each for the
 * container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using CyneRex.AI.Application.Services;

namespace CyneRex.AI.Application
{
    public static class ApplicationServiceCollectionExtensions
    {
        /// <summary>Registers the chat's configuration and session registry.</summary>
        public static IServiceCollection AddApplicationServices(this IServiceCollection services)
        {
            services.AddSingleton<ChatConfigurationService>();
            services.AddSingleton<ChatSessionService>();
            // Returns the same collection so that registrations can be chained.
            return services;
        }
    }
}
