/*
 * Builds a fixed, read-only catalog of the public API's operations when the class is first used,
 * and offers two ways to read it. Shared query-parameter lists and error-response lists are
 * defined first. `All` is then filled by calling the `Op` factory once per operation, and entries
 * reference those shared lists rather than building their own. `Find` returns one descriptor by
 * operation id, and `ForDomain` yields every descriptor of one domain; both scan `All` in
 * declaration order. Static fields are initialized in textual order, so every list an entry uses
 * must be declared above `All`.
 */
using System;
using System.Collections.Generic;
using CyneRex.PublicApi.Contracts.Authorization;

namespace CyneRex.PublicApi.Contracts.Operations
{
    /// <summary>
    /// Машиночитаемый каталог операций публичного API: путь, HTTP-метод,
    /// уровень риска, требуемый scope, код успешного ответа, дополнительные
    /// ответы об ошибках и query-параметры каждой операции.
    /// </summary>
    public static class OperationCatalog
    {
        /// <summary>
        /// Paging pair used by both list_items_get and table_rows_get, which point at this same
        /// list instance. The text tells clients that skip defaults to 0 and that take falls back
        /// to 100 when omitted or non-positive, so take=0 or take=-5 reads as 100. This class only
        /// stores the strings in QueryParameter and applies none of these defaults itself.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> PagingQuery = new[]
        {
            Q("skip", "integer", "Paging offset: number of items to skip. Default 0."),
            Q("take", "integer", "Maximum number of items to return. Default 100 when omitted or non-positive.")
        };

        /// <summary>
        /// Used only by logs_get. The skip and take here count log entries that already passed the
        /// level filter, not raw entries. logLevel takes names or their flag sum. For example,
        /// "Warning,Error" and 6 (2+4) ask for the same two levels, and 7 (1+2+4) selects all
        /// three, the same as leaving the parameter out.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> LogsQuery = new[]
        {
            Q("skip", "integer", "Paging offset: number of matching log entries to skip. Default 0."),
            Q("take", "integer", "Maximum number of entries to return. Default 100 when omitted or non-positive."),
            Q("logLevel", "string", "Severity filter: level names (Info, Warning, Error — comma-separated to combine) or their flag sum (Info=1, Warning=2, Error=4). Omitted = all levels.")
        };

        /// <summary>
        /// Only query parameter of project_structure_get. Passing a groupId narrows the result to
        /// one group's nodes and edges, matched without regard to case. Omitting it returns the
        /// whole graph.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> StructureQuery = new[]
        {
            Q("groupId", "string", "Scope the returned nodes/edges to this single group (case-insensitive id). Omitted = the whole graph.")
        };

        /// <summary>
        /// Query parameters of diagram_image_get. The two size limits and scale are alternatives.
        /// The text promises a 400 when scale is sent together with maxWidth or maxHeight, and a
        /// clamp of either limit to 4000, so maxWidth=5000 acts as 4000. scale is declared as a
        /// string with '.' as the separator, so a client sends "1.5" as text, not as a number.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> DiagramQuery = new[]
        {
            Q("mode", "string", "Which part of the schema to draw: Full (every cube, group and static block, scaled to fit; the default) or Visible (only what the schema window is showing right now, at its zoom)."),
            Q("maxWidth", "integer", "Largest image width in pixels; 0 or omitted = no width-specific limit. Values above 4000 are clamped. Cannot be combined with scale."),
            Q("maxHeight", "integer", "Largest image height in pixels; 0 or omitted = no height-specific limit. Values above 4000 are clamped. Cannot be combined with scale."),
            Q("scale", "string", "Pixels per schema unit as a decimal with '.' as the separator (1 = the schema window at 100% zoom); 0 or omitted = chosen automatically. Cannot be combined with maxWidth/maxHeight (400).")
        };

        /// <summary>
        /// Query parameters of actions_catalog_search. `type` filters by a catalog category tag
        /// before ranking. maxResults defaults to 10 hits when it is left out.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> CatalogSearchQuery = new[]
        {
            Q("query", "string", "Free-text search over action names, descriptions and tags."),
            Q("type", "string", "Restrict the search to one action type (catalog category tag, e.g. WebBrowser)."),
            Q("maxResults", "integer", "Maximum number of hits. Default 10.")
        };

        /// <summary>
        /// Single optional parameter of code_api_get. With typeName the response describes one type
        /// in full; without it, the summary index of all types. The entry lists PmNotFoundOnly as
        /// its only extra response.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> CodeApiQuery = new[]
        {
            Q("typeName", "string", "Fully-qualified or short name of one type to describe in full; omitted = the summary index of all types.")
        };

        /// <summary>
        /// Query parameters of tab_screenshot_get. Both limits have a hard cap of 2000 px, so
        /// maxWidth=3000 is described as 2000. With both limits omitted, the long side is fitted
        /// into 1280. With fullPage=true, maxHeight cuts the capture instead of shrinking it, so a
        /// tall page keeps its width and loses its bottom.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> ScreenshotQuery = new[]
        {
            Q("maxWidth", "integer", "Largest image width in pixels, hard cap 2000; 0 or omitted = no explicit limit (with maxHeight also omitted the long side is fitted into 1280)."),
            Q("maxHeight", "integer", "Largest image height in pixels, hard cap 2000; 0 or omitted = no explicit limit. A fullPage capture is cut at this height rather than shrunk into a strip."),
            Q("fullPage", "boolean", "false (default) = the visible viewport at the current scroll position; true = the page from the top down to the height limit.")
        };

