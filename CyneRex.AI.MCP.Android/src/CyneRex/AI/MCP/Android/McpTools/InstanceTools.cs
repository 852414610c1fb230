/*
 * Exposes the device-level MCP tools, which list devices, start one, and read its metadata and
 * screen size. Every tool except ListDevices takes a deviceId defaulting to 0, passes it to
 * ResolveDeviceIdAsync and forwards only the resolved id to IAndroidService. Each call is wrapped
 * by InvokeAsync with the tool name and, where an id is taken, a "deviceId=N" string. ListDevices
 * is the call that supplies the ids the other tools take.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.Android.McpTools.Abstraction;
using CyneRex.PublicApi.Android;
using CyneRex.PublicApi.Android.Dtos;

namespace CyneRex.AI.MCP.Android.McpTools;

public class InstanceTools : BaseTools
{
    public InstanceTools(IAndroidService androidService, ILogger<InstanceTools> logger)
        : base(androidService, logger)
    {
    }

    /// <summary>
    /// Takes no id and skips ResolveDeviceIdAsync; through HttpAndroidServiceClient it is a GET of
    /// android/devices that returns the Devices list of the response.
    /// </summary>
    [McpServerTool, Description("Lists the devices this process drives: id, name, title and whether each is running. The ProjectMaker editor always drives exactly one; the ZenvalorPoster runner drives one per worker thread, so call this first to learn which id to pass to the other tools.")]
    public Task<CallToolResult> ListDevices() => InvokeAsync(nameof(ListDevices), async () => await _androidService.ListDevicesAsync().ConfigureAwait(false));

    /// <summary>
    /// The returned bool is the Success field of the start response, not a separate status read;
    /// the POST goes to android/devices/{id}/start with no body.
    /// </summary>
    [McpServerTool, Description("Brings the device up so it can be inspected. Idempotent: does nothing if the device is already running. Returns the resulting running state. This is an inspection helper for your own tool calls, not the way to fulfil a user request to start a device — for that build an AvdManager|Start action.")]
    public Task<CallToolResult> StartDevice(
        [Description("Device id (its UI port). Leave 0 to target the only device this process drives — always the case in the ProjectMaker editor; on the ZenvalorPoster runner, where each worker thread drives its own device, pass an id from ListDevices.")]
        int deviceId = 0
    ) => InvokeAsync(nameof(StartDevice), async () => await _androidService.StartDeviceAsync(await ResolveDeviceIdAsync(deviceId).ConfigureAwait(false)).ConfigureAwait(false), $"deviceId={deviceId}");

    /// <summary>
    /// Returns the MetadataDto read straight from android/devices/{id}, with no wrapper response
    /// type to unwrap.
    /// </summary>
    [McpServerTool, Description("Gets information about a device: id, name, title and whether it is running (isRunning).")]
    public Task<CallToolResult> GetMetadata(
        [Description("Device id (its UI port). Leave 0 to target the only device this process drives — always the case in the ProjectMaker editor; on the ZenvalorPoster runner, where each worker thread drives its own device, pass an id from ListDevices.")]
        int deviceId = 0
    ) => InvokeAsync(nameof(GetMetadata), async () => await _androidService.GetMetadataAsync(await ResolveDeviceIdAsync(deviceId).ConfigureAwait(false)).ConfigureAwait(false), $"deviceId={deviceId}");

    /// <summary>
    /// Reads android/devices/{id}/screen; any non-success status reaches the caller as
    /// PublicApiCallException from the HTTP client, carrying the server's status code and message.
    /// </summary>
    [McpServerTool, Description("Gets the real screen resolution of the device in pixels (width, height) — the coordinate space of coordinate-based gestures (DroidEmulation|Touch, DroidEmulation|Swipe, DroidEmulation|PixelClick). Use it instead of guessing a resolution or parsing the root node bounds out of GetRawSource. Requires a running device: call StartDevice first if GetMetadata reports isRunning=false.")]
    public Task<CallToolResult> GetScreenSize(
        [Description("Device id (its UI port). Leave 0 to target the only device this process drives — always the case in the ProjectMaker editor; on the ZenvalorPoster runner, where each worker thread drives its own device, pass an id from ListDevices.")]
        int deviceId = 0
    ) => InvokeAsync(nameof(GetScreenSize), async () => await _androidService.GetScreenSizeAsync(await ResolveDeviceIdAsync(deviceId).ConfigureAwait(false)).ConfigureAwait(false), $"deviceId={deviceId}");
}
