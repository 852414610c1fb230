/*
 * Runs the chat API as a console host. Main layers command-line settings over Defaults, and Start
 * builds the dependency-injection container from them. Start then registers every IAIService the
 * container yields in the shared AIModules registry and starts an OWIN server at the Url setting.
 * The service provider reaches the web startup through the app builder's properties. Start returns
 * one handle that stops the server and then disposes the provider, and Main holds it until Ctrl+C
 * sets an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Owin.Hosting;
using CyneRex.AI.Abstracts.Extensions;
using CyneRex.AI.Abstracts.Interfaces;
using CyneRex.AI.Chat.Api;
using CyneRex.AI.Chat.Api.Services;
using CyneRex.CommonAiLibrary;
using CyneRex.GlobalAiModules;

namespace CyneRex.AI.Chat.Host
{
    /// <summary>
    /// Serves the AI chat API on a loopback port until Ctrl+C. Settings are --Key=Value arguments
    /// over the defaults below.
    /// </summary>
    public static class Program
    {
        public static readonly string[] ModuleNames = { "OpenAI", "Claude", "DeepSeek", "Gemini", "PerplexitySonar" };

        public static Dictionary<string, string> Defaults() => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Url"] = "http://127.0.0.1:6112/",
            ["OrchestratorUrl"] = "http://127.0.0.1:6111/",
            ["BrowserMcpEndpoint"] = "http://127.0.0.1:6108/",
            ["ProjectMcpEndpoint"] = "http://127.0.0.1:6107/",
            ["RunnerMcpEndpoint"] = "http://127.0.0.1:6110/",
            ["IngressSecret"] = "",
            ["HistoryDir"] = "",
            ["UsageServiceUrl"] = "",
        };

        public static int Main(string[] args)
        {
            var settings = Defaults();
            // Only arguments shaped --Key=Value count, and the key ends at the first '=', so
            // --OpenAI.Token=a=b sets OpenAI.Token to a=b; because the dictionary ignores case,
            // --url replaces the Url default.
            foreach (var arg in args.Where(a => a.StartsWith("--") && a.Contains('=')))
                settings[arg.Substring(2, arg.IndexOf('=') - 2)] = arg.Substring(arg.IndexOf('=') + 1);

            var stop = new ManualResetEventSlim();
            // Cancelling the default termination keeps the process alive long enough for the using
            // block to dispose the server and the provider.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (Start(settings))
            {
                Console.WriteLine("AI chat API listening on " + settings["Url"] + " (Ctrl+C stops it)");
                stop.Wait();
            }
            return 0;
        }

        /// <summary>Builds the services, registers the modules and serves AIWebApiStartup at settings["Url"].</summary>
        public static IDisposable Start(IDictionary<string, string> settings)
        {
            // Missing and empty settings both read as null, so the empty-string defaults mean
            // unset.
            string Get(string key) => settings.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : null;

            var services = new ServiceCollection();
            services.AddLogging();
            services.AddAIServices();
            services.AddAIChatApi(o =>
            {
                o.OrchestratorHostUrl = new Uri(Get("OrchestratorUrl"));
                o.BrowserMcpEndpoint = new Uri(Get("BrowserMcpEndpoint"));
                o.ProjectMcpEndpoint = new Uri(Get("ProjectMcpEndpoint"));
                o.ZenvalorPosterMcpEndpoint = new Uri(Get("RunnerMcpEndpoint"));
                o.IngressSecret = Get("IngressSecret");
            });
            services.AddChatUsageReporter(o =>
            {
                o.ServiceUrl = Get("UsageServiceUrl");
                // Usage reporting is on only when a service URL is given.
                o.Enabled = o.ServiceUrl != null;
            });
            // The history store is registered only when a directory is set.
            if (Get("HistoryDir") != null)
                services.AddSingleton(sp => new ChatHistoryStore(Get("HistoryDir"), new ChatHistoryOptions(), sp.GetRequiredService<ILogger<ChatHistoryStore>>()));
            // Each module reads settings prefixed with its own name, such as OpenAI.Token;
            // FactoryModels is comma-separated, so "a, b," gives the two models a and b.
            foreach (var name in ModuleNames)
                services.Configure<CommonAIConfigurator>(name, c =>
                {
                    c.ServerEndpoint = Get(name + ".ServerEndpoint");
                    c.Token = Get(name + ".Token");
                    c.FactoryDefaultModels = (Get(name + ".FactoryModels") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(m => m.Trim()).ToList();
                });

            var provider = services.BuildServiceProvider();
            // Modules are registered under their type name, and a later module with the same name,
            // ignoring case, replaces an earlier one.
            foreach (var module in provider.GetServices<IAIService>())
                AIModules.Instance.Add(module.GetType().Name, module);

            var server = WebApp.Start(Get("Url"), app =>
            {
                // The provider must be on the builder before Configuration runs, since GetServices
                // throws when none was set.
                app.SetServices(provider);
                new AIWebApiStartup().Configuration(app);
            });
            return new Stopper(server, provider);
        }

        private sealed class Stopper : IDisposable
        {
            private readonly IDisposable _server;
            private readonly ServiceProvider _provider;
            public Stopper(IDisposable server, ServiceProvider provider) { _server = server; _provider = provider; }
            /// <summary>
            /// The server stops first, and only then does the provider dispose the services it
            /// built.
            /// </summary>
            public void Dispose() { _server.Dispose(); _provider.Dispose(); }
        }
    }
}
