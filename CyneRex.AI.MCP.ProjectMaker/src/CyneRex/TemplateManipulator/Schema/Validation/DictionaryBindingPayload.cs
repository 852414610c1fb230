namespace CyneRex.TemplateManipulator.Schema.Validation;

/// <summary>The bindings of one action (or one row of a nested array) as template validation reads them.</summary>
public interface IBindingPayload
{
}

/// <summary>A binding payload made from scalar values and nested arrays of rows; nothing here reads them back, so they are not kept.</summary>
public sealed class DictionaryBindingPayload : IBindingPayload
{
    public static readonly DictionaryBindingPayload Empty = new(new Dictionary<string, string>(), null);

    public DictionaryBindingPayload(Dictionary<string, string> scalars, Dictionary<string, IReadOnlyList<IBindingPayload>>? nested)
    {
    }
}
