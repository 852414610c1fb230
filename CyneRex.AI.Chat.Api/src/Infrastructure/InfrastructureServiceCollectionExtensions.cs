using Microsoft.Extensions.DependencyInjection;

namespace CyneRex.AI.Infrastructure
{
    public static class InfrastructureServiceCollectionExtensions
    {
        /// <summary>Registers the options system the AI modules read their settings from.</summary>
        public static IServiceCollection AddInfrastructureServices(this IServiceCollection services)
        {
            services.AddOptions();
            return services;
        }
    }
}
