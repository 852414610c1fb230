using Microsoft.Extensions.DependencyInjection;
using CyneRex.AI.Abstracts.Interfaces;

namespace CyneRex.AI.Domain
{
    public static class DomainServiceCollectionExtensions
    {
        /// <summary>Registers the chat's current-project holder.</summary>
        public static IServiceCollection AddDomainServices(this IServiceCollection services)
        {
            services.AddSingleton<IChatProjectProvider, ChatProjectProvider>();
            return services;
        }
    }

    /// <summary>The project the chat works on, as last set by the host or a new session.</summary>
    public sealed class ChatProjectProvider : IChatProjectProvider
    {
        private readonly object _gate = new object();
        private (string name, string directory, string id) _snapshot = ("", "", "");

        public (string name, string directory, string id) GetSnapshot()
        {
            lock (_gate) return _snapshot;
        }

        public void Update(string projectName, string projectDirectory, string projectId)
        {
            lock (_gate) _snapshot = (projectName ?? "", projectDirectory ?? "", projectId ?? "");
        }
    }
}
