using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using CyneRex.AI.Abstracts.Dtos;

namespace CyneRex.AI.Chat.Api.Services
{
    /// <summary>
    /// Хранилище истории чатов: один JSON-файл на сессию в %LOCALAPPDATA%\ZenvalorPoster\AIChats.
    /// Чтение при обращении, запись только в конце хода. Метод AppendTurn под лок — безопасно
    /// при двух параллельных запросах внутри процесса. Запись идёт через временный файл,
    /// который затем подменяет основной.
    /// </summary>
    public sealed class ChatHistoryStore
    {
        private static readonly string DefaultStoreDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenvalorPoster",
            "AIChats");

        private static readonly JsonSerializerOptions _writeOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            // Чат-истории содержат кириллицу / спецсимволы — без UnsafeRelaxedJsonEscaping
            // .NET кодирует их как \uXXXX, и файл становится нечитаемым в редакторах.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private static readonly JsonSerializerOptions _readOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private readonly string _storeDir;
        private readonly ChatHistoryOptions _options;
        private readonly ILogger<ChatHistoryStore> _logger;
        // Track sessions we've saved this process — for these, TakeSeeds returns null
        // to avoid double-injection (seeds were already sent once at session start).
        private readonly ConcurrentDictionary<string, bool> _warmedSessions = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessionLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        private readonly object _indexLock = new object();
        private Dictionary<string, ProjectIndexEntry> _projectIndex;

        public ChatHistoryStore()
            : this(null, null)
        {
        }

