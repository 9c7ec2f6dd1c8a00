using Calteto.Sheets.Internal;

namespace Calteto.Sheets;

/// <summary>One criterion for a sort.</summary>
/// <param name="Column">Zero-based index of the column to sort by.</param>
/// <param name="Ascending"><c>true</c> to sort ascending; <c>false</c> to sort descending.</param>
public sealed record SortKey(int Column, bool Ascending = true)
{
    /// <summary>
    /// Equals and GetHashCode are written by hand. A property added later has to be added to both,
    /// or it will be ignored when keys are compared.
    /// </summary>
    private readonly ValueList<string>? _customOrder;

    // Custom orders compare element by element in sequence, and a missing list differs from an empty one.
    public bool Equals(SortKey? other) =>
        other is not null &&
        Column == other.Column &&
        Ascending == other.Ascending &&
        TextAsNumber == other.TextAsNumber &&
        (CustomOrder ?? []).SequenceEqual(other.CustomOrder ?? []) &&
        (CustomOrder is null) == (other.CustomOrder is null);

    /// <summary>
    /// Only the count of CustomOrder is hashed, which keeps keys that Equals treats as equal
    /// hashing alike. For example, two keys whose orders are ["Low","High"] and ["High","Low"]
    /// share a hash but are not equal. A null order hashes apart from an empty one.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Column, Ascending, TextAsNumber, CustomOrder?.Count);

    /// <summary>
    /// Ordered list of text values defining a custom sort rank: the key must be a text key and
    /// matching texts rank by this list (Excel's "Custom List"). <c>null</c> for a plain key.
    /// </summary>
    public IReadOnlyList<string>? CustomOrder
    {
        get => _customOrder;
        init => _customOrder = ValueList<string>.FromNonNull(value, nameof(value));
    }

    /// <summary>When <c>true</c> and the key is text, compares spreadsheet numeric-text rules.</summary>
    public bool TextAsNumber { get; init; }
}

/// <summary>Maps the engine's visibility codes to worksheet visibility states.</summary>
internal static class VisibilityCodes
{
    /// <summary>
    /// Only 1 and 2 are recognised. Zero, negative values and any other code read as Visible.
    /// </summary>
    internal static Visibility FromCode(int code) => code switch
    {
        1 => Visibility.Hidden,
        2 => Visibility.VeryHidden,
        _ => Visibility.Visible,
    };
}
