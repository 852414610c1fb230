/*
 * Plain request and option shapes for the chat API, with public settable properties and no logic,
 * so any serializer can fill them.
 */
namespace CyneRex.AI.Domain.Entities.Chat
{
    /// <summary>Body of the chat, chat/stream and chat/cancel routes.</summary>
    public class ChatRequest
    {
        public string Message { get; set; }
        public string SessionId { get; set; }
        public string Service { get; set; }
        public string Mode { get; set; }
        public string Model { get; set; }
        /// <summary>
        /// Temperature and MaxTokens are value types, so a body that omits them leaves 0 in them
        /// rather than null.
        /// </summary>
        public double Temperature { get; set; }
        public int MaxTokens { get; set; }
        public string ProjectName { get; set; }
        public string ProjectDirectory { get; set; }
        public string ProjectId { get; set; }
    }

    public class SaveModelRequest
    {
        public string ServiceId { get; set; }
        public string ModelId { get; set; }
    }

    public class ChatModelOption
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsUserAdded { get; set; }
        public bool IsPreferredDefault { get; set; }
    }

    public class ChatServiceOption
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsCustom { get; set; }
        public bool IsReadOnly { get; set; }
    }
}
