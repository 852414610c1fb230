using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using CyneRex.AI.McpHosting;
using CyneRex.AI.MCP.ProjectMaker.Abstractions.Interfaces;
using CyneRex.AI.MCP.ProjectMaker.Options;
using CyneRex.AI.MCP.ProjectMaker.Services;
using CyneRex.AI.MCP.ProjectMaker.Tools;
using CyneRex.PublicApi.ProjectMaker;

internal class Program
{
    private static async Task Main(string[] args)
    {
        // Stdio launch: the host runs the MCP server over the session's input/output streams.
        if (StdioMcpHost.IsRequested(args))
        {
            // Stdio mode never builds the web app, so the ingress gate below does not apply; the
            // session's provisioned key goes straight to the NeuroBot options.
            await StdioMcpHost.RunAsync(
                args,
                (hostBuilder, session) => ConfigureServer(hostBuilder, hostKey: session.HostProvisionedKey)
                    .WithStreamServerTransport(session.Input, session.Output));
            // Returning here keeps the stdio run from falling through into the HTTP host and
            // reading stdin a second time.
            return;
        }

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });

        // Honour ASPNETCORE_URLS over the configured urls; the command-line args are added
        // again afterwards so they keep the highest precedence.
        string? urls = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        // Only when ASPNETCORE_URLS is set is the urls key pinned; otherwise the builder's own
        // configuration order stands.
        if (!string.IsNullOrWhiteSpace(urls))
        {
            // An in-memory source added after the defaults outranks appsettings, so without the
            // command-line re-add it would also outrank a --urls argument.
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["urls"] = urls });
            if (args.Length > 0) builder.Configuration.AddCommandLine(args);
        }

        // Optional handshake from the host: the provisioned API key and the ingress secret
        // are read from stdin.
        var inherited = InheritedTokenReader.ReadAll(Console.OpenStandardInput(), args);

        // The HTTP path takes its key from the stdin handshake, so it must be read before
        // ConfigureServer runs; a null or empty key leaves the configured ApiKey untouched.
        ConfigureServer(builder, hostKey: inherited.ApiKey).WithHttpTransport();

        var app = builder.Build();

        // Ingress gate: every request is checked before it reaches the MCP endpoint.
        app.Use(async (context, next) =>
        {
            // The remote address, the Host header and the X-Zenvalor-Ai-Ingress header are all
            // weighed against the secret from the handshake, which may be null when none was sent.
            var decision = SidecarIngress.Evaluate(
                context.Connection.RemoteIpAddress,
                context.Request.Host.Host,
                inherited.IngressSecret,
                context.Request.Headers["X-Zenvalor-Ai-Ingress"]);

            // A request can be let through and still carry a warning, so the log names the outcome
            // separately from the reason.
            if (decision.Warning is not null)
                app.Logger.LogWarning("MCP ingress {Outcome}: {Reason} ({Method} {Path})",
                    decision.IsAllowed ? "tolerated" : "refused",
                    decision.Warning, context.Request.Method, context.Request.Path);

            // A refused request gets only the decision's status code and no body, and the pipeline
            // is cut short so the MCP endpoint never sees it.
            if (!decision.IsAllowed)
            {
                context.Response.StatusCode = decision.Status;
                return;
            }

            await next();
        });

        // MapMcp is registered after the gate, so every MCP request passes through it first.
        app.MapMcp();

        app.Run();
    }

    /// <summary>
    /// Registers the options, the NeuroBot integration and every tool under this server's MCP surface.
    /// The caller adds the transport.
    /// </summary>
    internal static IMcpServerBuilder ConfigureServer(IHostApplicationBuilder builder, string? hostKey)
    {
        // Existing-user migration: an install that has only the pre-merge section still binds.
        // The standard providers only see the new one (hard rename), so alias any legacy keys
        // that the new section does not already define into the new one at priority zero.
        var legacyOverrides = LegacyConfigSection.ResolveOverrides(
            builder.Configuration.AsEnumerable(), "NeuroBot", "ProjectMaker");
        // Overrides are only added for legacy keys the new section lacks, so a value already under
        // ProjectMaker is never replaced.
        if (legacyOverrides.Count > 0)
            builder.Configuration.AddInMemoryCollection(legacyOverrides);
        // The warning is raised whenever the legacy section has values, even when every key was
        // already defined in the new section and nothing was aliased.
        if (LegacyConfigSection.HasValues(builder.Configuration.AsEnumerable(), "NeuroBot"))
        {
            // Program.cs builds no host yet, so no DI logger exists. The section still binds, so the
            // process keeps working — but the warning must not vanish, or a stale config file keeps
            // going unrenamed with nothing to show why.
            using var console = LoggerFactory.Create(logging => logging.AddConsole());
            // The temporary console logger is disposed at the end of this block, which flushes the
            // warning before the host starts.
            console.CreateLogger(nameof(Program)).LogWarning(
                "Configuration section '{LegacySection}' is deprecated and will be removed in a future " +
                "release; rename it to '{Section}'.", "NeuroBot", "ProjectMaker");
        }

        // Bind REST API settings
        builder.Services.Configure<NeuroBotOptions>(options =>
        {
            // Bound inside the options callback, so the section is read when the options are first
            // resolved, after every source above, including the legacy aliases, has been added.
            builder.Configuration.GetSection("ProjectMaker").Bind(options);
        });

        // Bind project tool settings
        builder.Services.Configure<ProjectToolsOptions>(options =>
        {
            builder.Configuration.GetSection("ProjectTools").Bind(options);
        });

        // The host key wins over any ApiKey in configuration because PostConfigure runs after
        // every Configure.
        if (!string.IsNullOrEmpty(hostKey))
        {
            builder.Services.PostConfigure<NeuroBotOptions>(options => options.ApiKey = hostKey);
        }

        // NeuroBot integration
        builder.Services.AddSingleton<NeuroBotIntegration>();
        // Both interfaces resolve through the concrete registration, so the integration and the
        // capabilities client share one instance and one options snapshot.
        builder.Services.AddSingleton<INeuroBotIntegration>(sp => sp.GetRequiredService<NeuroBotIntegration>());

        // Capabilities client, served by the same integration instance.
        builder.Services.AddSingleton<ICapabilitiesClient>(sp => sp.GetRequiredService<NeuroBotIntegration>());

        // Configure MCP server

        return builder.Services.AddMcpServer(o => o.ServerInstructions =
            "You are managing the ProjectMaker EDITOR — the project's action tree (a linear/grouped sequence of cubes), not a running task. " +
            "Discover available cube types via GetActionsCatalog/FindActions/GetActionSchema, then AddAction/UpdateAction/RemoveAction/SetActionLinks/MoveActionsToGroup " +
            "to edit the tree; GetProjectStructure/GetActionDetails/GetCursor/SetCursor to inspect and position edits; SearchProjectActions to FIND placed cubes by label/type/action server-side (never search by drilling groups or walking connections). " +
            "Name what you build: RenameAction and RenameGroup set the captions shown on the schema, and a generated project should read as a description of the flow, not as a column of auto-captions. " +
            "GetDiagramImage renders the schema to a PNG for the API caller (its base64 is far too big to repeat back in a reply, so describe layout from GetProjectStructure instead). " +
            "GetLayout/SetGroupPosition/SetLayout/CopyGroup arrange the schema itself: cubes have no coordinates of their own, a group does, so laying out means moving groups. There is no auto-layout, you do the arranging, and coordinates are only valid for the current frame so read GetLayout before every write. " +
            "SetActionProperties handles a cube's own flags — disabled, breakpoint, optional and the caption comment — which AddAction/UpdateAction do not touch. " +
            "GetTables/AddTables/UpdateTables/RemoveTables (+ column/row variants), GetLists/AddLists/UpdateLists/RemoveLists/GetListItems/AddListItems, GetVariables/AddVariables/UpdateVariables/RemoveVariables/GetVariableValue/SetVariableValue, and the Google Sheets bindings manage the project's data; " +
            "GetCodeApi gives the .NET API surface available inside cubes' code blocks. " +
            "GetInputSettings/AddInputSettings/UpdateInputSettings/RemoveInputSettings/ReorderInputSettings build the form the user fills in before a run, which is how a finished project gets parameterised instead of having its values hard-coded; RemoveInputSettingsBlock drops the whole form. " +
            "GetSharedCode/SetSharedCode read and change the using directives and common code every CSharp cube is compiled with, and GetGacReferences/SetGacReferences manage the extra assembly references those cubes can use. " +
            "StartProject/StopProject/ExecuteAction (+ GetExecuteActionStatus/GetExecutionLogs/GetLastError) run the project or a single cube for verification — this is the ProjectMaker debug instance, not a ZenvalorPoster runner task. " +
            "DebugStep/DebugRun/DebugPause/DebugStatus drive the debugger step by step: put a breakpoint with SetActionProperties, start the run, wait with DebugStatus until it is Paused, read variables, then step or run to the next breakpoint and wait again. Step, run and pause return before the cube runs, so their outcome is only ever read from DebugStatus; DebugPause lets the running cube finish, StopProject interrupts it, and both leave the run resumable — after StopProject DebugStatus usually reads Paused on the next cube, not Idle (on a Paused run StopProject does nothing); right after StartProject, until the debugger has actually started, every drive call (step, run, pause, stop) can fail with failed_precondition — poll DebugStatus and retry. " +
            "Browser/tab/element interaction is NOT available here — that is served by a separate instance-pm MCP server. " +
            "GetRecording/SetRecording toggles whether edits made through this MCP server are also mirrored into the project's action-recorder cubes. " +
            "Call the Capabilities tool first to see which operations your key can use and why any are blocked.")
            // Available tools
            .WithTools<ActionMetadataTools>()
            .WithTools<LayoutTools>()
            .WithTools<ProjectTools>()
            .WithTools<DebugTools>()
            .WithTools<CodeApiTools>()
            .WithTools<SharedCodeTools>()
            .WithTools<GacReferenceTools>()
            .WithTools<GoogleSpreadsheetTools>()
            .WithTools<InputSettingsTools>()
            .WithTools<ListTools>()
            .WithTools<TableTools>()
            .WithTools<VariableTools>()
            .WithTools<CapabilitiesTools>();
    }
}
