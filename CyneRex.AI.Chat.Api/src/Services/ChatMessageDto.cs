using System;

namespace CyneRex.AI.Chat.Api.Services
{
    /// <summary>
    /// Один ход диалога (user/assistant пара).
    /// Mode/Model/Service одинаковы для всей сессии.
    /// </summary>
    public sealed class ChatMessageDto
    {
        /// <summary>
        /// One user/assistant pair built from two consecutive stored messages; Timestamp is the
        /// user message's.
        /// </summary>
        public string UserMessage { get; set; }
        public string AssistantMessage { get; set; }
        public string Mode { get; set; }
        public string Model { get; set; }
        public string Service { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }
}
