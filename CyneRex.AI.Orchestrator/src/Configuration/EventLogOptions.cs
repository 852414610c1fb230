/*
 * Holds settable values with these defaults: Enabled true, 25 MB per file, 3 files, 14 days, 1024
 * MB in total, and Directory null.
 */
namespace CyneRex.AI.Orchestrator.Configuration
{
    public sealed class EventLogOptions
    {
        public string? Directory { get; set; }
        public bool Enabled { get; set; } = true;
        public int MaxFileSizeMB { get; set; } = 25;
        public int MaxFileCount { get; set; } = 3;
        public int RetentionDays { get; set; } = 14;
        public int MaxTotalMB { get; set; } = 1024;
    }
}
