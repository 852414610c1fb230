/*
 * Defaults are MaxChatCount 100 and RetentionDays 0, passed to ChatHistoryStore.
 */
namespace CyneRex.AI.Chat.Api.Services
{
    public sealed class ChatHistoryOptions
    {
        public int MaxChatCount { get; set; } = 100;

        public int RetentionDays { get; set; }
    }
}
