using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.ProjectMaker.DTOs;
using CyneRex.PublicApi.ProjectMaker;
using CyneRex.PublicApi.ProjectMaker.Dtos;

namespace CyneRex.AI.MCP.ProjectMaker.Tools;

/// <summary>
/// Interactive debugging of the project that is open in ProjectMaker.
/// These are the buttons of ProjectMaker's debug toolbar (Pause, To breakpoint,
/// Next) plus a status tool. Thin facade over the JSON-RPC methods of the same
/// names.
/// </summary>
[McpServerToolType]
public class DebugTools
{
    /// <summary>
    /// Step, run and pause return before the cube they stopped on has executed, and they
    /// are accepted while a previous cube is still running (the step waits in the queue
    /// and starts once the busy cube finishes). This loop keeps that wait inside the
    /// result — without it a model pairing these tools drops its second observation.
    /// </summary>
    private const string DebugLoop =
        "DEBUGGING LOOP: " +
        "(1) put a breakpoint on the cube to stop at with SetActionProperties (breakpoint=\"true\"); " +
        "(2) start the run — StartProject from the first cube, or DebugRun / DebugStep from the cube at the cursor (SetCursor picks it); " +
        "(3) WAIT for the pause: call DebugStatus until 'state' is Paused (or Idle — the project reached its end); " +
        "(4) inspect: GetVariableValue / GetVariables for variable values, GetActionDetails for the cube in 'actionId', " +
        "GetExecutionLogs / GetLastError for what happened; " +
        "(5) continue with DebugStep (one cube) or DebugRun (to the next breakpoint); " +
        "(6) go back to (3) and wait again. ";

    /// <summary>
    /// Where the continuing cube is taken from once the editor cursor has left the cube
    /// the run paused on. The decisive override over ProjectMaker, which by default asks
    /// the user and would never return on these tools.
    /// </summary>
    private const string FromCursorDescription =
        "Optional. Where to continue from when the editor cursor is no longer on the cube the run paused on " +
        "(the user clicked another cube, or SetCursor moved it): \"true\" = from the cursor, \"false\" = from " +
        "the cube the run paused on. Omit it to follow the user's saved ProjectMaker choice (from the paused " +
        "cube if they never saved one). ProjectMaker never shows its 'where to continue?' dialog for these calls.";

    private readonly INeuroBotIntegration _neuroBotIntegration;
    private readonly ILogger<DebugTools> _logger;

    public DebugTools(INeuroBotIntegration neuroBotIntegration, ILogger<DebugTools> logger)
    {
        _neuroBotIntegration = neuroBotIntegration;
        _logger = logger;
    }

    [McpServerTool]
    [Description(
        "Debugger 'Next' — the equivalent of the 'Next' button in ProjectMaker: executes the current cube and " +
        "pauses on the following one. " +
        "This RUNS project code (the same as StartProject), so it needs a key with the project:run scope. " +
        "IMPORTANT: it returns as soon as the step is accepted, NOT when the cube has finished — the result of " +
        "the step is not in this response. Call DebugStatus until 'state' is Paused (stopped on the next cube) or " +
        "Idle (the project reached its end), and only then read variables or step again. " +
        "Fails with failed_precondition while a cube is still running ('state' Running or Stopping): wait with " +
        "DebugStatus, or DebugPause first. " +
        DebugLoop +
        "Requires a project to be open.")]
    public McpToolResponse DebugStep([Description(FromCursorDescription)] string? fromCursor = null)
    {
        // Parsed before Invoke, so the logged parameters show both the raw string and its meaning
        // even when the call fails.
        bool? parsed = ParseOptionalFlag(fromCursor);
        return Invoke("DebugStep", () =>
        {
            // Wait only covers acceptance of the step; the cube itself runs later, which is why
            // the result carries nothing but accepted.
            _neuroBotIntegration.DebugStep(new DebugStepInput { FromCursor = parsed }).Wait();
            return McpToolResponse.Ok(new { accepted = true });
        }, parameters: $"fromCursor=\"{fromCursor}\" -> {Show(parsed)}");
    }

