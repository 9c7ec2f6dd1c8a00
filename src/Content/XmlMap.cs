/*
 * Models a workbook's XML maps and the cell bindings under them, each built by FromMap from a
 * decoded key/value map. Where Json.Str or Json.Int yields null, the field falls back to "" or 0.
 * XmlMap compares its Bindings element by element. Its hash uses only the binding count, so maps
 * that compare equal also hash equally.
 */
using Calteto.Sheets.Internal;

namespace Calteto.Sheets.Content;

/// <summary>
/// An XML mapping of the workbook: the part bindings describe where each cell reads from.
/// </summary>
public sealed record XmlMap(
    int Id,
    string Name,
    string RootElement,
    string SchemaId,
    string Schema,
    IReadOnlyList<XmlMapBinding> Bindings)
{
    /// <summary>
    /// The primary constructor's Bindings argument is wrapped here. A null list throws
    /// ArgumentNullException before any wrapping.
    /// </summary>
    private readonly ValueList<XmlMapBinding> _bindings = ValueList<XmlMapBinding>.FromNonNull(
        Bindings ?? throw new ArgumentNullException(nameof(Bindings)), nameof(Bindings));

    /// <summary>The cells' links to the XML part.</summary>
    public IReadOnlyList<XmlMapBinding> Bindings
    {
        get => _bindings;
        // A with-expression or object initializer that sets Bindings goes through the same null
        // check and wrapping as the constructor.
        init => _bindings = ValueList<XmlMapBinding>.FromNonNull(
            value ?? throw new ArgumentNullException(nameof(value)), nameof(value));
    }

    internal static XmlMap FromMap(IReadOnlyDictionary<string, object> m)
    {
        var bindings = new List<XmlMapBinding>();
        // A "bindings" value that is not a List<object> is ignored. Items that are not
        // dictionaries are skipped, so malformed entries produce fewer bindings rather than an
        // error.
        if (m.TryGetValue("bindings", out var raw) && raw is List<object> list)
            foreach (var item in list)
                if (item is Dictionary<string, object> b)
                    bindings.Add(XmlMapBinding.FromMap(b));
        return new XmlMap(
            Json.Int(m, "id") ?? 0,
            Json.Str(m, "name") ?? "",
            Json.Str(m, "rootElement") ?? "",
            Json.Str(m, "schemaId") ?? "",
            Json.Str(m, "schema") ?? "",
            bindings);
    }

    /// <inheritdoc/>
    public bool Equals(XmlMap? other)
        => other is not null
            && Id == other.Id
            && Name == other.Name
            && RootElement == other.RootElement
            && SchemaId == other.SchemaId
            && Schema == other.Schema
            && Bindings.SequenceEqual(other.Bindings);

    /// <inheritdoc/>
    public override int GetHashCode()
        => HashCode.Combine(Id, Name, RootElement, SchemaId, Schema, Bindings.Count);
}

/// <summary>
/// One cell's link to an XML part.
/// </summary>
public sealed record XmlMapBinding(
    string Column,
    string Xpath,
    string DataType,
    string TableName,
    string CellRef)
{
    /// <summary>
    /// Where Json.Str yields null for a key, that field becomes the empty string.
    /// </summary>
    internal static XmlMapBinding FromMap(IReadOnlyDictionary<string, object> m) => new(
        Json.Str(m, "column") ?? "",
        Json.Str(m, "xpath") ?? "",
        Json.Str(m, "dataType") ?? "",
        Json.Str(m, "tableName") ?? "",
        Json.Str(m, "cellRef") ?? "");
}
