/*
 * Exposes the chat backend over HTTP under api/ai: one-shot and streamed chat turns, cancellation,
 * session and chat-history management, and per-service model lists. A chat turn resolves a session
 * id, finds the named AI module and validates the mode. It then lets the module prepare, builds an
 * AiContext from the request, the module's agent config and seeded history, and hands that context
 * to ExecutionRouter. After the reply, the turn is appended to ChatHistoryStore with a project
 * resolved from a pre-turn capture and a fresh provider snapshot, and usage is queued for billing.
 * The project provider is shared state: captures prefer its values over request fields, and the
 * CreateSession action clears it.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using CyneRex.AI.Application.Services;
using CyneRex.AI.Chat.Api.Helpers;
using CyneRex.AI.Chat.Api.Orchestration;
using CyneRex.AI.Chat.Api.Orchestration.Exceptions;
using CyneRex.AI.Abstracts.Enums;
using CyneRex.AI.Abstracts.Interfaces;
using CyneRex.AI.Abstracts.Dtos;
using CyneRex.AI.Chat.Api.Orchestration.Models;
using CyneRex.AI.Chat.Api.Services;
using CyneRex.AI.Domain.Entities.Chat;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;

namespace CyneRex.AI.Chat.Api.Controllers
{
    /// <summary>
    /// API Controller that exposes AI Chat functionality for the frontend
    /// </summary>
    [RoutePrefix("api/ai")]
    public class AIController : ApiController
    {
        /// <summary>
        /// Source of the tool list returned by GetTools; no other action uses it.
        /// </summary>
        private readonly ToolManagementService _toolManagementService;
        private readonly ChatConfigurationService _chatConfigurationService;
        /// <summary>
        /// Looks up AI modules by name for the chat and model actions, and lists module names with
        /// their custom and read-only flags.
        /// </summary>
        private readonly IAIServiceManager _aiServiceManager;
        /// <summary>
        /// Runs chat turns, both one-shot and streamed, and cancels a session's running work;
        /// cancellation is keyed by session id.
        /// </summary>
        private readonly ExecutionRouter _executionRouter;
        private readonly ChatSessionService _chatSessionService;
        /// <summary>
        /// Persisted turns: seeds for new contexts, messages and summaries for chat switching, and
        /// the project-to-session lookup.
        /// </summary>
        private readonly ChatHistoryStore _chatHistoryStore;
        /// <summary>
        /// Shared project context; read when a turn starts, read again after the reply, and cleared
        /// by CreateSession.
        /// </summary>
        private readonly IChatProjectProvider _chatProjectProvider;
        /// <summary>
        /// Billing queue, fed only through ReportUsage.
        /// </summary>
        private readonly IChatUsageReporter _chatUsageReporter;

        /// <summary>
        /// Every dependency is required; a null argument fails construction with
        /// ArgumentNullException naming that parameter, so the actions never null-check these
        /// fields.
        /// </summary>
        public AIController(
            ToolManagementService toolManagementService,
            ChatConfigurationService chatConfigurationService,
            IAIServiceManager aiServiceManager,
            ExecutionRouter executionRouter,
            ChatSessionService chatSessionService,
            ChatHistoryStore chatHistoryStore,
            IChatProjectProvider chatProjectProvider,
            IChatUsageReporter chatUsageReporter)
        {
            _toolManagementService = toolManagementService ?? throw new ArgumentNullException(nameof(toolManagementService));
            _chatConfigurationService = chatConfigurationService ?? throw new ArgumentNullException(nameof(chatConfigurationService));
            _aiServiceManager = aiServiceManager ?? throw new ArgumentNullException(nameof(aiServiceManager));
            _executionRouter = executionRouter ?? throw new ArgumentNullException(nameof(executionRouter));
            _chatSessionService = chatSessionService ?? throw new ArgumentNullException(nameof(chatSessionService));
            _chatHistoryStore = chatHistoryStore ?? throw new ArgumentNullException(nameof(chatHistoryStore));
            _chatProjectProvider = chatProjectProvider ?? throw new ArgumentNullException(nameof(chatProjectProvider));
            _chatUsageReporter = chatUsageReporter ?? throw new ArgumentNullException(nameof(chatUsageReporter));
        }

        /// <summary>
        /// Handle chat requests from the frontend
        /// </summary>
        /// <param name="request">Chat request containing message and configuration</param>
        /// <param name="cancellationToken">Cancellation token for request cancellation</param>
        /// <returns>AI response</returns>
        [HttpPost]
        [Route("chat")]
        public async Task<IHttpActionResult> Chat([FromBody] ChatRequest request, CancellationToken cancellationToken)
        {
            // A missing body or an empty Message is rejected before any session is touched;
            // whitespace-only text passes, since only null and empty are tested.
            if (request == null || string.IsNullOrEmpty(request.Message))
            {
                return JsonHelper.ToErrorResponse(Request, "Message is required", HttpStatusCode.BadRequest);
            }

            // Resolved outside the try so the cancellation handler below can pass this id to
            // CancelAsync.
            var sessionId = _chatSessionService.ResolveOrCreate(request.SessionId);

            try
            {
                var aiModule = _aiServiceManager.FindModuleByName(request.Service);
                if (aiModule == null)
                {
                    return JsonHelper.ToErrorResponse(Request, $"Service '{request.Service}' not found", HttpStatusCode.NotFound);
                }

                // The mode name parses case-insensitively, so "agent" and "Agent" both match; a
                // null or unknown name fails, and Generation is refused even though it parses.
                if (!Enum.TryParse(request.Mode, true, out ChatModeKind mode) || mode == ChatModeKind.Generation)
                {
                    return JsonHelper.ToErrorResponse(
                        Request,
                        "Invalid or missing 'mode' (expected: Agent, Assistant)",
                        HttpStatusCode.BadRequest);
                }

                // Modules that need setup before a chat implement IChatPreparableAiService; others
                // go straight to building the context.
                var preparable = aiModule as IChatPreparableAiService;
                if (preparable != null)
                {
                    await preparable.PrepareForChatAsync(cancellationToken).ConfigureAwait(false);
                }

                // Carries everything ExecutionRouter needs for this turn; request fields are
                // copied as sent, with no defaults applied here.
                var ctx = new AiContext
                {
                    AiModule = aiModule,
                    ServiceName = request.Service,
                    SessionId = sessionId,
                    Model = request.Model,
                    Mode = mode,
                    Temperature = request.Temperature,
                    MaxTokens = request.MaxTokens,
                    SeedMessages = _chatHistoryStore.TakeSeeds(sessionId)
                };
                // Connection details come from the module's agent config, so the client supplies
                // none of the endpoint, token or bearer setting.
                var agentCfg = aiModule.GetAgentConfig();
                ctx.Token = agentCfg.Token;
                ctx.ServerEndpoint = agentCfg.ServerEndpoint;
                ctx.UsesRotatingBearer = agentCfg.UsesRotatingBearer;

                // Captured before execution so the turn can be attributed to the project active
                // when the message was sent; ResolveTurnProject later weighs this capture against
                // a snapshot taken after the reply.
                var (capturedName, capturedDir, capturedId) = CaptureProjectContext(request);

                // Timing covers only the router call, not preparation or history writes; the
                // elapsed milliseconds go into the usage report.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var response = await _executionRouter
                    .ExecuteAsync(ctx, request.Message, cancellationToken)
                    .ConfigureAwait(false);
                sw.Stop();

                // Resolution runs after the reply, so the provider's state at that moment is
                // combined with the earlier capture.
                var (turnName, turnDir, turnId) = ResolveTurnProject(mode, capturedName, capturedDir, capturedId);
                // History is written before usage is reported; the raw Mode string from the
                // request is stored, not the parsed enum.
                _chatHistoryStore.AppendTurn(
                    sessionId, request.Message, response,
                    request.Service, request.Model, request.Mode,
                    turnName, turnDir, turnId);

                // ReportUsage swallows its own failures, so a billing problem cannot turn a
                // finished reply into an error response.
                ReportUsage(sessionId, request.Mode, request.Model, request.Message, response, sw.ElapsedMilliseconds);

                // The whole reply is sent at once, so done is always true here; the timestamp is
                // taken after history and usage are recorded.
                return JsonHelper.ToJsonResponse(
                    Request,
                    new
                    {
                        text = response,
                        done = true,
                        format = "markdown",
                        timestamp = DateTime.UtcNow
                    },
                    HttpStatusCode.OK);
            }
            catch (AiServiceException ex)
            {
                // Service failures carry their own HTTP status, which is passed through together
                // with the exception message.
                return JsonHelper.ToErrorResponse(Request, ex.Message, ex.StatusCode);
            }
            catch (OperationCanceledException)
            {
                // The request token is already cancelled, so CancellationToken.None lets the
                // router's cancel proceed; the returned task is discarded, so the response does
                // not wait for it.
                _ = _executionRouter.CancelAsync(sessionId, CancellationToken.None);
                // 499 has no named HttpStatusCode member, hence the cast from an integer.
                return StatusCode((HttpStatusCode)499);
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 carrying its message.
                return JsonHelper.ToErrorResponse(Request, ex.Message, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Streams AI tokens via Server-Sent Events (SSE).
        /// </summary>
        [HttpPost]
        [Route("chat/stream")]
        public async Task<HttpResponseMessage> ChatStream(
            [FromBody] ChatRequest request,
            CancellationToken cancellationToken)
        {
            // Validation mirrors Chat, but failures here return bare status codes with no JSON
            // body.
            if (request == null || string.IsNullOrEmpty(request.Message))
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            var sessionId = _chatSessionService.ResolveOrCreate(request.SessionId);

            // There is no try block in this action, so exceptions from lookup, preparation or
            // context building propagate out of it instead of becoming JSON errors.
            var aiModule = _aiServiceManager.FindModuleByName(request.Service);
            if (aiModule == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            // Same mode rule as Chat: the name parses case-insensitively and Generation is
            // refused.
            if (!Enum.TryParse(request.Mode, true, out ChatModeKind mode) || mode == ChatModeKind.Generation)
            {
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            var preparable = aiModule as IChatPreparableAiService;
            if (preparable != null)
            {
                await preparable.PrepareForChatAsync(cancellationToken).ConfigureAwait(false);
            }

            // The agent config is read before the context is built and set in its initializer; the
            // context holds the same values Chat assigns after construction.
            var agentCfgStream = aiModule.GetAgentConfig();
            var streamCtx = new AiContext
            {
                AiModule = aiModule,
                ServiceName = request.Service,
                SessionId = sessionId,
                Model = request.Model,
                Mode = mode,
                Temperature = request.Temperature,
                MaxTokens = request.MaxTokens,
                Token = agentCfgStream.Token,
                ServerEndpoint = agentCfgStream.ServerEndpoint,
                UsesRotatingBearer = agentCfgStream.UsesRotatingBearer,
                SeedMessages = _chatHistoryStore.TakeSeeds(sessionId)
            };

            // Request fields are copied into locals so the callback below reads values fixed at
            // this point rather than the request object.
            var capturedMsg     = request.Message;
            var capturedService = request.Service;
            var capturedModel   = request.Model;
            var capturedMode    = request.Mode;

            // Project context is captured now, before streaming starts, for the same attribution
            // reason as in Chat.
            var (capturedProjectName, capturedProjectDir, capturedProjectId) = CaptureProjectContext(request);

            // Started before the response is returned and stopped inside the callback, so the
            // latency spans from here until SseStreamContent invokes it.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Callback handed to SseStreamContent; invoked with the reply text, it stops timing,
            // resolves the turn project, appends history and reports usage in that order, the same
            // steps Chat runs inline.
            Action<string> appendAction = (string reply) =>
            {
                sw.Stop();
                var (turnName, turnDir, turnId) = ResolveTurnProject(
                    mode, capturedProjectName, capturedProjectDir, capturedProjectId);
                _chatHistoryStore.AppendTurn(
                    sessionId, capturedMsg, reply,
                    capturedService, capturedModel, capturedMode,
                    turnName, turnDir, turnId);
                ReportUsage(sessionId, capturedMode, capturedModel, capturedMsg, reply, sw.ElapsedMilliseconds);
            };

            // The 200 status and headers are fixed before any tokens exist; the content object
            // receives the router, context, message, request token and callback.
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new SseStreamContent(_executionRouter, streamCtx, request.Message, cancellationToken, appendAction)
            };

            // No-cache and X-Accel-Buffering: no keep caches and buffering proxies such as nginx
            // from holding events back; chunked encoding lets the body be written without a known
            // length.
            response.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            response.Headers.Add("X-Accel-Buffering", "no");
            response.Headers.TransferEncodingChunked = true;

            return response;
        }

        /// <summary>
        /// Отменяет активные операции для указанной сессии чата.
        /// Обязательно поле <c>SessionId</c>.
        /// </summary>
        [HttpPost]
        [Route("chat/cancel")]
        public async Task<IHttpActionResult> CancelAsync([FromBody] ChatRequest request, CancellationToken cancellationToken)
        {
            // Only SessionId is required; Message and the other fields of the shared request type
            // are ignored.
            if (request == null || string.IsNullOrEmpty(request.SessionId))
            {
                return JsonHelper.ToErrorResponse(Request, "SessionId is required", HttpStatusCode.BadRequest);
            }

            try
            {
                // Unlike the cancel in Chat, this one is awaited and receives the caller's token.
                await _executionRouter.CancelAsync(request.SessionId, cancellationToken).ConfigureAwait(false);
                return Ok();
            }
            catch (Exception ex)
            {
                // Any failure, a cancellation included, is returned as 500 with the exception
                // message.
                return JsonHelper.ToErrorResponse(Request, ex.Message, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Health check endpoint for chat module
        /// </summary>
        [HttpGet]
        [Route("health")]
        public IHttpActionResult Health()
        {
            // Reports healthy without consulting any dependency, so it shows only that the
            // controller answers.
            return Ok(new
            {
                status = "healthy",
                timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Get list of available tools for UI display
        /// </summary>
        /// <returns>List of available tools</returns>
        [HttpGet]
        [Route("tools")]
        public IHttpActionResult GetTools()
        {
            // Returned through Ok rather than JsonHelper, so the default Web API formatter
            // serializes the list.
            var tools = _toolManagementService.GetAllTools();
            return Ok(tools);
        }

        /// <summary>
        /// Фиксированная клавиатура команд UI.
        /// </summary>
        [HttpGet]
        [Route("ui-config")]
        public IHttpActionResult GetUiConfig()
        {
            // A fixed set of four commands, built on each call; each pairs a command name with a
            // prompt prefix text.
            var commandKeyboard = new[]
            {
                new { command = "Summarize", text = "Summarize the following content:" },
                new { command = "Explain", text = "Explain this in simple terms:" },
                new { command = "Generate", text = "Generate a checklist for:" },
                new { command = "Debug", text = "Help me debug the following:" }
            };

            // hasPersistentInputArea is a constant true in this response.
            return Ok(new { commandKeyboard, hasPersistentInputArea = true });
        }

        [HttpGet]
        [Route("config")]
        public IHttpActionResult GetChatConfiguration()
        {
            // The configuration is returned as the service builds it, with no filtering here.
            var cfg = _chatConfigurationService.GetConfiguration();
            return JsonHelper.ToJsonResponse(Request, cfg, HttpStatusCode.OK);
        }

        [HttpGet]
        [Route("services")]
        public IHttpActionResult GetAIServices()
        {
            // Each module name without its extension becomes both Id and DisplayName; the custom
            // and read-only flags are looked up by name for each entry.
            var services = _aiServiceManager.GetModuleNamesWithoutExtension()
                .Select(s => new ChatServiceOption
                {
                    Id = s,
                    DisplayName = s,
                    IsCustom = _aiServiceManager.IsCustomModule(s),
                    IsReadOnly = _aiServiceManager.IsBuiltInReadOnlyModule(s)
                })
                .ToList();

            return JsonHelper.ToJsonResponse(Request, services, HttpStatusCode.OK);
        }

        [HttpPost]
        [Route("session")]
        public IHttpActionResult CreateSession()
        {
            // Issues a new session id; after the reset below, the next capture falls back to the
            // project fields sent with the request until the provider is updated again.
            var sessionId = _chatSessionService.CreateSession();
            // Сбрасываем контекст проекта при запуске новой сессии.
            _chatProjectProvider.Update(projectName: "", projectDirectory: "", projectId: "");
            return JsonHelper.ToJsonResponse(Request, new { sessionId }, HttpStatusCode.OK);
        }

        /// <summary>
        /// Удаляет сессию с сервера и прерывает её активный пайплайн, если он ещё выполняется.
        /// Возвращает 204 No Content без тела.
        /// </summary>
        [HttpDelete]
        [Route("session/{sessionId}")]
        public async Task<IHttpActionResult> DeleteSession(string sessionId, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return JsonHelper.ToErrorResponse(Request, "sessionId is required", HttpStatusCode.BadRequest);
            }

            // The session is removed before its work is cancelled, and chat history is left in
            // place; DeleteChat is the action that also clears history.
            _chatSessionService.RemoveSession(sessionId);

            // Прерываем активный пайплайн для сессии, если он ещё выполняется.
            await _executionRouter.CancelAsync(sessionId, cancellationToken).ConfigureAwait(false);

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Переключает UI на выбранный чат: возвращает sessionId, список сообщений и метаданные модели.
        /// Также инициализирует сессию на сервере, чтобы /chat мог найти её без отдельного вызова /session.
        /// </summary>
        [HttpPost]
        [Route("chats/{sessionId}/select")]
        public IHttpActionResult SelectChatAndGetMessages(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return JsonHelper.ToErrorResponse(Request, "sessionId is required", HttpStatusCode.BadRequest);
            }

            // Reading history does not depend on the session being registered, so a chat saved
            // before a restart can still be shown.
            var messages = _chatHistoryStore.GetMessages(sessionId);
            // A null summary makes every metadata field below fall back to an empty string.
            var summary = _chatHistoryStore.GetSummary(sessionId);

            // Если сессии нет на сервере (после перезапуска, например), пересоздаём.
            _chatSessionService.ResolveOrCreate(sessionId);

            return JsonHelper.ToJsonResponse(Request, new
            {
                sessionId,
                messages,
                service   = summary?.Service   ?? string.Empty,
                model     = summary?.Model     ?? string.Empty,
                mode      = summary?.Mode      ?? string.Empty,
                projectName      = summary?.ProjectName      ?? string.Empty,
                projectDirectory = summary?.ProjectDirectory ?? string.Empty,
                projectId        = summary?.ProjectId        ?? string.Empty
            }, HttpStatusCode.OK);
        }

        /// <summary>
        /// Возвращает последний чат содержащий проект с заданным идентификатором и переключается на него.
        /// Если чат для проекта не найден — создаёт новую сессию и возвращает её.
        /// </summary>
        [HttpPost]
        [Route("projects/{projectId}/chat/select")]
        public IHttpActionResult SelectChatByProject(string projectId)
        {
            if (string.IsNullOrEmpty(projectId))
            {
                return JsonHelper.ToErrorResponse(Request, "projectId is required", HttpStatusCode.BadRequest);
            }

            // Finds the most recent session tied to this project id; a null or empty result means
            // none exists.
            var latestSessionId = _chatHistoryStore.FindLatestSessionByProject(projectId);

            if (string.IsNullOrEmpty(latestSessionId))
            {
                // Чат для проекта не найден — создаём новую сессию
                var newSessionId = _chatSessionService.CreateSession();
                // The new-session reply echoes the requested projectId with empty name and
                // directory, and isNew tells the caller no history exists; unlike the
                // CreateSession action, this path does not reset the project provider.
                return JsonHelper.ToJsonResponse(Request, new
                {
                    sessionId   = newSessionId,
                    isNew       = true,
                    messages    = new List<ChatMessageDto>(),
                    service     = string.Empty,
                    model       = string.Empty,
                    mode        = string.Empty,
                    projectName      = string.Empty,
                    projectDirectory = string.Empty,
                    projectId   = projectId
                }, HttpStatusCode.OK);
            }

            var messages = _chatHistoryStore.GetMessages(latestSessionId);
            var summary  = _chatHistoryStore.GetSummary(latestSessionId);

            // Убеждаемся что сессия существует на сервере
            _chatSessionService.ResolveOrCreate(latestSessionId);

            // projectId in this reply is the requested id, not the one held in the stored summary.
            return JsonHelper.ToJsonResponse(Request, new
            {
                sessionId        = latestSessionId,
                isNew            = false,
                messages,
                service          = summary?.Service          ?? string.Empty,
                model            = summary?.Model            ?? string.Empty,
                mode             = summary?.Mode             ?? string.Empty,
                projectName      = summary?.ProjectName      ?? string.Empty,
                projectDirectory = summary?.ProjectDirectory ?? string.Empty,
                projectId        = projectId
            }, HttpStatusCode.OK);
        }

        [HttpGet]
        [Route("chats")]
        public IHttpActionResult GetChats()
        {
            // The chat list is returned as stored; no sessions are registered by this call.
            var chats = _chatHistoryStore.GetChatList();
            return JsonHelper.ToJsonResponse(Request, chats, HttpStatusCode.OK);
        }

        [HttpGet]
        [Route("chats/{sessionId}/messages")]
        public IHttpActionResult GetChatMessages(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return JsonHelper.ToErrorResponse(Request, "sessionId is required", HttpStatusCode.BadRequest);
            }

            // Unlike the select action, this only reads messages and does not register the
            // session.
            var messages = _chatHistoryStore.GetMessages(sessionId);
            return JsonHelper.ToJsonResponse(Request, messages, HttpStatusCode.OK);
        }

        [HttpDelete]
        [Route("chats/{sessionId}")]
        public IHttpActionResult DeleteChat(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                return JsonHelper.ToErrorResponse(Request, "sessionId is required", HttpStatusCode.BadRequest);
            }

            try
            {
                // History is deleted first; if that throws, the session is not removed and the
                // caller gets a 500.
                _chatHistoryStore.DeleteChat(sessionId);
                _chatSessionService.RemoveSession(sessionId);
                return StatusCode(HttpStatusCode.NoContent);
            }
            catch (Exception ex)
            {
                return JsonHelper.ToErrorResponse(Request, ex.Message, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Сохраняет '<see cref="SaveModelRequest.ModelId"/>' в список доступных моделей сервиса '<see cref="SaveModelRequest.ServiceId"/>'.
        /// 204 No Content при успехе; 400 при невалидном теле; 404 если сервис не найден.
        /// Идемпотентно: повторное сохранение существующего id не меняет список и возвращает 204.
        /// </summary>
        [HttpPost]
        [Route("models")]
        public IHttpActionResult SaveModel([FromBody] SaveModelRequest request)
        {
            // Whitespace-only ids are rejected here, a stricter test than the null-or-empty checks
            // in the chat actions.
            if (request == null || string.IsNullOrWhiteSpace(request.ServiceId) || string.IsNullOrWhiteSpace(request.ModelId))
            {
                return JsonHelper.ToErrorResponse(Request, "ServiceId and ModelId are required.", HttpStatusCode.BadRequest);
            }

            var aiModule = _aiServiceManager.FindModuleByName(request.ServiceId);

            if (aiModule == null)
            {
                return JsonHelper.ToErrorResponse(Request, $"Service '{request.ServiceId}' not found.", HttpStatusCode.NotFound);
            }

            // Checked after the existence test, so an unknown name is still a 404 while a
            // read-only one gets a 204 with nothing written.
            if (_aiServiceManager.IsBuiltInReadOnlyModule(request.ServiceId))
            {
                // Read-only встроенные модули не изменяем, 204 без записи.
                return StatusCode(HttpStatusCode.NoContent);
            }

            try
            {
                // Only CommonAIModule configurations are edited; any other module type falls
                // through to a 204 with no change.
                if (aiModule is CyneRex.CommonAiLibrary.CommonAIModule commonAiModule)
                {
                    var cfg = commonAiModule.GetConfiguration();
                    var defaults = cfg.DefaultModels?.ToList() ?? new System.Collections.Generic.List<string>();

                    // Comparison ignores case, so with "model-a" already saved, "MODEL-A" is not
                    // added again; an id matching a factory default is never copied into the user
                    // list.
                    if (!defaults.Contains(request.ModelId, System.StringComparer.OrdinalIgnoreCase) &&
                        !cfg.FactoryDefaultModels.Contains(request.ModelId, System.StringComparer.OrdinalIgnoreCase))
                    {
                        defaults.Add(request.ModelId);
                        // The extended copy is assigned back as a whole instead of mutating the
                        // configuration's own collection.
                        cfg.DefaultModels = defaults;
                    }
                }
            }
            catch (Exception ex)
            {
                return JsonHelper.ToErrorResponse(Request, ex.Message, HttpStatusCode.InternalServerError);
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Удаляет модель из списка пользовательских моделей сервиса.
        /// 400 если id является фабричной предустановкой модуля; 204 при успешном удалении.
        /// </summary>
        [HttpDelete]
        [Route("models")]
        public IHttpActionResult DeleteModel([FromUri] string serviceId, [FromUri] string modelId)
        {
            // Whitespace-only ids are rejected, the same rule as SaveModel.
            if (string.IsNullOrWhiteSpace(serviceId) || string.IsNullOrWhiteSpace(modelId))
            {
                return JsonHelper.ToErrorResponse(Request, "serviceId and modelId are required.", HttpStatusCode.BadRequest);
            }

            var aiModule = _aiServiceManager.FindModuleByName(serviceId);

            if (aiModule == null)
            {
                return JsonHelper.ToErrorResponse(Request, $"Service '{serviceId}' not found.", HttpStatusCode.NotFound);
            }

            try
            {
                if (aiModule is CyneRex.CommonAiLibrary.CommonAIModule commonAiModule)
                {
                    var cfg = commonAiModule.GetConfiguration();

                    // Factory defaults are refused with 400 before the user list is read.
                    if (cfg.FactoryDefaultModels.Contains(modelId, System.StringComparer.OrdinalIgnoreCase))
                    {
                        return JsonHelper.ToErrorResponse(
                            Request,
                            $"Model '{modelId}' is a factory default of '{serviceId}' and cannot be deleted.",
                            HttpStatusCode.BadRequest);
                    }

                    var defaults = cfg.DefaultModels?.ToList() ?? new System.Collections.Generic.List<string>();
                    // RemoveAll drops every case-insensitive match, so for modelId "MODEL-A" both
                    // "Model-A" and "model-a" entries go, and removed is 2.
                    int removed = defaults.RemoveAll(
                        m => string.Equals(m, modelId, System.StringComparison.OrdinalIgnoreCase));

                    // The configuration is reassigned only when at least one entry was removed.
                    if (removed > 0)
                    {
                        cfg.DefaultModels = defaults;
                    }
                    // Если модели не было в списке — 204 (идемпотентно)
                }
            }
            catch (Exception ex)
            {
                return JsonHelper.ToErrorResponse(Request, ex.Message, HttpStatusCode.InternalServerError);
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        [HttpGet]
        [Route("models")]
        public async Task<IHttpActionResult> GetModelsAsync([FromUri] string serviceId, CancellationToken cancellationToken)
        {
            // Uses a null-or-empty test, unlike SaveModel and DeleteModel, so a whitespace id
            // reaches the lookup and fails there with 404.
            if (string.IsNullOrEmpty(serviceId))
            {
                return JsonHelper.ToErrorResponse(Request, "Service ID is required.", HttpStatusCode.BadRequest);
            }

            var aiModule = _aiServiceManager.FindModuleByName(serviceId);

            if (aiModule == null)
            {
                return JsonHelper.ToErrorResponse(Request, $"Service '{serviceId}' not found", HttpStatusCode.NotFound);
            }

            try
            {
                // Models the module reports at runtime; a null result is treated as an empty list.
                var modelsFromModule = await aiModule.GetModelsAsync(cancellationToken).ConfigureAwait(false);
                var dynamicIds = (modelsFromModule ?? Enumerable.Empty<string>()).ToList();

                // Получаем фабричные и пользовательские модели из конфигурации модуля.
                CyneRex.CommonAiLibrary.CommonAIConfigurator commonConfig = _aiServiceManager.IsBuiltInReadOnlyModule(serviceId)
                    ? null
                    : (aiModule as CyneRex.CommonAiLibrary.CommonAIModule)?.GetConfiguration();

                // For read-only modules and for modules that are not CommonAIModule, commonConfig
                // is null, so only the runtime ids reach ModelListMerger, with null for both
                // configured lists.
                var mergedModels = ModelListMerger.MergeModelLists(
                    dynamicIds,
                    commonConfig?.DefaultModels,
                    commonConfig?.FactoryDefaultModels);

                return JsonHelper.ToJsonResponse(Request, mergedModels, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                return JsonHelper.ToErrorResponse(Request, ex.Message, HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Записывает сетевую транзакцию чата в очередь для асинхронного биллинга.
        /// Никогда не бросает исключение наружу — ошибка билинга не должна срывать чат-ответ.
        /// </summary>
        private void ReportUsage(
            string sessionId,
            string mode,
            string model,
            string requestText,
            string responseText,
            long latencyMs)
        {
            // Only a synchronous throw from Enqueue is caught; the report carries the raw mode
            // string and the full request and response text.
            try
            {
                _chatUsageReporter.Enqueue(new ChatUsageReport
                {
                    SessionId    = sessionId,
                    Mode         = mode,
                    Model        = model,
                    RequestText  = requestText,
                    ResponseText = responseText,
                    LatencyMs    = latencyMs
                });
            }
            catch
            {
                // Намеренно подавляем: билинг никогда не должен блокировать основной ответ.
            }
        }

        /// <summary>
        /// Снапшот провайдера проекта — предпочитаем непустые значения,
        /// при их отсутствии применяем переданные в запросе ProjectName/ProjectDirectory/ProjectId.
        /// </summary>
        private (string name, string dir, string id) CaptureProjectContext(ChatRequest request)
        {
            // Each field is chosen on its own: a non-empty snapshot value wins, otherwise the
            // request value, with null turned into empty. Example: snapshot ("Alpha", "", "") with
            // request directory "/src/alpha" and no request id gives ("Alpha", "/src/alpha", "").
            var (snapName, snapDir, snapId) = _chatProjectProvider.GetSnapshot();
            var name = string.IsNullOrEmpty(snapName) ? (request.ProjectName      ?? string.Empty) : snapName;
            var dir  = string.IsNullOrEmpty(snapDir)  ? (request.ProjectDirectory ?? string.Empty) : snapDir;
            var id   = string.IsNullOrEmpty(snapId)   ? (request.ProjectId        ?? string.Empty) : snapId;
            return (name, dir, id);
        }

        /// <summary>
        /// Определяет проект хода с учётом режима, захваченного контекста и текущего снапшота провайдера.
        /// </summary>
        private (string name, string dir, string id) ResolveTurnProject(
            ChatModeKind mode,
            string capturedName,
            string capturedDir,
            string capturedId)
        {
            // A second snapshot is taken here, after the turn, and passed with the mode and the
            // earlier capture to TurnProjectResolver, which decides the result.
            return TurnProjectResolver.Resolve(mode, (capturedName, capturedDir, capturedId), _chatProjectProvider.GetSnapshot());
        }
    }
}
