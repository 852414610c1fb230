using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace CyneRex.AI.Orchestrator.Infrastructure;

/// <summary>
/// Pulls the diagram render off the GetDiagramImage / GetTabScreenshot tool result before the model sees it.
///
/// The tool encodes the image as base64 inside a JSON string, which the model cannot look at as a picture. The result
/// that reaches the model is re-serialised with that one property replaced by a placeholder, and the decoded bytes wait
/// in the kernel data until they are attached as a user message.
/// </summary>
internal sealed class DiagramImageFilter(ILogger logger, int maxPerTurn) : IAutoFunctionInvocationFilter
{
    /// <summary>KernelData key holding a List of DiagramImage.</summary>
    internal const string PendingImagesDataKey = "CyneRex.DiagramImages.Pending";

    /// <summary>
    /// Name of the body property that carries the base64 image; Restrip swaps only this property
    /// for the placeholder.
    /// </summary>
    internal const string ImageBase64Property = "imageBase64";

    /// <summary>What replaces the image in the tool result the model sees.</summary>
    internal const string StrippedPlaceholder =
        "omitted here; the picture will be attached to the conversation as the next message, you have not seen it yet";

    /// <summary>What replaces the image once this turn's pictures are used up: nothing will be attached.</summary>
    internal const string OverCapPlaceholder =
        "omitted here; this turn's pictures are used up, so this one will not be attached and you have not seen it";

    private readonly ILogger _logger = logger;
    /// <summary>
    /// Clamped to at least 1, so a zero or negative setting still lets one render per turn reach
    /// the model.
    /// </summary>
    private readonly int _maxPerTurn = Math.Max(1, maxPerTurn);

    public async Task OnAutoFunctionInvocationAsync(AutoFunctionInvocationContext context, Func<AutoFunctionInvocationContext, Task> next)
    {
        // The tool runs first; the filter only rewrites its result afterwards.
        await next(context).ConfigureAwait(false);

        // Only the two image tools are touched; every other call passes through unchanged.
        if (!IsDiagramImageCall(context.Function.Name))
        {
            return;
        }
        try
        {
            Extract(context);
        }
        catch (Exception e)
        {
            // Never let image surgery take down the tool call: the raw base64 result is a valid answer, just a wasteful one.
            _logger.LogWarning(e, "Could not lift the diagram image out of {Function}; leaving the result as is.", context.Function.Name);
        }
    }

    private void Extract(AutoFunctionInvocationContext context)
    {
        // A null result turns into null here and ends the work below without
        // error.
        var raw = context.Result?.ToString();
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        // MCP envelopes are unwrapped first so the tool's own success/body shape can be read.
        var unwrapped = McpToolResult.Unwrap(raw);
        // Non-JSON text throws here; the caller's catch logs it and leaves the result as it was.
        using var doc = JsonDocument.Parse(unwrapped);
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Object ||
            !body.TryGetProperty(ImageBase64Property, out var imageProp) || imageProp.ValueKind != JsonValueKind.String)
        {
            return; // success:false, a tool-level error, or a shape we do not recognise: the model should see it as-is
        }

        var base64 = imageProp.GetString();
        if (string.IsNullOrEmpty(base64))
        {
            return;
        }

        // Malformed base64 throws here, before anything is queued or rewritten, so a failure never
        // leaves the result half-changed.
        var bytes = Convert.FromBase64String(base64);
        var mimeType = body.TryGetProperty("mimeType", out var mime) && mime.ValueKind == JsonValueKind.String
            ? mime.GetString() ?? "image/png"
            : "image/png";

        var pending = GetOrCreatePending(context.Kernel);
        // Beyond the cap the image is not queued; the result below is still stripped, with a
        // placeholder that says the picture will not come.
        var overCap = pending.Count >= _maxPerTurn;
        if (overCap)
        {
            _logger.LogInformation("Session already holds {Count} diagram renders this turn; dropping this one from the image pass.", pending.Count);
        }
        else
        {
            pending.Add(new DiagramImage(bytes, mimeType, Describe(body)));
        }

