using System.Text.Json;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Failure of a one-shot provider call during capability classification, carrying an error code.
/// Distinct from an <see cref="System.ArgumentException"/>.
/// </summary>
internal sealed class ProviderCapabilityException : Exception
{
    /// <summary>
    /// errorCode is kept apart from the message so callers can branch on it without parsing text.
    /// </summary>
    internal ProviderCapabilityException(string errorCode, string message, Exception? inner = null)
        : base(message, inner)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Read-only after construction.
    /// </summary>
    internal string ErrorCode { get; }
}
