namespace CyneRex.AI.Chat.Api.Services
{
    /// <summary>Queues one chat turn for the usage statistics.</summary>
    public interface IChatUsageReporter
    {
        void Enqueue(ChatUsageReport report);
    }
}
