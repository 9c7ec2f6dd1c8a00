namespace Calteto.Sheets;

/// <summary>
/// A user-defined custom document property, stored in
/// <c>docProps/custom.xml</c>. The <see cref="Value"/> is a discriminated
/// union over the property value types the OOXML format defines; round-trip
/// of unknown variants goes through <see cref="PropertyValue.Raw"/> rather
/// than being dropped or coerced into a lossy primitive.
/// </summary>
public sealed record CustomProperty(string Name, CustomProperty.PropertyValue Value)
{
    /// <summary>
    /// Sealed value-type discriminator. Construct via the typed cases
    /// (<see cref="Text"/>, <see cref="Number"/>, …) or via <see cref="Raw"/>
    /// to fall back to a verbatim <c>vt:</c> variant when the domain type has
    /// no typed case.
    /// </summary>
    public abstract record PropertyValue
    {
        /// <summary>
        /// The private protected constructor lets only types in this assembly derive, so code
        /// outside it cannot add cases and a switch over the cases here cannot meet a foreign
        /// subtype.
        /// </summary>
        private protected PropertyValue()
        {
        }
    }

    public sealed record Text(string Value) : PropertyValue;
    /// <summary>
    /// A double holds integers exactly only up to 2^53.
    /// </summary>
    public sealed record Number(double Value) : PropertyValue;
    public sealed record Bool(bool Value) : PropertyValue;
    /// <summary>
    /// DateOnly carries no time of day.
    /// </summary>
    public sealed record Date(DateOnly Value) : PropertyValue;

    /// <summary>
    /// Verbatim <c>vt:</c> variant carrier for property types this library
    /// doesn't have a typed case for (e.g. <c>vt:i4</c>, <c>vt:blob</c>).
    /// Preserved on round-trip rather than coerced.
    /// </summary>
    public sealed record Raw(string VtType, string Value) : PropertyValue;
}
