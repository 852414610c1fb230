namespace CyneRex.TemplateManipulator.Schema.Validation;

/// <summary>The bindings of one action (or one row of a nested array) as template validation reads them.</summary>
public interface IBindingPayload
{
}

/// <summary>A binding payload kept in dictionaries: scalar values and nested arrays of rows.</summary>
public sealed class DictionaryBindingPayload : IBindingPayload
{
    public static readonly DictionaryBindingPayload Empty = new(new Dictionary<string, string>(), null);

    public DictionaryBindingPayload(Dictionary<string, string> scalars, Dictionary<string, IReadOnlyList<IBindingPayload>>? nested)
    {
        Scalars = scalars;
        Nested = nested ?? new Dictionary<string, IReadOnlyList<IBindingPayload>>();
    }

    public IReadOnlyDictionary<string, string> Scalars { get; }

    public IReadOnlyDictionary<string, IReadOnlyList<IBindingPayload>> Nested { get; }
}
