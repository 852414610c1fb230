using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CyneRex.AI.McpHosting;
using CyneRex.AI.Orchestrator.Configuration;
using CyneRex.AI.Orchestrator.Http;
using CyneRex.AI.Orchestrator.Infrastructure;

namespace CyneRex.AI.Orchestrator;

/// <summary>
/// The AgentHost: binds the option sections (Orchestrator, Provider, Assistant, Prompts, EventLog)
/// from <c>appsettings.json</c> beside the program and from <c>--Section:Key=value</c> arguments
/// (<c>--port N</c> is short for <c>--Orchestrator:Port=N</c>), takes the MCP allow-list from
/// <c>--allowed-mcp-ports=</c> and the ingress secret from the <c>--inherit-tokens</c> stdin
/// handshake, and serves <see cref="OrchestratorHttpServer"/> until stopped.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => cts.Cancel();
        await RunAsync(args, Console.OpenStandardInput(), cts.Token).ConfigureAwait(false);
    }

    /// <summary>Builds the orchestrator from <paramref name="args"/> and serves it until <paramref name="ct"/> is cancelled.</summary>
    public static async Task RunAsync(string[] args, Stream stdin, CancellationToken ct)
    {
        var config = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddCommandLine(
                args.Where(a => a != InheritedTokenReader.Flag && !a.StartsWith(McpEndpointAllowList.Flag, StringComparison.OrdinalIgnoreCase)).ToArray(),
                new Dictionary<string, string> { ["--port"] = "Orchestrator:Port" })
            .Build();
        var orchestratorOptions = config.GetSection("Orchestrator").Get<OrchestratorOptions>() ?? new OrchestratorOptions();
        var inherited = InheritedTokenReader.ReadAll(stdin, args);

        using var loggerFactory = LoggerFactory.Create(b => b
            .AddSimpleConsole(o => o.SingleLine = true)
            .SetMinimumLevel(config.GetValue("Logging:MinimumLevel", LogLevel.Information)));
        using var eventLog = new OrchestratorEventLog(
            config.GetSection("EventLog").Get<EventLogOptions>(), loggerFactory.CreateLogger<OrchestratorEventLog>());
        var orchestrator = new AIOrchestrator(
            new OrchestratorSessionCache(),
            new OrchestratorKernelFactory(loggerFactory.CreateLogger<OrchestratorKernelFactory>(), eventLog, orchestratorOptions.MaxDiagramImagesPerTurn),
            new McpToolsLoader(loggerFactory, inherited.IngressSecret, McpEndpointAllowList.FromArgs(args)),
            loggerFactory.CreateLogger<AIOrchestrator>(),
            eventLog,
            config.GetSection("Prompts").Get<PromptOptions>(),
            config.GetSection("Assistant").Get<AssistantOptions>(),
            orchestratorOptions,
            config.GetSection("Provider").Get<ProviderOptions>());

        await new OrchestratorHttpServer(orchestrator, orchestratorOptions.Port, inherited.IngressSecret).RunAsync(ct).ConfigureAwait(false);
    }
}
