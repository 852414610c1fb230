using System.ClientModel;
using System.ClientModel.Primitives;
using System.Net.Http;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using OpenAI;
using OpenAI.Responses;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// The <c>openai-responses</c> transport: SK over the OpenAI Responses API
/// (<see cref="ResponsesClient"/>) instead of the Chat Completions path.
/// <see cref="OpenAIClientOptions.Endpoint"/> carries the configured endpoint when one is given.
/// </summary>
internal static class ResponsesTransport
{
    /// <summary>
    /// Builds the chat completion service over the Responses API. Function invocation runs in the
    /// chat client and is routed through the kernel's auto function invocation filters.
    /// </summary>
    internal static IChatCompletionService BuildChatService(
        string modelId,
        string token,
        Uri? endpoint,
        KernelHolder kernelHolder,
        int maxIterationsPerRequest,
        ILoggerFactory? loggerFactory = null,
        OrchestratorEventLog? eventLog = null,
        HttpClient? inspector = null)
    {
        ApiKeyCredential credential = new(token);
        // Options are built only when needed; with neither endpoint nor inspector the client uses
        // SDK defaults.
        OpenAIClientOptions? options = endpoint is null && inspector is null ? null : new OpenAIClientOptions();
        if (options is not null)
        {
            if (endpoint is not null) options.Endpoint = endpoint;
            // Route the requests through the inspecting HttpClient.
            if (inspector is not null) options.Transport = new HttpClientPipelineTransport(inspector);
        }
        ResponsesClient rootClient = options is null
            ? new ResponsesClient(credential)
            : new ResponsesClient(credential, options);
        IChatClient chatClient = rootClient.AsIChatClient(modelId)
            .AsBuilder()
            // The iteration cap guards against a tool-calling loop.
            .UseFunctionInvocation(loggerFactory, c =>
            {
                // Bounds the model-to-tool round trips within one request.
                c.MaximumIterationsPerRequest = maxIterationsPerRequest;
                // The default invoker would skip the kernel filter chain.
                c.FunctionInvoker = (context, ct) =>
                    InvokeThroughKernelFiltersAsync(kernelHolder, context, ct, loggerFactory?.CreateLogger("ResponsesTransport"), eventLog);
            })
            .Build();
        // Exposes the Microsoft.Extensions.AI client as an SK chat service so the rest of the
        // kernel code stays on one interface.
        return chatClient.AsChatCompletionService();
    }

