/*
 * Exposes one MCP tool that returns the current screen's UI tree as XML text, resolving deviceId
 * through ResolveDeviceIdAsync before calling IAndroidService.GetRawSourceAsync inside
 * InvokeAsync.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using CyneRex.AI.MCP.Android.McpTools.Abstraction;
using CyneRex.PublicApi.Android;

namespace CyneRex.AI.MCP.Android.McpTools;

public class AppiumTools : BaseTools
{
    public AppiumTools(IAndroidService androidService, ILogger<AppiumTools> logger)
        : base(androidService, logger)
    {
    }

    /// <summary>
    /// Both awaits use ConfigureAwait(false), so continuations do not resume on a captured context;
    /// a null source comes back from the HTTP client as an empty string.
    /// </summary>
    [McpServerTool, Description("Gets raw XML source of the current screen (Appium page source).")]
    public Task<CallToolResult> GetRawSource(
        [Description("Device id (its UI port). Leave 0 to target the only device this process drives — always the case in the ProjectMaker editor; on the ZenvalorPoster runner, where each worker thread drives its own device, pass an id from ListDevices.")]
        int deviceId = 0
    ) => InvokeAsync(nameof(GetRawSource), async () => await _androidService.GetRawSourceAsync(await ResolveDeviceIdAsync(deviceId).ConfigureAwait(false)).ConfigureAwait(false), $"deviceId={deviceId}");
}
