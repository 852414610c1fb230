namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// One render lifted out of a tool result, parked in the kernel data until it is shown to the model. Description
/// says what area the picture shows, so the follow-up message doesn't have to make the model guess what it is looking at.
/// </summary>
internal sealed class DiagramImage(byte[] bytes, string mimeType, string description)
{
    /// <summary>
    /// Held as raw decoded bytes; the base64 text is not kept.
    /// </summary>
    public byte[] Bytes { get; } = bytes;
    /// <summary>
    /// Set to "image/png" by the filter when the tool reports no mimeType.
    /// </summary>
    public string MimeType { get; } = mimeType;
    public string Description { get; } = description;
}
