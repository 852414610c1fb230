/*
 * Gives MCP tool classes one way to run a PublicApi call and turn its outcome into a
 * CallToolResult. A derived tool passes its work as a delegate to InvokeAsync, which logs the
 * call, times it, and maps the result either to a text block or, for each known failure type, to
 * an error result holding a serialized McpToolResponse. Cancellation is the one failure that is
 * rethrown instead of returned. ResolveDeviceIdAsync turns a deviceId of 0 into the id of the
 * single running device; when it runs inside the delegate, its InvalidOperationException reaches
 * the agent as an error result with its message.
 */
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CyneRex.AI.MCP.Android.DTOs;
using CyneRex.AI.MCP.Android.Services;
using CyneRex.PublicApi.Android;

namespace CyneRex.AI.MCP.Android.McpTools.Abstraction
{
    public abstract class BaseTools
    {
        /// <summary>
        /// Device-addressing text shared by every tool that targets one device — kept in one place so
        /// the agent reads the same guidance on every tool.
        /// </summary>
        protected const string DeviceIdDescription =
            "Device id (its UI port). Leave 0 to target the only device this process drives — always the case in the ProjectMaker editor; on the ZenviRex runner, where each worker thread drives its own device, pass an id from ListDevices.";

        /// <summary>
        /// Returned for unexpected exceptions, so their details appear only in the server log
        /// written by the LogError call in the last catch.
        /// </summary>
        private const string GenericFailureMessage = "Internal error calling PublicApi. See server logs for details.";

        /// <summary>
        /// Used by ResolveDeviceIdAsync to list the running devices, and open to derived tools for
        /// their own calls.
        /// </summary>
        protected readonly IAndroidService _androidService;
        protected readonly Microsoft.Extensions.Logging.ILogger _logger;

        protected BaseTools(IAndroidService androidService, Microsoft.Extensions.Logging.ILogger logger)
        {
            _androidService = androidService;
            _logger = logger;
        }

        /// <summary>
        /// Turns the optional <c>deviceId</c> tool argument into a concrete device id.
        /// </summary>
        /// <remarks>
        /// 0 means "the device this process drives", which is only unambiguous when exactly one is
        /// running. When several are running, picking one silently would drive a device the
        /// caller did not ask for — so that case fails loudly and lists the candidates instead.
        /// </remarks>
        protected async Task<int> ResolveDeviceIdAsync(int deviceId)
        {
            // Any positive id is passed through without checking it against the running devices;
            // negative values fall through and are treated like 0.
            if (deviceId > 0)
            {
                return deviceId;
            }

            var devices = await _androidService.ListDevicesAsync().ConfigureAwait(false);
            if (devices.Count == 0)
            {
                throw new InvalidOperationException("No device is running in this process.");
            }

            // With devices 5001 and 5002 running, the message reads "2 devices are running (ids:
            // 5001, 5002). Pass an explicit deviceId."
            if (devices.Count > 1)
            {
                throw new InvalidOperationException(
                    $"{devices.Count} devices are running (ids: {string.Join(", ", devices.Select(d => d.Id))}). Pass an explicit deviceId.");
            }

            return devices[0].Id;
        }

        /// <summary>
        /// Invokes an action and returns a CallToolResult, catching exceptions.
        /// </summary>
        protected async Task<CallToolResult> InvokeAsync<T>(string toolName, Func<Task<T>> action, string parameters = null)
        {
            _logger.LogInformation("[McpTool] {ToolName} invoked{Params}", toolName, 
                parameters != null ? " with: " + parameters : "");

            var sw = Stopwatch.StartNew();
            try
            {
                var result = await action().ConfigureAwait(false);
                sw.Stop();
                // The logged size is the length of ToString(), or 0 for a null result; only for a
                // string result does it equal the length of the text sent to the agent.
                var resultString = result?.ToString();
                var size = resultString?.Length ?? 0;
                _logger.LogInformation("[McpTool] {ToolName} completed in {ElapsedMs}ms, result size: {ResultSize} chars", 
                    toolName, sw.ElapsedMilliseconds, size);
                return Success(result);
            }
            catch (PublicApiCallException ex)
            {
                sw.Stop();
                _logger.LogWarning(ex, "[McpTool] {ToolName} got {StatusCode} from PublicApi after {ElapsedMs}ms",
                    toolName, (int)ex.StatusCode, sw.ElapsedMilliseconds);
                // The PublicApi's own response, relayed so the agent can see how to fix the problem.
                return Failure(McpToolResponse.Fail(ex));
            }
            catch (OperationCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // This filtered catch has to come before the plain OperationCanceledException
                // catch, so that a cancellation caused by a timeout (such as HttpClient's, whose
                // inner exception is a TimeoutException) becomes an error result instead of being
                // rethrown.
                sw.Stop();
                _logger.LogWarning(ex, "[McpTool] {ToolName} timed out after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
                return Failure(McpToolResponse.Fail($"PublicApi did not answer in time: {ex.Message}"));
            }
            catch (OperationCanceledException)
            {
                sw.Stop();
                _logger.LogInformation("[McpTool] {ToolName} cancelled after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
                // Rethrowing passes the cancellation on to the caller instead of turning it into
                // an error result.
                throw;
            }
            catch (InvalidOperationException ex)
            {
                // Thrown deliberately by the service layer with a message worth reading.
                sw.Stop();
                _logger.LogWarning(ex, "[McpTool] {ToolName} rejected after {ElapsedMs}ms: {Message}",
                    toolName, sw.ElapsedMilliseconds, ex.Message);
                // The message becomes the error text, so the list of device ids from
                // ResolveDeviceIdAsync reaches the agent unchanged.
                return Failure(McpToolResponse.Fail(ex.Message));
            }
            catch (HttpRequestException ex)
            {
                sw.Stop();
                _logger.LogWarning(ex, "[McpTool] {ToolName} could not reach PublicApi after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
                return Failure(McpToolResponse.Fail($"PublicApi is not reachable: {ex.Message}"));
            }
            catch (Exception ex)
            {
                sw.Stop();
                _logger.LogError(ex, "[McpTool] {ToolName} FAILED after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
                return Failure(McpToolResponse.Fail(GenericFailureMessage));
            }
        }

        /// <summary>
        /// A null result gives an empty content list and a string is sent as is, without JSON
        /// quoting. Anything else is serialized with declared type object, so System.Text.Json
        /// writes the members of its runtime type.
        /// </summary>
        private static CallToolResult Success(object result) => new CallToolResult
        {
            Content = result == null
                ? new List<ContentBlock>()
                : new List<ContentBlock>
                {
                    new TextContentBlock
                    {
                        Text = result is string s
                            ? s
                            : JsonSerializer.Serialize(result, McpJsonUtilities.DefaultOptions.GetTypeInfo(typeof(object))),
                    },
                },
        };

        /// <summary>
        /// IsError marks the result as a tool failure; the text is the McpToolResponse JSON, in
        /// which a null Error or Body is left out because of their WhenWritingNull attributes.
        /// </summary>
        private static CallToolResult Failure(McpToolResponse response) => new CallToolResult
        {
            IsError = true,
            Content = new List<ContentBlock>
            {
                new TextContentBlock
                {
                    Text = JsonSerializer.Serialize(response, McpJsonUtilities.DefaultOptions),
                },
            },
        };
    }
}