        /// <summary>
        /// Twelve filters and paging controls of traffic_list. Unlike the skip/take lists above,
        /// paging here is offset/limit: limit defaults to 20 and is clamped at 200, so limit=500
        /// returns 200 rows. status 0 means a request that got no response. The sinceId workflow
        /// is: read latestId, perform an action, then pass that id to list only the requests the
        /// action caused.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> TrafficListParams = new[]
        {
            Q("urlContains", "string", "Case-insensitive substring the request URL must contain."),
            Q("urlRegex", "string", ".NET regular expression the request URL must match. A 400 when the pattern is invalid, and also when it is too expensive to evaluate: matching is capped per URL, and a pattern that hits that cap fails the call instead of silently skipping rows."),
            Q("method", "string", "HTTP method, or a comma-separated list (GET,POST); case-insensitive."),
            Q("status", "string", "Comma-separated HTTP status codes (200,404) and/or classes (4xx,5xx); 0 = no response yet or no response at all."),
            Q("state", "string", "pending (no response yet), finished, or blocked (by the instance's content policy)."),
            Q("failedOnly", "boolean", "true = only requests that failed: blocked, or finished with no response (status 0) or status >= 400. Default false."),
            Q("domain", "string", "Case-insensitive substring the request's host must contain."),
            Q("contentType", "string", "Case-insensitive substring of the response media type (json, javascript, image). Needs one browser call per candidate, so the scan stops after 300 of them: 'scanned'/'scanLimited' say how far it got and whether 'total' is a lower bound."),
            Q("sinceId", "integer", "Only requests with id greater than this. Read latestId before an action, then pass it here to see what the action caused."),
            Q("order", "string", "desc (default) = newest first; asc = oldest first. Ordered by id, which is chronological."),
            Q("offset", "integer", "Paging offset into the filtered list. Default 0."),
            Q("limit", "integer", "Page size. Default 20, hard cap 200 (larger values are clamped). Every row carries a full URL, so a large page costs the caller real context.")
        };

        /// <summary>
        /// Window controls of traffic_request_get, applied to each body separately. For example,
        /// startIndex=10000 with maxCharacters=10000 returns characters 10000 to 19999 of every
        /// body. maxCharacters above 50000 is clamped. Binary bodies are counted in base64
        /// characters, and only when includeBinary=true.
        /// </summary>
        private static readonly IReadOnlyList<QueryParameter> TrafficRequestParams = new[]
        {
            Q("startIndex", "integer", "Character offset into each body's representation (decoded text, or base64 for binary). Default 0."),
            Q("maxCharacters", "integer", "Window size in characters. Default 10000, hard cap 50000 (larger values are clamped)."),
            Q("includeBinary", "boolean", "true = return a binary body as base64 through the same window; false (default) = omit it (bodyKind=binary, body=null) and report only its size.")
        };

        /// <summary>
        /// Generic 404 for tasks, instances, tabs, elements, keys and the other non-editor
        /// resources. It has the same status and code ("not_found") as PmNotFound further down. A
        /// client reading only status and code cannot tell the two apart; only the description
        /// differs.
        /// </summary>
        private static readonly AdditionalResponse NotFound = new AdditionalResponse(404, "not_found", "The referenced resource (task/instance/tab/element/key) does not exist.");
        /// <summary>
        /// 404 for a session id with no open WaitForUserAction window. It has its own code, so a
        /// client can tell it apart from the generic not_found.
        /// </summary>
        private static readonly AdditionalResponse SessionNotFound = new AdditionalResponse(404, "session_not_found", "No open WaitForUserAction window with this id.");
        /// <summary>
        /// 409 for a WaitForUserAction window that has closed. Paired with SessionNotFound in
        /// session_complete, so an unknown id gets 404 and a window that is no longer open gets
        /// 409.
        /// </summary>
        private static readonly AdditionalResponse NoActiveInteraction = new AdditionalResponse(409, "no_active_interaction", "The WaitForUserAction window with this id is no longer open.");
        /// <summary>
        /// 409 used only through NotFoundAndDomUnavailable by tab_dom_get. By its own text it
        /// describes a temporary state of the page (for example, navigation), not a missing
        /// resource.
        /// </summary>
        private static readonly AdditionalResponse DomUnavailable = new AdditionalResponse(409, "dom_unavailable", "DOM text could not be retrieved right now (e.g. the page is navigating).");
        /// <summary>
        /// 409 listed only for instance_release. It reports an instance still held by a running
        /// task's worker thread.
        /// </summary>
        private static readonly AdditionalResponse InstanceBusy = new AdditionalResponse(409, "instance_busy", "The instance is owned by a running task's worker thread and cannot be released.");
        /// <summary>
        /// 409 listed only for task_delete. It reports a task that a scheduler job owns, which this
        /// call cannot delete.
        /// </summary>
        private static readonly AdditionalResponse TaskSchedulerOwned = new AdditionalResponse(409, "task_scheduler_owned", "The task is owned by a scheduler job and cannot be deleted directly.");
        /// <summary>
        /// 409 listed only for instance_show. It covers a protected view while no WaitForUserAction
        /// window is open.
        /// </summary>
        private static readonly AdditionalResponse InstanceViewProtected = new AdditionalResponse(409, "instance_view_protected", "The browser's view is protected and no WaitForUserAction window is open.");

        /// <summary>
        /// Shared error-response lists that entries in `All` reference instead of building their
        /// own arrays. Static initializers run in textual order, so these fields must stay above
        /// `All`; moved below it, they would still be null when `All` is built, and the entries
        /// would receive null lists. This list is the one most used by task, instance, Android and
        /// cross-cutting entries.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> NotFoundOnly = new[] { NotFound };
        /// <summary>
        /// Only task_delete uses this list: the generic 404 plus the scheduler-ownership 409.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> NotFoundAndSchedulerOwned = new[] { NotFound, TaskSchedulerOwned };
        /// <summary>
        /// Used by session_get, where the only listed failure is an unknown session id.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> SessionNotFoundOnly = new[] { SessionNotFound };
        /// <summary>
        /// Used by session_complete. It separates an unknown id (404) from a window that has
        /// already closed (409).
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> SessionNotFoundAndConflict = new[] { SessionNotFound, NoActiveInteraction };
        /// <summary>
        /// Used only by tab_dom_get.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> NotFoundAndDomUnavailable = new[] { NotFound, DomUnavailable };
        /// <summary>
        /// Used only by instance_release, whose success code is 204.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> NotFoundAndInstanceBusy = new[] { NotFound, InstanceBusy };
        /// <summary>
        /// Used only by instance_show. Its description repeats the 409 case for protected views.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> NotFoundAndViewProtected = new[] { NotFound, InstanceViewProtected };

