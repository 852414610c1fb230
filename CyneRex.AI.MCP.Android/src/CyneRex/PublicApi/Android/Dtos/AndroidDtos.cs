using System.Collections.Generic;

namespace CyneRex.PublicApi.Android.Dtos
{
    /// <summary>One device: its id (UI port), name, title and running state.</summary>
    public class MetadataDto
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Title { get; set; }
        public bool IsRunning { get; set; }
    }

    /// <summary>Real screen resolution in pixels.</summary>
    public class ScreenSizeDto
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class DevicesListResponse
    {
        public List<MetadataDto> Devices { get; set; } = new List<MetadataDto>();
    }

    public class DeviceStartResponse
    {
        public bool Success { get; set; }
    }

    public class RawSourceResponse
    {
        public string? Source { get; set; }
    }

    /// <summary>The installed applications as one JSON string.</summary>
    public class ApplicationsInfoResponse
    {
        public string? Applications { get; set; }
    }
}