        // Re-serialise minus the image, preserving property order so the model sees the same shape it saw before.
        context.Result = new FunctionResult(context.Function, Restrip(doc.RootElement, overCap ? OverCapPlaceholder : StrippedPlaceholder));
        _logger.LogInformation("Lifted a {Bytes}-byte diagram render out of the tool result ({Chars} chars of base64 withheld from the model).",
            bytes.Length, base64.Length);
    }

    /// <summary>
    /// Writes a new JSON object in which only the top-level "body" object's imageBase64 value
    /// changes; every other property is copied over in its original order.
    /// </summary>
    private static string Restrip(JsonElement root, string placeholder)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.NameEquals("body") && prop.Value.ValueKind == JsonValueKind.Object)
                {
                    writer.WritePropertyName(prop.Name);
                    writer.WriteStartObject();
                    foreach (var bodyProp in prop.Value.EnumerateObject())
                    {
                        if (bodyProp.NameEquals(ImageBase64Property))
                        {
                            writer.WriteString(bodyProp.Name, placeholder);
                        }
                        else
                        {
                            bodyProp.WriteTo(writer);
                        }
                    }
                    writer.WriteEndObject();
                }
                else
                {
                    prop.WriteTo(writer);
                }
            }
            writer.WriteEndObject();
        }
        // Utf8JsonWriter writes UTF-8 bytes, so the buffer is decoded back to the string the
        // FunctionResult holds.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static string Describe(JsonElement body)
    {
        // Diagram renders carry mode; tab screenshots carry fullPage instead.
        var mode = body.TryGetProperty("mode", out var modeProp) && modeProp.ValueKind == JsonValueKind.String
            ? modeProp.GetString()
            : null;
        // A missing or non-integer width or height gives 0, and then the size is left out of the
        // description.
        var width = body.TryGetProperty("width", out var w) && w.TryGetInt32(out var wi) ? wi : 0;
        var height = body.TryGetProperty("height", out var h) && h.TryGetInt32(out var hi) ? hi : 0;

        string area;
        var truncated = string.Empty;
        if (mode is null)
        {
            area = body.TryGetProperty("fullPage", out var fullPageProp) && fullPageProp.ValueKind == JsonValueKind.True
                ? "the top of the whole page open in the browser tab"
                : "the part of the page the user sees in the browser tab right now";
            if (body.TryGetProperty("isTruncated", out var tr) && tr.ValueKind == JsonValueKind.True)
            {
                truncated = ", the page continues beyond the frame";
            }
        }
        else
        {
            // Any mode other than "Visible", compared without case, is read as the whole schema.
            area = string.Equals(mode, "Visible", StringComparison.OrdinalIgnoreCase)
                ? "the part of the schema the user has on screen right now"
                : "the whole project schema";
        }

        // The size is shown only when both sides are positive, e.g. width 1200 and height 800 give
        // " (1200x800 pixels)".
        var dims = width > 0 && height > 0 ? $" ({width}x{height} pixels)" : string.Empty;
        return $"{area}{dims}{truncated}";
    }

    /// <summary>
    /// Underscores are dropped before the compare, so "get_diagram_image" matches as well as
    /// "GetDiagramImage".
    /// </summary>
    internal static bool IsDiagramImageCall(string functionName) =>
        !string.IsNullOrEmpty(functionName) &&
        (string.Equals(functionName.Replace("_", string.Empty), "GetDiagramImage", StringComparison.OrdinalIgnoreCase) ||
         string.Equals(functionName.Replace("_", string.Empty), "GetTabScreenshot", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Swap the user message carrying the image for a one-line note, so the image data is not sent again with every
    /// later request.
    /// </summary>
    internal static void ReplaceWithStub(ChatHistory history, ChatMessageContent imageMessage, IReadOnlyList<DiagramImage> images, bool delivered)
    {
        // The message may already be gone from the history; in that case nothing is replaced.
        var index = history.IndexOf(imageMessage);
        if (index < 0)
        {
            return;
        }

        var descriptions = string.Join("; ", images.Select(i => i.Description));
        var note = delivered
            ? images.Count == 1
                ? $"[Earlier in this turn the host showed you a picture: {descriptions}. The image data has been removed from the conversation; request a new render if you need to look again.]"
                : $"[Earlier in this turn the host showed you {images.Count} pictures: {descriptions}. The image data has been removed from the conversation; request new renders if you need to look again.]"
            : $"[The host tried to show you a picture here ({descriptions}) but the model rejected the image, so nothing was seen.]";

        // The note takes the image message's own slot, so the order of the turns stays the same.
        history[index] = new ChatMessageContent(AuthorRole.User, note);
    }

    private static List<DiagramImage> GetOrCreatePending(Kernel kernel)
    {
        // A value of some other type under the key is overwritten by a new list.
        if (kernel.Data.TryGetValue(PendingImagesDataKey, out var existing) && existing is List<DiagramImage> list)
        {
            return list;
        }
        var created = new List<DiagramImage>();
        kernel.Data[PendingImagesDataKey] = created;
        return created;
    }

    /// <summary>Takes the renders the filter lifted this turn (empty when the model rendered none) and clears them.</summary>
    internal static IReadOnlyList<DiagramImage> TakePending(Kernel kernel)
    {
        if (!kernel.Data.TryGetValue(PendingImagesDataKey, out var existing) || existing is not List<DiagramImage> list)
        {
            return Array.Empty<DiagramImage>();
        }
        // The key is removed, so a later call in the same turn starts a new list and renders are
        // never delivered twice.
        kernel.Data.Remove(PendingImagesDataKey);
        return list;
    }

    /// <summary>Builds the user message that carries the renders: a leading text part, then one image part per render.</summary>
    internal static ChatMessageContent BuildUserMessage(IReadOnlyList<DiagramImage> images)
    {
        // The text part comes first so the model reads what each picture is before it sees them;
        // images follow in the order they were lifted.
        var items = new ChatMessageContentItemCollection
        {
            new TextContent(images.Count == 1
                ? $"Here is the render you requested: {images[0].Description}. Look at it and answer the question."
                : $"Here are the {images.Count} renders you requested, in the order you asked for them: {string.Join("; ", images.Select(i => i.Description))}. Look at them and answer the question."),
        };
        foreach (var image in images)
        {
            items.Add(new ImageContent(image.Bytes, image.MimeType));
        }
        return new ChatMessageContent(AuthorRole.User, items);
    }
}
