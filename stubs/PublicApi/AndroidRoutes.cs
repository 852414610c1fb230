// Stand-in for the Android side of the PublicApi (the ProjectMaker editor's device or the runner's devices):
// the device routes over a plain in-memory list read once from the settings section Android:Devices
// (Id, Name, Title, IsRunning, Width, Height, Source, Applications). Starting a device marks it running.
using static PublicApiStub.StubServer;

namespace PublicApiStub;

public static class AndroidRoutes
{
    public sealed class Device
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? Title { get; set; }
        public bool IsRunning { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string? Source { get; set; }
        public string? Applications { get; set; }
    }

    public static void Map(RouteGroupBuilder api, IConfiguration config)
    {
        var devices = (config.GetSection("Android:Devices").Get<List<Device>>() ?? []).ToDictionary(d => d.Id);
        object Meta(Device d) => new { id = d.Id, name = d.Name, title = d.Title, isRunning = d.IsRunning };
        IResult With(int id, Func<Device, object> answer)
        {
            lock (devices)
                return devices.TryGetValue(id, out var d) ? Results.Json(answer(d)) : Error(404, "not_found", $"Device {id} not found.");
        }

        MapOperation(api, "devices_list", () => { lock (devices) return Results.Json(new { devices = devices.Values.OrderBy(d => d.Id).Select(Meta).ToList() }); });
        MapOperation(api, "device_get", (int id) => With(id, Meta));
        MapOperation(api, "device_start", (int id) => With(id, d => { d.IsRunning = true; return new { success = true }; }));
        MapOperation(api, "device_screen_get", (int id) => With(id, d => new { width = d.Width, height = d.Height }));
        MapOperation(api, "device_source_get", (int id) => With(id, d => new { source = d.Source }));
        MapOperation(api, "device_apps_get", (int id) => With(id, d => new { applications = d.Applications }));
    }
}
