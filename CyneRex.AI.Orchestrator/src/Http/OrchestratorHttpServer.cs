using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using CyneRex.AI.Abstracts;
using CyneRex.AI.McpHosting;
using CyneRex.AI.Orchestrator;

namespace CyneRex.AI.Orchestrator.Http;

/// <summary>
/// HTTP ingress for the AI Orchestrator sidecar.
///
/// Accepts requests from loopback peers that pass the ingress-secret check
/// and dispatches each one to <see cref="OrchestratorRequestHandler"/>
/// without waiting for it, so long-running LLM calls never block the listener.
/// </summary>
public class OrchestratorHttpServer
{
    private readonly OrchestratorRequestHandler _handler;
    private readonly int _port;
    private readonly string? _ingressSecret;

    public OrchestratorHttpServer(AIOrchestrator orchestrator, int port, string? ingressSecret = null)
    {
        _port = port;
        _ingressSecret = ingressSecret;
        _handler = new OrchestratorRequestHandler(
            orchestrator,
            new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true
            });
    }

    // ── Entry point ───────────────────────────────────────────────────────────

    /// <summary>
    /// Starts the HTTP listener and dispatches requests until cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{_port}/");
        listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        listener.Start();

        Console.WriteLine($"[AgentHost] Listening on port {_port}");

        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                // WaitAsync lets cancellation interrupt the pending accept; cancellation or
                // disposal ends the loop.
                ctx = await listener.GetContextAsync().WaitAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }

            // Loopback + shared-secret guard.
            // X-Forwarded-For is NEVER honoured — the header would allow a
            // peer to spoof it.
            var remote = ctx.Request.RemoteEndPoint?.Address;
            // The loopback check runs before the secret check, so non-loopback peers are refused
            // with 403 without their header being read.
            if (!SidecarIngress.IsLoopbackAddress(remote))
            {
                // Close errors are swallowed so one broken connection cannot stop the listener
                // loop.
                try { ctx.Response.StatusCode = (int) HttpStatusCode.Forbidden; ctx.Response.Close(); }
                catch { }
                continue;
            }
            var ingressDecision = SidecarIngress.EvaluateSecret(_ingressSecret, ctx.Request.Headers["X-Zenvalor-Ai-Ingress"]);
            // A warning can appear on allowed requests as well, and it is logged with the method
            // and path.
            if (ingressDecision.Warning is not null)
                Console.Error.WriteLine($"[AgentHost] ingress {(ingressDecision.IsAllowed ? "tolerated" : "refused")}: {ingressDecision.Warning} ({ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath})");
            if (!ingressDecision.IsAllowed)
            {
                try { ctx.Response.StatusCode = ingressDecision.Status; ctx.Response.Close(); }
                catch { }
                continue;
            }

            // Fire-and-forget: don't await, so we're immediately back listening.
            _ = _handler.HandleAsync(ctx, ct);
        }

        listener.Close();
    }
}
