// Stand-in for the PublicApi REST server of the desktop host (the ProjectMaker editor / ZenvalorDroid
// runner), base http://127.0.0.1:<Port>/api/v1/. It serves the routes the MCP servers call against an
// in-memory open project, checks a Bearer key from its settings and describes itself through
// GET capabilities, built from the PublicApi OperationCatalog.
using System.Text.Json.Serialization;
using CyneRex.PublicApi.Contracts.Common;
using CyneRex.PublicApi.Contracts.Operations;
using Microsoft.AspNetCore.Routing;

namespace PublicApiStub;

public static class StubServer
{
    public const string ApiRoot = "/api/v1";

    /// <summary>
    /// Settings (PublicApiStub.json beside the binary, then the command line): Port (5309), ApiKey,
    /// Host ("projectmaker" or "zennoposter"); --urls overrides Port.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "PublicApiStub.json"), optional: true)
            .AddCommandLine(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("Port", 5309)}");
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });

        var app = builder.Build();
        var apiKey = app.Configuration["ApiKey"] ?? "";
        var host = app.Configuration["Host"] ?? "projectmaker";

        // Every route, whoever maps it, sits behind the key check.
        app.Use(async (context, next) =>
        {
            var auth = (string?)context.Request.Headers.Authorization;
            if (apiKey.Length == 0 || auth != "Bearer " + apiKey)
            {
                await Error(401, "unauthorized", "Missing or invalid API key.").ExecuteAsync(context);
                return;
            }
            await next();
        });

        var api = app.MapGroup(ApiRoot);
        MapOperation(api, "capabilities", () => Capabilities(app, host));
        ProjectMakerRoutes.Map(api, new ProjectState());
        AndroidRoutes.Map(api, app.Configuration);
        return app;
    }

    /// <summary>The API root of a started stand-in, e.g. http://127.0.0.1:5309/api/v1/.</summary>
    public static string BaseUrl(WebApplication app) => app.Urls.First().TrimEnd('/') + ApiRoot + "/";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Maps a handler at the verb and route the catalogue gives an operation.</summary>
    internal static void MapOperation(RouteGroupBuilder api, string operationId, Delegate handler)
    {
        var op = OperationCatalog.Find(operationId)!;
        api.MapMethods(op.Path, [op.Method.ToString().ToUpperInvariant()], handler);
    }

    internal static IResult Error(int status, string code, string message, object? extra = null) =>
        extra is null
            ? Results.Json(new ApiError { Error = code, Message = message }, statusCode: status)
            : Results.Json(new { error = code, message, conflicts = extra }, statusCode: status);

    // Served by the host it is configured as; "available" = this stand-in has a route for it (the key holds every scope).
    private static object Capabilities(WebApplication app, string host)
    {
        var domains = host == "zennoposter"
            ? new[] { ApiDomain.ZenvalorPoster, ApiDomain.Instance, ApiDomain.Android, ApiDomain.CrossCutting }
            : new[] { ApiDomain.ProjectMaker, ApiDomain.Android, ApiDomain.CrossCutting };
        var served = app.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? []).Select(m => m + " " + e.RoutePattern.RawText?.TrimEnd('/')))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new
        {
            host,
            operations = OperationCatalog.All.Where(op => domains.Contains(op.Domain)).Select(op =>
            {
                bool available = op.Implemented && served.Contains(op.Method.ToString().ToUpperInvariant() + " " + ApiRoot + op.Path);
                return new { op.OperationId, method = op.Method.ToString().ToUpperInvariant(), op.Path, tier = op.Tier.ToString(), op.Scope, available, reason = available ? null : "not_implemented" };
            }),
        };
    }
}
