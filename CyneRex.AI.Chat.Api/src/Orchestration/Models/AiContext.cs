/*
 * Mutable set of per-request settings for an AI call: module, session, model, mode, sampling
 * limits, credentials and endpoint, step limit, task identifiers, log language and optional seed
 * messages. AssistantRuntime reads only the session, model, token, endpoint, rotating-bearer flag
 * and seed messages.
 */
using System.Collections.Generic;
using CyneRex.AI.Abstracts.Interfaces;
using CyneRex.AI.Abstracts.Dtos;
using CyneRex.AI.Abstracts.Enums;

namespace CyneRex.AI.Chat.Api.Orchestration.Models;

public sealed class AiContext
{
    public IAIService? AiModule { get; set; }
    public string? ServiceName { get; set; }
    public string? SessionId { get; set; }
    public string? Model { get; set; }
    public ChatModeKind Mode { get; set; }
    public double Temperature { get; set; }
    public int MaxTokens { get; set; }
    public string? Token { get; set; }
    public string? ServerEndpoint { get; set; }
    public int MaxSteps { get; set; }
    public string? TaskId { get; set; }
    public string? UowId { get; set; }
    public int InstanceId { get; set; }

    public bool UsesRotatingBearer { get; set; }

    public string? LogLanguage { get; set; }

    /// <summary>
    /// Null means there are no seed messages; the value is passed into the outgoing payload as it
    /// is.
    /// </summary>
    public List<SeedMessageDto>? SeedMessages { get; set; }
}
