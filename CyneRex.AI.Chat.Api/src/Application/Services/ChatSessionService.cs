using System;
using System.Collections.Concurrent;

namespace CyneRex.AI.Application.Services
{
    /// <summary>The chat sessions known to this process (recreated from the history after a restart).</summary>
    public sealed class ChatSessionService
    {
        private readonly ConcurrentDictionary<string, DateTimeOffset> _sessions = new ConcurrentDictionary<string, DateTimeOffset>();

        public string CreateSession()
        {
            var sessionId = Guid.NewGuid().ToString("N");
            _sessions[sessionId] = DateTimeOffset.UtcNow;
            return sessionId;
        }

        /// <summary>A new session for a null or empty id; otherwise the id, registered if it was unknown.</summary>
        public string ResolveOrCreate(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return CreateSession();
            _sessions.TryAdd(sessionId, DateTimeOffset.UtcNow);
            return sessionId;
        }

        public bool RemoveSession(string sessionId)
        {
            return sessionId != null && _sessions.TryRemove(sessionId, out _);
        }
    }
}
