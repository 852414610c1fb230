using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

namespace CyneRex.AI.McpHosting;

/// <summary>The streams and the handed-down key of one stdio MCP session.</summary>
public sealed class StdioSession
{
    public StdioSession(string? hostProvisionedKey, Stream input, Stream output)
    {
        HostProvisionedKey = hostProvisionedKey;
        Input = input;
        Output = output;
    }

    public string? HostProvisionedKey { get; }
    public Stream Input { get; }
    public Stream Output { get; }
}

/// <summary>
/// Runs one MCP session over stdin/stdout (<c>--stdio</c>). stdout carries JSON-RPC only: console
/// output and logs are sent to stderr.
/// </summary>
public static class StdioMcpHost
{
    public const string Flag = "--stdio";

    public static bool IsRequested(string[] args) => args.Contains(Flag, StringComparer.OrdinalIgnoreCase);

    public static async Task RunAsync<TServerBuilder>(
        string[] args,
        Func<IHostApplicationBuilder, StdioSession, TServerBuilder> configure,
        Func<IServiceProvider, Task>? validate = null,
        CancellationToken ct = default)
    {
        var input = Console.OpenStandardInput();
        var output = Console.OpenStandardOutput();
        // Anything written through Console.Out from here on goes to stderr.
        Console.SetOut(Console.Error);

        var tokens = InheritedTokenReader.ReadAll(input, args);
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.Configure<ConsoleLoggerOptions>(o => o.LogToStandardErrorThreshold = LogLevel.Trace);

        configure(builder, new StdioSession(tokens.ApiKey, input, output));
        using var host = builder.Build();
        if (validate is not null) await validate(host.Services).ConfigureAwait(false);
        // The stream transport stops the host when stdin closes.
        await host.RunAsync(ct).ConfigureAwait(false);
    }
}
