using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using CyneRex.AI.Orchestrator.Infrastructure.Interfaces;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Logs every tool call: plugin name, function name, arguments, result size, and timing.
/// Also records tool call count for turn metadata.
/// </summary>
internal sealed class ToolInvocationLoggingFilter : IAutoFunctionInvocationFilter
{
    private readonly ILogger _logger;
    private readonly ProgressChannelHolder _progressHolder;
    private readonly OrchestratorEventLog? _eventLog;

    public ToolInvocationLoggingFilter(
        ILogger logger,
        ProgressChannelHolder progressHolder,
        OrchestratorEventLog? eventLog = null)
    {
        _logger = logger;
        _progressHolder = progressHolder;
        _eventLog = eventLog;
    }

    // User-friendly verb for each MCP tool so the Orchestrator panel shows
    // "Reading project info…" instead of raw "get_project_info". Keys are the
    // function names as the LLM sees them; comparison is case-insensitive.
    private static readonly Dictionary<string, string> _startMessages =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // ProjectTools
            ["get_project_info"]       = "Reading project info…",
            ["get_project_structure"]  = "Reading project structure…",
            ["find_path"]              = "Tracing route between cubes…",
            ["get_action_connections"] = "Reading cube connections…",
            ["get_variables"]          = "Reading project variables…",
            ["set_variable"]           = "Setting variable {0}…",
            ["get_tables"]             = "Loading data tables…",
            ["get_table"]              = "Reading table {0}…",
            ["get_table_row"]          = "Reading row from {0}…",
            ["set_table_cell"]         = "Writing to table…",
            ["get_lists"]              = "Loading lists…",
            ["get_list"]               = "Reading list {0}…",
            ["get_recording"]          = "Reading recorded actions…",
            // RecorderTools
            ["add_action"]             = "Adding action {0}…",
            ["update_action"]          = "Updating action…",
            ["remove_action"]          = "Removing action…",
            ["get_actions"]            = "Loading project actions…",
            // ChromeTools
            ["navigate"]               = "Opening {0}…",
            ["getdomtext"]             = "Reading page content…",
            ["getdomhtml"]             = "Reading page HTML…",
            ["clickelement"]           = "Clicking element {0}…",
            ["setinputtext"]           = "Entering text into {0}…",
            ["getattribute"]           = "Reading attribute {0}…",
            ["waitforelement"]         = "Waiting for element {0}…",
            ["executejavascript"]      = "Running script…",
            // ApiTools
            ["sendrequest"]            = "Sending HTTP request to {0}…",
            ["getresponsebody"]        = "Reading response body…",
            ["parsejson"]              = "Parsing JSON data…",
            ["parsexml"]               = "Parsing XML data…",
            // RegexTools
            ["regexmatch"]             = "Applying regex pattern…",
            ["regexreplace"]           = "Replacing by regex…",
            // FileSystemTools
            ["readfile"]               = "Reading file {0}…",
            ["writefile"]              = "Writing file {0}…",
            ["listfiles"]              = "Listing files in {0}…",
            ["deletefile"]             = "Deleting file {0}…",
            ["getprojectpath"]         = "Resolving project path…",
            // StatusTools
            ["log"]                    = "Writing log entry…",
        };

    private static readonly Dictionary<string, string> _doneMessages =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["get_project_info"]       = "Project info loaded",
            ["get_project_structure"]  = "Project structure loaded",
            ["find_path"]              = "Route traced",
            ["get_action_connections"] = "Cube connections loaded",
            ["get_variables"]          = "Variables loaded",
            ["set_variable"]           = "Variable updated",
            ["get_tables"]             = "Tables loaded",
            ["get_table"]              = "Table loaded",
            ["get_table_row"]          = "Row retrieved",
            ["set_table_cell"]         = "Table updated",
            ["get_lists"]              = "Lists loaded",
            ["get_list"]               = "List loaded",
            ["get_recording"]          = "Recorded actions loaded",
            ["add_action"]             = "Action added",
            ["update_action"]          = "Action updated",
            ["remove_action"]          = "Action removed",
            ["get_actions"]            = "Actions loaded",
            ["navigate"]               = "Page loaded",
            ["getdomtext"]             = "Page content read",
            ["getdomhtml"]             = "Page HTML read",
            ["clickelement"]           = "Element clicked",
            ["setinputtext"]           = "Text entered",
            ["getattribute"]           = "Attribute read",
            ["waitforelement"]         = "Element found",
            ["executejavascript"]      = "Script executed",
            ["sendrequest"]            = "Request sent",
            ["getresponsebody"]        = "Response received",
            ["parsejson"]              = "JSON parsed",
            ["parsexml"]               = "XML parsed",
            ["regexmatch"]             = "Match found",
            ["regexreplace"]           = "Text replaced",
            ["readfile"]               = "File read",
            ["writefile"]              = "File written",
            ["listfiles"]              = "Files listed",
            ["deletefile"]             = "File deleted",
            ["getprojectpath"]         = "Path resolved",
            ["log"]                    = "Log entry written",
        };

    /// <summary>
    /// Wraps one tool call: announces start, runs the rest of the pipeline, reports result or
    /// error, then always updates stats, the DOM-read counter and the event log in the finally
    /// block. Exceptions are rethrown after reporting, so the caller still sees the failure.
    /// </summary>
    public async Task OnAutoFunctionInvocationAsync(
        AutoFunctionInvocationContext context,
        Func<AutoFunctionInvocationContext, Task> next)
    {
        var pluginName = context.Function.PluginName;
        var functionName = context.Function.Name;
        var arguments = context.Arguments;

        // Track call count under Kernel.Data so GenerateChat can extract it
        var statKey = $"{pluginName}.{functionName}";

        // Serialize arguments with secrets redacted (Vault calls may carry sensitive data)
        var argsPreview = AgentProgressText.RedactSecrets(FormatArguments(arguments));

        var stepId = Guid.NewGuid().ToString("N");
        // RequestSequenceIndex is zero-based; the first request in a turn is shown as step 1.
        var stepNumber = context.RequestSequenceIndex + 1;
        // Null when MaxSteps is missing, not an int, or not positive, so the progress event
        // carries no budget instead of a bogus one.
        var maxSteps = ResolveMaxSteps(context.Kernel);

        // Publish the current step so GetProjectInfo can expose it to the model,
        // letting it pace multi-cube workflows across the step budget.
        context.Kernel.Data[AIOrchestrator.CurrentStepDataKey] = stepNumber;

        var progress = _progressHolder.Current;
        // Computed before the call so the start event describes the arguments as the model sent
        // them.
        var detail = AgentProgressText.DescribeArguments(arguments);

        _logger.LogInformation(
            "[ToolCall] Invoking {Plugin}.{Function} with arguments: {Arguments}",
            pluginName, functionName, argsPreview);

        if (progress is not null)
        {
            // Each call gets a fresh StepId shared by its start, result and error events, so the
            // panel can pair them.
            await progress.WriteAsync(new ProgressEvent
            {
                Type = "progress",
                Stage = "tool_call",
                StepId = stepId,
                Message = BuildStartMessage(functionName, arguments),
                PluginName = pluginName,
                FunctionName = functionName,
                StepNumber = stepNumber,
                MaxSteps = maxSteps,
                Detail = detail,
                SessionId = string.Empty,
                Timestamp = DateTimeOffset.UtcNow
            }).ConfigureAwait(false);
        }

        var sw = Stopwatch.StartNew();
        var failed = false;
        string? errorMessage = null;
        var resultLength = 0;

        try
        {
            // Everything before this line runs before the tool; a throw here skips the result
            // event and lands in the catch below.
            await next(context).ConfigureAwait(false);
            sw.Stop();

            var result = context.Result?.ToString();
            // A null Result counts as zero chars and logs no debug preview.
            resultLength = result?.Length ?? 0;

            _logger.LogInformation(
                "[ToolCall] {Plugin}.{Function} completed in {ElapsedMs}ms, result size: {ResultSize} chars",
                pluginName, functionName, sw.ElapsedMilliseconds, resultLength);

            // Log result preview at Debug level (truncate to avoid noise)
            if (resultLength > 0 && resultLength <= 500)
                _logger.LogDebug("[ToolCall] {Plugin}.{Function} result: {Result}", pluginName, functionName, result);
            else if (resultLength > 500)
                _logger.LogDebug("[ToolCall] {Plugin}.{Function} result (truncated): {Result}...", pluginName, functionName, result![..500]);

            if (progress is not null)
            {
                await progress.WriteAsync(new ProgressEvent
                {
                    Type = "progress",
                    Stage = "tool_result",
                    StepId = stepId,
                    Message = BuildDoneMessage(functionName),
                    PluginName = pluginName,
                    FunctionName = functionName,
                    StepNumber = stepNumber,
                    MaxSteps = maxSteps,
                    Detail = string.Empty,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    SessionId = string.Empty,
                    Timestamp = DateTimeOffset.UtcNow
                }).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            failed = true;
            errorMessage = ex.Message;

            _logger.LogError(ex,
                "[ToolCall] {Plugin}.{Function} FAILED after {ElapsedMs}ms",
                pluginName, functionName, sw.ElapsedMilliseconds);

            if (progress is not null)
            {
                await progress.WriteAsync(new ProgressEvent
                {
                    Type = "progress",
                    Stage = "error",
                    StepId = stepId,
                    Message = $"{BuildStartLabel(functionName)} failed: {ex.Message}",
                    PluginName = pluginName,
                    FunctionName = functionName,
                    StepNumber = stepNumber,
                    MaxSteps = maxSteps,
                    Detail = AgentProgressText.Preview(AgentProgressText.RedactSecrets(ex.Message), 200),
                    ElapsedMs = sw.ElapsedMilliseconds,
                    SessionId = string.Empty,
                    Timestamp = DateTimeOffset.UtcNow
                }).ConfigureAwait(false);
            }
            // Rethrow keeps the original stack; the finally block still records the failure.
            throw;
        }
        finally
        {
            // Record statistics in Kernel.Data (thread-safe via lock on the dict)
            if (context.Kernel.Data.TryGetValue(AIOrchestrator.ToolCallStatsDataKey, out var statsObj)
                && statsObj is Dictionary<string, (int, int)> stats)
            {
                // The stats dictionary is shared through Kernel.Data and may be touched by
                // concurrent calls; the same instance is locked in HasUsedAnyCommitToolThisTurn.
                lock (stats)
                {
                    stats.TryGetValue(statKey, out var prev);
                    // A missing key yields (0, 0), so the first call stores (1, 0) or (1, 1).
                    // Item1 counts calls, Item2 failures.
                    stats[statKey] = (prev.Item1 + 1, prev.Item2 + (failed ? 1 : 0));
                }
            }

            // DOM-read pagination guard. Many GetDomText calls in a row is a
            // smell: the agent is reading the same surface for an answer it
            // should have been getting from a live click + screenshot, or from
            // asking the user. After the 5th consecutive DomText call we append
            // a soft hint to the result so the next turn lands with a warning
            // in the transcript; not blocking — some pages genuinely need slow reads.
            var isDomReadCall = IsDomReadCall(functionName);
            // Any non-DOM call or a failed DOM read resets the streak to 0. Example: four reads
            // then a click then a read gives 1, not 5.
            var consecutiveDomReads = isDomReadCall && !failed
                ? GetConsecutiveDomText(context.Kernel) + 1
                : 0;
            context.Kernel.Data[AIOrchestrator.ConsecutiveDomTextDataKey] = consecutiveDomReads;
            // The hint fires on the 5th read and on every read after it until a commit tool
            // appears or the streak breaks.
            if (!failed && isDomReadCall && consecutiveDomReads >= AIOrchestrator.ConsecutiveDomTextHintThreshold
                && !HasUsedAnyCommitToolThisTurn(context.Kernel, statKey))
            {
                var warning = string.Format(AIOrchestrator.DomTextLoopHintFormat, consecutiveDomReads);
                // The hint is appended to the existing result text rather than replacing it, so
                // the model still sees the page content.
                var prev = context.Result?.ToString() ?? string.Empty;
                context.Result = new FunctionResult(context.Function, prev + warning);
                _logger.LogWarning(
                    "[ToolCall] DomText pagination loop ({Count} consecutive, no commits) — soft-hint appended for {Plugin}.{Function}.",
                    consecutiveDomReads, pluginName, functionName);
            }

            // Persist structured event for trace debugging (pipeline audit).
            // Skipped silently if no eventLog or sessionId not yet on Kernel.Data
            // (e.g. nested agent invocations triggered before SessionId is set).
            if (_eventLog is not null
                && context.Kernel.Data.TryGetValue(AIOrchestrator.SessionIdDataKey, out var sidObj)
                && sidObj is string sid
                && !string.IsNullOrEmpty(sid))
            {
                _eventLog.Log(sid, new
                {
                    Timestamp = DateTimeOffset.UtcNow,
                    Type = "tool_call",
                    SessionId = sid,
                    PluginName = pluginName,
                    FunctionName = functionName,
                    ArgumentsPreview = argsPreview,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    ResultLength = resultLength,
                    Failed = failed,
                    ErrorMessage = errorMessage
                });
            }
        }
    }

    private static int? ResolveMaxSteps(Kernel kernel) =>
        kernel.Data.TryGetValue(AIOrchestrator.MaxStepsDataKey, out var raw) && raw is int maxSteps && maxSteps > 0
            ? maxSteps
            : null;

    /// <summary>
    /// Both naming styles are matched because the function name may arrive in either form.
    /// </summary>
    private static bool IsDomReadCall(string functionName) =>
        string.Equals(functionName, "GetDomText", StringComparison.OrdinalIgnoreCase)
     || string.Equals(functionName, "get_dom_text", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the turn so far includes any cube-committing call —
    /// AddAction (LLM writes a cube via document editing) or SetRecording
    /// (LLM starts the live-interaction recorder, which then produces cubes
    /// from Browser MCP calls). Stats are keyed by <c>PluginName.Function</c>
    /// so we match the suffix after the dot, case-insensitively, in addition
    /// to any snake_case aliases the LLM's auto-cast layer might surface.
    /// </summary>
    private static bool HasUsedAnyCommitToolThisTurn(Kernel kernel, string currentStatKey)
    {
        if (!kernel.Data.TryGetValue(AIOrchestrator.ToolCallStatsDataKey, out var raw)
            || raw is not Dictionary<string, (int, int)> stats)
            return false;

        lock (stats)
        {
            foreach (var key in stats.Keys)
            {
                // Excludes the stat key of the call being finalized, which is already counted in
                // stats by this point.
                if (string.Equals(key, currentStatKey, StringComparison.Ordinal))
                    continue; // skip the call we're finalizing right now
                // Extract function name (after the last '.')
                var dotIndex = key.LastIndexOf('.');
                // Keys with no dot are compared whole.
                var fn = dotIndex >= 0 ? key[(dotIndex + 1)..] : key;
                if (string.Equals(fn, "AddAction", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fn, "add_action", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fn, "SetRecording", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fn, "set_recording", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    private static int GetConsecutiveDomText(Kernel kernel)
        => kernel.Data.TryGetValue(AIOrchestrator.ConsecutiveDomTextDataKey, out var raw) && raw is int count
            ? count
            : 0;

    private static string BuildStartMessage(string functionName, KernelArguments arguments)
    {
        if (_startMessages.TryGetValue(functionName, out var template))
        {
            // Templates without a placeholder skip string.Format, so literal braces in them cannot
            // throw.
            if (!template.Contains("{0}")) return template;
            return string.Format(template, FirstArgValue(arguments));
        }
        return $"{BuildStartLabel(functionName)}…";
    }

    private static string BuildDoneMessage(string functionName)
    {
        if (_doneMessages.TryGetValue(functionName, out var done)) return done;
        return $"{BuildStartLabel(functionName)} done";
    }

    // Fallback for unmapped tools: split snake_case / PascalCase into words so
    // "list_files" becomes "List files" instead of the demeaning "list_files…".
    private static string BuildStartLabel(string functionName)
    {
        // Splits on underscores and lower-to-upper boundaries: "list_files" and "ListFiles" both
        // give "List Files".
        var words = System.Text.RegularExpressions.Regex.Split(functionName, @"_|(?<=[a-z])(?=[A-Z])");
        // Empty pieces, such as those from a double underscore, are kept, which yields extra
        // spaces.
        return string.Join(' ', words.Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    // Pulls the first argument value for inline display, e.g. "Luft" from get_table(name="Luft").
    private static string FirstArgValue(KernelArguments arguments)
    {
        if (arguments is null || arguments.Count == 0) return string.Empty;
        // Uses whatever argument enumerates first, not a named one.
        var first = arguments.FirstOrDefault();
        var raw = first.Value?.ToString() ?? string.Empty;
        // Values over 60 chars are cut to 60 plus an ellipsis so the panel line stays short.
        return raw.Length > 60 ? raw[..60] + "…" : raw;
    }

    /// <summary>Produces a short, truncated preview of the arguments for logging.</summary>
    private static string FormatArguments(KernelArguments? arguments)
    {
        if (arguments is null || arguments.Count == 0)
            return "{}";

        try
        {
            var preview = new Dictionary<string, string?>();
            foreach (var arg in arguments)
            {
                var value = arg.Value?.ToString();
                // Truncate long values (e.g. SQL, code snippets)
                preview[arg.Key] = value?.Length > 200 ? value[..200] + "..." : value;
            }
            return System.Text.Json.JsonSerializer.Serialize(preview);
        }
        catch
        {
            // Any failure while stringifying or serializing falls back to just the count, so
            // logging never breaks the tool call.
            return $"({arguments.Count} arguments)";
        }
    }
}
