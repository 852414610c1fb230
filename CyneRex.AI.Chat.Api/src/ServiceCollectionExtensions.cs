/*
 * Extension methods that fill a service collection for the chat API. AddAIChatApi builds one
 * options object up front and runs the caller's configure callback on it. It then copies the
 * endpoints and the secret into singletons built at registration, so later changes to the options
 * have no effect. The same ingress secret guards incoming requests and is also handed to the tool
 * service and to every runtime. AddChatUsageReporter instead leaves its configuration to the
 * options system.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using CyneRex.AI.Abstracts.Interfaces;
using CyneRex.AI.Application;
using CyneRex.AI.Application.Services;
using CyneRex.AI.Chat.Api.Controllers;
using CyneRex.AI.Chat.Api.Orchestration;
using CyneRex.AI.Chat.Api.Orchestration.Abstractions;
using CyneRex.AI.Chat.Api.Orchestration.Runtimes;
using CyneRex.AI.Chat.Api.Services;
using CyneRex.AI.Domain;
using CyneRex.AI.Infrastructure;

namespace CyneRex.AI.Chat.Api
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the domain, infrastructure and application services.
        /// </summary>
        public static IServiceCollection AddAIServices(this IServiceCollection services)
        {
            services.AddDomainServices();
            services.AddInfrastructureServices();
            services.AddApplicationServices();

            return services;
        }

        /// <summary>
        /// Registers the controller, the ingress check, the AI module manager, the
        /// AI services, the agent, assistant and AI cube runtimes, the execution
        /// router and the chat history store.
        /// </summary>
        public static IServiceCollection AddAIChatApi(
            this IServiceCollection services,
            Action<AIChatApiOptions> configure = null)
        {
            var options = new AIChatApiOptions();
            // A null callback leaves the localhost defaults in place.
            configure?.Invoke(options);

            services.AddTransient<AIController>();
            // Registered as a single instance, so every resolution returns this one checker. An
            // empty or null secret turns the check off.
            services.AddSingleton(new ChatApiIngress(options.IngressSecret));
            // The tool list comes from the MCP servers that the runtimes below hand to the orchestrator.
            services.AddSingleton(sp => new ToolManagementService(
                new[] { options.BrowserMcpEndpoint, options.ProjectMcpEndpoint, options.ZenvalorPosterMcpEndpoint },
                sp.GetRequiredService<ChatApiIngress>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ToolManagementService>>()));
            services.AddSingleton<IAIServiceManager, AIServiceManager>();
            // There are five IAIService registrations. GetServices yields all of them in this
            // order, while a single GetService returns the last one, PerplexitySonar.
            services.AddSingleton<IAIService, OpenAi.OpenAI>();
            services.AddSingleton<IAIService, Claude.Claude>();
            services.AddSingleton<IAIService, DeepSeek.DeepSeek>();
            services.AddSingleton<IAIService, Gemini.Gemini>();
            services.AddSingleton<IAIService, PerplexitySonar.PerplexitySonar>();
            // The agent and assistant runtimes get the browser and project endpoints, while the AI
            // cube runtime below gets only the browser one. All three take the poster endpoint as
            // an optional runner and receive the raw secret string.
            services.AddSingleton<IAgentRuntime>(new AgentRuntime(
                options.OrchestratorHostUrl,
                new[] { options.BrowserMcpEndpoint, options.ProjectMcpEndpoint })
            {
                OptionalRunnerMcpEndpoint = options.ZenvalorPosterMcpEndpoint,
                IngressSecret = options.IngressSecret
            });
            services.AddSingleton<IAssistantRuntime>(new AssistantRuntime(
                options.OrchestratorHostUrl,
                new[] { options.BrowserMcpEndpoint, options.ProjectMcpEndpoint })
            {
                OptionalRunnerMcpEndpoint = options.ZenvalorPosterMcpEndpoint,
                IngressSecret = options.IngressSecret
            });
            services.AddSingleton<IAiCubeRuntime>(new AiCubeRuntime(
                options.OrchestratorHostUrl,
                new[] { options.BrowserMcpEndpoint })
            {
                OptionalRunnerMcpEndpoint = options.ZenvalorPosterMcpEndpoint,
                IngressSecret = options.IngressSecret
            });
            services.AddSingleton<ExecutionRouter>();
            // Built through a factory so the logger comes from the container. The store itself is
            // created on first resolution.
            services.AddSingleton<ChatHistoryStore>(sp => new ChatHistoryStore(
                storeDir: null,
                options: new ChatHistoryOptions(),
                logger: sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ChatHistoryStore>>()));

            return services;
        }

        /// <summary>
        /// Registers the usage reporter and its options.
        /// </summary>
        public static IServiceCollection AddChatUsageReporter(
            this IServiceCollection services,
            Action<ChatUsageReporterOptions> configure)
        {
            // The reporter is a singleton, and the configure callback runs when the options are
            // first requested, not at registration.
            services.AddSingleton<IChatUsageReporter, ChatUsageReporter>()
                    .AddOptions<ChatUsageReporterOptions>()
                    .Configure(configure);

            return services;
        }
    }
}