        public ChatHistoryStore(string storeDir, ChatHistoryOptions options, ILogger<ChatHistoryStore> logger = null)
        {
            _storeDir = storeDir ?? DefaultStoreDir;
            _options = options ?? new ChatHistoryOptions();
            _logger = logger ?? NullLogger<ChatHistoryStore>.Instance;

            try { Directory.CreateDirectory(_storeDir); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to create chat store directory {Dir}", _storeDir); }

            TryRunRetention();
        }

        /// <summary>
        /// Добавляет ход в историю сессии. Создаёт файл при первом вызове, обновляет UpdatedAt
        /// при каждом вызове, Title задаётся по первому сообщению пользователя. Мета
        /// (service/model/mode) обновляется только непустыми значениями.
        /// </summary>
        public void AppendTurn(
            string sessionId,
            string userMessage,
            string assistantReply,
            string service,
            string model,
            string mode,
            string projectName = null,
            string projectDirectory = null,
            string projectId = null)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return;

            // One semaphore per session id serialises read-modify-write of that session's file
            // within this process; different sessions proceed in parallel.
            var gate = _sessionLocks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
            gate.Wait();
            try
            {
                var path = FilePath(sessionId);
                ChatFile chat;
                if (File.Exists(path))
                {
                    // A corrupt file is replaced by a fresh chat holding only this turn; CreatedAt
                    // stays at its default. A file that cannot be read now (locked by another
                    // process) is left as it is, and this turn is not saved.
                    try { chat = TryReadFile(path, throwIfUnreadable: true) ?? new ChatFile { SessionId = sessionId }; }
                    catch (IOException ex)
                    {
                        _logger.LogError(ex, "Cannot read chat file {Path} — turn not saved", path);
                        return;
                    }
                }
                else
                {
                    chat = new ChatFile { SessionId = sessionId, CreatedAt = DateTimeOffset.UtcNow };
                    // Only a new session can push the count over MaxChatCount, so the limit is
                    // enforced before its file is first written.
                    TryEnforceCountLimit();
                }

                if (!string.IsNullOrEmpty(service)) chat.Service = service;
                if (!string.IsNullOrEmpty(model)) chat.Model = model;
                if (!string.IsNullOrEmpty(mode)) chat.Mode = mode;

                // Мета проекта обновляется, только если ход относится к тому же проекту, что и сессия.
                var sameProject = string.IsNullOrEmpty(projectId)
                    || string.IsNullOrEmpty(chat.ProjectId)
                    || string.Equals(chat.ProjectId, projectId, StringComparison.OrdinalIgnoreCase);
                if (sameProject)
                {
                    if (!string.IsNullOrEmpty(projectName)) chat.ProjectName = projectName;
                    if (!string.IsNullOrEmpty(projectDirectory)) chat.ProjectDirectory = projectDirectory;
                    // ProjectId is set once and never overwritten, so a session stays bound to its
                    // first project.
                    if (!string.IsNullOrEmpty(projectId) && string.IsNullOrEmpty(chat.ProjectId)) chat.ProjectId = projectId;
                }

                chat.UpdatedAt = DateTimeOffset.UtcNow;
                if (string.IsNullOrEmpty(chat.Title) && !string.IsNullOrEmpty(userMessage))
                {
                    // Title is capped at 80 characters plus an ellipsis, e.g. a 200-character
                    // message becomes its first 80 characters followed by "…".
                    chat.Title = userMessage.Length <= 80 ? userMessage : userMessage.Substring(0, 80) + "…";
                }

                var now = DateTimeOffset.UtcNow;
                // User and assistant are always appended as a pair with one timestamp; GetMessages
                // and MessageCount rely on this even/odd layout.
                chat.Messages.Add(new ChatMessage { Role = "user", Content = userMessage ?? string.Empty, Timestamp = now });
                chat.Messages.Add(new ChatMessage { Role = "assistant", Content = assistantReply ?? string.Empty, Timestamp = now });
                WriteFile(path, chat);
                // Marking the session warm after a save stops TakeSeeds from re-sending history
                // the live session already holds.
                _warmedSessions[sessionId] = true;

                lock (_indexLock)
                {
                    // A null index is left for EnsureIndexLocked to rebuild from disk; sessions
                    // without a project id are never indexed.
                    if (_projectIndex != null && !string.IsNullOrEmpty(chat.ProjectId))
                    {
                        _projectIndex[sessionId] = new ProjectIndexEntry(chat.ProjectId, chat.UpdatedAt);
                    }
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Список всех чатов, отсортированный по последней активности (desc).
        /// </summary>
        public List<ChatSummaryDto> GetChatList()
        {
            if (!Directory.Exists(_storeDir)) return new List<ChatSummaryDto>();

            var result = new List<ChatSummaryDto>();
            // Only top-level *.json files are read; ".tmp" leftovers from interrupted writes are
            // skipped by the pattern.
            foreach (var file in Directory.GetFiles(_storeDir, "*.json"))
            {
                try
                {
                    var chat = TryReadFile(file);
                    if (chat == null || string.IsNullOrEmpty(chat.SessionId)) continue;
                    result.Add(new ChatSummaryDto
                    {
                        SessionId = chat.SessionId,
                        Title = chat.Title ?? chat.SessionId,
                        Service = chat.Service,
                        Model = chat.Model,
                        Mode = chat.Mode,
                        ProjectName = chat.ProjectName,
                        ProjectDirectory = chat.ProjectDirectory,
                        ProjectId = chat.ProjectId,
                        CreatedAt = chat.CreatedAt,
                        UpdatedAt = chat.UpdatedAt,
                        MessageCount = chat.Messages.Count / 2
                    });
                }
                catch
                {
                    // Невалидный файл — пропускаем, история остальных не страдает.
                }
            }

            return result.OrderByDescending(c => c.UpdatedAt).ToList();
        }

        /// <summary>
        /// Все ходы сессии в порядке хронологии. Пустой список, если сессия не существует.
        /// </summary>
        public List<ChatMessageDto> GetMessages(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return new List<ChatMessageDto>();
            var path = FilePath(sessionId);
            if (!File.Exists(path)) return new List<ChatMessageDto>();

            var chat = TryReadFile(path);
            if (chat == null) return new List<ChatMessageDto>();

            var result = new List<ChatMessageDto>();
            // Messages are read as pairs; a trailing unpaired message is ignored and a pair not
            // starting with "user" is skipped.
            for (var i = 0; i + 1 < chat.Messages.Count; i += 2)
            {
                var user = chat.Messages[i];
                var assistant = chat.Messages[i + 1];
                if (user.Role != "user") continue;
                result.Add(new ChatMessageDto
                {
                    UserMessage = user.Content,
                    AssistantMessage = assistant.Content,
                    Mode = chat.Mode,
                    Model = chat.Model,
                    Service = chat.Service,
                    Timestamp = user.Timestamp
                });
            }

            return result;
        }

        /// <summary>
        /// Возвращает seed-пары для warmup сессии. Если сессия уже «прогревалась» в этом процессе
        /// (TakeSeeds вызывался раньше, либо был AppendTurn), возвращает null чтобы предотвратить
        /// двойную инъекцию. Иначе возвращает последние 20 пар из файла (или null, если ходов нет).
        /// </summary>
        public List<SeedMessageDto> TakeSeeds(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return null;
            // Only the first call per process gets seeds; later calls and sessions saved here
            // return null.
            if (_warmedSessions.ContainsKey(sessionId)) return null; // already warm in this process

            var existing = GetMessages(sessionId);
            // Nothing is marked warm when there is no history, so a later call can still seed.
            if (existing.Count == 0) return null;

            // Only the caller that marks the session warm gets the seeds, so two parallel first
            // requests do not both inject them.
            if (!_warmedSessions.TryAdd(sessionId, true)) return null;

            // Last 20 pairs for seeding
            var recent = Math.Max(0, existing.Count - 20);
            var seeds = new List<SeedMessageDto>();
            foreach (var pair in existing.Skip(recent))
            {
                seeds.Add(new SeedMessageDto { Role = "user", Content = pair.UserMessage });
                seeds.Add(new SeedMessageDto { Role = "assistant", Content = pair.AssistantMessage });
            }
            return seeds;
        }

        /// <summary>
        /// Метаданные одной сессии. Null, если сессия не существует или файл не читается.
        /// </summary>
        public ChatSummaryDto GetSummary(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return null;
            var path = FilePath(sessionId);
            if (!File.Exists(path)) return null;

            var chat = TryReadFile(path);
            if (chat == null) return null;

            return new ChatSummaryDto
            {
                SessionId = chat.SessionId,
                Title = chat.Title ?? chat.SessionId,
                Service = chat.Service,
                Model = chat.Model,
                Mode = chat.Mode,
                ProjectName = chat.ProjectName,
                ProjectDirectory = chat.ProjectDirectory,
                ProjectId = chat.ProjectId,
                CreatedAt = chat.CreatedAt,
                UpdatedAt = chat.UpdatedAt,
                MessageCount = chat.Messages.Count / 2
            };
        }

        /// <summary>
        /// Возвращает session_id самой свежей сессии с заданным ProjectId.
        ///
        /// Возвращает null если ни одна сессия с этим проектом не найдена.
        ///
        /// Использует lazy-построенный индекс session_id → (project_id, updated_at):
        /// при первом вызове сканирует store_dir, читает все файлы и фильтрует по ProjectId.
        /// Связки обновляются в AppendTurn после записи файла и удаляются в DeleteChat.
        /// Так повторные поиски не читают файлы, без отдельного файла индекса на диске.
        /// </summary>
        public string FindLatestSessionByProject(string projectId)
        {
            if (string.IsNullOrWhiteSpace(projectId)) return null;

            lock (_indexLock)
            {
                EnsureIndexLocked();
                // Null means the index build failed; the next call retries.
                if (_projectIndex == null) return null;

                // Find candidate with max(updated_at) across all entries matching projectId.
                while (true)
                {
                    string bestSessionId = null;
                    var bestUpdatedAt = DateTimeOffset.MinValue;
                    foreach (var kv in _projectIndex)
                    {
                        if (!string.Equals(kv.Value.ProjectId, projectId, StringComparison.OrdinalIgnoreCase)) continue;
                        // Strictly greater, so on equal UpdatedAt the first entry met wins and
                        // MinValue timestamps never match.
                        if (kv.Value.UpdatedAt > bestUpdatedAt)
                        {
                            bestUpdatedAt = kv.Value.UpdatedAt;
                            bestSessionId = kv.Key;
                        }
                    }
                    if (bestSessionId == null) return null;

                    var path = FilePath(bestSessionId);
                    if (File.Exists(path)) return bestSessionId;

                    // Файл удалён в обход DeleteChat — выкидываем из индекса и пробуем следующего
                    _projectIndex.Remove(bestSessionId);
                }
            }
        }

        /// <summary>
        /// Caller must hold _indexLock.
        /// </summary>
        private void EnsureIndexLocked()
        {
            if (_projectIndex != null) return;
            try
            {
                var idx = new Dictionary<string, ProjectIndexEntry>();
                if (Directory.Exists(_storeDir))
                {
                    foreach (var file in Directory.GetFiles(_storeDir, "*.json"))
                    {
                        var chat = TryReadFile(file);
                        if (chat == null || string.IsNullOrEmpty(chat.SessionId)) continue;
                        if (string.IsNullOrEmpty(chat.ProjectId)) continue;
                        // Duplicate SessionId values across files keep the last file read.
                        idx[chat.SessionId] = new ProjectIndexEntry(chat.ProjectId, chat.UpdatedAt);
                    }
                }
                _projectIndex = idx;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to build project chat index; will retry on next lookup");
                // оставляем _projectIndex = null — попробуем снова при следующем поиске
            }
        }

        /// <summary>
        /// Удаляет файл сессии с диска и очищает in-process кэш _warmedSessions под локом сессии.
        /// Идемпотентен — отсутствующая сессия не бросает исключение.
        /// </summary>
        public void DeleteChat(string sessionId)
        {
            if (string.IsNullOrWhiteSpace(sessionId)) return;
            var path = FilePath(sessionId);
            // The session's semaphore is held while the file goes, so a turn being written finishes
            // first and cannot bring the deleted chat back; it stays in the map for later turns.
            var gate = _sessionLocks.GetOrAdd(sessionId, _ => new SemaphoreSlim(1, 1));
            gate.Wait();
            if (File.Exists(path))
            {
                try { File.Delete(path); }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete chat file {Path}", path); }
            }
            _warmedSessions.TryRemove(sessionId, out _);
            gate.Release();
            lock (_indexLock)
            {
                _projectIndex?.Remove(sessionId);
            }
        }

        /// <summary>
        /// Runs once at construction: first age-based deletion, then count-based pruning of the
        /// oldest by last write time.
        /// </summary>
        private void TryRunRetention()
        {
            try
            {
                if (!Directory.Exists(_storeDir)) return;
                var files = new DirectoryInfo(_storeDir).EnumerateFiles("*.json", SearchOption.TopDirectoryOnly).ToList();

                if (_options.RetentionDays > 0)
                {
                    // RetentionDays of zero or less disables age pruning; e.g. 30 deletes files
                    // not written for 30 days.
                    var cutoff = DateTime.UtcNow.AddDays(-_options.RetentionDays);
                    var stale = files.Where(f => f.LastWriteTimeUtc < cutoff).ToList();
                    foreach (var f in stale)
                    {
                        // Removed from the list only on success, so the count check below still
                        // sees files that failed to delete.
                        try { f.Delete(); files.Remove(f); }
                        catch { /* ignore */ }
                    }
                }

                if (_options.MaxChatCount > 0 && files.Count > _options.MaxChatCount)
                {
                    var sorted = files.OrderBy(f => f.LastWriteTimeUtc).ToList();
                    // E.g. 120 files with MaxChatCount 100 delete the 20 oldest.
                    var excess = sorted.Take(files.Count - _options.MaxChatCount).ToList();
                    foreach (var f in excess)
                    {
                        try { f.Delete(); }
                        catch { /* ignore */ }
                    }
                }
            }
            catch
            {
                // Retention failures non-fatal.
            }
        }

        /// <summary>
        /// Защита на этапе записи: если новый чат упирается в MaxChatCount, удаляем
        /// самые старые ДО создания файла. Покрывает рост числа чатов между запусками
        /// TryRunRetention. Вызывается только при создании новой сессии,
        /// существующие апдейтятся без прерывания.
        /// </summary>
        private void TryEnforceCountLimit()
        {
            try
            {
                if (_options.MaxChatCount <= 0) return;
                var files = new DirectoryInfo(_storeDir).EnumerateFiles("*.json", SearchOption.TopDirectoryOnly).ToList();
                // Below the limit there is room for the new file; at or above it, enough are
                // deleted to leave MaxChatCount - 1.
                if (files.Count < _options.MaxChatCount) return;
                var sorted = files.OrderBy(f => f.LastWriteTimeUtc).ToList();
                // E.g. 100 files with limit 100 delete 1, leaving 99 plus the new chat.
                var toDelete = files.Count - _options.MaxChatCount + 1; // +1 чтобы освободить слот под новый
                foreach (var f in sorted.Take(toDelete))
                {
                    try { f.Delete(); }
                    catch { /* ignore */ }
                }
                // Deleted sessions may still be in the index, so it is dropped and rebuilt on the
                // next lookup.
                lock (_indexLock) { _projectIndex = null; }
            }
            catch
            {
                // Non-fatal — retention при следующем старте всё равно подчистит.
            }
        }

        /// <summary>
        /// Ids with characters invalid in file names map to the same path as their "_" variants, so
        /// such ids can share a file.
        /// </summary>
        private string FilePath(string sessionId) => Path.Combine(_storeDir, Sanitize(sessionId) + ".json");

        private ChatFile TryReadFile(string path, bool throwIfUnreadable = false)
        {
            try
            {
                var json = File.ReadAllText(path, Encoding.UTF8);
                return JsonSerializer.Deserialize<ChatFile>(json, _readOptions);
            }
            // With throwIfUnreadable a file that cannot be read (IOException) is left to the caller.
            catch (Exception ex) when (!(throwIfUnreadable && ex is IOException))
            {
                _logger.LogWarning(ex, "Failed to read chat file {Path}", path);
                return null;
            }
        }

        private void WriteFile(string path, ChatFile chat)
        {
            var tmp = path + ".tmp";
            try
            {
                var json = JsonSerializer.Serialize(chat, _writeOptions);
                // Writing to a temp file first means a crash mid-write leaves the previous file
                // intact.
                File.WriteAllText(tmp, json, Encoding.UTF8);
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so AppendTurn still marks the session warm
                // and updates the index.
                _logger.LogError(ex, "Failed to write chat file {Path} — turn may be lost", path);
                try { File.Delete(tmp); }
                catch { /* ignore */ }
            }
        }

        private static string Sanitize(string id)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var chars = id.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            return new string(chars);
        }

        private readonly struct ProjectIndexEntry
        {
            public ProjectIndexEntry(string projectId, DateTimeOffset updatedAt)
            {
                ProjectId = projectId;
                UpdatedAt = updatedAt;
            }

            public string ProjectId { get; }
            public DateTimeOffset UpdatedAt { get; }
        }

        private sealed class ChatFile
        {
            public string SessionId { get; set; }
            public string Title { get; set; }
            public string Service { get; set; }
            public string Model { get; set; }
            public string Mode { get; set; }
            public string ProjectName { get; set; }
            public string ProjectDirectory { get; set; }
            public string ProjectId { get; set; }
            public DateTimeOffset CreatedAt { get; set; }
            public DateTimeOffset UpdatedAt { get; set; }
            public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
        }

        private sealed class ChatMessage
        {
            public string Role { get; set; }
            public string Content { get; set; }
            public DateTimeOffset Timestamp { get; set; }
        }
    }
}
