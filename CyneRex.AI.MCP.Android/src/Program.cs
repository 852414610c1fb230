using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using CyneRex.AI.MCP.Android.McpTools;
using CyneRex.AI.MCP.Android.Options;
using CyneRex.AI.MCP.Android.Services;
using CyneRex.AI.McpHosting;
using CyneRex.PublicApi.Android;
using ModelContextProtocol.AspNetCore;

/// <summary>
/// Entry point for the Android device MCP server; it serves either one stdio session or an HTTP
/// endpoint, and both paths register the same tool catalog through WithAndroidMcp.
/// </summary>
internal class Program
{
    private static async Task Main(string[] args)
    {
        // stdio first: the mounted entry spawns this process with `--stdio` and expects
        // JSON-RPC on stdin/stdout, so the flag must be detected before the HTTP server is built.
        if (StdioMcpHost.IsRequested(args))
        {
            // The stdio host owns the process for the whole session; the validation callback runs
            // against the built provider with the Target read from its configuration.
            await StdioMcpHost.RunAsync(
                args,
                (b, session) => WithAndroidMcp(b, session.HostProvisionedKey)
                    .WithStreamServerTransport(session.Input, session.Output),
                services => ValidateAsync(services, ReadTarget(services.GetRequiredService<IConfiguration>())));
            // Returning here keeps the stdio session from also building and starting the HTTP host
            // below.
            return;
        }

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // The working directory is unrelated to where the binary lives.
            ContentRootPath = AppContext.BaseDirectory,
        });

        // ASPNETCORE_URLS must WIN over this process's appsettings.json Urls: it names the exact
        // endpoint the connecting end points at. Re-adding argv afterwards keeps an explicit
        // --urls on top.
        var urlsOverride = Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        // Without the variable the Urls from appsettings.json and argv apply in their usual order.
        if (!string.IsNullOrWhiteSpace(urlsOverride))
        {
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                [WebHostDefaults.ServerUrlsKey] = urlsOverride
            });
            // An in-memory source added later outranks argv, so argv is re-added to stay on top
            // again.
            if (args.Length > 0)
                builder.Configuration.AddCommandLine(args);
        }

        // The ingress secret and the resolved ApiKey arrive over stdin before anything else
        // reads that stream; a direct launch supplies none.
        var inherited = InheritedTokenReader.ReadAll(Console.OpenStandardInput(), args);

        // HTTP transport for a direct launch; the stdio branch above wires the stream transport.
        _ = WithAndroidMcp(builder, inherited.ApiKey).WithHttpTransport();

        // Services are resolvable only after Build, and the Target check below needs the PublicApi
        // client.
        var app = builder.Build();

        // A mismatch only logs a warning; the server starts either way, and the probe gives up
        // after about 3 seconds.
        await ValidateAsync(app.Services, ReadTarget(builder.Configuration)).ConfigureAwait(false);

        // The ingress check runs before MapMcp so a refused request never reaches the MCP
        // endpoint.
        app.Use(async (context, next) =>
        {
            var decision = SidecarIngress.Evaluate(
                context.Connection.RemoteIpAddress,
                context.Request.Host.Host,
                inherited.IngressSecret,
                context.Request.Headers["X-Zenvalor-Ai-Ingress"]);
            // A warning can come with an allowed request ("tolerated"), so it is logged regardless
            // of the outcome.
            if (decision.Warning is not null)
            {
                app.Logger.LogWarning(
                    "MCP ingress {Outcome}: {Reason} ({Method} {Path})",
                    decision.IsAllowed ? "tolerated" : "refused",
                    decision.Warning, context.Request.Method, context.Request.Path);
            }
            if (!decision.IsAllowed)
            {
                // Only the status code is set; the response has no body.
                context.Response.StatusCode = decision.Status;
                return;
            }
            await next();
        });
        app.MapMcp();

        app.Run();
    }

    /// <summary>
    /// Registers the PublicApi HTTP client and this product's tool surface, with the device
    /// API resolved from <c>Android:BaseUrl</c>. Shared by the HTTP host and the stdio loop so
    /// both serve the same tool catalog.
    /// </summary>
    internal static IMcpServerBuilder WithAndroidMcp(IHostApplicationBuilder builder, string? hostKey)
    {
        // A missing Android section yields defaults, so BaseUrl is never null here.
        var options = builder.Configuration.GetSection(AndroidOptions.SectionName).Get<AndroidOptions>()
                      ?? new AndroidOptions();
        // A key handed down by the host wins over the configured one, even when the configured one
        // is set.
        var apiKey = hostKey ?? options.ApiKey;

        builder.Services.AddSingleton(_ =>
        {
            // The client header carries this server's name and informational version.
            var version = typeof(AndroidApp).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "0.0.0";
            // The header handler wraps a plain HttpClientHandler, so every PublicApi request
            // carries the client header.
            var headerHandler = new ZpClientHeaderHandler("mcp-android", version)
            {
                InnerHandler = new HttpClientHandler()
            };
            // The trailing slash matters: relative paths like "android/devices" then resolve under
            // /api/v1 rather than replacing its last segment.
            var httpClient = new HttpClient(headerHandler)
            {
                BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(120)
            };
            return httpClient;
        });

        builder.Services.AddSingleton(sp =>
        {
            var client = new HttpAndroidServiceClient(sp.GetRequiredService<HttpClient>());
            // The key becomes a default header on the shared HttpClient, so every request through
            // this singleton carries it.
            client.UseApiKey(apiKey);
            return client;
        });
        // IAndroidService and the concrete client resolve to one instance, so the tools and
        // ValidateAsync share a key and an HttpClient.
        builder.Services.AddSingleton<IAndroidService>(sp => sp.GetRequiredService<HttpAndroidServiceClient>());

        // Which tool surface this mount serves; anything unrecognized is a configuration
        // mistake worth a warning.
        var target = string.IsNullOrWhiteSpace(options.Target) ? "projectmaker" : options.Target.Trim().ToLowerInvariant();
        // An unknown value is logged through a short-lived console logger, since the host's
        // logging is not built yet.
        if (target != "projectmaker" && target != "zennoposter")
        {
            using var loggerFactory = LoggerFactory.Create(b => b.AddConsole());
            loggerFactory.CreateLogger("Program").LogWarning(
                "Android:Target={Target} is not recognized (expected 'projectmaker' or 'zennoposter') — defaulting to 'projectmaker'.", target);
            target = "projectmaker";
        }

        // Both targets serve the same tools; only the instructions differ.
        var server = builder.Services.AddMcpServer(o =>
        {
            o.ServerInstructions = target == "zennoposter"
                ? RunnerInstructions()
                : ProjectMakerInstructions();
        });

        // Instance first: the device metadata the other two tools act on.
        server = server.WithTools<InstanceTools>();
        server = server.WithTools<AppiumTools>();
        server = server.WithTools<AppTools>();
        return server;
    }

    /// <summary>
    /// What the client is told about its device when connecting with
    /// <c>Target=projectmaker</c>: one human-driven editor device, so leaving
    /// <c>deviceId</c> at 0 is the correct call.
    /// </summary>
    internal static string ProjectMakerInstructions()
    {
        return
            "You are driving the device attached to the ProjectMaker EDITOR — the single device the human is " +
            "watching in ProjectMaker, not a device of a ZenvalorDroid runner task. There is exactly ONE device " +
            "here, so leave deviceId at 0 in every tool and the server resolves it for you (ListDevices merely " +
            "confirms it). GetMetadata reports whether it is running (isRunning); StartDevice brings it up for " +
            "your own inspection and is idempotent; GetScreenSize gives the real resolution in pixels for " +
            "coordinate-based gestures; GetRawSource returns the current screen's UI tree as XML; " +
            "GetApplicationsInfo lists the installed apps. " +
            "Whatever you do here happens on the device the human is looking at. Tasks and the runner's devices " +
            "are NOT available here: tasks and WaitForUserAction sessions are served by the separate MCP.ZenvalorPoster " +
            "server (the zennodroid entry), the devices of running tasks by the second MCP.Android mount " +
            "(android-zd, Target=zennoposter). Your effective permissions depend on the ApiKey this server " +
            "was started with (tier and scopes) — a call the key does not allow fails with PublicApi's 401/403 " +
            "and its message, never silently.";
    }

    /// <summary>
    /// What the client is told when connecting with <c>Target=zennoposter</c>: the runner's
    /// many devices, explicit <c>deviceId</c> required.
    /// </summary>
    internal static string RunnerInstructions()
    {
        return
            "You are driving the devices of the ZenvalorDroid RUNNER (its ZenvalorPoster application, Target=zennoposter) — " +
            "one device per worker thread of the running tasks, not the device attached to the ProjectMaker editor. " +
            "Nothing here is a singleton: call ListDevices first and pass an explicit deviceId (the id from " +
            "that list) to every tool; with several devices up, a call that leaves deviceId at 0 is refused. " +
            "Devices appear when a task's thread starts and vanish when it ends, so list again before acting on " +
            "an id learned earlier. The device you are typically meant to touch belongs to a task waiting on a " +
            "human step — an open WaitForUserAction session listed by the separate MCP.ZenvalorPoster server's Sessions* " +
            "tools (the zennodroid entry); the session's instanceId is that thread's device id. Task list/start/stop " +
            "and sessions are NOT available here — they are served by that server; the editor's device is served by the first " +
            "MCP.Android mount (android-pm, Target=projectmaker). Your effective permissions depend on the ApiKey " +
            "this server was started with (tier and scopes) — a call the key does not allow fails with " +
            "PublicApi's 401/403 and its message, never silently.";
    }

    /// <summary>
    /// Checks that the Host behind <c>Android:BaseUrl</c> is the one this process was told to
    /// serve, and logs a warning on a mismatch. An unreachable or unverifiable Host is skipped.
    /// </summary>
    internal static async Task ValidateAsync(IServiceProvider services, string target)
    {
        // The 3-second token bounds the startup probe independently of the client's 120-second
        // timeout.
        var client = services.GetRequiredService<HttpAndroidServiceClient>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));

        var actual = await client.TryGetCapabilitiesHostAsync(cts.Token).ConfigureAwait(false);
        // A null Host means nothing could be verified, so it counts as no mismatch.
        if (actual is null || string.Equals(actual, target, StringComparison.OrdinalIgnoreCase))
            return;

        using var loggerFactory = LoggerFactory.Create(b => b.AddConsole());
        loggerFactory.CreateLogger("Program").LogWarning(
            "Android:Target={Target} does not match the Host reported by BaseUrl's /capabilities ({ActualHost}) — Target and BaseUrl must be configured as a pair (see docs/mcp-connect.md).",
            target, actual);
    }

    /// <summary>Android:Target off the resolved configuration; anything but
    /// "zennoposter" means "projectmaker".</summary>
    internal static string ReadTarget(IConfiguration configuration)
    {
        // This matches the normalisation in WithAndroidMcp, so both sides fall back to
        // "projectmaker" the same way.
        var value = configuration["Android:Target"];
        return !string.IsNullOrWhiteSpace(value) && value.Trim().ToLowerInvariant() == "zennoposter"
            ? "zennoposter"
            : "projectmaker";
    }
}
