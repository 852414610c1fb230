namespace CyneRex.AI.Chat.Api.Services
{
    /// <summary>
    /// Одно событие телеметрии чата, отправляемое в POST api/statistics/chat.
    /// Tokens не заполняются — шлём нули.
    /// </summary>
    internal sealed class ChatUsageEventDto
    {
        public string SessionId { get; set; }

        public string Product { get; set; }

        public string Model { get; set; }

        public string Mode { get; set; }

        public string RequestText { get; set; }

        public string ResponseText { get; set; }

        public string AppVersion { get; set; }

        public string Contour { get; set; }

        /// <summary>
        /// Token counts are never set here and are sent as zero.
        /// </summary>
        public long TokensInput { get; set; }

        public long TokensOutput { get; set; }

        public long LatencyMs { get; set; }

        public string EventId { get; set; }
    }
}
