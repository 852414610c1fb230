using System.Runtime.InteropServices;

namespace CyneRex.VsExt.ComDataModel.Interfaces
{
    /// <summary>
    /// Service id under which the VS extension offers its service (VS "S..." service-id pattern).
    /// </summary>
    [ComVisible(true)]
    [Guid("6E0B8E3A-5C1F-4F7D-9B7A-2D4C1E8F3A10")]
    public interface SZenvalorPosterVisualStudioExtensionService
    {
    }

    /// <summary>
    /// The service the VS extension implements inside Visual Studio.
    /// </summary>
    [ComVisible(true)]
    [Guid("B3F1D6C2-7A4E-4C8B-A1E5-9F2D3C4B5A61")]
    public interface IZenvalorPosterVisualStudioExtensionService
    {
        /// <summary>
        /// Port of the extension's SignalR hub, not positive when it does not listen.
        /// </summary>
        int SignalRPort();
    }
}