        // ProjectMaker: project/action/variable/list/table/google_spreadsheets.
        private static readonly AdditionalResponse PmNotFound = new AdditionalResponse(404, "not_found", "The referenced project/action/variable/list/table/spreadsheet does not exist (RESULT_NOT_FOUND).");
        /// <summary>
        /// Generic 409 for a project in a state that does not allow the call. It is part of
        /// PmCurrentSaveErrors, PmCurrentRunInProgress and PmCurrentStartErrors.
        /// </summary>
        private static readonly AdditionalResponse PmFailedPrecondition = new AdditionalResponse(409, "failed_precondition", "The project is not in a state that allows this operation (RESULT_FAILED_PRECONDITION).");
        /// <summary>
        /// 409 for calls that need a project open in the editor. Every PmCurrent* list below begins
        /// with it. project_create and project_open do not use it, because they work without an
        /// open project.
        /// </summary>
        private static readonly AdditionalResponse PmProjectNotOpen = new AdditionalResponse(409, "project_not_open", "No project is open in the editor — open or create one first (RESULT_PROJECT_NOT_OPEN).");
        /// <summary>
        /// Has the same status and code as PmFailedPrecondition but a different description, so two
        /// entries share the pair 409/"failed_precondition". Used by project_create and
        /// project_open, the calls that add another open project.
        /// </summary>
        private static readonly AdditionalResponse PmTooManyTabs = new AdditionalResponse(409, "failed_precondition", "Too many projects are open in the editor — close some before creating or opening another (RESULT_FAILED_PRECONDITION).");

        /// <summary>
        /// Editor-side 404 with no open-project requirement. Used by actions_catalog_schema and
        /// code_api_get, which do not depend on the current project.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmNotFoundOnly = new[] { PmNotFound };
        /// <summary>
        /// Used only by project_create. Creating a project can fail only on the open-project limit,
        /// not on a missing resource.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmCreateErrors = new[] { PmTooManyTabs };
        /// <summary>
        /// Used only by project_open. The path may point to nothing (404), or the open-project
        /// limit may be reached (409).
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmOpenErrors = new[] { PmNotFound, PmTooManyTabs };
        /// <summary>
        /// Only error for editor calls that need an open project but no named resource:
        /// debug_status, action_execute_status, logs_get, the input-settings block delete,
        /// recording, shared code and the GAC reference entries.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmCurrentOnly = new[] { PmProjectNotOpen };
        /// <summary>
        /// Most common editor list: no open project (409) or a missing action, variable, list,
        /// table or spreadsheet (404). It is used by most reads and edits of the current project.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmCurrentNotFound = new[] { PmProjectNotOpen, PmNotFound };
        /// <summary>
        /// Used by project_save, project_close, action_properties_set, and the input-settings add,
        /// update, delete and reorder entries. These add the state 409 to the usual pair.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmCurrentSaveErrors = new[] { PmProjectNotOpen, PmNotFound, PmFailedPrecondition };
        /// <summary>
        /// Used by project_stop, debug_step, debug_run and debug_pause. It lists the open-project
        /// 409 and the state 409, and no 404.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmCurrentRunInProgress = new[] { PmProjectNotOpen, PmFailedPrecondition };
        /// <summary>
        /// Used only by project_start. It has the same three members in the same order as
        /// PmCurrentSaveErrors, but it is a separate array instance.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmCurrentStartErrors = new[] { PmProjectNotOpen, PmNotFound, PmFailedPrecondition };

        /// <summary>
        /// A third 409 with code "failed_precondition". Its description says the response also
        /// lists the groups in the way, so a client can tell it apart by its body, not by status or
        /// code.
        /// </summary>
        private static readonly AdditionalResponse PmGroupsOverlap = new AdditionalResponse(409, "failed_precondition", "The requested position overlaps another group; the response lists the conflicting groups (RESULT_FAILED_PRECONDITION).");
        /// <summary>
        /// Used by group_position_set, layout_set and group_copy, the calls that place a group at a
        /// position that may clash with another group or refer to a missing one.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmCurrentNotFoundAndOverlap = new[] { PmProjectNotOpen, PmNotFound, PmGroupsOverlap };
        /// <summary>
        /// Used only by action_add. It has no 404, because adding creates the action rather than
        /// looking one up.
        /// </summary>
        private static readonly IReadOnlyList<AdditionalResponse> PmCurrentActionAddErrors = new[] { PmProjectNotOpen, PmGroupsOverlap };

