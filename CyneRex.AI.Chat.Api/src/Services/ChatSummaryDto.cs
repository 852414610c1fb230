using System;

namespace CyneRex.AI.Chat.Api.Services
{
    /// <summary>
    /// Одна запись в списке истории чатов. SessionId — стабильный идентификатор сессии.
    /// Title — первое сообщение пользователя (обрезанное до 80 символов) или SessionId.
    /// </summary>
    public sealed class ChatSummaryDto
    {
        public string SessionId { get; set; }
        public string Title { get; set; }
        public string Service { get; set; }
        public string Model { get; set; }
        public string Mode { get; set; }
        /// <summary>Имя проекта, под которым сохранён чат.</summary>
        public string ProjectName { get; set; }
        /// <summary>Полный путь к проекту на диске.</summary>
        public string ProjectDirectory { get; set; }
        /// <summary>Stable per-project identifier.</summary>
        public string ProjectId { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
        /// <summary>
        /// Number of user/assistant pairs, not single messages.
        /// </summary>
        public int MessageCount { get; set; }
    }
}