    /// <summary>Rebuilds the SK context the auto function invocation filters expect and runs the
    /// kernel's filter chain around the tool; with no kernel or no filters it is the plain
    /// invocation.</summary>
    internal static async ValueTask<object?> InvokeThroughKernelFiltersAsync(
        KernelHolder kernelHolder, FunctionInvocationContext context, CancellationToken ct,
        ILogger? logger = null, OrchestratorEventLog? eventLog = null)
    {
        Kernel? kernel = kernelHolder.Kernel;
        IList<IAutoFunctionInvocationFilter>? filters = kernel?.AutoFunctionInvocationFilters;
        // The session id is stored in the kernel's Data.
        string sessionId = kernel is not null && kernel.Data.TryGetValue(AIOrchestrator.SessionIdDataKey, out object? sid) && sid is string s ? s : "unknown";
        // An unbound holder or a kernel without filters falls back to invoking the tool directly.
        if (kernel is null || filters is null || filters.Count == 0)
        {
            // Without filters no step events and no per-tool guards apply to this call,
            // so it is logged visibly.
            eventLog?.Log(sessionId, new { ts = DateTimeOffset.UtcNow, kind = "responses_filters_missing", tool = context.Function?.Name, hasKernel = kernel is not null, filterCount = filters?.Count ?? -1 });
            logger?.LogWarning(
                "[Responses] tool {Function} runs WITHOUT the kernel filter chain (kernel bound: {HasKernel}). Step events, the iteration cap and the read-only guard do not apply to this call.",
                context.Function?.Name, kernel is not null);
            // Argument keys and values are passed as they are, with no kernel conversion.
            return await context.Function.InvokeAsync(context.Arguments, ct).ConfigureAwait(false);
        }

        // Copy the name/value pairs into SK KernelArguments.
        KernelArguments kernelArgs = new();
        if (context.Arguments is not null)
        {
            foreach (KeyValuePair<string, object?> argument in context.Arguments)
                kernelArgs[argument.Key] = argument.Value;
        }

        KernelFunction function;
        AutoFunctionInvocationContext autoContext;
        try
        {
            // Bridging can throw for function types SK cannot wrap, hence the catch below.
            function = context.Function.AsKernelFunction();
            // FunctionResult is filled in from the invocation result.
            autoContext = new AutoFunctionInvocationContext(
                kernel,
                function,
                new FunctionResult(function, null),
                new ChatHistory(),
                new ChatMessageContent(AuthorRole.Assistant, string.Empty))
            {
                Arguments = kernelArgs,
                // SK numbers requests from zero, the function invocation client from one.
                RequestSequenceIndex = Math.Max(0, context.Iteration - 1),
                FunctionSequenceIndex = context.FunctionCallIndex,
                ToolCallId = context.CallContent?.CallId ?? string.Empty,
                CancellationToken = ct,
            };
        }
        catch (Exception ex)
        {
            // The function could not be bridged to a kernel function; log the details
            // before they are hidden by the caller.
            eventLog?.Log(sessionId, new { ts = DateTimeOffset.UtcNow, kind = "responses_bridge_setup_error", tool = context.Function?.Name, funcType = context.Function?.GetType().FullName, err = ex.GetType().Name + ": " + ex.Message, inner = ex.InnerException is null ? null : ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, st = ex.StackTrace is null ? null : ex.StackTrace[..Math.Min(500, ex.StackTrace.Length)] });
            logger?.LogError(
                ex,
                "[Responses] could not build the filter context for {Function}",
                context.Function?.Name);
            throw;
        }

        object? value = null;
        // Innermost step runs the tool itself; each filter in the loop below wraps it.
        Func<AutoFunctionInvocationContext, Task> innermost = async _ =>
        {
            try
            {
                FunctionResult functionResult = await function
                    .InvokeAsync(kernel, kernelArgs, ct)
                    .ConfigureAwait(false);
                // Captured separately in case a filter later replaces autoContext.Result with
                // null.
                value = functionResult.GetValue<object>();
                autoContext.Result = functionResult;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // This is the only place that sees the tool's exception type.
                logger?.LogError(
                    ex,
                    "[Responses] tool {Plugin}.{Function} threw",
                    function.PluginName, function.Name);
                eventLog?.Log(sessionId, new { ts = DateTimeOffset.UtcNow, kind = "responses_tool_error", plugin = function.PluginName, tool = function.Name, err = ex.GetType().Name + ": " + ex.Message, inner = ex.InnerException?.GetType().Name + ": " + ex.InnerException?.Message });
                // Rethrown so filters further out still see the failure.
                throw;
            }
        };

        int filtersEntered = 0;
        // Wrapping from last to first makes filters[0] the outermost, so filters run in list
        // order.
        for (int i = filters.Count - 1; i >= 0; i--)
        {
            IAutoFunctionInvocationFilter filter = filters[i];
            Func<AutoFunctionInvocationContext, Task> next = innermost;
            innermost = c =>
            {
                // Interlocked because a filter may call next on another thread.
                Interlocked.Increment(ref filtersEntered);
                return filter.OnAutoFunctionInvocationAsync(c, next);
            };
        }
        try
        {
            await innermost(autoContext).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // filtersEntered tells how far the chain got before it threw.
            eventLog?.Log(sessionId, new { ts = DateTimeOffset.UtcNow, kind = "responses_filter_chain_error", tool = function.Name, plugin = function.PluginName, filtersEntered, err = ex.GetType().Name + ": " + ex.Message, inner = ex.InnerException is null ? null : ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, st = ex.StackTrace is null ? null : ex.StackTrace[..Math.Min(700, ex.StackTrace.Length)] });
            logger?.LogError(ex, "[Responses] filter chain threw for {Function}", function.Name);
            throw;
        }

        // A filter that terminated the invocation ends the tool loop.
        context.Terminate = autoContext.Terminate;

        // A result set by a filter wins; otherwise the tool's own value is returned.
        return autoContext.Result?.GetValue<object>() ?? value;
    }
}
