using System.Threading;
using System.Threading.Tasks;

namespace CyneRex.AI.Abstracts.Interfaces
{
    /// <summary>A module that must refresh its token or endpoint before a chat turn reads them.</summary>
    public interface IChatPreparableAiService
    {
        Task PrepareForChatAsync(CancellationToken cancellationToken);
    }
}
