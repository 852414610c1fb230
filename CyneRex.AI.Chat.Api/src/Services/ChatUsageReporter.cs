/*
 * Collects one usage event per chat turn in a bounded in-memory queue and posts the events to an
 * analytics endpoint in the background. Enqueue wraps each ChatUsageReport with a fresh event id
 * and the configured product, contour and app version. A timer then calls FlushAsync, which drains
 * the queue one event at a time through SendAsync. The _draining flag keeps at most one drain
 * running, and Dispose waits on it before a final flush and before releasing the HTTP client. When
 * reporting is disabled or has no target, the queue, timer and client stay null and every public
 * call returns at once.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CyneRex.AI.Chat.Api.Services
{
    /// <summary>
    /// Серверная телеметрия чатов. На каждый ход assistant формируется одно
    /// событие и отправляется в сервис аналитики POST api/statistics/chat.
    ///
    /// Best-effort + fire-and-forget: ошибка/недоступность сервиса не должна
    /// влиять на ответ чата. Очередь ограничена — переполнение означает, что
    /// эти события потеряны (чаты важнее телеметрии); первая и каждая 100-я
    /// потеря пишется в Warning, чтобы не заспамить лог в шторме.
    /// </summary>
    public sealed class ChatUsageReporter : IChatUsageReporter, IDisposable
    {
        /// <summary>
        /// This is a relative path, resolved against the client's BaseAddress.
        /// </summary>
        private const string Endpoint = "api/statistics/chat";

        /// <summary>
        /// Web defaults give camelCase property names in the posted JSON.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        private readonly ChatUsageReporterOptions _options;
        private readonly ILogger<ChatUsageReporter> _logger;
        private readonly HttpClient _http;
        private readonly ConcurrentQueue<ChatUsageEventDto> _queue;
        private readonly Timer _timer;
        private readonly int _capacity;
        /// <summary>
        /// Holds 1 while a drain is in progress and 0 otherwise. It is switched only through
        /// Interlocked, so timer ticks and Dispose never drain the queue concurrently.
        /// </summary>
        private int _draining;
        /// <summary>
        /// Counts events rejected because the queue was full, since construction; it is used only
        /// to throttle the warning.
        /// </summary>
        private long _droppedCount;

        /// <summary>
        /// This is the DI entry point. No client is passed, so one is created from ServiceUrl when
        /// reporting is enabled.
        /// </summary>
        public ChatUsageReporter(
            IOptions<ChatUsageReporterOptions> options,
            ILogger<ChatUsageReporter> logger)
            : this(options.Value, null, logger)
        {
        }

        public ChatUsageReporter(
            ChatUsageReporterOptions options,
            HttpClient httpClient,
            ILogger<ChatUsageReporter> logger = null)
        {
            _options = options ?? new ChatUsageReporterOptions();
            _logger = logger ?? NullLogger<ChatUsageReporter>.Instance;

            // Leaving _queue null here turns the instance into a no-op. An injected client counts
            // as a target even without a ServiceUrl.
            if (!_options.Enabled || (httpClient == null && string.IsNullOrWhiteSpace(_options.ServiceUrl)))
            {
                return;
            }

            // A supplied client keeps its own BaseAddress and timeout. For a created one, the
            // trailing slash matters: without it, a ServiceUrl ending in "/analytics" would lose
            // that segment when Endpoint is resolved, posting to "/api/statistics/chat" instead of
            // "/analytics/api/statistics/chat".
            _http = httpClient ?? new HttpClient
            {
                BaseAddress = new Uri(_options.ServiceUrl.EndsWith("/") ? _options.ServiceUrl : _options.ServiceUrl + "/"),
                Timeout = _options.HttpTimeout
            };

            // A non-positive capacity falls back to 1000 queued events.
            _capacity = _options.QueueCapacity > 0 ? _options.QueueCapacity : 1000;
            _queue = new ConcurrentQueue<ChatUsageEventDto>();

            var interval = _options.FlushInterval > TimeSpan.Zero
                ? _options.FlushInterval
                : TimeSpan.FromSeconds(2);

            // The callback discards the task because FlushAsync catches per-event failures itself.
            // A tick that arrives during a drain returns immediately.
            _timer = new Timer(_ => _ = FlushAsync(), null, interval, interval);
        }

        public void Enqueue(ChatUsageReport report)
        {
            if (report == null || _queue == null)
            {
                return;
            }

            // On a full queue the event is dropped rather than blocking the chat. With the
            // counter, the warning fires on drops 1, 100, 200 and so on, not on each one.
            if (_queue.Count >= _capacity)
            {
                var dropped = Interlocked.Increment(ref _droppedCount);
                if (dropped == 1 || dropped % 100 == 0)
                {
                    _logger.LogWarning("ChatUsageReporter queue full; dropped {Count} events so far", dropped);
                }

                return;
            }

            _queue.Enqueue(new ChatUsageEventDto
            {
                EventId = Guid.NewGuid().ToString("N"),
                Product = _options.Product,
                Contour = _options.Contour,
                AppVersion = _options.AppVersion,
                SessionId = report.SessionId,
                Mode = report.Mode,
                Model = report.Model,
                RequestText = report.RequestText,
                ResponseText = report.ResponseText,
                LatencyMs = report.LatencyMs
            });
        }

        private async Task FlushAsync()
        {
            // This sets the flag and reads its previous value in one step; a previous value of 1
            // means another drain owns the queue.
            if (Interlocked.Exchange(ref _draining, 1) == 1)
            {
                return;
            }

            try
            {
                // Sends run one after another until the queue is empty, including events enqueued
                // while the drain is running.
                while (_queue != null && _queue.TryDequeue(out var dto))
                {
                    try
                    {
                        await SendAsync(dto).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A failed event is logged and discarded; it is not put back in the queue.
                        _logger.LogWarning(ex, "Failed to send chat-usage event {EventId}", dto.EventId);
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _draining, 0);
            }
        }

        private async Task SendAsync(ChatUsageEventDto dto)
        {
            // One timeout covers both fetching the token and the HTTP call.
            using (var cts = new CancellationTokenSource(_options.HttpTimeout))
            {
                var json = JsonSerializer.Serialize(dto, JsonOptions);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var request = new HttpRequestMessage(HttpMethod.Post, Endpoint))
                {
                    request.Content = content;

                    if (_options.TokenAccessor != null)
                    {
                        var token = await _options.TokenAccessor(cts.Token).ConfigureAwait(false);
                        if (!String.IsNullOrEmpty(token))
                        {
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        }
                    }

                    using (var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        // A non-success status is only logged, and the event is not retried.
                        if (!response.IsSuccessStatusCode)
                        {
                            _logger.LogWarning(
                                "Analytics endpoint returned {Status} for event {EventId}",
                                (int)response.StatusCode,
                                dto.EventId);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            if (_queue == null)
            {
                return;
            }

            try
            {
                _timer?.Dispose();
                // Timer is stopped first so no new drain starts; a drain already running is waited
                // for (up to 5 seconds), so the client is not disposed under it, then a last flush
                // gets up to 5 seconds more.
                SpinWait.SpinUntil(() => Volatile.Read(ref _draining) == 0, TimeSpan.FromSeconds(5));
                FlushAsync().Wait(TimeSpan.FromSeconds(5));
            }
            catch
            {
                // Best-effort: on shutdown we just try once, then release resources.
            }
            finally
            {
                // This runs even if the final flush timed out or threw.
                _http?.Dispose();
            }
        }
    }

    /// <summary>
    /// Компактные данные одного хода. Полное событие ChatUsageEventDto
    /// собирается внутри reporter-а перед постановкой в очередь.
    /// </summary>
    public sealed class ChatUsageReport
    {
        public string SessionId { get; set; }
        public string Mode { get; set; }
        public string Model { get; set; }
        public string RequestText { get; set; }
        public string ResponseText { get; set; }
        public long LatencyMs { get; set; }
    }

    /// <summary>
    /// Опции телеметрии чатов (секция "AiChatLogging"). При <see cref="Enabled"/> = false
    /// reporter становится no-op без вызова http.
    /// </summary>
    public sealed class ChatUsageReporterOptions
    {
        public const string SectionName = "AiChatLogging";

        public bool Enabled { get; set; }
        public string ServiceUrl { get; set; }
        public string Contour { get; set; } = "prod";
        public string Product { get; set; } = "zp7";
        public string AppVersion { get; set; }
        /// <summary>
        /// QueueCapacity and FlushInterval are used only when positive; otherwise the constructor
        /// falls back to 1000 events and 2 seconds.
        /// </summary>
        public int QueueCapacity { get; set; } = 1000;
        public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(2);
        /// <summary>
        /// This applies both to the timeout of a client created here and to the cancellation token
        /// of each send.
        /// </summary>
        public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Optional per-request bearer token; when null, events are sent without authorization.
        /// </summary>
        public Func<CancellationToken, Task<string>> TokenAccessor { get; set; }
    }
}
