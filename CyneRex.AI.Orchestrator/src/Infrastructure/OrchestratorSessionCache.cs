using System.Collections.Concurrent;
using Microsoft.SemanticKernel.ChatCompletion;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Cache of per-session state used across turns: the chat history of each session. An entry
/// not touched for the idle timeout is gone (the "session timeout" of the stale-continuation
/// reply).
/// </summary>
public sealed class OrchestratorSessionCache
{
    private readonly ConcurrentDictionary<string, (ChatHistory History, DateTimeOffset LastUsed)> _entries = new();
    private readonly TimeSpan _idleTimeout = TimeSpan.FromHours(1);

    /// <summary>The session's history, or null when there is none or it expired.</summary>
    public ChatHistory? Get(string sessionId)
    {
        if (!_entries.TryGetValue(sessionId, out var entry)) return null;
        if (DateTimeOffset.UtcNow - entry.LastUsed <= _idleTimeout) return entry.History;
        _entries.TryRemove(sessionId, out _);
        return null;
    }

    /// <summary>Stores (or refreshes) the session's history and drops expired sessions.</summary>
    public void Set(string sessionId, ChatHistory history)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var kv in _entries)
        {
            if (now - kv.Value.LastUsed > _idleTimeout) _entries.TryRemove(kv.Key, out _);
        }
        _entries[sessionId] = (history, now);
    }

    public void Remove(string sessionId) => _entries.TryRemove(sessionId, out _);
}
