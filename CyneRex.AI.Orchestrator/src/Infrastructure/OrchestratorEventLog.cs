using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using CyneRex.AI.Orchestrator.Configuration;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Writes one human-readable file per session, by default under
/// <c>&lt;LocalApplicationData&gt;\ZenvalorPoster\AILogs</c>.
///
/// This class is the single place that decides how an event becomes text. It is schemaless:
/// it reflects over ANY public properties of the anonymous event record a call site builds,
/// so adding a payload to a call site NEVER requires changing this class. Long multi-line
/// strings render as literal blocks; long JSON renders as a literal block; everything
/// short collapses to <c>key: value</c>.
///
/// This logger is a debugging aid, not an operational dependency: every call swallows its
/// own exceptions and returns, so a full disk or a locked file can never take a session down.
/// </summary>
public sealed class OrchestratorEventLog : IDisposable
{
    /// <summary>Compact JSON used for nested payloads inside a text record.</summary>
    private static readonly JsonSerializerOptions _jsonInline = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Maps each session id to its writer. Ordinal comparison means ids that differ only by case
    /// get separate files.
    /// </summary>
    private readonly ConcurrentDictionary<string, SessionWriter> _writers = new(StringComparer.Ordinal);
    private readonly EventLogOptions _options;
    private readonly string _logDirectory;
    private readonly bool _enabled;
    private readonly ILogger _logger;
    private int _disposed;

    /// <summary>Whether file logging is active (enabled in options and directory creatable).</summary>
    public bool Enabled => _enabled;

    /// <summary>Resolved directory that session files are written into.</summary>
    public string LogDirectory => _logDirectory;

    public OrchestratorEventLog(EventLogOptions? options = null, ILogger? logger = null)
    {
        _options = options ?? new EventLogOptions();
        _logger = logger ?? NullLogger.Instance;

        // A blank or whitespace Directory option falls back to the per-user default folder.
        _logDirectory = string.IsNullOrWhiteSpace(_options.Directory)
            ? DefaultLogDirectory()
            : _options.Directory;

        // When logging is off in options, no directory is created and no retention sweep runs.
        if (!_options.Enabled)
        {
            _enabled = false;
            return;
        }

        try
        {
            Directory.CreateDirectory(_logDirectory);
            _enabled = true;
            _logger.LogInformation("OrchestratorEventLog enabled at {Dir}", _logDirectory);
            // Runs once, at startup, before any session writes. Later growth is bounded only by
            // per-session rotation.
            TryRunRetention();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OrchestratorEventLog disabled — cannot create directory {Dir}", _logDirectory);
            // Failing to create the directory turns logging off for the whole lifetime of this
            // instance.
            _enabled = false;
        }
    }

