using System.Net.Http.Headers;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// The session's current (rotating) bearer, plus a mark that the next model request continues the
/// turn after a tool call rather than starting a new one.
/// </summary>
public sealed class ApiKeyHolder
{
    private volatile string _key;
    private int _continuation;

    public ApiKeyHolder(string token)
    {
        _key = token;
    }

    public string Key => _key;

    public void SetKey(string token) => _key = token;

    public void MarkContinuation() => Interlocked.Exchange(ref _continuation, 1);

    /// <summary>True once after <see cref="MarkContinuation"/>; clears the mark.</summary>
    internal bool TakeContinuation() => Interlocked.Exchange(ref _continuation, 0) == 1;
}

/// <summary>
/// Puts the holder's current key on every model request, over the one the SDK set at build time,
/// and flags a turn continuation with the <see cref="ContinuationHeader"/> header.
/// </summary>
internal sealed class ApiKeyRefreshHandler(ApiKeyHolder holder) : DelegatingHandler
{
    internal const string ContinuationHeader = "X-Zenvalor-Ai-Continuation";

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", holder.Key);
        if (holder.TakeContinuation())
            request.Headers.TryAddWithoutValidation(ContinuationHeader, "1");
        return base.SendAsync(request, ct);
    }
}