        /// <summary>
        /// Table read by `Find` and `ForDomain`, grouped by domain. Declaration order decides which
        /// entry `Find` returns first and the order in which `ForDomain` yields entries. Entries
        /// with seven arguments take `Op`'s defaults; the rest set options by name. Only
        /// task_tries_add, task_tries_set, task_execution_set and task_scheduler_set pass
        /// startsExecution: true. ping, auth_whoami and capabilities pass a null scope.
        /// isDeprecated is false on every entry.
        /// </summary>
        public static readonly IReadOnlyList<OperationDescriptor> All = new[]
        {
            Op("ping",                      ApiDomain.ProjectMaker,  HttpVerb.Get,    "/ping",                                             RiskTier.T0, null,               "Liveness check of the integration"),
            Op("product_version",           ApiDomain.ProjectMaker,  HttpVerb.Get,    "/product/version",                                  RiskTier.T0, "project:read",     "Product name and version"),
            Op("project_get_current",       ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current",                                 RiskTier.T0, "project:read",     "Info about the open project",                                                            startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("project_create",            ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects",                                         RiskTier.T1, "project:edit",     "Create a new project",                                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCreateErrors),
            Op("project_open",              ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/open",                                    RiskTier.T1, "project:edit",     "Open a project by path",                                                                 startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmOpenErrors),
            Op("project_save",              ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/save",                            RiskTier.T1, "project:edit",     "Save the open project",                                                                  startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentSaveErrors),
            Op("project_close",             ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/close",                           RiskTier.T1, "project:edit",     "Close the open project",                                                                 startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentSaveErrors),
            Op("project_start",             ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/start",                           RiskTier.T3, "project:run",      "Run the open project — executes project code incl. OwnCode (RCE class)",                  startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentStartErrors),
            Op("project_stop",              ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/stop",                            RiskTier.T2, "project:run",      "Stop the running project",                                                               startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentRunInProgress),
            Op("debug_step",                ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/debug/step",                      RiskTier.T3, "project:run",      "Debugger 'Next': execute the current cube and pause on the following one (RCE class)",      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentRunInProgress),
            Op("debug_run",                 ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/debug/run",                       RiskTier.T3, "project:run",      "Debugger 'To breakpoint': continue until the next breakpoint or the end of the project (RCE class)", startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentRunInProgress),
            Op("debug_pause",               ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/debug/pause",                     RiskTier.T2, "project:run",      "Pause the debug run after the current cube finishes (resumable; project_stop interrupts the cube instead)",                  startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentRunInProgress),
            Op("debug_status",              ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/debug/status",                    RiskTier.T0, "project:read",     "Debugger state (running/paused/stopping/idle), current cube, breakpoint and failure flags", startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),
            Op("actions_catalog_list",      ApiDomain.ProjectMaker,  HttpVerb.Get,    "/actions/catalog",                                  RiskTier.T0, "project:read",     "Catalog of action types"),
            Op("actions_catalog_search",    ApiDomain.ProjectMaker,  HttpVerb.Get,    "/actions/catalog/search",                           RiskTier.T0, "project:read",     "Search actions (query/category/maxResults)",                                            startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: null, query: CatalogSearchQuery),
            Op("actions_catalog_schema",    ApiDomain.ProjectMaker,  HttpVerb.Get,    "/actions/catalog/{type}/{action}/schema",           RiskTier.T0, "project:read",     "Parameter/result schema of a variant",                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmNotFoundOnly),
            Op("project_structure_get",     ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/structure",                       RiskTier.T0, "project:read",     "List actions (without parameters)",                                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound, query: StructureQuery),
            Op("diagram_image_get",         ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/diagram",                         RiskTier.T0, "project:read",     "PNG of the schema (mode=Full|Visible, maxWidth/maxHeight/scale)",                        startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound, query: DiagramQuery),
            Op("action_get",                ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/actions/{groupId}/{actionId}",   RiskTier.T0, "project:read",     "Action details (params/results/finder/links)",                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("action_add",                ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/actions",                         RiskTier.T1, "project:edit",     "Add an action (OwnCode/CSharp category requires code:author, T3)",                        startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentActionAddErrors),
            Op("action_update",             ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/actions/{groupId}/{actionId}",   RiskTier.T1, "project:edit",     "Update an action",                                                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("action_rename",             ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/actions/{groupId}/{actionId}/name", RiskTier.T1, "project:edit",     "Set an action's display name on the schema (empty string clears it)",                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("action_delete",             ApiDomain.ProjectMaker,  HttpVerb.Delete, "/projects/current/actions/{groupId}/{actionId}",   RiskTier.T1, "project:edit",     "Delete an action",                                                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("actions_move",              ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/actions/move",                    RiskTier.T1, "project:edit",     "Move actions into a group",                                                              startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("group_rename",              ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/groups/{groupId}/name",             RiskTier.T1, "project:edit",     "Set a group's caption above its frame (empty string clears it)",                              startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("action_links_set",          ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/actions/links",                    RiskTier.T1, "project:edit",     "Set OnSuccess/OnError links (batch)",                                                    startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("action_properties_set",     ApiDomain.ProjectMaker,  HttpVerb.Patch,  "/projects/current/actions/{groupId}/{actionId}/properties", RiskTier.T1, "project:edit",     "Set the cube's user flags: disabled/breakpoint/optional/comment (partial: a null field is left as it is)",                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentSaveErrors),
            Op("layout_get",                ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/layout",                             RiskTier.T0, "project:read",     "Frame of every group on the schema (x/y/width/height)",                                     startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("group_position_set",        ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/groups/{groupId}/position",        RiskTier.T1, "project:edit",     "Move one group; its actions and lines follow",                                               startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFoundAndOverlap),
            Op("layout_set",                ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/layout",                             RiskTier.T1, "project:edit",     "Move several groups at once (one redraw, one undo step)",                                    startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFoundAndOverlap),
            Op("group_copy",                ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/groups/{groupId}/copy",           RiskTier.T1, "project:edit",     "Copy a group inside the open project, optionally at given coordinates",                     startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFoundAndOverlap),
            Op("cursor_get",                ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/cursor",                             RiskTier.T0, "project:read",     "Cursor position",                                                                        startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("cursor_set",                ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/cursor",                             RiskTier.T1, "project:edit",     "Set the cursor",                                                                         startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("action_execute",            ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/actions/{groupId}/{actionId}/execute", RiskTier.T3, "project:run",    "Execute a single action — RCE class",                                                     startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("action_execute_status",     ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/actions/{groupId}/{actionId}/execute/status", RiskTier.T0, "project:read", "Execution status of an action",                                                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),
            Op("last_error_get",            ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/last-error",                        RiskTier.T0, "project:read",     "Last execution error",                                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("logs_get",                  ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/logs",                              RiskTier.T0, "project:read",     "Execution logs (filter by level)",                                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly, query: LogsQuery),
            Op("variables_list",            ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/variables",                         RiskTier.T0, "project:read",     "List variables",                                                                         startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("variables_add",             ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/variables",                        RiskTier.T1, "project:edit",     "Add variables (batch)",                                                                  startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("variables_update",          ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/variables",                         RiskTier.T1, "project:edit",     "Update variables (batch; rename via newName)",                                           startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("variables_delete",          ApiDomain.ProjectMaker,  HttpVerb.Delete, "/projects/current/variables",                  RiskTier.T1, "project:edit",     "Delete variables by name",                                                               startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("variable_value_get",        ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/variables/{name}/value",          RiskTier.T0, "project:read",     "Runtime + default value",                                                                startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("variable_value_set",        ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/variables/{name}/value",            RiskTier.T1, "project:edit",     "Set runtime value",                                                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("lists_list",                ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/lists",                             RiskTier.T0, "project:read",     "List the project's Lists",                                                               startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("lists_add",                 ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/lists",                            RiskTier.T1, "project:edit",     "Add lists (batch)",                                                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("lists_update",              ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/lists",                             RiskTier.T1, "project:edit",     "Update lists (batch; rename via newName)",                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("lists_delete",              ApiDomain.ProjectMaker,  HttpVerb.Delete, "/projects/current/lists",                      RiskTier.T1, "project:edit",     "Delete lists by name",                                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("list_items_get",            ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/lists/{name}/items",                RiskTier.T0, "project:read",     "Runtime list items (skip/take)",                                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound, query: PagingQuery),
            Op("list_items_add",            ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/lists/{name}/items",                  RiskTier.T1, "project:edit",     "Add list items",                                                                         startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("tables_list",               ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/tables",                           RiskTier.T0, "project:read",     "List tables",                                                                             startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("tables_add",                ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/tables",                            RiskTier.T1, "project:edit",     "Add tables (batch)",                                                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("tables_update",             ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/tables",                            RiskTier.T1, "project:edit",     "Update tables (batch; rename via newName)",                                                 startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("tables_delete",             ApiDomain.ProjectMaker,  HttpVerb.Delete, "/projects/current/tables",                      RiskTier.T1, "project:edit",     "Delete tables by name",                                                                  startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("table_columns_get",         ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/tables/{name}/columns",           RiskTier.T0, "project:read",     "Table columns",                                                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("table_column_add",          ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/tables/{name}/columns",                RiskTier.T1, "project:edit",     "Add a column (optional header)",                                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("table_rows_get",            ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/tables/{name}/rows",               RiskTier.T0, "project:read",     "Table rows (skip/take)",                                                                  startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound, query: PagingQuery),
            Op("table_row_add",             ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/tables/{name}/rows",                    RiskTier.T1, "project:edit",     "Add a row",                                                                               startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("google_spreadsheets_list",  ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/google-spreadsheets",               RiskTier.T0, "project:read",     "List Google Spreadsheets",                                                                startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("google_spreadsheets_add",   ApiDomain.ProjectMaker,  HttpVerb.Post,   "/projects/current/google-spreadsheets",                RiskTier.T1, "project:edit",     "Add Google Spreadsheets (batch)",                                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("google_spreadsheets_update",ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/google-spreadsheets",               RiskTier.T1, "project:edit",     "Update Google Spreadsheets (batch)",                                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("google_spreadsheets_delete",ApiDomain.ProjectMaker,  HttpVerb.Delete, "/projects/current/google-spreadsheets",               RiskTier.T1, "project:edit",     "Delete Google Spreadsheets by name",                                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("project_input_settings_list", ApiDomain.ProjectMaker, HttpVerb.Get,    "/projects/current/input-settings",                  RiskTier.T0, "project:read",     "List input settings (values of a list type come back both raw and parsed)",             startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentNotFound),
            Op("project_input_settings_add",  ApiDomain.ProjectMaker, HttpVerb.Post,   "/projects/current/input-settings",                   RiskTier.T1, "project:edit",     "Add input settings (batch)",                                                              startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentSaveErrors),
            Op("project_input_settings_update",ApiDomain.ProjectMaker,HttpVerb.Put,    "/projects/current/input-settings",                  RiskTier.T1, "project:edit",     "Update input settings (batch; rename via newName)",                                    startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentSaveErrors),
            Op("project_input_settings_delete",ApiDomain.ProjectMaker,HttpVerb.Delete, "/projects/current/input-settings",                RiskTier.T1, "project:edit",     "Delete input settings by name",                                                           startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentSaveErrors),
            Op("project_input_settings_reorder",ApiDomain.ProjectMaker,HttpVerb.Put,  "/projects/current/input-settings/order",              RiskTier.T1, "project:edit",     "Reorder input settings by listing every name",                                           startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentSaveErrors),
            Op("project_input_settings_block_delete",ApiDomain.ProjectMaker,HttpVerb.Delete,"/projects/current/input-settings/block",       RiskTier.T1, "project:edit",     "Delete the entire input settings block (idempotent; removed:false when there is no block to delete)",                    startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),
            Op("recording_get",             ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/recording",                         RiskTier.T0, "project:read",     "Recorder state",                                                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),
            Op("recording_set",             ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/recording",                         RiskTier.T2, "project:record",   "Toggle action recording",                                                                 startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),
            Op("code_api_get",              ApiDomain.ProjectMaker,  HttpVerb.Get,    "/code-api",                                         RiskTier.T0, "code:read",        "C# API surface for OwnCode (optional ?typeName=)",                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmNotFoundOnly, query: CodeApiQuery),
            Op("shared_code_get",           ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/shared-code",                       RiskTier.T0, "code:read",        "Using directives, common code, load-from-file mode and path",                              startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),
            Op("shared_code_set",           ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/shared-code",                      RiskTier.T3, "code:author",      "Change the shared code (partial: a null field is left as it is)",                           startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),
            Op("gac_references_get",        ApiDomain.ProjectMaker,  HttpVerb.Get,    "/projects/current/gac-references",                   RiskTier.T0, "project:read",     "The project's GAC assembly references",                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),
            Op("gac_references_set",        ApiDomain.ProjectMaker,  HttpVerb.Put,    "/projects/current/gac-references",                   RiskTier.T1, "project:edit",     "Replace the whole GAC reference list",                                                     startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: PmCurrentOnly),

            Op("tasks_list",                ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks",                                            RiskTier.T0, "task:read",        "List tasks"),
            Op("task_get",                  ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks/{id}",                                       RiskTier.T0, "task:read",        "Task info",                                                                              startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_create",               ApiDomain.ZenvalorPoster,   HttpVerb.Post,   "/tasks",                                            RiskTier.T3, "task:edit",        "Add a task — imports a project whose code (incl. OwnCode) runs on start (RCE class)",    startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200),
            Op("task_delete",               ApiDomain.ZenvalorPoster,   HttpVerb.Delete, "/tasks/{id}",                                       RiskTier.T1, "task:edit",        "Remove a task (interrupts running threads first)",                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 204, additionalResponses: NotFoundAndSchedulerOwned),
            Op("task_start",                ApiDomain.ZenvalorPoster,   HttpVerb.Post,   "/tasks/{id}/start",                                  RiskTier.T3, "task:control",     "Start a task — executes project code incl. OwnCode (RCE class)",                        startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_stop",                 ApiDomain.ZenvalorPoster,   HttpVerb.Post,   "/tasks/{id}/stop",                                   RiskTier.T2, "task:control",     "Stop a task",                                                                           startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_interrupt",            ApiDomain.ZenvalorPoster,   HttpVerb.Post,   "/tasks/{id}/interrupt",                              RiskTier.T2, "task:control",     "Interrupt a task",                                                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_threads_max_get",      ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks/{id}/threads/max",                              RiskTier.T0, "task:read",        "Thread limit (LimitOfThreads)",                                                             startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_threads_max_set",      ApiDomain.ZenvalorPoster,   HttpVerb.Put,    "/tasks/{id}/threads/max",                             RiskTier.T1, "task:edit",        "Set the thread limit",                                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_tries_get",            ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks/{id}/tries",                                   RiskTier.T0, "task:read",        "Queued tries (NumberOfTries); -1 means the task runs forever",                              startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_tries_add",            ApiDomain.ZenvalorPoster,   HttpVerb.Post,   "/tasks/{id}/tries/add",                              RiskTier.T1, "task:edit",        "Add tries, or -1 to run forever — starts a ready task (gated like task_start when it would start)", startsExecution: true, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_tries_set",            ApiDomain.ZenvalorPoster,   HttpVerb.Put,    "/tasks/{id}/tries",                                  RiskTier.T1, "task:edit",        "Set tries, or -1 to run forever — starts a ready task (gated like task_start when it would start)",       startsExecution: true, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_execution_get",        ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks/{id}/settings/execution",                   RiskTier.T0, "task:read",        "Execution settings",                                                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_execution_set",        ApiDomain.ZenvalorPoster,   HttpVerb.Put,    "/tasks/{id}/settings/execution",                    RiskTier.T1, "task:edit",        "Update execution settings (merge semantics; may start a ready task — gated like task_start)",   startsExecution: true, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_scheduler_get",        ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks/{id}/settings/scheduler",                  RiskTier.T0, "task:read",        "Scheduler settings",                                                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_scheduler_set",        ApiDomain.ZenvalorPoster,   HttpVerb.Put,    "/tasks/{id}/settings/scheduler",                  RiskTier.T1, "task:edit",        "Update scheduler settings (activation gated like task_start)",                              startsExecution: true, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_success_clear",        ApiDomain.ZenvalorPoster,   HttpVerb.Post,   "/tasks/{id}/success/clear",                           RiskTier.T1, "task:edit",        "Reset success counter",                                                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_fails_clear",          ApiDomain.ZenvalorPoster,   HttpVerb.Post,   "/tasks/{id}/fails/clear",                              RiskTier.T1, "task:edit",        "Reset fail counter",                                                                         startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_state_get",            ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks/{id}/state",                                   RiskTier.T0, "task:read",        "Runtime state",                                                                            startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_config_get",           ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks/{id}/config",                                  RiskTier.T0, "task:read",        "User settings (unified: InputSettings and BotUI)",                                           startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_config_set",           ApiDomain.ZenvalorPoster,   HttpVerb.Put,    "/tasks/{id}/config",                                  RiskTier.T1, "task:edit",        "Update user settings (reports applied/skipped names)",                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("task_logs_get",             ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/tasks/{id}/logs",                                     RiskTier.T1, "task:read",        "Execution log: project log records and the route through the actions, merged in time order (?logLevel=&skip=&take=&uowId=)", startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),

            Op("sessions_list",             ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/sessions",                                          RiskTier.T0, "task:read",        "Open WaitForUserAction windows"),
            Op("session_get",               ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/sessions/{id}",                                      RiskTier.T0, "task:read",        "Window details",                                                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: SessionNotFoundOnly),
            Op("sessions_events",           ApiDomain.ZenvalorPoster,   HttpVerb.Get,    "/sessions/events",                                    RiskTier.T0, "task:read",        "Long-poll: window open/close events (?timeoutSeconds=N)",                                  startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200),
            Op("session_complete",          ApiDomain.ZenvalorPoster,   HttpVerb.Post,   "/sessions/{id}/complete",                              RiskTier.T2, "task:control",     "Complete the action, resume thread (success branch)",                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: SessionNotFoundAndConflict),

            Op("instances_list",            ApiDomain.Instance,      HttpVerb.Get,    "/instances",                                          RiskTier.T0, "instance:read",    "List active instances"),
            Op("instance_create",           ApiDomain.Instance,      HttpVerb.Post,   "/instances",                                           RiskTier.T2, "instance:control", "Start/get an instance"),
            Op("instance_get",              ApiDomain.Instance,      HttpVerb.Get,    "/instances/{id}",                                      RiskTier.T0, "instance:read",    "Instance metadata",                                                                        startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("instance_show",             ApiDomain.Instance,      HttpVerb.Post,   "/instances/{id}/show",                                   RiskTier.T1, "instance:control", "Show the window (409 when the view is protected)",                                         startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundAndViewProtected),
            Op("instance_hide",             ApiDomain.Instance,      HttpVerb.Post,   "/instances/{id}/hide",                                  RiskTier.T1, "instance:control", "Hide the window",                                                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("instance_release",          ApiDomain.Instance,      HttpVerb.Delete, "/instances/{id}",                                        RiskTier.T1, "instance:control", "Release the instance back to the pool (the pool decides restart-vs-close; not a forced close)", startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 204, additionalResponses: NotFoundAndInstanceBusy),
            Op("tabs_list",                 ApiDomain.Instance,      HttpVerb.Get,    "/instances/{id}/tabs",                                RiskTier.T0, "instance:read",    "List tabs",                                                                               startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("tab_create",                ApiDomain.Instance,      HttpVerb.Post,   "/instances/{id}/tabs",                                    RiskTier.T1, "instance:interact","New tab",                                                                               startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("tab_activate",              ApiDomain.Instance,      HttpVerb.Post,   "/instances/{id}/tabs/{tabId}/activate",                    RiskTier.T1, "instance:interact","Activate tab",                                                                           startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("tab_close",                 ApiDomain.Instance,      HttpVerb.Delete, "/instances/{id}/tabs/{tabId}",                              RiskTier.T1, "instance:interact","Close tab",                                                                             startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("tab_navigate",              ApiDomain.Instance,      HttpVerb.Post,   "/instances/{id}/tabs/{tabId}/navigate",                  RiskTier.T1, "instance:interact","Navigate to URL",                                                                        startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("tab_dom_get",               ApiDomain.Instance,      HttpVerb.Get,    "/instances/{id}/tabs/{tabId}/dom",                            RiskTier.T0, "instance:read",    "DOM text (tag filter, pagination)",                                                          startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundAndDomUnavailable),
            Op("tab_screenshot_get",        ApiDomain.Instance,      HttpVerb.Get,    "/instances/{id}/tabs/{tabId}/screenshot",                 RiskTier.T0, "instance:read",    "PNG screenshot of the tab: the viewport by default or the top of the whole page (fullPage=true), fitted into maxWidth/maxHeight (1280 px long side by default, 2000 px cap)", startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly, query: ScreenshotQuery),
            Op("traffic_list",              ApiDomain.Instance,      HttpVerb.Get,    "/instances/{id}/traffic",                                 RiskTier.T0, "instance:read",    "Network log of the active tab: one row per request (id, method, url, domain, http status, state, startedAt, contentType) with filters and offset/limit paging; bodies via traffic_request_get. Authorization and cookie values are redacted", startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly, query: TrafficListParams),
            Op("traffic_request_get",       ApiDomain.Instance,      HttpVerb.Get,    "/instances/{id}/traffic/{requestId}",                     RiskTier.T0, "instance:read",    "One request of the active tab's network log: parsed request/response headers, cookies and bodies (text decoded, binary as base64 on request) in a startIndex/maxCharacters window. A body is readable only while the page that produced it is loaded - bodyAvailable says so. Authorization and cookie values are redacted", startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly, query: TrafficRequestParams),
            Op("element_attribute_get",     ApiDomain.Instance,      HttpVerb.Get,    "/instances/{id}/tabs/{tabId}/elements/attribute",             RiskTier.T0, "instance:read",    "Get attribute by XPath",                                                                startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("element_attribute_set",     ApiDomain.Instance,      HttpVerb.Put,    "/instances/{id}/tabs/{tabId}/elements/attribute",              RiskTier.T1, "instance:interact","Set attribute by XPath",                                                                startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("element_event",             ApiDomain.Instance,      HttpVerb.Post,   "/instances/{id}/tabs/{tabId}/elements/event",                 RiskTier.T1, "instance:interact","Raise a DOM event (click/input/submit/...)",                                            startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),

            Op("devices_list",               ApiDomain.Android,       HttpVerb.Get,    "/android/devices",                                    RiskTier.T0, "instance:read",    "List the devices this process drives"),
            Op("device_start",               ApiDomain.Android,       HttpVerb.Post,   "/android/devices/{id}/start",                                RiskTier.T2, "instance:control", "Start/attach the device and wait until it is ready",                                      startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("device_get",                 ApiDomain.Android,       HttpVerb.Get,    "/android/devices/{id}",                                       RiskTier.T0, "instance:read",    "Device metadata (id, name, running state)",                                                 startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("device_screen_get",          ApiDomain.Android,       HttpVerb.Get,    "/android/devices/{id}/screen",                                 RiskTier.T0, "instance:read",    "Real screen resolution in pixels",                                                           startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("device_source_get",          ApiDomain.Android,       HttpVerb.Get,    "/android/devices/{id}/source",                                  RiskTier.T0, "instance:read",    "Current UI tree (raw page source)",                                                            startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),
            Op("device_apps_get",            ApiDomain.Android,       HttpVerb.Get,    "/android/devices/{id}/apps",                                 RiskTier.T0, "instance:read",    "Applications installed on the device",                                                        startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 200, additionalResponses: NotFoundOnly),

            Op("auth_keys_create",          ApiDomain.CrossCutting,  HttpVerb.Post,   "/auth/keys",                                          RiskTier.T3, "admin",            "Issue an ApiKey (raw key shown once)",                                                       startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 201),
            Op("auth_keys_list",            ApiDomain.CrossCutting,  HttpVerb.Get,    "/auth/keys",                                            RiskTier.T3, "admin",            "List keys (no raw key)"),
            Op("auth_keys_revoke",          ApiDomain.CrossCutting,  HttpVerb.Delete, "/auth/keys/{id}",                                       RiskTier.T3, "admin",            "Revoke a key (immediate)",                                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 204, additionalResponses: NotFoundOnly),
            Op("auth_whoami",               ApiDomain.CrossCutting,  HttpVerb.Get,    "/auth/whoami",                                          RiskTier.T0, null,               "Scopes/tier of the current key"),
            Op("audit_get",                 ApiDomain.CrossCutting,  HttpVerb.Get,    "/audit",                                              RiskTier.T0, "admin",            "Audit log of calls"),
            Op("capabilities",              ApiDomain.CrossCutting,  HttpVerb.Get,    "/capabilities",                                         RiskTier.T0, null,               "Manifest: operations, tiers, required scopes"),
            Op("confirmations_list",        ApiDomain.CrossCutting,  HttpVerb.Get,    "/confirmations",                                       RiskTier.T0, "admin",            "Requests waiting for a person right now"),
            Op("confirmation_approve",      ApiDomain.CrossCutting,  HttpVerb.Post,   "/confirmations/{id}/approve",                           RiskTier.T2, "admin",            "Let a waiting request through",                                                               startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 204, additionalResponses: NotFoundOnly),
            Op("confirmation_reject",       ApiDomain.CrossCutting,  HttpVerb.Post,   "/confirmations/{id}/reject",                            RiskTier.T2, "admin",            "Refuse a waiting request",                                                                   startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 204, additionalResponses: NotFoundOnly),
            Op("plugins_trust_list",        ApiDomain.CrossCutting,  HttpVerb.Get,    "/plugins/trust",                                          RiskTier.T0, "admin",            "Plugin files the owner trusts, by SHA-256"),
            Op("plugin_trust_pin",          ApiDomain.CrossCutting,  HttpVerb.Post,   "/plugins/trust",                                          RiskTier.T2, "admin",            "Trust an installed plugin file by its current hash",                                        startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 201, additionalResponses: NotFoundOnly),
            Op("plugin_trust_unpin",        ApiDomain.CrossCutting,  HttpVerb.Delete, "/plugins/trust/{sha256}",                                    RiskTier.T2, "admin",            "Withdraw trust from a plugin hash",                                                         startsExecution: false, isDeprecated: false, sunsetDate: null, successStatusCode: 204, additionalResponses: NotFoundOnly),
        };

        /// <summary>
        /// Factory that gives each catalog row a short call. Parameters after `desc` are optional,
        /// so a row with seven arguments gets implemented=true, no deprecation, no sunset date,
        /// status 200, null response and query lists, and startsExecution=false. Rows bind named
        /// arguments by name, not position, so their order in a row can differ from this signature.
        /// No row passes `implemented`, so every descriptor is built with true. Rows that differ
        /// only in status still set the other named options to their defaults.
        /// </summary>
        private static OperationDescriptor Op(
            string id,
            ApiDomain domain,
            HttpVerb method,
            string path,
            RiskTier tier,
            string scope,
            string desc,
            bool implemented = true,
            bool isDeprecated = false,
            DateTimeOffset? sunsetDate = null,
            int successStatusCode = 200,
            IReadOnlyList<AdditionalResponse> additionalResponses = null,
            IReadOnlyList<QueryParameter> query = null,
            bool startsExecution = false)
        {
            // Arguments are passed by position in this method's own parameter order. Several
            // neighbours share a type: id, path, scope and desc are strings, and implemented,
            // isDeprecated and startsExecution are bools. If the constructor's parameter order
            // changed without this call changing too, values would land in the wrong fields
            // without any compile error.
            return new OperationDescriptor(
                id,
                domain,
                method,
                path,
                tier,
                scope,
                desc,
                implemented,
                isDeprecated,
                sunsetDate,
                successStatusCode,
                additionalResponses,
                query,
                startsExecution);
        }

        /// <summary>
        /// Shorthand for the query lists above. `type` is free text: the lists use "integer",
        /// "string" and "boolean", and nothing here checks it against a fixed set.
        /// </summary>
        private static QueryParameter Q(string name, string type, string description)
        {
            // Passes the three strings through unchanged. Defaults, caps and conflicts mentioned
            // in a description exist only as text.
            return new QueryParameter(name, type, description);
        }

        /// <summary>
        /// Looks up one descriptor by its operation id with a linear scan of `All`. The cost grows
        /// with the number of entries, but the table is small and fixed. The comparison is exact
        /// and case-sensitive. For example, Find("task_start") walks past the ProjectMaker rows and
        /// returns the task_start descriptor, while Find("Task_Start") finds nothing and returns
        /// null.
        /// </summary>
        public static OperationDescriptor Find(string operationId)
        {
            // Scans in declaration order, so if two entries ever had the same id, the one declared
            // first would always be returned and the other could never be found.
            foreach (var op in All)
            {
                // String `==` compares by ordinal value. There is no case folding or trimming, so
                // " ping" or "PING" do not match "ping".
                if (op.OperationId == operationId)
                {
                    // Returns the descriptor object held in `All`, so repeated lookups of one id
                    // hand back the same instance.
                    return op;
                }
            }
            // Reached when no entry matched, including for an empty string. Callers have to handle
            // null rather than expect an exception.
            return null;
        }

        /// <summary>
        /// Lazy iterator over the entries of one domain. Nothing runs until the result is
        /// enumerated, and each new enumeration scans `All` again from the start. Results keep
        /// declaration order: ForDomain(ApiDomain.Android) yields devices_list, device_start,
        /// device_get, device_screen_get, device_source_get and device_apps_get. A domain value
        /// with no rows gives an empty sequence, not an error.
        /// </summary>
        public static IEnumerable<OperationDescriptor> ForDomain(ApiDomain domain)
        {
            // Walks the whole table on every enumeration, because entries of one domain are
            // grouped but nothing here relies on that grouping.
            foreach (var op in All)
            {
                // Enum equality. Each descriptor belongs to exactly one domain, so the domains
                // split the table and no entry is yielded twice.
                if (op.Domain == domain)
                {
                    // Hands out the shared descriptor from `All`, one at a time, as the caller
                    // advances the enumeration.
                    yield return op;
                }
            }
        }
    }
}