    /// <summary>
    /// Appends one event to the session's file. Safe to call on every hot path: disabled
    /// logging returns immediately, and any failure is swallowed after a debug-level note.
    /// <paramref name="record"/> is any object with public properties (an anonymous record);
    /// the log renders whatever it contains, so call sites can evolve freely.
    /// </summary>
    public void Log(string sessionId, object record)
    {
        // Blank session ids are dropped, since they would produce an empty or meaningless file
        // name.
        if (!_enabled || string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        // An atomic read of the disposed flag. A write that races Dispose can still reach a
        // disposed writer, and SessionWriter ignores writes after disposal.
        if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0)
        {
            return;
        }

        try
        {
            // The lookup runs under the lock that Dispose takes, so the factory runs once per
            // session (a second open of the same file would fail) and no writer is added after
            // Dispose has closed the others.
            SessionWriter writer;
            lock (_writers)
            {
                if (_disposed != 0)
                {
                    return;
                }
                writer = _writers.GetOrAdd(
                    sessionId,
                    sid => new SessionWriter(
                        Path.Combine(_logDirectory, Sanitize(sid) + ".log"),
                        _options.MaxFileSizeMB > 0 ? (long)_options.MaxFileSizeMB * 1024L * 1024L : 0L,
                        Math.Max(0, _options.MaxFileCount)));
            }

            writer.Write(FormatEvent(record));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "OrchestratorEventLog write failed for session {SessionId}", sessionId);
        }
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent, so only the first caller closes the writers.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        lock (_writers)
        {
            foreach (var writer in _writers.Values)
            {
                try { writer.Dispose(); }
                catch { /* best-effort shutdown */ }
            }
            _writers.Clear();
        }
    }

    // ------------------------------------------------------------------
    // Formatting
    // ------------------------------------------------------------------

    /// <summary>
    /// Renders one event as a text block. Reflection-driven: the well-known fields are emitted
    /// first in a fixed glance-order (timestamp, type, sessionId), then every remaining public
    /// property in declaration order. Only the event TYPE is load-bearing; payload fields are
    /// open-ended on purpose.
    /// </summary>
    private static string FormatEvent(object record)
    {
        // Only public instance properties are read, which is what an anonymous record exposes.
        var properties = record.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

        DateTimeOffset? timestamp = null;
        string? type = null;
        string? sessionId = null;

        // Anything that isn't one of the reserved keys is emitted afterward, in declaration order.
        var others = new List<(string Name, object? Value)>(properties.Length);

        foreach (var property in properties)
        {
            var value = property.GetValue(record);
            if (value is null)
            {
                continue; // null properties are omitted
            }

            // A reserved name with an unexpected type, such as timestamp given as a string, is not
            // reserved. It is printed as an ordinary field instead.
            if (property.Name == "timestamp" && value is DateTimeOffset ts)
            {
                timestamp = ts;
                continue;
            }

            if (property.Name == "type" && value is string t)
            {
                type = t;
                continue;
            }

            if (property.Name == "sessionId" && value is string s)
            {
                sessionId = s;
                continue;
            }

            others.Add((property.Name, value));
        }

        var sb = new StringBuilder(256);

        // Header: timestamp lead-in in UTC + event type + session.
        sb.Append('[');
        // Records without a timestamp are stamped with the time of formatting. The time is always
        // shown in UTC, whatever the input offset.
        var when = (timestamp ?? DateTimeOffset.UtcNow).UtcDateTime;
        sb.Append(when.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" UTC] ");
        // Records without a type show the label "event".
        sb.Append(type ?? "event");
        if (sessionId is not null)
        {
            sb.Append("  session=");
            sb.Append(sessionId);
        }
        sb.Append('\n');

        foreach (var (name, value) in others)
        {
            AppendField(sb, name, value!);
        }

        // Blank line separates events so long payloads do not blur record boundaries.
        sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Emits one <c>name: value</c> block. Strings go through the multi-line-aware path;
    /// scalars are inlined; everything else is JSON-serialized and inlined when short.
    /// </summary>
    private static void AppendField(StringBuilder sb, string name, object value)
    {
        if (value is string str)
        {
            AppendStringField(sb, name, str);
            return;
        }

        if (IsScalar(value))
        {
            sb.Append("  ").Append(name).Append(": ")
              .Append(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture))
              .Append('\n');
            return;
        }

        // Complex object / collection — serialize once, then decide between inline and block.
        string json;
        try
        {
            // A failed serialization, for example a cyclic graph, falls back to ToString so the
            // event is still logged.
            json = JsonSerializer.Serialize(value, _jsonInline);
        }
        catch
        {
            json = value.ToString() ?? string.Empty;
        }

        // Inline only short output that has no line breaks.
        if (json.Length <= 200 && json.IndexOf('\n') < 0)
        {
            sb.Append("  ").Append(name).Append(": ").Append(json).Append('\n');
            return;
        }

        sb.Append("  ").Append(name).Append(": |\n");
        // CRLF is normalized first, so Windows line endings do not leave stray carriage returns in
        // the indented block.
        foreach (var line in json.Replace("\r\n", "\n").Split('\n'))
        {
            sb.Append("    ").Append(line).Append('\n');
        }
    }

    /// <summary>
    /// Short single-line strings are inlined; long strings and anything with embedded newlines
    /// become indented <c>|</c> literal blocks so tool output reads naturally in the file.
    /// </summary>
    private static void AppendStringField(StringBuilder sb, string name, string value)
    {
        if (value.IndexOf('\n') < 0 && value.Length <= 200)
        {
            sb.Append("  ").Append(name).Append(": ").Append(value).Append('\n');
            return;
        }

        sb.Append("  ").Append(name).Append(": |\n");
        foreach (var line in value.Replace("\r\n", "\n").Split('\n'))
        {
            sb.Append("    ").Append(line).Append('\n');
        }
    }

    /// <summary>
    /// Enums are checked by type, since the pattern list cannot name every enum. Enums print by
    /// name through Convert.ToString.
    /// </summary>
    private static bool IsScalar(object v) =>
        v is bool or sbyte or byte or short or ushort or int or uint or long or ulong
           or float or double or decimal or DateTime or DateTimeOffset or TimeSpan or Guid
        || v.GetType().IsEnum;

    // ------------------------------------------------------------------
    // Retention / size limits
    // ------------------------------------------------------------------

    /// <summary>
    /// Best-effort sweep of EXISTING files matching <c>*.log*</c> (primary and rotated archives):
    /// deletes by age and total-size caps before any session writes. Single pass.
    /// </summary>
    private void TryRunRetention()
    {
        try
        {
            var dir = new DirectoryInfo(_logDirectory);
            if (!dir.Exists)
            {
                return;
            }

            // The *.log* pattern also matches rotated names such as x.1.log, so archives count
            // toward both caps.
            var files = dir.EnumerateFiles("*.log*", SearchOption.TopDirectoryOnly).ToList();

            // 1) age
            if (_options.RetentionDays > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-_options.RetentionDays);
                // The list is copied with ToList, because files is modified while the loop runs.
                foreach (var f in files.Where(f => f.LastWriteTimeUtc < cutoff).ToList())
                {
                    // A file is removed from the list only after its delete succeeds, so a locked
                    // file still counts toward the size total.
                    try { f.Delete(); files.Remove(f); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Cannot delete old log {File}", f.FullName); }
                }
            }

            // 2) total size, oldest first
            if (_options.MaxTotalMB > 0)
            {
                // For example, MaxTotalMB 100 gives a cap of 104857600 bytes. Files are deleted
                // oldest first until the total is at or under the cap.
                var capBytes = (long)_options.MaxTotalMB * 1024L * 1024L;
                var total = files.Sum(f => f.Length);
                if (total > capBytes)
                {
                    foreach (var f in files.OrderBy(f => f.LastWriteTimeUtc))
                    {
                        if (total <= capBytes)
                        {
                            break;
                        }
                        var len = f.Length;
                        // The total drops only after a successful delete. If locked files keep it
                        // above the cap, the loop simply runs out of files.
                        try { f.Delete(); total -= len; }
                        catch (Exception ex) { _logger.LogDebug(ex, "Cannot delete log {File}", f.FullName); }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Log retention sweep failed");
        }
    }

    private static string DefaultLogDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenvalorPoster",
            "AILogs");

    /// <summary>
    /// Replaces characters that are invalid in file names with '_'. This means "a/b" and "a_b" map
    /// to the same file.
    /// </summary>
    private static string Sanitize(string sessionId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = sessionId.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// Per-session writer that appends to the primary file. When the primary reaches its size
    /// cap, it is closed and shifted through the archive chain (<c>.1</c> … <c>.N</c>) before
    /// being reopened fresh — at most MaxFileCount+1 files per session.
    /// </summary>
    private sealed class SessionWriter : IDisposable
    {
        private readonly object _lock = new();
        private readonly string _path;
        /// <summary>
        /// Byte cap for the PRIMARY file before rotation; 0 = unlimited.
        /// </summary>
        private readonly long _maxFileSizeBytes;
        private readonly int _maxFileCount;
        private StreamWriter? _writer;
        private bool _disposed;

        /// <summary>
        /// Opens the file at construction, so a failure to open surfaces in Log's catch and no
        /// writer is added for that call.
        /// </summary>
        public SessionWriter(string path, long maxFileSizeBytes, int maxFileCount)
        {
            _path = path;
            _maxFileSizeBytes = maxFileSizeBytes;
            _maxFileCount = maxFileCount;
            _writer = OpenAppend(path);
        }

        /// <summary>
        /// Writes one complete record. The stream is flushed after every record, so any
        /// event that has been logged is on disk immediately — a crash mid-tool cannot
        /// swallow the lines written just before it.
        /// </summary>
        public void Write(string text)
        {
            // Serializes writes, rotation and dispose for one session, so records never interleave
            // inside a file.
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }

                _writer!.Write(text); // autoflush per record (OpenAppend sets AutoFlush = true)

                // The stream position is used as the file size. In append mode it starts at the
                // existing length, so a reopened file counts its old content.
                if (_maxFileSizeBytes > 0 && _writer.BaseStream.Position >= _maxFileSizeBytes)
                {
                    // Rotation happens after the write, so one record may push the file past the
                    // cap before it is rolled.
                    TryRotate();
                }
            }
        }

        /// <summary>
        /// Rolls the current primary file through the <c>.1</c> … <c>.N</c> archive chain and reopens.
        ///
        /// With <c>MaxFileCount &lt;= 0</c> no archives are kept and the primary is simply removed
        /// (write continues on a fresh file). Otherwise the oldest archive <c>.N</c> is deleted,
        /// every remaining archive moves one index up (<c>.(N-1)</c>→<c>.N</c>, …, <c>.1</c>→<c>.2</c>),
        /// and the primary becomes <c>.1</c>.
        /// </summary>
        private void TryRotate()
        {
            try
            {
                // The current writer is closed first, because the file cannot be moved or deleted
                // while it is open.
                _writer!.Flush();
                _writer.Dispose();

                if (_maxFileCount <= 0)
                {
                    File.Delete(_path);
                }
                else
                {
                    // drop the oldest archive so its slot is free
                    var oldest = ArchivePath(_path, _maxFileCount);
                    if (File.Exists(oldest))
                    {
                        File.Delete(oldest);
                    }
                    // shift from the highest index down so no slot is overwritten
                    for (int i = _maxFileCount - 1; i >= 1; i--)
                    {
                        var src = ArchivePath(_path, i);
                        var dst = ArchivePath(_path, i + 1);
                        if (File.Exists(src))
                        {
                            File.Move(src, dst);
                        }
                    }
                    // the primary becomes ".1"
                    File.Move(_path, ArchivePath(_path, 1));
                }

                _writer = OpenAppend(_path);
            }
            catch
            {
                // best-effort: if rotation fails, keep appending to what exists
                try { _writer = OpenAppend(_path); } catch { /* give up on this session */ }
            }
        }

        /// <summary>
        /// Archive path for index <paramref name="index"/> when the primary is
        /// <paramref name="primaryPath"/>: inserts ".N" before the primary's extension.
        /// Example: ArchivePath("foo.log", 2) = "foo.2.log"; ArchivePath("foo", 1) = "foo.1".
        /// </summary>
        private static string ArchivePath(string primaryPath, int index)
        {
            var dir = System.IO.Path.GetDirectoryName(primaryPath) ?? string.Empty;
            var nameNoExt = System.IO.Path.GetFileNameWithoutExtension(primaryPath);
            var ext = System.IO.Path.GetExtension(primaryPath);
            return System.IO.Path.Combine(dir, $"{nameNoExt}.{index}{ext}");
        }

        /// <summary>
        /// AutoFlush puts every record on disk at once. FileShare.Read lets the file be read while
        /// it is being written.
        /// </summary>
        private static StreamWriter OpenAppend(string path) =>
            new(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.UTF8)
            {
                AutoFlush = true,
            };

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                try { _writer!.Dispose(); } catch { /* best-effort shutdown */ }
            }
        }
    }
}
