// Start of the LLM provider stand-in (see LlmProviderStandIn.cs): dotnet LlmProvider.dll [--port N] [--models=a,b]
using Stubs.LlmProvider;

var port = 18555;
string[]? models = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i].StartsWith("--port=")) port = int.Parse(args[i]["--port=".Length..]);
    else if (args[i].StartsWith("--models=")) models = args[i]["--models=".Length..].Split(',', StringSplitOptions.RemoveEmptyEntries);
}
await using var standIn = await LlmProviderStandIn.StartAsync(port, models);
Console.WriteLine($"[LlmProvider stand-in] Listening on {standIn.BaseUrl}");
await standIn.WaitForShutdownAsync();
