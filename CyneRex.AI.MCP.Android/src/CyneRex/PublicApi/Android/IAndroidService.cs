using System.Collections.Generic;
using System.Threading.Tasks;
using CyneRex.PublicApi.Android.Dtos;

namespace CyneRex.PublicApi.Android
{
    /// <summary>
    /// The PublicApi's Android device operations, as the MCP tools call them.
    /// </summary>
    public interface IAndroidService
    {
        Task<IReadOnlyList<MetadataDto>> ListDevicesAsync();
        Task<bool> StartDeviceAsync(int id);
        Task<MetadataDto> GetMetadataAsync(int id);
        Task<ScreenSizeDto> GetScreenSizeAsync(int id);
        Task<string> GetRawSourceAsync(int id);
        Task<string> GetApplicationsInfoAsync(int id);
    }
}
