/*
 * Exposes one MCP tool that returns a device's installed applications. The deviceId goes through
 * ResolveDeviceIdAsync, the resolved id goes to IAndroidService.GetApplicationsInfoAsync, and the
 * whole call runs inside InvokeAsync with the tool name and a "deviceId=N" argument string.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.Android.McpTools.Abstraction;
using CyneRex.PublicApi.Android;

namespace CyneRex.AI.MCP.Android.McpTools;

public class AppTools : BaseTools
{
    public AppTools(IAndroidService androidService, ILogger<AppTools> logger)
        : base(androidService, logger)
    {
    }

    /// <summary>
    /// The result is the service's string passed on unchanged; the HTTP client turns a missing
    /// applications field into an empty string rather than null.
    /// </summary>
    [McpServerTool, Description("Gets detailed information about all installed applications as a JSON string (package name, launch activity, display name, version, and whether it is a system app).")]
    public Task<CallToolResult> GetApplicationsInfo(
        [Description("Device id (its UI port). Leave 0 to target the only device this process drives — always the case in the ProjectMaker editor; on the ZenvalorPoster runner, where each worker thread drives its own device, pass an id from ListDevices.")]
        int deviceId = 0
    ) => InvokeAsync(nameof(GetApplicationsInfo), async () => await _androidService.GetApplicationsInfoAsync(await ResolveDeviceIdAsync(deviceId).ConfigureAwait(false)).ConfigureAwait(false), $"deviceId={deviceId}");
}