    [McpServerTool]
    [Description(
        "Debugger 'To breakpoint' — the equivalent of the 'To breakpoint' button in ProjectMaker: continues the " +
        "run until the next cube with a breakpoint, a failed cube, or the end of the project. " +
        "This RUNS project code (the same as StartProject), so it needs a key with the project:run scope. " +
        "IMPORTANT: it returns as soon as the run is accepted, NOT when it stops — the result is not in this " +
        "response. Call DebugStatus until 'state' is Paused ('breakpointHit' true = stopped on a breakpoint, " +
        "'actionFailed' true = stopped on a failed cube) or Idle (the project reached its end). " +
        "Fails with failed_precondition while a cube is still running ('state' Running or Stopping): wait with " +
        "DebugStatus, or DebugPause first. " +
        DebugLoop +
        "Requires a project to be open.")]
    public McpToolResponse DebugRun([Description(FromCursorDescription)] string? fromCursor = null)
    {
        // Same parsing as DebugStep: blank or absent becomes null, leaving the continue-from
        // choice to ProjectMaker.
        bool? parsed = ParseOptionalFlag(fromCursor);
        return Invoke("DebugRun", () =>
        {
            // Returns once the run is queued, not when it stops; the stop point has to be read
            // with DebugStatus.
            _neuroBotIntegration.DebugRun(new DebugRunInput { FromCursor = parsed }).Wait();
            return McpToolResponse.Ok(new { accepted = true });
        }, parameters: $"fromCursor=\"{fromCursor}\" -> {Show(parsed)}");
    }

    [McpServerTool]
    [Description(
        "Pauses the debug run after the current cube finishes. The run stays RESUMABLE: continue it with DebugStep or " +
        "DebugRun. The difference from StopProject is how the running cube is treated: DebugPause lets it finish, " +
        "StopProject (like the 'Stop' button in ProjectMaker) interrupts it. " +
        "Neither ends the run: after StopProject the run usually stays Paused on the next cube and can be continued " +
        "the same way (Idle only if nothing is left to run). StopProject does nothing on a run that is already " +
        "Paused: the run stays Paused. " +
        "Needs a key with the project:run scope. It returns immediately and the pause takes effect only once the " +
        "running cube finishes: call DebugStatus until 'state' is Paused (it reads Stopping meanwhile). Safe to " +
        "call when nothing is running — then it does nothing and succeeds. One exception: right after StartProject, " +
        "while 'state' already reads Running but the debugger has not actually started yet, it fails with " +
        "failed_precondition — wait with DebugStatus and retry. Requires a project to be open.")]
    public McpToolResponse DebugPause()
        => Invoke("DebugPause", () =>
        {
            // A successful return does not mean the run is Paused yet; the state reads Stopping
            // until the running cube finishes.
            _neuroBotIntegration.DebugPause(new DebugPauseInput()).Wait();
            return McpToolResponse.Ok(new { accepted = true });
        });

    [McpServerTool]
    [Description(
        "Reads where the debug run of the open project stands. Read-only: works with a key that has only the " +
        "project:read scope. " +
        "This is how you WAIT for DebugStep, DebugRun, DebugPause and StartProject — they return before the cube runs, so poll this tool every second or two until " +
        "'state' is no longer Running/Stopping. " +
        "'state': Idle = no run in progress (never started, or the project reached its end); " +
        "Running = a cube is executing, poll again; " +
        "Paused = stopped between cubes (after a step, on a breakpoint, after DebugPause or StopProject, or on a failed cube) — now read variables, then DebugStep / DebugRun; " +
        "Stopping = a pause or stop was requested and waits for the current cube to finish, poll again. " +
        "'actionId' / 'groupId' = the cube the debugger is on: the one about to run when Paused, the running one " +
        "when Running; null when no cube is current. " +
        "'breakpointHit' = the pause is on a cube with a breakpoint. " +
        "'actionFailed' = the run paused ON a failed cube instead of moving past it; 'executionError' carries its " +
        "error message when known — fix the cube (or SetCursor elsewhere), then DebugStep / DebugRun. " +
        DebugLoop +
        "Requires a project to be open.")]
    public McpToolResponse DebugStatus()
        => Invoke("DebugStatus", () =>
        {
            // State is sent as its enum name, so clients compare against Idle, Running, Paused and
            // Stopping rather than numbers.
            var status = _neuroBotIntegration.GetDebugStatus().Result;
            return McpToolResponse.Ok(new
            {
                state = status.State.ToString(),
                actionId = status.ActionId,
                groupId = status.GroupId,
                breakpointHit = status.BreakpointHit,
                actionFailed = status.ActionFailed,
                executionError = status.ExecutionError
            });
        });

    /// <summary>
    /// Blank or absent means "no opinion": null tells ProjectMaker to settle the question itself.
    /// </summary>
    private static bool? ParseOptionalFlag(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : McpToolInvoker.ParseFlag(value);

    /// <summary>
    /// What the model actually passed, in words. A client that drops an argument itself would
    /// otherwise leave behind an answer that reads exactly like a working override — so the caller
    /// is shown what the string parsed to, not whether it was accepted.
    /// </summary>
    private static string Show(bool? value) => value?.ToString() ?? "default";

    /// <summary>
    /// Shared with the other tool classes so debug calls are logged and errors are shaped the same
    /// way.
    /// </summary>
    private McpToolResponse Invoke(string toolName, Func<McpToolResponse> action, string? parameters = null)
        => McpToolInvoker.Invoke(_logger, toolName, action, parameters);
}
